using System;
using System.Collections.Generic;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;
using System.Text;

namespace ui.brain.StateHelpers
{
    public class CatalogHelper
    {
        /// <summary>
        /// This is the caller state carried through the chain of LoadCatalogLocationChildren calls
        /// for one folder request. It gathers the listing and its breadcrumbs until SendMessage is
        /// called.
        /// </summary>
        private class CatalogInfoForFolder
        {
            public PointInTimeRestore PointInTimeRestore { get; set; }
            public int LocationNumber { get; private set; }
            public CatalogLocationList CatalogLocationList { get; set; }

            /// <summary>
            /// Crumbs are added in the order the walk goes up, so the list ends with the root
            /// crumb.
            /// </summary>
            public List<BreadCrumb> BreadCrumbs = new List<BreadCrumb>();    

            public CatalogInfoForFolder(LoggingContext loggingContext, int locationNumber, PointInTimeRestore pointInTimeRestore)
            {
                LocationNumber = locationNumber;
                PointInTimeRestore = pointInTimeRestore;
            }

            /// <summary>
            /// Sends the ui brain message to the ui for displaying files
            /// </summary>
            public void SendMessage(LoggingContext loggingContext, BrainBase brain)
            {
                // CatalogLocationList is the listing of the requested folder; parent listings
                // fetched for crumbs never replace it.
                UpdateRestoreCurrentViewMessage message = new UpdateRestoreCurrentViewMessage(CatalogLocationList, BreadCrumbs);
        
                //Send the new view over to the ui
                brain.InvokeAction(loggingContext, message);
            }
        }

        #region Static Fields

        #endregion

        #region Public Notifications

        #endregion

        #region Constructors

        #endregion

        #region Interface Methods

        #endregion

        #region Events

        #endregion

        #region Public Methods

        #endregion

        #region Protected Method

        #endregion

        #region Private Methods

        #endregion

        #region Internal Methods

        #endregion

        #region Private Fields

        /// <summary>
        /// This is the folder location number requested.  This is from a user's
        /// perspective.  I.E. If they click their Documents folder, this would be
        /// the location number of their Document folder.
        /// </summary>
        public const string LOCATION_NUMBER = "locationNumber";

        /// <summary>
        /// This indicates the restore time encoded as UTC Time presented in ISO 8601 Case Insensitive format of "1984-10-05T04:50:30.123".</summary>
        public const string RESTORE_TIME_UTC = "restoreTimeUtc";

        /// <summary>Indiciates the Include Deletions checkbox is checked.</summary>
        public const string INCLUDE_DELETED_FILES = "includeDeletedFiles";

        /// <summary>Indicates the Include Current Version of Ready At: files checkbox is checked.</summary>
        public const string INCLUDE_FIRST_INSTANCE_AFTER_TIME = "includeFirstInstanceAfterTime";

        /// <summary>Occurs when search text is used instead of browsing a folder.</summary>
        public const string SEARCH_TEXT = "searchText";

        private BrainBase _brain;
        
        private CatalogLocation _lastQueriedLocation;

        /// <summary>This is the file issue action request to the main app</summary>
        private JObject _lastFilesWithIssuesRequest;
        
        /// <summary>The most recent search text requested by end user in the search box of the ui.</summary>
        private string _lastSearchText = string.Empty;

        /// <summary>This is used to synchronize access to the last search text variable.</summary>
        private object _lastSearchTextLockObject = new object();
        private object _filesWithIssuesRequestLockObject = new object();

        #endregion

        #region Constructor Initiated Fields

        #endregion

        #region Protected Methods

        #endregion

        #region Public Fields

        #endregion

        #region Private Fields
        /// <summary>This is a simple cache to avoid constantly bothering the service for 
        /// information about locations we have recently looked up.</summary>
        BreadCrumbCache breadCrumbCache = new BreadCrumbCache();

        #endregion

        #region Constructor Initiated Fields

        #endregion

        #region Constructors

        public CatalogHelper(LoggingContext loggingContext, BrainBase brain)
        {
            _brain = brain;
        }

        #endregion

        #region Methods

