/*
 * Gives the UI the results of a search. When Error is None, the locations and the reversed
 * breadcrumbs are serialized; otherwise both arrays stay empty, but the paging, filter, time and
 * error fields are still sent. The fields are written into the inherited Data object, and then the
 * base payload is returned.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.brain.Helpers;

namespace ui.brain.Messages
{
    /// <summary>
    /// Message used to inform the ui about the contents of a search location
    /// </summary>
    public class UpdateRestoreSearchViewMessage : BaseBrainUIMessage
    {

        #region Private Fields
        private CatalogLocationList _catalogLocationList;
        private List<BreadCrumb> _breadCrumbs;
        #endregion
        #region Public Properties
        public int MaximumNumberOfFilesOrInstancesToReturn { get; set; }
        public bool IncludeDeletedFiles { get; set; }
        public SearchError Error { get; set; }
        /// <summary>
        /// Defaults to the UTC time at which the message was constructed, and it is sent in "o"
        /// format.
        /// </summary>
        public DateTime PointInTimeRestoreUtc { get; set; } = DateTime.UtcNow;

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
                JArray catalogLocationBreadcrumbs = new JArray();
                // The location list and breadcrumbs are read only when there is no error, so an
                // error result may pass null for both. With Error None, a null for either throws.
                if (Error.Equals(SearchError.None))
                {
                    _catalogLocationList.CatalogLocations.ToList().ForEach(cl =>
                    {
                        catalogLocations.Add(JsonParser.GetCatalogLocation(cl));
                    });

                    // This copy keeps the caller's list unreordered. Reversing puts the last
                    // breadcrumb first, so [A, B, C] is sent as C, B, A.
                    List<BreadCrumb> breadCrumbs = new List<BreadCrumb>(_breadCrumbs);
                    breadCrumbs.Reverse();
                    breadCrumbs.ForEach(bc =>
                    {
                        catalogLocationBreadcrumbs.Add(JsonParser.GetCatalogLocationBreadcrumb(new KeyValuePair<int, string>(bc.LocationNumber, bc.LocationName)));
                    });
                }

                // This is the only guarded read of the list, and it falls back to false when the
                // list is null.
                Data["moreFilesAreAvailable"] = _catalogLocationList != null ? _catalogLocationList.MoreFilesAreAvailable : false;
                Data["maximumNumberOfFilesOrInstancesToReturn"] = MaximumNumberOfFilesOrInstancesToReturn;
                Data["catalogLocations"] = catalogLocations;
                Data["breadcrumbPath"] = catalogLocationBreadcrumbs;
                Data["pointInTimeRestoreUtc"] = PointInTimeRestoreUtc.ToString("o");
                Data["includeDeletedFiles"] = IncludeDeletedFiles;
                Data["error"] = Error.ToString();

                // Every read writes the same keys into Data again, overwriting any earlier values
                // before the base payload is returned.
                return base.DataPayload;
            }
        }
        #endregion
        #region Con(de)structors
        public UpdateRestoreSearchViewMessage(CatalogLocationList catalogLocationList, List<BreadCrumb> catalogLocationsBreadcrumbs) : base(MessageType.UPDATE_RESTORE_SEARCH_VIEW)
        {
            _catalogLocationList = catalogLocationList;
            _breadCrumbs = catalogLocationsBreadcrumbs;
        }
        #endregion
    }
}
