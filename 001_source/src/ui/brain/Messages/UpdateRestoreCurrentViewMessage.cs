/*
 * Defines a breadcrumb pair and the message that gives the UI the folder being browsed: its
 * parent, its children, whether more entries exist, and the breadcrumb path. The location list and
 * breadcrumb list are kept by reference and read only when DataPayload is built. Changes the
 * caller makes after construction therefore appear in the payload, and a null for either throws at
 * that point.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using ui.brain.Helpers;

namespace ui.brain.Messages
{
    public class BreadCrumb
    {
        public int LocationNumber { get; set; }
        public string LocationName { get; set; }
        public BreadCrumb(int locationNumber, string locationName)
        {
            LocationName = locationName;
            LocationNumber = locationNumber;
        }
    }
    /// <summary>
    /// Message used to inform the ui about the current folder locations
    /// </summary>
    public class UpdateRestoreCurrentViewMessage : BaseBrainUIMessage
    {

        #region Private Fields
        CatalogLocationList _catalogLocationList;
        List<BreadCrumb> _breadCrumbs;
        #endregion
            
        #region Public Properties
        /// <summary>
        /// This message overrides the flag to false.
        /// </summary>
        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }
        protected override JObject DataPayload
        {
            get
            {
                JArray catalogLocations = new JArray();
                _catalogLocationList.CatalogLocations.ToList().ForEach(cl =>
                {
                    catalogLocations.Add(JsonParser.GetCatalogLocation(cl));
                });

                JArray catalogLocationBreadcrumbs = new JArray();
                // The list is copied before Reverse so the caller's list keeps its order. The last
                // breadcrumb comes out first, so [A, B, C] is sent as C, B, A.
                List<BreadCrumb> breadCrumbs = new List<BreadCrumb>(_breadCrumbs);
                breadCrumbs.Reverse();
                breadCrumbs.ForEach(bc =>
                {
                    catalogLocationBreadcrumbs.Add(JsonParser.GetCatalogLocationBreadcrumb(new KeyValuePair<int, string>(bc.LocationNumber, bc.LocationName)));
                });

                return new JObject
                {
                    {"type", MessageType.UPDATE_RESTORE_CURRENT_VIEW.ToString()},
                    {
                        "data", new JObject
                        {
                            {"parentLocation",JsonParser.GetCatalogLocation(_catalogLocationList.ParentLocation)},
                            {"moreFilesAreAvailable",_catalogLocationList.MoreFilesAreAvailable},
                            {"catalogLocations",catalogLocations},
                            {"breadcrumbPath",catalogLocationBreadcrumbs}
                        }
                    }
                };
            }
        }
        #endregion
        #region Con(de)structors
        public UpdateRestoreCurrentViewMessage(CatalogLocationList catalogLocationList, List<BreadCrumb> catalogLocationBreadcrumbs) : base(MessageType.UPDATE_RESTORE_CURRENT_VIEW) {
            _catalogLocationList = catalogLocationList;
            _breadCrumbs = catalogLocationBreadcrumbs;
        }
        #endregion
    }
}