        public void LoadCatalogInformationForFolder(LoggingContext loggingContext, JObject data)
        {
            // Missing fields fall back to -1 for the location (the root crumb's number), the
            // current UTC time, and both flags off.
            int locationNumber = JsonParser.GetInt(data, LOCATION_NUMBER, -1);
            DateTime restoreDate = JsonParser.GetDateTime(data, RESTORE_TIME_UTC, DateTime.UtcNow);
            bool includeDeletedFiles = JsonParser.GetBoolean(data, INCLUDE_DELETED_FILES, false);
            bool includeFirstInstanceAfterTime = JsonParser.GetBoolean(data, INCLUDE_FIRST_INSTANCE_AFTER_TIME, false);
            PointInTimeRestore pointInTimeRestore = new PointInTimeRestore(restoreDate, includeDeletedFiles, includeFirstInstanceAfterTime);
            CatalogInfoForFolder catalogInfo = new CatalogInfoForFolder(loggingContext, locationNumber, pointInTimeRestore);
            ClientUISettings clientUISettings = DalvabexConfiguration.GetConfiguration<ClientUISettings>("UserInterface", "Settings", new ClientUISettings());

            //Get back the children that are located in the location this person is interested in, up to
            //the configured maximum number of files to show, and including any items that have
            //been removed.
            CatalogLocationQuery query = new CatalogLocationQuery(locationNumber, LocationType.Undefined, SortingField.Undefined, clientUISettings.LimitOfFilesToShowInCatalogBrowser, 0, true, pointInTimeRestore);
            _brain.LoadCatalogLocationChildren(loggingContext, query, LoadCatalogLocationChildrenCompleted, catalogInfo);
        }

        /// <summary>
        /// Walks up one level per round trip. Each call adds the current ParentLocation as a crumb
        /// and queries the level above with the same CatalogInfoForFolder as caller state, so
        /// LoadCatalogLocationChildrenCompleted comes back here until a listing has no
        /// ParentLocation.
        /// </summary>
        private void LoadBreadcrumbForThisParent(LoggingContext loggingContext, CatalogInfoForFolder catalogInfoForFolder, CatalogLocationList catalogLocationList)
        {
            //At this point we need to get deeper depending on how far away this is from the root.
            if (catalogLocationList.ParentLocation == null)
            {
                // The root crumb uses -1, the same number LoadCatalogInformationForFolder falls
                // back to and CatalogSearchCompleted uses when no folder was browsed. The root
                // crumb is always the last entry in the list.
                catalogInfoForFolder.BreadCrumbs.Add(new BreadCrumb(-1, "root"));
                // The cache keeps this same list instance rather than a copy, and Get later hands
                // that instance out again.
                breadCrumbCache.Put(catalogInfoForFolder.LocationNumber, catalogInfoForFolder.BreadCrumbs);
                catalogInfoForFolder.SendMessage(loggingContext, _brain);
            }
            else
            {
                catalogInfoForFolder.BreadCrumbs.Add(new BreadCrumb(catalogLocationList.ParentLocation.LocationNumber, catalogLocationList.ParentLocation.Name));

                // Only directories are asked for, because this listing is used just for its
                // ParentLocation. The list itself is discarded (see the null check in
                // LoadCatalogLocationChildrenCompleted).
                CatalogLocationQuery query = new CatalogLocationQuery(catalogLocationList.ParentLocation.ParentLocationNumber, LocationType.Directory, SortingField.Undefined, 0, 0, true, catalogInfoForFolder.PointInTimeRestore);
                _brain.LoadCatalogLocationChildren(loggingContext, query, LoadCatalogLocationChildrenCompleted, catalogInfoForFolder);
            }
        }

        /// <summary>
        /// This returns the information in a user perspective.  This lists the current folder and any siblings.
        /// </summary>
        private void LoadCatalogLocationChildrenCompleted(MessageResponse messageResponse, CatalogLocationQuery query,
            CatalogLocationList catalogLocationList, object callerState)
        {
            LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "CatalogHelper.CatalogReadCompleted");

