using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Policy.Helpers;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Policy;
using ui.brain.Brains;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    #region ConnectionProtectionStateHelper

    /// <summary>
    /// Class that helps update the connectivity and protection status.
    /// </summary>
    public class ConnectionProtectionStateHelper
    {
        #region Constants

        /// <summary>
        /// IssueType value that marks a catalog sync. Its InfoLong1 carries the flag bits below.
        /// Any issue of this type counts as a sync in progress, whatever its flags.
        /// </summary>
        private const long CatalogSyncFlagsIssueType = 2048;
        private const long CatalogServerFailedToGenerateDownloadFlag = 16;
        private const long CatalogSyncNeedToResetFlag = 32;
        /// <summary>
        /// Each flag is a single bit tested with a mask. 16 and 32 are bits 4 and 5, and 16777216
        /// through 134217728 are bits 24 to 27. For example, InfoLong1 = 134217760 (134217728 + 32)
        /// shows the catalog-sync reset status with the finalizing explanation.
        /// </summary>
        private const long CatalogServerReadyForDownloadFlag = 16777216;
        private const long CatalogSyncMergedFlag = 33554432;
        private const long CatalogSyncDownloadedFlag = 67108864;
        private const long CatalogSyncFinalizingFlag = 134217728;

        #endregion

        #region Member Variables

        private readonly BrainBase _brain;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to postpone the update protection status UI logic.
        /// </summary>
        /// <value>
        /// <c>true</c> if the update protection status UI logic is to be postponed; otherwise, <c>false</c>.
        /// </value>
        public bool PostponeUpdateProtectionStatusUILogic { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor, used to initialize the state helper.
        /// </summary>
        public ConnectionProtectionStateHelper(LoggingContext loggingContext, BrainBase brain)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.ConnectionProtectionStateHelper"))
            {
                try
                {

                    _brain = brain;

                    Enabled = true;
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Handled, ex);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends the message.
        /// </summary>
        public void SendMessage(LoggingContext loggingContext)
        {
            // The message is built and handed to the brain while the lock is held, so it is a
            // consistent snapshot of all fields.
            using (var lockObj = new LockedState())
            {
                _brain.InvokeAction(loggingContext,
                lockObj.GetMessage(_brain.ProtectionServiceConnectivityStatus));
            }
        }

        /// <summary>
        /// Called when the local device state has changed, so the connection/protection status can be updated accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        /// <param name="currentState">The current state.</param>
        public void OnLocalDeviceStateChanged(LoggingContext loggingContext,
            LocalDeviceState currentState)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.OnLocalDeviceStateChanged"))
            {
                try
                {
                    using (var lockObj = new LockedState())
                    {
                        switch (currentState)
                        {
                            // Activation only re-shows the connection and starts a normal refresh.
                            // It returns before the shared tail below, so no error texts are set.
                            case LocalDeviceState.ADSActivated:
                                lockObj.Connection.Visible = true;
                                InitiateUpdateProtectionStatusUI(loggingContext);
                                return;
                            case LocalDeviceState.ADSCancelled:
                                lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatusCancelled";
                                lockObj.ProtectionExplanation.StringName = "MainStatus_TopStatus_ProtectionExplanation_ContactAdmin";
                                lockObj.ProtectionIcon.StringName = "RedX_16x16";
                                break;
                            case LocalDeviceState.ADSSuspended:
                                lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatusSuspended";
                                lockObj.ProtectionExplanation.StringName = "MainStatus_TopStatus_ProtectionExplanation_ContactAdmin";
                                lockObj.ProtectionIcon.StringName = "Warning_16x16";
                                break;
                            // Only the icon changes here. The protection and explanation texts
                            // keep whatever they held before.
                            case LocalDeviceState.ADSDeactivated:
                                lockObj.ProtectionIcon.StringName = "RedX_16x16";
                                break;
                            case LocalDeviceState.ADSReset:
                            case LocalDeviceState.FraudConfirmed:
                                lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatusReset";
                                lockObj.ProtectionExplanation.StringName = "MainStatus_TopStatus_ProtectionExplanation_Reinstall";
                                lockObj.ProtectionIcon.StringName = "RedX_16x16";
                                break;
                            // Not-activated and any unlisted state return without changing or
                            // sending anything.
                            default:
                            case LocalDeviceState.ADSNotActivated:
                                return;
                        }
                        // This tail is shared by the cancelled, suspended, deactivated, reset and
                        // fraud cases. It hides the connection, shows the explanation and blocks
                        // protect tasks.
                        lockObj.Connection.Visible = false;
                        lockObj.ProtectionExplanation.Visible = true;
                        lockObj.ProtectionErrorMessage = "MainNavButton_ProtectTaskUnavailable_DeviceNotActivated"; //i.e. Cannot perform this task while the device is not activated
                        SendMessage(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Handled, ex);
                }
            }
        }

        /// <summary>
        /// Called when the protection service connectivity status has changed, so the
        /// connection/protection status can be updated accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext,
            MessageConnectivityStatus connectivityStatus, VaultServerState vaultServerState)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.OnProtectionServiceConnectivityStatusChanged"))
            {
                try
                {
                    using (var lockObj = new LockedState())
                    {
                        // Any status other than state-known is treated as disconnected from the
                        // protection service.
                        if (connectivityStatus == MessageConnectivityStatus.ProtectionServiceStateKnown)
                        {
                            // During a catalog sync the sync texts are kept, and only the current
                            // state is resent below.
                            if (!CatalogSyncIsHappening(loggingContext, _brain.DeviceLevelIssues))
                            {
                                // These are cleared before the refresh so that error texts from a
                                // previous disconnect or device state do not linger.
                                lockObj.ProtectionExplanation.StringName = string.Empty;
                                lockObj.ProtectionErrorMessage = string.Empty;
                                InitiateUpdateProtectionStatusUI(loggingContext);
                                UpdateServerStatusUI(loggingContext, vaultServerState);
                            }
                        }
                        else
                        {
                            lockObj.Protection.StringName = "MainStatus_ProtectionStatus_Error";
                            lockObj.ProtectionIcon.StringName = "RedX_16x16";
                            lockObj.ProtectionExplanation.StringName = "MainStatus_ProtectionStatusExplanation_ServiceNotConnected";
                            lockObj.ProtectionExplanation.Visible = true;
                            // Only the connection text changes here, so its visibility stays as it
                            // was.
                            lockObj.Connection.StringName = "MainStatus_VaultStatus_Offline";
                        }
                        SendMessage(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Handled, ex);
                }
            }
        }

        /// <summary>
        /// Called when the vault server status has changed, so the connection/protection status can
        /// be updated accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        /// <param name="currentState">The current state.</param>
        public void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState)
        {
            // The lock is held across the update and the send, so no other thread can change the
            // state in between. This method has no try/catch, so an exception from either call
            // reaches the caller.
            using (new LockedState())
            {
                UpdateServerStatusUI(loggingContext, currentState);
                SendMessage(loggingContext);
            }
        }

        /// <summary>
        /// Called when the upload processing information has changed. This typically indicates that
        /// some normal protection processing is occurring, so the connection/protection status needs
        /// to be updated accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void OnUploadProcessingInformationChanged(LoggingContext loggingContext)
        {
            InitiateUpdateProtectionStatusUI(loggingContext);
        }

        /// <summary>
        /// Called when the last complete backup time has changed. That value is used ot  help
        /// determine the protection level, so the connection/protection status needs to be updated
        /// accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext)
        {
            InitiateUpdateProtectionStatusUI(loggingContext);
        }

        /// <summary>
        /// Called when the files requiring processing have changed. This count is used to help
        /// determine whether normal processing may be occurring, so the connection/protection
        /// status needs to be updated accordingly.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext)
        {
            InitiateUpdateProtectionStatusUI(loggingContext);
        }

        /// <summary>
        /// Called when the device level issues have changed.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.OnDeviceLevelIssuesChanged"))
            {
                try
                {
                    using (var lockObj = new LockedState())
                    {
                        // Check to see if Catalog is replaying.
                        var bIssueFound = false;
                        if (deviceLevelIssues != null && deviceLevelIssues.Issues != null)
                        {
                            foreach (var item in deviceLevelIssues.Issues)
                            {
                                // Only the first catalog-sync issue in the list is shown, because
                                // the break below skips any later ones.
                                if ((long)item.IssueType == CatalogSyncFlagsIssueType)
                                {
                                    // Status priority: the reset bit wins over the server-failure
                                    // bit, and the general text is used when neither is set.
                                    if ((item.InfoLong1 & CatalogSyncNeedToResetFlag) == CatalogSyncNeedToResetFlag)
                                    {
                                        lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatus_CatalogSync_Reset";
                                    }
                                    else if ((item.InfoLong1 & CatalogServerFailedToGenerateDownloadFlag) == CatalogServerFailedToGenerateDownloadFlag)
                                    {
                                        lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatus_CatalogSync_Server";
                                    }
                                    else
                                    {
                                        lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatus_CatalogSync_general";
                                    }
                                    lockObj.ProtectionExplanation.Visible = true;
                                    // Explanation priority runs from the latest stage down:
                                    // finalizing, downloaded, merged, ready for download, then the
                                    // initial download text. Downloaded and ready-for-download
                                    // share the same string.
                                    if ((item.InfoLong1 & CatalogSyncFinalizingFlag) == CatalogSyncFinalizingFlag)
                                    {
                                        lockObj.ProtectionExplanation.StringName = "MainStatus_Notifications_CatalogSync_Finalize";
                                    }
                                    else if ((item.InfoLong1 & CatalogSyncDownloadedFlag) == CatalogSyncDownloadedFlag)
                                    {
                                        lockObj.ProtectionExplanation.StringName = "MainStatus_Notifications_CatalogSync_Downloading";
                                    }
                                    else if ((item.InfoLong1 & CatalogSyncMergedFlag) == CatalogSyncMergedFlag)
                                    {
                                        lockObj.ProtectionExplanation.StringName = "MainStatus_Notifications_CatalogSync_Merging";
                                    }
                                    else if ((item.InfoLong1 & CatalogServerReadyForDownloadFlag) == CatalogServerReadyForDownloadFlag)
                                    {
                                        lockObj.ProtectionExplanation.StringName = "MainStatus_Notifications_CatalogSync_Downloading";
                                    }
                                    else
                                    {
                                        lockObj.ProtectionExplanation.StringName = "MainStatus_Notifications_CatalogSync_InitDownload";
                                    }
                                    lockObj.ProtectionIcon.StringName = "Spinner";
                                    lockObj.ProtectionErrorMessage = "MainNavButton_ProtectTaskUnavailable_CatalogSync";
                                    SendMessage(loggingContext);
                                    bIssueFound = true;
                                    break;
                                }
                            }
                        }
                        // With no catalog-sync issue, the normal protection status is rebuilt.
                        // This is what replaces the sync texts once the issue is gone.
                        if (!bIssueFound)
                        {
                            InitiateUpdateProtectionStatusUI(loggingContext);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Unhandled, "Unexpected exception in ConnectionProtectionStateHelper.OnDeviceLevelIssuesChanged", ex);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Updates the server status portion of the UI.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        /// <param name="currentState">The current state.</param>
        public void UpdateServerStatusUI(LoggingContext loggingContext, VaultServerState currentState)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.UpdateServerStatusUI"))
            {
                try
                {
                    // Only the connection text changes here and nothing is sent, so callers must
                    // call SendMessage afterwards.
                    using (var lockObj = new LockedState())
                        switch (currentState)
                        {
                            // NotReady still counts as online. Any server state not listed here
                            // falls to offline.
                            case VaultServerState.Responsive:
                            case VaultServerState.Ready:
                            case VaultServerState.NotReady:
                                lockObj.Connection.StringName = "MainStatus_VaultStatus_Online";
                                break;
                            default:
                                lockObj.Connection.StringName = "MainStatus_VaultStatus_Offline";
                                break;
                        }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Handled, ex);
                }
            }
        }

        /// <summary>
        /// Initiates the update of the protection status UI.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void InitiateUpdateProtectionStatusUI(LoggingContext loggingContext)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.InitiateUpdateProtectionStatusUI"))
            {
                try
                {
                    // Returning while a catalog sync is listed keeps the sync status written by
                    // OnDeviceLevelIssuesChanged from being overwritten by the normal status.
                    // While postponed, nothing is refreshed until a later call finds the flag
                    // cleared.
                    if (PostponeUpdateProtectionStatusUILogic || CatalogSyncIsHappening(loggingContext, _brain.DeviceLevelIssues))
                    {
                        return;
                    }

                    // Refresh the user policy settings; the handler receives the result.
                    UserPolicySettings.RefreshInstance(loggingContext,
                        RefreshUserPolicySettingListHandler, null);
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Handled, ex);
                }
            }
        }

        /// <summary>
        /// Handle refreshed listing.
        /// </summary>
        /// <param name="updated">if set to <c>true</c> no update is required.</param>
        /// <param name="userPolicySettingsList">The user policy settings list.</param>
        /// <param name="userState">State of the user.</param>
        private void RefreshUserPolicySettingListHandler(bool updated,
            UserPolicySettingList userPolicySettingsList, object userState)
        {
            // The handler builds its own logging context because the callback signature provides
            // none.
            LoggingContext lc = new LoggingContext(true, "[HybridAppCommunication]", "Refresh User Policy Setting List Handler");
            using (var ml = new MethodLogging(lc, "ConnectionProtectionStateHelper.RefreshUserPolicySettingListHandler"))
            {
                try
                {
                    using (var lockObj = new LockedState())
                    {
                        // A null list leaves the cached policy flags as they were, but the status
                        // is still finalized below.
                        if (userPolicySettingsList != null)
                        {
                            bool brainPolicyValueChanged = false; // For delayed reporting purposes

                            var managedPolicyMode = userPolicySettingsList.GetUserPolicySetting(
                                UserPolicySettingNames.ModifiableManagedPolicyMode);
                            bool hybridManagedPolicy = ((managedPolicyMode != null) && (managedPolicyMode.BooleanRuntimeSetting));
                            var selfManagedPolicy = userPolicySettingsList.GetUserPolicySetting(
                                UserPolicySettingNames.ModifiableSelfManagedPolicy);
                            // Self-managed wins when the setting exists and its runtime value is
                            // false, even if the hybrid setting is also on. A missing setting
                            // never selects self-managed.
                            if ((selfManagedPolicy != null) && (!selfManagedPolicy.BooleanRuntimeSetting))
                            {
                                // Only a switch from hybrid to self-managed raises the changed
                                // flag. Every other transition passes false.
                                if (lockObj.HybridManagedPolicy)
                                {
                                    // Something was hybrid, now it's self managed
                                    brainPolicyValueChanged = true;
                                }
                                lockObj.SelfManagedPolicy = true;
                                lockObj.HybridManagedPolicy = false;
                                // The completion handler takes the shared lock again. If it runs
                                // on another thread, it waits until this handler has released the
                                // lock.
                                _brain.GetUserPolicyConfiguration(LoggingContext.DefaultContext, new GetConfigurationInput("Policy", "PersonalBackup"), GetPersonalPolicyCompleted, null); // This will in time update the protection set properly
                            }
                            else if (hybridManagedPolicy)
                            {
                                lockObj.SelfManagedPolicy = false;
                                lockObj.HybridManagedPolicy = true;
                            }
                            else // Center managed
                            {
                                lockObj.SelfManagedPolicy = false;
                                lockObj.HybridManagedPolicy = false;
                            }
                            // The first argument is true for hybrid and center-managed modes and
                            // false only for self-managed.
                            _brain.UpdatePolicy(lc, !lockObj.SelfManagedPolicy, hybridManagedPolicy, brainPolicyValueChanged);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
                // This runs outside the try, so the status is finalized even when reading the
                // policy list threw. In self-managed mode this first pass uses the
                // ProtectionSetEmpty value cached from earlier. GetPersonalPolicyCompleted
                // finalizes again once the personal policy has been read.
                FinalizeUpdateProtectionStatusUI(lc);
            }
        }

        /// <summary>
        /// Finalizes the update of the protection status UI.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void FinalizeUpdateProtectionStatusUI(LoggingContext loggingContext)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.FinalizeUpdateProtectionStatusUI"))
            {
                try
                {
                    using (var lockObj = new LockedState())
                    {
                        // Status is computed only while the device is activated. Any other device
                        // state is delegated so that its fixed texts are reapplied.
                        if (_brain.LocalDeviceState == LocalDeviceState.ADSActivated)
                        {
                            if (!CatalogSyncIsHappening(loggingContext, _brain.DeviceLevelIssues))
                            {
                                // The empty-protect-set text applies only to self-managed policy.
                                // ProtectionSetEmpty and SelfManagedPolicy both start true, so
                                // until a personal policy has been read an activated device shows
                                // this text.
                                if (lockObj.SelfManagedPolicy && lockObj.ProtectionSetEmpty)
                                {
                                    lockObj.Protection.StringName = "MainStatus_TopStatus_ProtectionStatus_EmptyProtectSet";
                                    lockObj.ProtectionIcon.StringName = "RedX_16x16";
                                }
                                else
                                {
                                    // The value is truncated to whole minutes, so 90.9 minutes
                                    // becomes 90. A last backup time of DateTime.MinValue gives a
                                    // very large value, which SetProtectionStatus handles
                                    // separately.
                                    var minutesSinceLastCompleteBackup =
                                           (long)DateTime.UtcNow.Subtract(_brain.LastCompleteBackupTimeUtc).TotalMinutes;
                                    var filesWithIssues = (_brain.IssueSummary.NumberOfActionableIssues > 0);
                                    SetProtectionStatus(loggingContext,
                                                        minutesSinceLastCompleteBackup, filesWithIssues);
                                    SetProtectionStatusExplanation(loggingContext,
                                                                   minutesSinceLastCompleteBackup, filesWithIssues);
                                }
                            }
                        }
                        else
                        {
                            // This is called while the lock is held, which works because the
                            // monitor is reentrant. It can send a message itself, and the
                            // SendMessage below then sends the state again.
                            OnLocalDeviceStateChanged(loggingContext, _brain.LocalDeviceState); // Set to whatever is appropriate for the current local device state
                        }
                        // This also runs when the device is activated but a catalog sync is
                        // listed, so the current sync texts are resent unchanged.
                        SendMessage(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
            }

        }

        /// <summary>
        /// Determine if a protection service catalog sync is going on.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        /// <param name="deviceLevelIssues">The device level issues.</param>
        /// <returns></returns>
        public static bool CatalogSyncIsHappening(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.CatalogSyncIsHappening"))
            {
                try
                {
                    // A null issues object or null list means no sync. An exception while reading
                    // the list is logged, and the method also returns false.
                    if (deviceLevelIssues != null && deviceLevelIssues.Issues != null)
                    {
                        foreach (var item in deviceLevelIssues.Issues)
                        {
                            if ((long)item.IssueType == CatalogSyncFlagsIssueType)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Get personal policy completed.
        /// </summary>
        private void GetPersonalPolicyCompleted(MessageResponse messageResponse,
            GetConfigurationInput input, GetConfigurationOutput output, object userState)
        {
            LoggingContext lc = new LoggingContext(true, "[HybridAppCommunication]", "Get Personal Policy Completed");
            using (var ml = new MethodLogging(lc, "ConnectionProtectionStateHelper.GetPersonalPolicyCompleted"))
            {
                try
                {
                    // A failed response is only logged. ProtectionSetEmpty is left unchanged, and
                    // the status is still finalized at the end.
                    if (messageResponse.MessageOutcome != MessageOutcome.Success)
                    {
                        var msg = string.Format("MessageOutcome = {0}; MessageInformation = {1}",
                                                messageResponse.MessageOutcome, messageResponse.Information);
                        ml.Log(LogLevel.Expected, "Failed to get successful response from GetConfiguration call.",
                               msg);
                    }
                    else
                    {
                        BackupPolicy policy = null;
                        // ReadUpdate carries serialized XML. FileNotExists means there is no
                        // personal policy yet, and it is treated as a default policy.
                        if (output.Status == GetConfigurationStatus.ReadUpdate)
                        {
                            var ruleSetSerializer = new XmlSerializer(typeof(BackupPolicy));
                            using (StringReader reader = new StringReader(output.Configuration))
                            {
                                // The as cast yields null if the document does not deserialize to
                                // a BackupPolicy, and null is then treated as an empty protection
                                // set.
                                policy = ruleSetSerializer.Deserialize(reader) as
                                         BackupPolicy;
                            }
                        }
                        else if (output.Status == GetConfigurationStatus.FileNotExists)
                        {
                            policy = new BackupPolicy();
                        }
                        else
                        {
                            var msg = string.Format("Unable to get current rule set. Status = {0}",
                                                    output.Status);
                            ml.Log(LogLevel.Expected,
                                   "Failure to get configuration information.", msg);
                            // This return leaves the method before the final
                            // FinalizeUpdateProtectionStatusUI. For any other status the cached
                            // flags and the UI stay as they were.
                            return;
                        }

                        using (var lockObj = new LockedState())
                        {
                            if (policy != null)
                            {
                                FileCategories categories = new FileCategories(policy.WellKnownCategories, true); // Though not needed for most of the rule processing, we need to process some categories for some systems
                                ProtectionRules protectionRules = new ProtectionRules(LoggingContext.DefaultContext,
                                                                                      policy, categories);

                                // The set is assumed empty until at least one enabled file
                                // specification is found in any location rule. Disabled rules
                                // alone keep it empty.
                                lockObj.ProtectionSetEmpty = true;
                                if (protectionRules.LocationRuleSpecifications.Count > 0)
                                {
                                    foreach (RuleSpecification location in protectionRules.LocationRuleSpecifications)
                                    {
                                        if (location.FileSpecifications.Count > 0)
                                        {
                                            foreach (FileSpecification fileSpecification in location.FileSpecifications)
                                            {
                                                if (fileSpecification.RuleEnabled)
                                                {
                                                    lockObj.ProtectionSetEmpty = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                lockObj.ProtectionSetEmpty = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
            }
            FinalizeUpdateProtectionStatusUI(lc);
        }

        /// <summary>
        /// Sets the protection status.
        /// </summary>
        private void SetProtectionStatus(LoggingContext loggingContext,
            long minutesSinceLastCompleteBackup, bool filesWithIssues)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.SetProtectionStatus")) 
            {
                try
                {
                    using (var lockObject = new LockedState())
                    {
                        // Checks run in priority order: encrypting first, then protecting (files
                        // pending or an upload in progress), then no protected files, then no
                        // complete backup, then the age-based level.
                        if ((_brain.NumberOfFilesRequiringProcessing > 0) && (_brain.FileProcessingInformation.FileProcessingType == FileProcessingType.Encrypt))
                        {
                            lockObject.Protection.StringName = "MainStatus_CurrentActivity_Encrypting";
                            lockObject.ProtectionIcon.StringName = "SpinnerWithLock";
                        }
                        else if ((_brain.NumberOfFilesRequiringProcessing > 0) || (_brain.UploadTransferStatus == TransferStatus.Transferring))
                        {
                            lockObject.Protection.StringName = "MainStatus_ProtectionStatus_Protecting";
                            lockObject.ProtectionIcon.StringName = "Spinner";
                        }
                        else if (_brain.CatalogSummary.NumberOfFilesProtected == 0)
                        {
                            lockObject.Protection.StringName = "MainStatus_ProtectionStatus_NoFilesFound";
                            lockObject.ProtectionIcon.StringName = "RedX_16x16";
                        }
                        else if (_brain.LastCompleteBackupTimeUtc == DateTime.MinValue)
                        {
                            lockObject.Protection.StringName = "MainStatus_TopStatus_ProtectionStatus_EmptyProtectSet"; // Makes sense only if empty protect set is known
                            lockObject.ProtectionIcon.StringName = "RedX_16x16";
                        }
                        else
                        {
                            var protectionStatusLevel = UIHelpers.GetProtectionStatusLevelFromMinutes(minutesSinceLastCompleteBackup);
                            switch (protectionStatusLevel)
                            {
                                case ProtectionStatusLevel.Good:
                                    // Files with actionable issues only downgrade the Good level.
                                    // Moderate and Bad ignore them.
                                    if (filesWithIssues)
                                    {
                                        lockObject.Protection.StringName = "MainStatus_ProtectionStatusExplanation_SomeFilesNotProtected";
                                        lockObject.ProtectionIcon.StringName = "Warning_16x16";
                                    }
                                    else
                                    {
                                        lockObject.Protection.StringName = "MainStatus_ProtectionStatus_Current";
                                        lockObject.ProtectionIcon.StringName = "GreenCheck_16x16";
                                    }
                                    break;

                                case ProtectionStatusLevel.Moderate:
                                    lockObject.Protection.StringName = "MainStatus_ProtectionStatus_Moderate";
                                    lockObject.ProtectionIcon.StringName = "Warning_16x16";
                                    break;

                                case ProtectionStatusLevel.Bad:
                                    lockObject.Protection.StringName = "MainStatus_ProtectionStatus_OutOfDate";
                                    lockObject.ProtectionIcon.StringName = "RedX_16x16";
                                    break;

                                // Any level outside the three handled ones shows the unknown
                                // status.
                                default:
                                    lockObject.Protection.StringName = "MainStatus_ProtectionStatus_Unknown";
                                    lockObject.ProtectionIcon.StringName = "RedX_16x16";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
            }
        }

        /// <summary>
        /// Sets the protection Status explanation.
        /// </summary>
        private void SetProtectionStatusExplanation(LoggingContext loggingContext,
            long minutesSinceLastCompleteBackup, bool filesWithIssues)
        {
            using (var ml = new MethodLogging(loggingContext, "ConnectionProtectionStateHelper.SetProtectionStatusExplanation")) 
            {
                try
                {
                    using (var lockObject = new LockedState())
                    {
                        // The explanation is visible only while files are waiting. Its single
                        // replacement value is the pending count, so 42 pending files make the
                        // list [42].
                        if (_brain.NumberOfFilesRequiringProcessing > 0)
                        {
                            System.Globalization.NumberFormatInfo numberFormat = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.CurrentUICulture.NumberFormat.Clone();
                            numberFormat.NumberDecimalDigits = 0; // To remove decimal point and zeroes
                            lockObject.ProtectionExplanation.Visible = true;
                            lockObject.ProtectionExplanation.StringName = "MainStatus_ProtectionStatusExplanation_Protecting";
                            // The list is cleared first so it always holds exactly one value,
                            // whatever it held before.
                            lockObject.ProtectionExplanationStringReplacements.Clear();
                            lockObject.ProtectionExplanationStringReplacements.Add(
                                _brain.NumberOfFilesRequiringProcessing);
                        }
                        else
                        {
                            lockObject.ProtectionExplanation.Visible = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Expected, ex);
                }
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Home protection update property, which has the potential of being either visible or not
        /// visible.
        /// </summary>
        private class HomeStatusUpdateProperty
        {
            /// <summary>
            /// Gets or sets a value indicating whether this <see cref="Visible"/> is visible.
            /// </summary>
            /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
            public bool Visible { get; set; }
            /// <summary>
            /// gets or sets the string name.
            /// </summary>
            /// <value>The name of the string.</value>
            public string StringName { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="HomeStatusUpdateProperty"/> class.
            /// </summary>
            /// <param name="visible">if set to <c>true</c> [visible].</param>
            public HomeStatusUpdateProperty(bool visible)
            {
                Visible = visible;
            }

            /// <summary>
            /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:HomeStatusUpdateProperty"/>.
            /// </summary>
            /// <returns>A <see cref="T:System.String"/> that represents the current <see cref="T:HomeStatusUpdateProperty"/>.</returns>
            public override string ToString()
            {
                // A hidden property sends an empty string. A visible property whose StringName was
                // never set sends null.
                if (Visible)
                {
                    return StringName;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Class used to lock on the connection protection state.
        /// </summary>
        private class LockedState : IDisposable
        {
            #region Member Variables

            private bool _disposed = false;

            #endregion

            #region Private Classes

            /// <summary>
            /// Cached information about the current connection protection state.
            /// </summary>
            private class ConnectionProtectionState
            {
                /// <summary>
                /// Gets or sets a value indicating whether [self managed policy] is needed.
                /// </summary>
                /// <value><c>true</c> if [self managed policy]; otherwise, <c>false</c>.</value>
                public bool SelfManagedPolicy { get; set; } = true;
                /// <summary>
                /// Gets or sets a value indicating whether [hybrid managed policy] is needed.
                /// </summary>
                /// <value><c>true</c> if [hybrid managed policy]; otherwise, <c>false</c>.</value>
                public bool HybridManagedPolicy { get; set; } = false;
                /// <summary>
                /// Gets or sets a value indicating whether [protection set empty] is needed.
                /// </summary>
                /// <value><c>true</c> if [protection set empty]; otherwise, <c>false</c>.</value>
                public bool ProtectionSetEmpty { get; set; } = true;
                /// <summary>
                /// Gets or sets the connection.
                /// </summary>
                /// <value>The connection.</value>
                public HomeStatusUpdateProperty Connection { get; set; } =
                    new HomeStatusUpdateProperty(true);
                /// <summary>
                /// Gets or sets the protection.
                /// </summary>
                /// <value>The protection.</value>
                public HomeStatusUpdateProperty Protection { get; set; } =
                    new HomeStatusUpdateProperty(true);
                /// <summary>
                /// Gets or sets the protection explanation.
                /// </summary>
                /// <value>The protection explanation.</value>
                public HomeStatusUpdateProperty ProtectionExplanation { get; set; } =
                    new HomeStatusUpdateProperty(true);
                /// <summary>
                /// Gets or sets the protection icon.
                /// </summary>
                /// <value>The protection icon.</value>
                public HomeStatusUpdateProperty ProtectionIcon { get; set; } =
                    new HomeStatusUpdateProperty(true);

                /// <summary>
                /// The protection explanation string replacements.
                /// </summary>
                public List<int> ProtectionExplanationStringReplacements =
                    new List<int>();

                /// <summary>
                /// gets or sets the protection error message.
                /// </summary>
                /// <value>The protection error message.</value>
                public String ProtectionErrorMessage { get; set; } = string.Empty;

                /// <summary>
                /// Prevents a default instance of the <see cref="ConnectionProtectionState"/> class from being created.
                /// </summary>
                private ConnectionProtectionState()
                {
                }

                /// <summary>
                /// A lock object for the current state.
                /// </summary>
                public static object CurrentStateLockObject { get; private set; } = new object();

                /// <summary>
                /// The current state.
                /// </summary>
                public static ConnectionProtectionState CurrentState { get; private set; } = new ConnectionProtectionState();
            }

            #endregion

            #region Constructor

            /// <summary>
            /// Constructor, used to initialize the locked state.
            /// </summary>
            public LockedState()
            {
                // Every LockedState enters the same static monitor, so all helper instances share
                // one state. Monitor is reentrant for the owning thread, which is why methods that
                // already hold a LockedState can call SendMessage, UpdateServerStatusUI or
                // OnLocalDeviceStateChanged, each of which takes another one, without deadlocking.
                // Each nested instance must still be disposed to release its own entry.
                Monitor.Enter(ConnectionProtectionState.CurrentStateLockObject);
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets a value indicating whether [self managed policy].
            /// </summary>
            /// <value><c>true</c> if [self managed policy]; otherwise, <c>false</c>.</value>
            public bool SelfManagedPolicy
            {
                get { return ConnectionProtectionState.CurrentState.SelfManagedPolicy; }
                set { ConnectionProtectionState.CurrentState.SelfManagedPolicy = value; }
            }

            /// <summary>
            /// Gets or sets a value indicating whether [hybrid managed policy].
            /// </summary>
            /// <value><c>true</c> if [hybrid managed policy]; otherwise, <c>false</c>.</value>
            public bool HybridManagedPolicy
            {
                get { return ConnectionProtectionState.CurrentState.HybridManagedPolicy; }
                set { ConnectionProtectionState.CurrentState.HybridManagedPolicy = value; }
            }

            /// <summary>
            /// Gets a value indicating whether [protection set empty].
            /// </summary>
            /// <value><c>true</c> if [protection set empty]; otherwise, <c>false</c>.</value>
            public bool ProtectionSetEmpty
            {
                get { return ConnectionProtectionState.CurrentState.ProtectionSetEmpty; }
                set { ConnectionProtectionState.CurrentState.ProtectionSetEmpty = value; }
            }

            /// <summary>
            /// Gets the connection.
            /// </summary>
            /// <value>The connection.</value>
            public HomeStatusUpdateProperty Connection
            {
                get { return ConnectionProtectionState.CurrentState.Connection; }
            }

            /// <summary>
            /// Gets the protection.
            /// </summary>
            /// <value>The protection.</value>
            public HomeStatusUpdateProperty Protection
            {
                get { return ConnectionProtectionState.CurrentState.Protection; }
            }

            /// <summary>
            /// Gets the protection explanation.
            /// </summary>
            /// <value>The protection explanation.</value>
            public HomeStatusUpdateProperty ProtectionExplanation
            {
                get { return ConnectionProtectionState.CurrentState.ProtectionExplanation; }
            }

            /// <summary>
            /// Gets the protection icon.
            /// </summary>
            /// <value>The protection icon.</value>
            public HomeStatusUpdateProperty ProtectionIcon
            {
                get { return ConnectionProtectionState.CurrentState.ProtectionIcon; }
            }

            /// <summary>
            /// Gets the protection explanation string replacements.
            /// </summary>
            /// <value>The protection explanation string replacements.</value>
            public List<int> ProtectionExplanationStringReplacements
            {
                get
                {
                    return
                        ConnectionProtectionState.CurrentState.
                            ProtectionExplanationStringReplacements;
                }
            }

            /// <summary>
            /// Gets or sets the protection error message.
            /// </summary>
            /// <value>The protection error message.</value>
            public string ProtectionErrorMessage
            {
                get { return ConnectionProtectionState.CurrentState.ProtectionErrorMessage; }
                set { ConnectionProtectionState.CurrentState.ProtectionErrorMessage = value; }
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Disposes this instance.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Dispose method, used to dispose of the locked state (aka - unlock).
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                // The flag makes a second Dispose on the same instance do nothing, so the monitor
                // is exited at most once for the single Enter made in the constructor.
                if (!_disposed)
                {
                    try
                    {
                        Monitor.Exit(ConnectionProtectionState.CurrentStateLockObject);
                    }
                    catch
                    {
                    }
                    _disposed = true;
                }
            }

            /// <summary>
            /// Gets the message.
            /// </summary>
            public ConnectionProtectionMessage GetMessage(MessageConnectivityStatus messageConnectivityStatus)
            {
                // The fields are read as strings at this moment and the replacement list is
                // copied. Later changes to the shared state therefore do not alter a message
                // already built.
                return new ConnectionProtectionMessage(messageConnectivityStatus)
                {
                    ProtectionProperties =
                    {
                        Status=ConnectionProtectionState.CurrentState.Protection.ToString(),
                        Explanation=ConnectionProtectionState.CurrentState.ProtectionExplanation.ToString(),
                        Icon=ConnectionProtectionState.CurrentState.ProtectionIcon.ToString(),
                        ErrorMessage=ConnectionProtectionState.CurrentState.ProtectionErrorMessage,
                    },
                    ConnectionProperties =
                    {
                        Status=ConnectionProtectionState.CurrentState.Connection.ToString(),
                    },
                    ProtectionStringReplacements=
                        new List<int>(
                            ConnectionProtectionState.CurrentState.
                                ProtectionExplanationStringReplacements),
                };
            }

            #endregion

        }

        #endregion
    }

    #endregion

}
