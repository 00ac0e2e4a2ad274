/*
 * Connects the main window's page to the protection service: the page's requests arrive as the
 * Handle overrides, the service's change events arrive as the On overrides, and most of them are
 * passed straight on to state helpers that answer the page through messages. The helpers are built
 * in OnSetProtectionService and not in the constructor, so every member that forwards to a helper
 * needs that call to have run first. Three flows run in the brain itself as chains of asynchronous
 * callbacks: a forced scan, a check of a category's locations against the personal backup policy,
 * and a vault erase that is submitted, then committed, and can be cancelled through the stored job
 * id. Each callback creates its own logging context and answers the page with InvokeAction, on
 * failure as well as success. Dispose detaches the brain from the service and from its puppet.
 */
namespace ui.brain.Brains
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;
    using Dalvabex.API;
    using Dalvabex.Client.Infrastructure;
    using Dalvabex.Client.Infrastructure.Notifier;
    using Dalvabex.Client.Infrastructure.Policy;
    using Dalvabex.Client.Infrastructure.Policy.Helpers;
    using Dalvabex.Client.Infrastructure.ProtectionService;
    using Dalvabex.Client.Resources;
    using Dalvabex.Common.Infrastructure;
    using Dalvabex.Common.Infrastructure.Messaging;
    using Dalvabex.Common.Infrastructure.Messaging.Restore;
    using Newtonsoft.Json.Linq;
    using ui.brain.Helpers;
    using ui.brain.Messages;
    using ui.brain.StateHelpers;

    /// <summary>
    /// Brain of the main window: routes the page's calls and the protection service's events to the state helpers.
    /// </summary>
    [ComVisible(true)]
    public class MainBrain : BrainBase, IBrain, IDisposable
    {
        #region Private Variables

        /// <summary>
        /// Each helper field stays null until OnSetProtectionService assigns it; every method below
        /// that forwards to a helper depends on that assignment having happened.
        /// </summary>
        private CatalogHelper _catalogHelper;

        private ProtectionSetHelper _protectionSetHelper;

        private ConnectionProtectionStateHelper _connectionProtectionStateHelper;

        private AlertsStateHelper _alertsStateHelper;

        private InformationRequestHelper _informationRequestHelper;

        private RestoreStateHelper _restoreStateHelper;

        private RecentActivityStateHelper _recentActivityStateHelper;

        private CurrentActivityStateHelper _currentActivityStateHelper;

        private DeviceProvisionInfoStateHelper _deviceProvisionInfoStateHelper;

        /// <summary>
        /// Id of the vault erase job last submitted from this brain; Guid.Empty means there is no
        /// job to cancel. It is set as soon as a submit succeeds, before the commit, and cleared
        /// only when a cancel succeeds.
        /// </summary>
        private Guid _vaultEraseJobId = Guid.Empty;

        #endregion Private Variables

        #region Constructor

        /// <summary>
        /// Only hands its arguments to BrainBase; the helper fields are still null when the
        /// constructor returns.
        /// </summary>
        public MainBrain(LoggingContext loggingContext, ui.brain.ProtectionService.IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
        }

        /// <summary>
        /// Builds the state helpers; BrainBase calls this before it hands the brain to the protection service.
        /// </summary>
        /// <param name="loggingContext"> Logging Context </param>
        public override void OnSetProtectionService(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.OnSetProtectionService"))
            {
                // All helpers are built inside one try: if a constructor throws, the helpers
                // assigned before it stay set, the ones after it stay null, and the failure is
                // only logged at Critical.
                try
                {
                    this._catalogHelper = new CatalogHelper(loggingContext, this);
                    this._protectionSetHelper = new ProtectionSetHelper(loggingContext, this);
                    this._connectionProtectionStateHelper = new ConnectionProtectionStateHelper(loggingContext, this);
                    this._alertsStateHelper = new AlertsStateHelper(loggingContext, this);
                    this._informationRequestHelper = new InformationRequestHelper(loggingContext, this);
                    this._restoreStateHelper = new RestoreStateHelper(loggingContext, this);
                    this._recentActivityStateHelper = new RecentActivityStateHelper(loggingContext, this);
                    // Unlike the helpers above, the current-activity and device-provision helpers
                    // also receive the protection service itself, not just the brain.
                    this._currentActivityStateHelper = new CurrentActivityStateHelper(loggingContext, this, this._protectionService);
                    this._deviceProvisionInfoStateHelper = new DeviceProvisionInfoStateHelper(loggingContext, this, this._protectionService);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Critical, ex);
                }
            }
        }

        #endregion Constructor

        #region Properties
        public override string Page
        {
            get
            {
                // Example: with ApplicationLang "en" this gives "index.html#/home?lang=en". The
                // wrappers' PageUrl turns the part before '#' into a file URL and keeps everything
                // from '#' on as its fragment, so the page opens on its home route.
                return "index.html#/home?lang=" + this.ApplicationLang;
            }
        }
        #endregion Properties

        /// <summary>
        /// Handle main window loaded from UI: sends the state the home page shows first.
        /// </summary>
        /// <param name="loggingContext"> Logging Context </param>
        public override void HandleSetUiReady(LoggingContext loggingContext)
        {
            base.HandleSetUiReady(loggingContext);
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleSetUiReady"))
            {
                // Pushes the current state of each area to the newly loaded page: connectivity,
                // alert definitions, current activity, backup statistics, processing info, recent
                // activity, the policy and the provision info. All steps share one try, so an
                // exception in one step skips every step after it.
                try
                {
                    // Sends the service's connectivity status together with the vault server
                    // state, the same pair OnProtectionServiceConnectivityStatusChanged passes on
                    // later events.
                    this._connectionProtectionStateHelper.OnProtectionServiceConnectivityStatusChanged(loggingContext, this.ProtectionServiceConnectivityStatus, this.VaultServerState);
                    this._alertsStateHelper.OnNotificatonDefinitionsChanged(loggingContext, this.CurrentNotificationDefinitions);
                    // The current-activity helper is notified as if an event had arrived, then
                    // asked for its three separate updates.
                    this._currentActivityStateHelper.OnCurrentActivityChanged(loggingContext);
                    this._currentActivityStateHelper.UpdateCurrentActivity(loggingContext);
                    this._currentActivityStateHelper.UpdateBackupStats(loggingContext);
                    this._currentActivityStateHelper.UpdateProcessingInfo(loggingContext);
                    this._recentActivityStateHelper.OnNewActivity(loggingContext);
                    this._protectionSetHelper.GetPolicy(loggingContext);
                    this._deviceProvisionInfoStateHelper.GetProvisionInfo(loggingContext);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Critical, ex);
                }
            }
        }

        #region Front-end Messages

        public override void HandleStartScan(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleStartScan"))
            {
                try
                {
                    // The call is asynchronous: its outcome reaches ForceAScanCompleted, with no
                    // user state. Only an exception raised while making the call itself lands in
                    // the catch below.
                    this._protectionService.ForceAScanToBeScheduledImmediately(loggingContext, this.ForceAScanCompleted, null);
                }
                catch (Exception ex)
                {
                    // On this path nothing is sent to the page; only the callback sends the
                    // completion message.
                    methodLogging.LogException(LogLevel.Error, "Error forcing a scan.", ex);
                }
            }
        }

        private void ForceAScanCompleted(MessageResponse messageResponse, EmptyMessage input, SimpleStringMessage output, object userState)
        {
            // Callbacks receive no logging context from the caller, so each one creates its own
            // with the "[HybridAppCommunication]" tag.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.ForceAScanCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.ForceAScanCompleted"))
            {
                // A failed outcome is only logged as a warning; it does not change the message the
                // page receives.
                if (messageResponse.MessageOutcome != MessageOutcome.Success)
                {
                    methodLogging.Log(LogLevel.Warning, "ForceAScanToBeScheduledImmediately returned an error", "MessageOutcome = " + messageResponse.MessageOutcome);
                }

                // Sent whether the scan request succeeded or not, so the page learns in both cases
                // that the forced scan call has finished.
                this.InvokeAction(loggingContext, new CompleteForcedScanMessage());
            }
        }

        public override void HandleOpenSupport(LoggingContext loggingContext)
        {
            // The support address is read from the string resources and opened through the
            // BrainPuppet, not through the page.
            BrainPuppet.OpenSupport(loggingContext, ResourceHelper.GetResourceString(StringNames.DalvabexWebsiteUrl));
        }

        public override void HandleOpenAboutModal(LoggingContext loggingContext)
        {
            // Shows the modal and then requests the provision info again, the same request
            // HandleSetUiReady sends when the page loads.
            this._deviceProvisionInfoStateHelper.ShowAboutModal(loggingContext);
            this._deviceProvisionInfoStateHelper.GetProvisionInfo(loggingContext);
        }

        public override void HandleGetSettings(LoggingContext loggingContext)
        {
            // Settings go through the SettingsHelper property, not through one of the helpers
            // built in OnSetProtectionService.
            this.SettingsHelper.SendSettingsAndDefaults(loggingContext);
        }

        public override void HandleSaveSettings(LoggingContext loggingContext, JObject request)
        {
            this.SettingsHelper.HandleSaveSettings(loggingContext, request);
        }

        public override void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request)
        {
            // The page's JSON request is passed on as it is; reading its fields is left to the
            // helper.
            this._alertsStateHelper.HandleExecuteAlertCommand(loggingContext, request);
        }

        public override void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data)
        {
            this._recentActivityStateHelper.HandleGetRecentActivityDetails(loggingContext, data);
        }

        #endregion Front-end Messages

        #region Protect

        /// <summary>
        /// Category edits and deletions go to the protection set helper unchanged;
        /// HandleProtectAllDrivesForCategory builds its own request for the same
        /// HandleUpdateCategory.
        /// </summary>
        public override void HandleUpdateCategory(LoggingContext loggingContext, JObject data)
        {
            this._protectionSetHelper.HandleUpdateCategory(loggingContext, data);
        }

        public override void HandleDeleteCategory(LoggingContext loggingContext, JObject data)
        {
            this._protectionSetHelper.HandleDeleteCategory(loggingContext, data);
        }

        /// <summary>
        /// Protects all drives for the category: the category's locations become the all drives macro.
        /// </summary>
        public override void HandleProtectAllDrivesForCategory(LoggingContext loggingContext, string categoryName, string categoryExtensions, bool isInclusionRule)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleProtectAllDrivesForCategory"))
            {
                try
                {
                    // Builds a request in the JSON shape of a category update, so protecting all
                    // drives goes through HandleUpdateCategory like any edit coming from the page.
                    JObject data = new JObject();
                    data["categoryName"] = categoryName;
                    // The id is left empty; the name, rule type, extensions and locations come
                    // from the arguments, and the personal-scope flag from
                    // BackupPolicyConfiguration.IsCustomCategory.
                    data["categoryId"] = string.Empty;
                    data["isPersonalScopedCategory"] = BackupPolicyConfiguration.IsCustomCategory(categoryName);
                    // The rule type is written as the enum's name, so isInclusionRule true gives
                    // "Inclusion" and false gives "Exclusion".
                    data["type"] = (isInclusionRule ? ProtectSetType.Inclusion : ProtectSetType.Exclusion).ToString();
                    data["isActive"] = true;
                    data["extensions"] = new JArray(this.SplitExtensions(categoryExtensions));
                    // The single location is AllDrivesMacro, the same value ContainsLocation
                    // treats as containing every other path.
                    data["locations"] = new JArray(AllDrivesMacro);
                    this._protectionSetHelper.HandleUpdateCategory(loggingContext, data);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error protecting all drives for category.", ex);
                }
            }
        }

        /// <summary>
        /// Accepts three forms of extension list. Null, empty or whitespace gives an empty array.
        /// Text that starts with '[' after leading whitespace is parsed as a JSON array and each
        /// token turned to its string; text that is not valid JSON throws, and the caller logs it.
        /// Anything else is split on ',' and ';' and each piece trimmed: " .doc; .pdf,,.txt " gives
        /// ".doc", ".pdf", ".txt". A piece of only spaces, as in "a, ,b", is not dropped by
        /// RemoveEmptyEntries and becomes "" after Trim.
        /// </summary>
        private string[] SplitExtensions(string categoryExtensions)
        {
            if (string.IsNullOrWhiteSpace(categoryExtensions))
            {
                return new string[0];
            }

            if (categoryExtensions.TrimStart().StartsWith("["))
            {
                return JArray.Parse(categoryExtensions).Select(t => t.ToString()).ToArray();
            }

            return categoryExtensions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToArray();
        }

        /// <summary>
        /// Called by the folder browser with the folder chosen for a category.
        /// </summary>
        public override void OnFolderSelected(LoggingContext loggingContext, string selectedFolder, object categoryName, object categoryExtensions, object isInclusionRule)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.OnFolderSelected"))
            {
                try
                {
                    // Only a null or empty path is treated as a failure here; any other string
                    // goes to the page as it is.
                    if (string.IsNullOrEmpty(selectedFolder))
                    {
                        // The browser could not open or could not resolve the chosen folder.
                        this.InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_SelectFolderError_Message", selectedFolder));
                        return;
                    }

                    this.InvokeAction(loggingContext, new SelectFolderMessage(selectedFolder));
                }
                catch (Exception ex)
                {
                    // An exception is only logged; on that path the page receives neither message.
                    methodLogging.LogException(LogLevel.Error, "Error handling the selected folder.", ex);
                }
            }
        }

        /// <summary>
        /// Finds the locations of a category rule that clash with the opposite rule of the same category in the personal policy.
        /// </summary>
        public override void HandleValidateCategory(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleValidateCategory"))
            {
                try
                {
                    // The personal backup policy is fetched asynchronously. The page's request
                    // object travels as the user state, so ValidateCategoryPolicyCompleted reads
                    // the category name, rule type and locations from it.
                    this.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput("Policy", "PersonalBackup"), this.ValidateCategoryPolicyCompleted, data);
                }
                catch (Exception ex)
                {
                    // If making the fetch call throws, no ValidateCategoryMessage is sent, since
                    // only the callback sends one.
                    methodLogging.LogException(LogLevel.Error, "Error validating category.", ex);
                }
            }
        }

        private void ValidateCategoryPolicyCompleted(MessageResponse messageResponse, GetConfigurationInput input, GetConfigurationOutput output, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.ValidateCategoryPolicyCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.ValidateCategoryPolicyCompleted"))
            {
                // Created before the try, so a message is sent even when parsing or comparing
                // throws; it then holds whatever conflicts were found before the exception,
                // possibly none.
                ValidateCategoryMessage message = new ValidateCategoryMessage();
                try
                {
                    JObject data = (JObject)userState;
                    // Missing fields fall back to defaults: an empty category name, an inclusion
                    // rule and no locations. With no locations the loop below never runs and both
                    // conflict lists stay empty.
                    string categoryName = JsonParser.GetString(data, "categoryName", string.Empty);
                    bool isInclusionRule = (ProtectSetType)JsonParser.GetEnum(data, "type", ProtectSetType.Inclusion) == ProtectSetType.Inclusion;
                    JArray locations = data["locations"] as JArray ?? new JArray();

                    BackupPolicy policy = new BackupPolicy();
                    // When the call or the fetch status fails, checking goes on against a new,
                    // empty BackupPolicy instead of the stored one.
                    if (messageResponse.MessageOutcome == MessageOutcome.Success && output.Status == GetConfigurationStatus.Success)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(BackupPolicy));
                        using (StringReader reader = new StringReader(output.Configuration))
                        {
                            policy = serializer.Deserialize(reader) as BackupPolicy;
                        }
                    }

                    // The two flags go in swapped, !isInclusionRule then isInclusionRule, which
                    // selects the category's locations under the opposite rule kind from the one
                    // being edited.
                    ProtectionRules protectionRules = new ProtectionRules(loggingContext, policy, new FileCategories(policy.WellKnownCategories, true));
                    bool isActive;
                    IList<string> oppositeLocations = protectionRules.GetLocationsForSpecificCategory(categoryName, !isInclusionRule, isInclusionRule, out isActive);

                    foreach (string location in locations.Select(t => t.ToString()))
                    {
                        if (oppositeLocations.Any(o => SameLocation(o, location)))
                        {
                            message.FullConflictLocations.Add(location);
                        }
                        else if (oppositeLocations.Any(o => ContainsLocation(o, location) || ContainsLocation(location, o)))
                        {
                            message.PartialConflictLocations.Add(location);
                        }
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error validating category.", ex);
                }

                // Reached on every path through the callback, including a failed fetch and a
                // caught exception.
                this.InvokeAction(loggingContext, message);
            }
        }

        /// <summary>
        /// TrimEnd removes every trailing '/' and '\' before the case-insensitive compare, so
        /// "C:\Docs\\" equals "c:\docs". Separators inside the path are not normalised, so
        /// "C:\Docs" and "C:/Docs" differ.
        /// </summary>
        private static bool SameLocation(string first, string second)
        {
            return string.Equals(first.TrimEnd('/', '\\'), second.TrimEnd('/', '\\'), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// AllDrivesMacro as the parent contains any child. Otherwise the child must start with the
        /// parent, trailing separators trimmed, followed directly by '/' or '\', ignoring case:
        /// "C:\a" contains "c:\A\b" but neither "C:\ab" nor "C:\a" itself, since equal paths are
        /// left to SameLocation.
        /// </summary>
        private static bool ContainsLocation(string parent, string child)
        {
            if (parent == AllDrivesMacro)
            {
                return true;
            }

            string parentPath = parent.TrimEnd('/', '\\');
            return child.StartsWith(parentPath + "/", StringComparison.InvariantCultureIgnoreCase) || child.StartsWith(parentPath + "\\", StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion Protect

        #region Restore and Search

        public override void HandleInitiateRestorePathLookup(LoggingContext loggingContext, JObject data)
        {
            // This region only forwards: folder browsing, search and file issues go to the catalog
            // helper, the restorability check to the information request helper, and restore jobs
            // to the restore state helper.
            this._catalogHelper.LoadCatalogInformationForFolder(loggingContext, data);
        }

        public override void HandleInitiateRestorePathSearch(LoggingContext loggingContext, JObject request)
        {
            this._catalogHelper.LoadSearchResults(loggingContext, request);
        }

        public override void HandleInitiateConfirmRestorability(LoggingContext loggingContext)
        {
            this._informationRequestHelper.HandleInitiateConfirmRestorability(loggingContext);
        }

        public override void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder)
        {
            this._restoreStateHelper.OnRestoreLocationSelected(loggingContext, selectedFolder);
        }

        public override void HandleCreateRestoreJob(LoggingContext loggingContext, JObject request)
        {
            this._restoreStateHelper.HandleCreateRestoreJob(loggingContext, request);
        }

        public override void HandleStartRestore(LoggingContext loggingContext, JObject data)
        {
            this._restoreStateHelper.HandleStartRestore(loggingContext, data);
        }

        public override void HandleCancelRestoreSubmission(LoggingContext loggingContext)
        {
            this._restoreStateHelper.HandleCancelRestoreSubmission(loggingContext);
        }

        public override void HandleCancelRestoreJob(LoggingContext loggingContext)
        {
            this._restoreStateHelper.HandleCancelRestoreJob(loggingContext);
        }

        public override void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request)
        {
            this._catalogHelper.HandleInitiateFileIssuesLookup(loggingContext, request);
        }

        public override void HandleResolveFileIssues(LoggingContext loggingContext, JObject data)
        {
            this._catalogHelper.HandleResolveFileIssues(loggingContext, data);
        }

        #endregion Restore and Search

        #region Vault Erase

        /// <summary>
        /// Submits and commits a vault erase job for the catalog locations chosen on the page.
        /// </summary>
        public override void HandleInitiateVaultErase(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleInitiateVaultErase"))
            {
                try
                {
                    // The checks run in this order and only the first that applies is reported:
                    // catalog sync in progress, an erase already processing, a restore running (a
                    // non-empty CurrentlyRestoringJobId), then a vault that is offline. A job is
                    // submitted only when none of them applies.
                    if (ConnectionProtectionStateHelper.CatalogSyncIsHappening(loggingContext, this.DeviceLevelIssues))
                    {
                        this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.CatalogSyncing);
                    }
                    else if (this.VaultEraseProcessingState == ProcessingState.Processing)
                    {
                        this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.CurrentlyVaultErasing);
                    }
                    else if (this.CurrentActivity.CurrentlyRestoringJobId != Guid.Empty)
                    {
                        this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.CurrentlyRestoring);
                    }
                    else if (!this._protectionService.VaultIsOnline)
                    {
                        this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.VaultIsOffline);
                    }
                    else
                    {
                        CatalogLocation firstCatalogLocation;
                        int catalogLocationCount;
                        // Parse also reports how many catalog locations were chosen; a count of
                        // zero or below is answered as a submission error without contacting the
                        // service.
                        RestoreSet eraseSet = RestoreSet.Parse(loggingContext, data, out firstCatalogLocation, out catalogLocationCount);
                        if (catalogLocationCount <= 0)
                        {
                            this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.SubmissionError);
                            return;
                        }

                        // The request carries the parsed location selection and the client's owner
                        // name, plus the set's restore time and deleted-files flag copied below.
                        RestoreOrVaultEraseRequest vaultEraseRequest = new RestoreOrVaultEraseRequest(eraseSet.LocationSpaceSelection, DalvabexClient.GetOwnerName());
                        vaultEraseRequest.RestoreTimeUtc = eraseSet.RestoreTimeUtc;
                        vaultEraseRequest.IncludeDeletedFiles = eraseSet.IncludeDeletedFiles;
                        // Submitting is the first of two steps: SubmitVaultEraseRequestCompleted
                        // commits the job, and the page is told JobSubmitted only after the commit
                        // succeeds.
                        this.SubmitVaultEraseRequest(loggingContext, vaultEraseRequest, this.SubmitVaultEraseRequestCompleted, null);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error initiating vault erase.", ex);
                    // An exception still sends a result, so the page gets an answer on this path
                    // too.
                    this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.SubmissionError);
                }
            }
        }

        private void SubmitVaultEraseRequestCompleted(MessageResponse messageResponse, RestoreOrVaultEraseRequest vaultEraseRequest, SubmissionResult submissionResult, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.SubmitVaultEraseRequestCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.SubmitVaultEraseRequestCompleted"))
            {
                try
                {
                    // Treated as a failure when the call failed, no result came back, or the
                    // result reports no success; the page is answered and no commit is attempted.
                    if (messageResponse.MessageOutcome != MessageOutcome.Success || submissionResult == null || !submissionResult.Success)
                    {
                        methodLogging.Log(LogLevel.Error, "SubmitVaultEraseRequest returned with an error.", "MessageOutcome = " + messageResponse.MessageOutcome);
                        // A FailureInvalid outcome is reported as CatalogSyncing, the same answer
                        // the catalog sync check in HandleInitiateVaultErase gives; every other
                        // failure is a SubmissionError.
                        this.SendStartVaultEraseResult(loggingContext, messageResponse.MessageOutcome == MessageOutcome.FailureInvalid ? StartVaultEraseResultType.CatalogSyncing : StartVaultEraseResultType.SubmissionError);
                        return;
                    }

                    // The job id is stored before the commit, so HandleCancelVaultErase can target
                    // the job while the commit is still pending or after it fails.
                    this._vaultEraseJobId = submissionResult.JobId;
                    this.CommitJobForProcessing(loggingContext, new IdentityMessage(submissionResult.JobId), this.CommitVaultEraseJobCompleted, null);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Exception while processing a submit vault erase request completed message.", ex);
                    this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.SubmissionError);
                }
            }
        }

        private void CommitVaultEraseJobCompleted(MessageResponse messageResponse, IdentityMessage jobIdentity, SimpleStringMessage simpleMessage, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.CommitVaultEraseJobCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.CommitVaultEraseJobCompleted"))
            {
                // Success needs all three: a successful call, a reply, and a reply marked
                // successful. A failed commit is reported as SubmissionError and leaves
                // _vaultEraseJobId set.
                if (messageResponse.MessageOutcome == MessageOutcome.Success && simpleMessage != null && simpleMessage.Success)
                {
                    this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.JobSubmitted);
                }
                else
                {
                    methodLogging.Log(LogLevel.Error, "CommitJobForProcessing returned with an error.", "MessageOutcome = " + messageResponse.MessageOutcome);
                    this.SendStartVaultEraseResult(loggingContext, StartVaultEraseResultType.SubmissionError);
                }
            }
        }

        private void SendStartVaultEraseResult(LoggingContext loggingContext, StartVaultEraseResultType resultType)
        {
            // Every start-erase answer to the page, success or failure, goes out through this one
            // message type carrying the result kind.
            this.InvokeAction(loggingContext, new SetStartVaultEraseResultMessage() { ResultType = resultType });
        }

        public override void HandleCancelVaultErase(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.HandleCancelVaultErase"))
            {
                try
                {
                    // The field is read once into a local, so the check and the cancel request use
                    // the same id.
                    Guid jobId = this._vaultEraseJobId;
                    // With no stored job the method returns without sending anything to the page.
                    if (jobId == Guid.Empty)
                    {
                        return;
                    }

                    this.CancelJob(loggingContext, new IdentityMessage(jobId), this.CancelVaultEraseCompleted, null);
                }
                catch (Exception ex)
                {
                    // Failures to make the cancel call are only logged; the page is not told about
                    // them.
                    methodLogging.LogException(LogLevel.Error, "Error cancelling vault erase.", ex);
                }
            }
        }

        private void CancelVaultEraseCompleted(MessageResponse messageResponse, IdentityMessage jobIdentity, SimpleStringMessage simpleMessage, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.CancelVaultEraseCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.CancelVaultEraseCompleted"))
            {
                // On failure the stored id is kept, so a later cancel can target the same job
                // again.
                if (messageResponse.MessageOutcome != MessageOutcome.Success)
                {
                    methodLogging.Log(LogLevel.Warning, "CancelJob returned with an error.", "MessageOutcome = " + messageResponse.MessageOutcome);
                }
                else
                {
                    this._vaultEraseJobId = Guid.Empty;
                }
                // Sent after success and failure alike: a new erase is allowed only when the
                // service no longer reports vault erase processing.
                this.InvokeAction(loggingContext, new SetAllowVaultEraseMessage() { Allowed = this.VaultEraseProcessingState != ProcessingState.Processing });
            }
        }

        public override void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext, VaultEraseProcessingInformation vaultEraseProcessingInformation)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "MainBrain.OnVaultEraseProcessingInformationChanged"))
            {
                try
                {
                    // Two flags are derived while erase processing is reported: initializing when
                    // there are zero files to erase, and erasing while fewer files are erased than
                    // are to be erased. Examples: processing at 0 of 0 gives initializing and
                    // Allowed false; 40 of 100 gives erasing and Allowed false; 100 of 100 gives
                    // neither, so Allowed is true. When not processing, both flags are false and
                    // Allowed is true whatever the counts.
                    bool processing = this.VaultEraseProcessingState == ProcessingState.Processing;
                    bool initializing = processing && vaultEraseProcessingInformation.NumberOfFilesToErase == 0;
                    bool erasing = processing && vaultEraseProcessingInformation.NumberOfFilesErased < vaultEraseProcessingInformation.NumberOfFilesToErase;
                    // Progress is sent first, then whether a new erase may be started; both go out
                    // on every change.
                    this.InvokeAction(loggingContext, new UpdateVaultEraseProgressMessage()
                    {
                        IsInitializing = initializing,
                        NumberOfFilesErased = vaultEraseProcessingInformation.NumberOfFilesErased,
                        NumberOfFilesToErase = vaultEraseProcessingInformation.NumberOfFilesToErase
                    });
                    this.InvokeAction(loggingContext, new SetAllowVaultEraseMessage() { Allowed = !initializing && !erasing });
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnVaultEraseProcessingInformationChanged", ex);
                }
            }
        }

        #endregion Vault Erase

        #region Protection Service Event Handlers

        /// <summary>
        /// Service events fan out to the helpers that show the affected state. Where one event
        /// reaches several helpers they are called in the order written, with no try, so an
        /// exception thrown by one skips the ones after it.
        /// </summary>
        public override void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
        {
            this._currentActivityStateHelper.OnCatalogSummaryChanged(loggingContext, catalogSummary);
            this._alertsStateHelper.OnCatalogSummaryChanged(loggingContext, catalogSummary);
        }

        /// <summary>
        /// Only the logging context is passed on; the helper is not given the ClientCodeUpdate.
        /// </summary>
        public override void OnClientCodeUpdateChanged(LoggingContext loggingContext, ClientCodeUpdate clientCodeUpdate)
        {
            this._alertsStateHelper.OnClientCodeUpdateChanged(loggingContext);
        }

        public override void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity)
        {
            // The restore helper is the only one here that receives the CurrentActivity object;
            // the other two are just notified.
            this._restoreStateHelper.OnCurrentActivityChanged(loggingContext, currentActivity);
            this._currentActivityStateHelper.OnCurrentActivityChanged(loggingContext);
            this._recentActivityStateHelper.OnCurrentActivityChanged(loggingContext);
        }

        public override void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext, FileProcessingInformation currentFileProcessingInformation)
        {
            this._currentActivityStateHelper.OnCurrentFileBeingProcessedChanged(loggingContext);
        }

        public override void OnCurrentMessageSummaryChanged(LoggingContext loggingContext)
        {
            this._alertsStateHelper.OnCurrentMessageSummaryChanged(loggingContext);
        }

        public override void OnCurrentUserNotificationEvents(LoggingContext loggingContext, UserNotificationEventType eventType)
        {
            this._alertsStateHelper.OnCurrentUserNotificationEvents(loggingContext);
        }

        public override void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext, RestoreFileProcessingInformation restoreFileProcessingInformation)
        {
            this._restoreStateHelper.OnCurrentRestoreFileBeingProcessedChanged(loggingContext);
        }

        public override void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues)
        {
            // The connection helper receives the new issues object; the alerts helper is only
            // notified.
            this._connectionProtectionStateHelper.OnDeviceLevelIssuesChanged(loggingContext, deviceLevelIssues);
            this._alertsStateHelper.OnDeviceLevelIssuesChanged(loggingContext);
        }

        public override void OnDeviceIdChanged(LoggingContext loggingContext, object sender, EventArgs e)
        {
            this._alertsStateHelper.OnDeviceIdChanged(loggingContext);
        }

        public override void OnDownloadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation downloadProcessingInformation)
        {
            this._restoreStateHelper.OnDownloadProcessingInformationChanged(loggingContext);
        }

        public override void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            this._currentActivityStateHelper.OnFileProcessingStateChanged(loggingContext, currentState, previousState);
        }

        /// <summary>
        /// The new count goes to the current-activity helper only; the connection helper is just
        /// notified.
        /// </summary>
        public override void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount)
        {
            this._connectionProtectionStateHelper.OnFilesRequiringProcessingCountChanged(loggingContext);
            this._currentActivityStateHelper.OnFilesRequiringProcessingCountChanged(loggingContext, currentCount);
        }

        public override void OnIssueSummaryChanged(LoggingContext loggingContext, IssueSummary issueSummary)
        {
            this._alertsStateHelper.OnIssueSummaryChanged(loggingContext);
        }

        public override void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation)
        {
            this._restoreStateHelper.OnJobInformationEvent(loggingContext, eventInformation);
        }

        public override void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext, DateTime dateTime)
        {
            this._connectionProtectionStateHelper.OnLastCompleteBackupTimeChanged(loggingContext);
        }

        public override void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState currentState, LocalDeviceState previousState)
        {
            this._connectionProtectionStateHelper.OnLocalDeviceStateChanged(loggingContext, currentState);
        }

        public override void OnNewActivity(LoggingContext loggingContext, ActivityType activityType)
        {
            this._recentActivityStateHelper.OnNewActivity(loggingContext);
        }

        public override void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition)
        {
            this._alertsStateHelper.OnNotificatonDefinitionsChanged(loggingContext, contextMenuDefinition);
        }

        /// <summary>
        /// All four event arguments, the user state included, go to the alerts helper; the
        /// current-activity helper is only notified.
        /// </summary>
        public override void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState)
        {
            this._alertsStateHelper.OnProcessPolicySetChange(loggingContext, updated, userPolicySettingsList, userState);
            this._currentActivityStateHelper.OnProcessPolicySetChange(loggingContext);
        }

        public override void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus)
        {
            // The vault server state is read from the brain at the time of the event and sent
            // along with the new connectivity status.
            this._connectionProtectionStateHelper.OnProtectionServiceConnectivityStatusChanged(loggingContext, connectivityStatus, this.VaultServerState);
        }

        public override void OnRestoreProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            this._restoreStateHelper.OnRestoreProcessingStateChanged(loggingContext);
        }

        public override void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext)
        {
            this._currentActivityStateHelper.OnScannerContextChanged(loggingContext, scannerContext);
        }

        public override void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            this._currentActivityStateHelper.OnScannerProcessingStateChanged(loggingContext, currentState, previousState);
        }

        public override void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation)
        {
            this._connectionProtectionStateHelper.OnUploadProcessingInformationChanged(loggingContext);
            this._currentActivityStateHelper.OnUploadProcessingInformationChanged(loggingContext, uploadProcessingInformation);
        }

        public override void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState, VaultServerState previousState)
        {
            // Only the new state is passed on to the connection helper.
            this._connectionProtectionStateHelper.OnVaultServerStateChanged(loggingContext, currentState);
        }

        public override void OnVaultServerStateMessageChanged(LoggingContext loggingContext, string currentMessage, string previousMessage)
        {
            this._alertsStateHelper.OnVaultServerStateMessageChanged(loggingContext);
        }

        public override void OnDisplayHybridPolicyMessageChanged(LoggingContext loggingContext)
        {
            this._alertsStateHelper.OnDisplayHybridPolicyMessageChanged(loggingContext);
        }

        public override void RefreshPolicies(LoggingContext loggingContext)
        {
            // Requests the policy again, the same request HandleSetUiReady makes when the page
            // loads.
            this._protectionSetHelper.GetPolicy(loggingContext);
        }

        #endregion Protection Service Event Handlers

        /// <summary>
        /// Detaches the brain from the protection service and from its window.
        /// Explicit, so that the page cannot call it by name.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Dispose receives no logging context, so the default context is used.
            using (MethodLogging methodLogging = new MethodLogging(LoggingContext.DefaultContext, "MainBrain.Dispose"))
            {
                try
                {
                    // The null-conditional call allows a brain that never got a protection
                    // service. Clearing BrainPuppet detaches the window side. Exceptions from
                    // either step are logged at Warning and not rethrown, so Dispose does not
                    // throw them.
                    this._protectionService?.SetBrain(null);
                    this.BrainPuppet = null;
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
            }
        }
    }
}