            using (MethodLogging method = new MethodLogging(context, "CatalogBrowser.CatalogReadCompleted"))
            {
                try
                {
                    CatalogInfoForFolder catalogInfoForFolder = (CatalogInfoForFolder)callerState;
                    // The first completion in a chain carries the listing of the requested folder.
                    // The later completions only walk up the parents for breadcrumbs, so they must
                    // not replace the list that gets shown.
                    if (catalogInfoForFolder.CatalogLocationList == null)
                    {
                        catalogInfoForFolder.CatalogLocationList = catalogLocationList;
                        // This is set only from the first listing, so it follows the folder the
                        // user opened and not the ancestors loaded for crumbs. Searches use it as
                        // their scope, and search results take their breadcrumbs from its number.
                        _lastQueriedLocation = catalogLocationList.ParentLocation;
                    }

                    // This check runs on every step of the walk, always under the originally
                    // requested number. The entry only appears once some walk for that number
                    // reaches the root, so a parallel walk that finished first ends this one early
                    // with the cached list.
                    if (breadCrumbCache.Contains(catalogInfoForFolder.LocationNumber))
                    {
                        catalogInfoForFolder.BreadCrumbs = breadCrumbCache.Get(catalogInfoForFolder.LocationNumber);
                        catalogInfoForFolder.SendMessage(context, _brain);
                    }
                    else
                    {
                        //Load the bread crumbs for this guy.
                        LoadBreadcrumbForThisParent(context, catalogInfoForFolder, catalogLocationList);
                    }
                }
                catch (Exception exception)
                {
                    method.LogException(LogLevel.Error, "Unexpected exception while processing CatalogRead message.", exception);
                }
            }
        }

        public void LoadSearchResults(LoggingContext loggingContext, JObject request)
        {
            string searchText = JsonParser.GetString(request, SEARCH_TEXT, string.Empty);
            DateTime restoreDate = JsonParser.GetDateTime(request, RESTORE_TIME_UTC, DateTime.UtcNow);
            bool includeDeletedFiles = JsonParser.GetBoolean(request, INCLUDE_DELETED_FILES, false);
            bool includeFirstInstanceAfterTime = JsonParser.GetBoolean(request, INCLUDE_FIRST_INSTANCE_AFTER_TIME, false);

            //Remember the search text so that we can match the search response with the search request.
            lock (_lastSearchTextLockObject)
            {
                PointInTimeRestore pointInTimeRestore = new PointInTimeRestore(restoreDate, includeDeletedFiles, includeFirstInstanceAfterTime);
                ClientUISettings clientUISettings = DalvabexConfiguration.GetConfiguration<ClientUISettings>("UserInterface", "Settings",
                    new ClientUISettings());
                CatalogSearchQuery query =
                    new CatalogSearchQuery(clientUISettings.LimitOfFilesToShowInCatalogBrowser, true, searchText, _lastQueriedLocation, pointInTimeRestore);
                _brain.SearchCatalog(loggingContext, query, CatalogSearchCompleted, searchText);
                _lastSearchText = searchText;
            }
        }

        private void CatalogSearchCompleted(MessageResponse messageResponse, CatalogSearchQuery query, CatalogLocationList catalogLocationList, object callerState)
        {
            LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "CatalogHelper.CatalogSearchCompleted");

            using (MethodLogging method = new MethodLogging(context, "CatalogHelper.CatalogSearchCompleted"))
            {
                lock (_lastSearchTextLockObject)
                {
                    int locationNumber = -1;
                    if (_lastQueriedLocation != null)
                    {
                        locationNumber = _lastQueriedLocation.LocationNumber;
                    }

                    // The message is built before the outcome is checked so that failures and
                    // exceptions still reach the ui with breadcrumbs. Number -1 selects the root
                    // entry when no folder has been browsed.
                    UpdateRestoreSearchViewMessage message = new UpdateRestoreSearchViewMessage(catalogLocationList, breadCrumbCache.Get(locationNumber));
                    try
                    {
                        //This checks to make sure that the search we are getting back is the most recent one.  There's
                        //no sense in sending this message twice if the user has msearched 50 different characters,
                        //right?
                        if (messageResponse.MessageOutcome == MessageOutcome.Successful)
                        {
                            // Only the response to the most recent search is forwarded; a
                            // successful response for older text is dropped by setting the message
                            // to null. The text is reset after a match so a second response with
                            // the same text is also dropped. Because the reset value is
                            // string.Empty, a pending response for an empty search still matches
                            // after a reset.
                            if (_lastSearchText == query.SearchText)
                            {
                                _lastSearchText = string.Empty;
                                message.MaximumNumberOfFilesOrInstancesToReturn = query.MaximumNumberOfFilesOrInstancesToReturn;

                                // A null list is still sent to the ui, but flagged UnableToLoad.
                                if (catalogLocationList.CatalogLocations == null)
                                {
                                    method.Log(LogLevel.Error, "No Location information passed back.  Locations is null.  Exiting CatalogSearchCompleted.");
                                    message.Error = SearchError.UnableToLoad;
                                }
                                else
                                {
                                    if (query.PointInTimeRestore != null)
                                    {
                                        message.PointInTimeRestoreUtc = query.PointInTimeRestore.RestoreTimeUtc;
                                        message.IncludeDeletedFiles = query.PointInTimeRestore.IncludeDeletedFiles;
                                    }
                                }
                            }
                            else
                            {
                                message = null;
                            }
                        }
                        else
                        {
                            // Failed responses are always forwarded whatever their text. They also
                            // clear the pending text, so a later success for that text is dropped.
                            message.Error = SearchError.UnableToLoad;
                            if (messageResponse.MessageOutcome == MessageOutcome.IntegrityError)
                            {
                                message.Error = SearchError.CatalogSync;
                            }

                            _lastSearchText = string.Empty;
                        }
                    }
                    catch (System.Exception exception)
                    {
                        method.LogException(LogLevel.Error, "Unexpected exception while processing search for Catalog Browser.", exception);
                        message.Error = SearchError.Unknown;
                    }
                    finally
                    {
                        try
                        {
                            if (message != null)
                            {
                                _brain.InvokeAction(context, message);
                            }
                        }
                        catch
                        {
                            //with hanging chrome processes, irrelevant exception here is possible
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used to locate a specific location type with a certain field inside of a JSON object.
        /// </summary>
        /// <param name="jObject">Top level JSON object that contains array</param>
        /// <param name="field">Name of the field nested in the JSON object that contains array of types to look for</param>
        /// <returns>An empty list of CatalogLocations.</returns>
        public static List<CatalogLocation> GetCatalogLocations(JObject jObject, string field)
        {
            return new List<CatalogLocation>();
        }

        /// <summary>
        /// A null location gives null rather than an empty object.
        /// </summary>
        public static JObject GetCatalogLocation(CatalogLocation catalogLocation)
        {
            if (catalogLocation == null)
            {
                return null;
            }

            return new JObject {
                { "attemptNumber", catalogLocation.AttemptNumber },
                { "fileLastModifiedTime", catalogLocation.FileLastModifiedTimeUtc.ToString("o") },
                { "fileSize", catalogLocation.FileSize },
                { "lastBackupTime", catalogLocation.LastBackupTimeUtc.ToString("o") },
                { CatalogHelper.LOCATION_NUMBER, catalogLocation.LocationNumber },
                { "locationType", catalogLocation.LocationType.ToString() },
                { "name", catalogLocation.Name },
                { "parentLocationNumber", catalogLocation.ParentLocationNumber },
                { "removalTimeUTC", catalogLocation.RemovalTimeUTC.ToString("o")},
                { "fullPath", catalogLocation.FullPath}
            };
        }

        public void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request)
        {
            // A null request means refresh with the last stored request. The lock pairs with the
            // clone in PerformIssueActionsCompleted, and the lookup itself runs outside it.
            lock (_filesWithIssuesRequestLockObject)
            {
                if (request != null)
                {
                    _lastFilesWithIssuesRequest = request;
                }
                else
                {
                    request = _lastFilesWithIssuesRequest;
                }
            }

            StartFileIssuesLookup(loggingContext, request);
        }

        private void StartFileIssuesLookup(LoggingContext loggingContext, JObject request)
        {
            bool includeAllFiles = false;
            string error = string.Empty;
            // With no stored request and none passed in, the lookup runs with includeAllFiles
            // false and no known error.
            if (request != null)
            {
                includeAllFiles = JsonParser.GetBoolean(request, "includeAllFiles", false);
                error = JsonParser.GetString(request, "error", string.Empty);
            }

            // get client ui settings
            ClientUISettings clientUISettings = DalvabexConfiguration.GetConfiguration<ClientUISettings>("UserInterface", "Settings",
                new ClientUISettings());

            // The third argument is the inverse of includeAllFiles.
            IssueListQuery query = new IssueListQuery(0, clientUISettings.NumberOfIssuesToDisplayInIssueList, !includeAllFiles);
            // The settings travel with the request so the completion compares against the same
            // limit the query used, even if configuration is read differently in between.
            var args = new GetFileIssueListArgs
            {
                ClientUISettings = clientUISettings,
                KnownError = error,
            };
            _brain.GetFileIssueList(loggingContext, query, GetFileIssueListCompleted, args);
        }

        private void GetFileIssueListCompleted(MessageResponse messageResponse, IssueListQuery fileListQuery, IssueListMessage issueListMessage, object userState)
        {
            var args = (GetFileIssueListArgs)userState;
            ClientUISettings clientUISettings = args.ClientUISettings;
            LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "InformationRequestHelper.GetFileIssueListCompleted");

            using (MethodLogging method = new MethodLogging(context, "ViewIssuesSummary.GetFileIssueListCompleted"))
            {
                UpdateFileIssuesMessage updateFileIssuesMessage = new UpdateFileIssuesMessage();

                try
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.Successful)
                    {
                        updateFileIssuesMessage.FileLimit = clientUISettings.NumberOfIssuesToDisplayInIssueList;
                        updateFileIssuesMessage.ErrorMessage = args.KnownError;
                        if ((issueListMessage.FileIssues != null) && (issueListMessage.FileIssues.Any()))
                        {
                            // A full page is taken to mean more may exist. With a limit of 100,
                            // exactly 100 results sets MoreFilesAvailable even if nothing else
                            // remains.
                            if (issueListMessage.FileIssues.Count() >=
                                clientUISettings.NumberOfIssuesToDisplayInIssueList)
                            {
                                updateFileIssuesMessage.MoreFilesAvailable = true;
                            }
                            updateFileIssuesMessage.FilesWithIssues = new List<FileIssue>(issueListMessage.FileIssues);
                        }
                        else
                        {
                            // An empty list rather than null is sent when there are no issues.
                            updateFileIssuesMessage.FilesWithIssues = new List<FileIssue>();
                        }
                    }
                    else
                    {
                        method.Log(LogLevel.Warn, "Unable to get file issue list.", "MessageResponse = " + messageResponse.Information);
                        // On failure the known error from the request is replaced by this resource
                        // key.
                        updateFileIssuesMessage.ErrorMessage = "Misc_CatalogSync_FeatureUnavailable";
                    }
                }
                catch (System.Exception exception)
                {
                    method.LogException(LogLevel.Error, "Unexpected exception while getting issue file list.", exception);
                }

                // This is always sent, even after an exception, in which case the ui receives a
                // message with default values.
                _brain.InvokeAction(context, updateFileIssuesMessage);
            }
        }

        public void HandleResolveFileIssues(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging method = new MethodLogging(loggingContext, "CatalogHelper.HandleResolveFileIssues"))
            {
                var resolutionType = (FileIssueAction)JsonParser.GetEnum(data, "resolutionType", FileIssueAction.UndefinedAction);

                var issues = new List<FileIssueNumberAction>();

                var filesWithIssues = data["filesWithIssues"];
                if ((filesWithIssues != null) && (filesWithIssues.Type != JTokenType.Null))
                {
                    // Every entry gets the same resolutionType. The casts throw if the token is
                    // not an array of objects, and nothing here catches that, so the exception
                    // reaches the caller.
                    issues = ((JArray)filesWithIssues)
                        .Select(j => GetActionFromJson((JObject)j, resolutionType)).ToList();
                }

                // Nothing is sent to the service when no issues were supplied.
                if (issues.Count == 0)
                {
                    return;
                }

                FileIssueActionMessage fileIssueActionMessage = new FileIssueActionMessage(issues.ToArray());
                // No caller state is needed; the completion rereads the stored request instead.
                _brain.PerformIssueActions(loggingContext, fileIssueActionMessage, PerformIssueActionsCompleted, null);
            }
        }

        private void PerformIssueActionsCompleted(MessageResponse messageResponse, FileIssueActionMessage fileIssueActionMessage, FileIssueActionResultMessage fileIssueActionResultMessage, object userState)
        {
            LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "CatalogHelper.PerformIssueActionsCompleted");

            using (MethodLogging method = new MethodLogging(context, "CatalogHelper.PerformIssueActionsCompleted"))
            {
                try
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.Successful)
                    {
                        // The results text is only built when the method logs at Warn, so other
                        // levels skip the string work.
                        if (method.MethodLogLevel == LogLevel.Warn)
                        {
                            StringBuilder results = new StringBuilder();
                            foreach (IssueActionResult actionResult in fileIssueActionResultMessage.ActionResults)
                            {
                                results.Append(actionResult + "; ");
                            }
                            results.AppendLine();
                            method.Log(LogLevel.Warn, "File Issue Action Results:", results.ToString());
                        }

                        JObject lastFilesWithIssuesRequest;

                        lock (_filesWithIssuesRequestLockObject)
                        {
                            // The stored request is cloned under the lock so the error field added
                            // below goes only into this lookup. The stored request stays without
                            // an error, so the next refresh starts without one.
                            lastFilesWithIssuesRequest = (JObject)_lastFilesWithIssuesRequest?.DeepClone();
                        }

                        if (fileIssueActionResultMessage.ActionsPerformed == false)
                        {
                            lastFilesWithIssuesRequest["error"] = "ViewIssues_PerformActions_NotAllPerformed";
                        }
                        StartFileIssuesLookup(context, lastFilesWithIssuesRequest);
                    }
                    else
                    {
                        method.Log(LogLevel.Error, "Unable to Perform issue actions.", "MessageResponse = " + messageResponse.Information);
                    }
                }
                catch (System.Exception exception)
                {
                    method.LogException(LogLevel.Error, "Unexpected exception from PerformIssueActions", exception);
                }
            }
        }

        public static FileIssueNumberAction GetActionFromJson(JObject jObject,
            FileIssueAction action)
        {
            // A missing field becomes -1 and is passed on as -1.
            int fileLocationNumber = JsonParser.GetInt(jObject, "fileLocationNumber", -1);
            int issueNumber = JsonParser.GetInt(jObject, "issueNumber", -1);
            return new FileIssueNumberAction(issueNumber, fileLocationNumber, action);
        }
        #endregion

        #region Nested Classes
        
        /// <summary>
        /// This class provides a simple structure to cache breadcrumb information for a given Location.  This is meant
        /// to prevent the client from continuously asking the service the breadcrumbs for 'Root' and constantly 
        /// bothering the service.
        /// </summary>
        private class BreadCrumbCache
        {
            /// <summary>This syncronizes access to the data structures.</summary>
            private object lockObject = new object();

            /// <summary>This is the cache of breadcrumb lists indexed by locationNumber. </summary>
            private Dictionary<int,List<BreadCrumb>> _locationNumberIndexedBreadCrumbLists = new Dictionary<int, List<BreadCrumb>>();

            /// <summary>
            /// This gets the most appropriate BreadCrumb list given a specific location number.
            /// </summary>
            /// <param name="locationNumber">The locationNumber we need a breadcrumb list for.</param>
            /// <returns>A List of BreadCrumbs for the specified locationNumber.  If none found, returns an empty list.</returns>
            public List<BreadCrumb> Get(int locationNumber)
            {
                lock (lockObject)
                {
                    List<BreadCrumb> breadCrumbs = null;
                    // A miss returns a new empty list that is not stored, so Contains stays false
                    // for that number.
                    if (!_locationNumberIndexedBreadCrumbLists.TryGetValue(locationNumber, out breadCrumbs))
                    {
                        breadCrumbs = new List<BreadCrumb>();
                    }
                    return breadCrumbs;
                }
            }

            /// <summary>
            /// Places a breadCrumb list for a given locationNumber into the cache.
            /// </summary>
            /// <param name="locationNumber">The location number to associate</param>
            /// <param name="breadCrumbs">The breadCrumbs to associate with the location Number.</param>
            public void Put(int locationNumber, List<BreadCrumb> breadCrumbs)
            {
                lock (lockObject)
                {
                    // Instead of evicting single entries, the whole cache is dropped once it grows
                    // past 500. For example, with 501 entries the next Put clears everything and
                    // leaves 1 entry, so at most 501 lists are ever held.
                    if (_locationNumberIndexedBreadCrumbLists.Count > 500)
                    {
                        _locationNumberIndexedBreadCrumbLists.Clear();
                    }

                    _locationNumberIndexedBreadCrumbLists[locationNumber] = breadCrumbs;
                }
            }

            /// <summary>
            /// Can we fetch bread crumbs for a certain location in the cache?
            /// </summary>
            /// <param name="locationNumber">The location number whose breadcrumbs we are interested in viewing.</param>
            /// <returns>True if we have transversed been there before, False if this is new to us.</returns>
            public bool Contains(int locationNumber)
            {
                lock (lockObject)
                {
                    return _locationNumberIndexedBreadCrumbLists.ContainsKey(locationNumber);
                }
            }
        }

        /// <summary>
        /// This carries the settings and the known error from StartFileIssuesLookup to its
        /// completion.
        /// </summary>
        private class GetFileIssueListArgs
        {
            public ClientUISettings ClientUISettings { get; set; }
            public string KnownError { get; set; }
        }
        #endregion
    }
}
