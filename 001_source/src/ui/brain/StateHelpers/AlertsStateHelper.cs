/*
 * Builds the list of alerts shown in the client's status view, sends it to the brain as a
 * SetAlertsStateMessage, and carries out the commands attached to those alerts. Most public On...
 * methods run when some brain state changes and just call RefreshNotifications, which rebuilds the
 * whole alert list from scratch in a fixed priority order. The inputs are the brain's message
 * summary, device-level issues, catalog and issue summaries, update info and policy flags.
 * Localised notification messages are cached by ResetNotifications; until it has succeeded once,
 * the cached list is null and state notifications are skipped. Alert commands come back through
 * HandleExecuteAlertCommand and go to URL launching, client update, hybrid-policy dismissal or
 * at-rest encryption initialisation, which polls through a callback that reschedules itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Dalvabex.API;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Infrastructure.ProtectionService.Proxy;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;

namespace ui.brain.StateHelpers
{
    class AlertsStateHelper
    {
        #region Constructor

        /// <summary>
        /// Only stores the brain; notification messages are not loaded here, so
        /// _currentNotificationMessagesList stays null until ResetNotifications succeeds.
        /// </summary>
        public AlertsStateHelper(LoggingContext loggingContext, BrainBase brain)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.AlertsStateHelper"))
            {
                try
                {
                    _brain = brain;
                }
                catch (Exception e)
                {
                    methodLogging.LogException(LogLevel.Error, e);
                }
            }
        }

        #endregion

        #region Public Events

        public void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnCatalogSummaryChanged"))
            {
                try
                {
                    // Refreshes only when the brain's protected-file count has grown past the last
                    // stored count; an equal or smaller count leaves the alerts as they are. With
                    // a stored 10 and a brain value of 12, the alerts refresh; with 12 then 9,
                    // they do not.
                    if (_brain.CatalogSummary.NumberOfFilesProtected > _numberOfFilesProtected)
                    {
                        RefreshNotifications(loggingContext);
                    }
                    // The stored count comes from the parameter rather than the brain, so the next
                    // comparison is against the summary passed in. The field starts at 0, so the
                    // first summary with any protected files triggers a refresh.
                    _numberOfFilesProtected = catalogSummary.NumberOfFilesProtected;
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnCatalogSummaryChanged", e);
                }
            }
        }

        public void OnClientCodeUpdateChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnClientCodeUpdateChanged"))
            {
                try
                {
                    // Update availability decides whether DisplayUpdateAvailableRow adds its row,
                    // so a change needs a full rebuild.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnCurrentMessageSummaryChanged", e);
                }
            }
        }

        public void OnCurrentMessageSummaryChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnCurrentMessageSummaryChanged"))
            {
                try
                {
                    // The message summary supplies the high, snapshot-error and diagnostic alerts,
                    // so any change rebuilds the full list.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnCurrentMessageSummaryChanged", e);
                }
            }
        }
 
        public void OnCurrentUserNotificationEvents(LoggingContext loggingContext) 
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnCurrentUserNotificationEvents"))
            {
                try
                {
                    // User notification events are not read in RefreshNotifications itself; they
                    // are passed to ResourceHelper inside ResetNotifications. This call only
                    // rebuilds from the notification list already cached.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnCurrentUserNotificationEvents", e);
                }
            }
        }

        public void OnDeviceLevelIssuesChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnDeviceLevelIssuesChanged"))
            {
                try
                {
                    // Device-level issues feed most of the middle section of the alert list, so a
                    // change rebuilds it.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnDeviceLevelIssuesChanged", e);
                }
            }
        }

        public void OnDeviceIdChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnDeviceIdChanged"))
            {
                try
                {
                    // The localised messages depend on the device id, so they are rebuilt from the
                    // brain's current definitions. When no definitions exist yet, nothing happens
                    // and the cached list is kept.
                    if (_brain.CurrentNotificationDefinitions != null)
                    {
                        // Passing false makes ResetNotifications finish with a refresh, so the
                        // rebuilt messages appear at once.
                        ResetNotifications(loggingContext, _brain.CurrentNotificationDefinitions, false);
                    }
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnDeviceIdChanged", e);
                }
            }
        }


        public void OnIssueSummaryChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnIssueSummaryChanged"))
            {
                try
                {
                    // The issue summary supplies the actionable-issue count used for the
                    // files-with-issues row.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnIssueSummaryChanged", e);
                }
            }
        }

        /// <summary>
        /// No logging wrapper is needed here; ResetNotifications catches and logs its own failures
        /// and then refreshes.
        /// </summary>
        public void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string notificationDefinition)
        {
            ResetNotifications(loggingContext, notificationDefinition, false);
        }


        public void OnVaultServerStateMessageChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.VaultServerStateMessageChanged"))
            {
                try
                {
                     // A non-empty vault server state message is shown untranslated near the end
                     // of the list, so a change needs a rebuild.
                     RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in VaultServerStateMessageChanged", e);
                }
            }
        }

        public void OnDisplayHybridPolicyMessageChanged(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.OnDisplayHybridPolicyMessageChanged"))
            {
                try
                {
                    // Also called after a dismissal, so the hybrid-policy alert is added or
                    // removed in step with the brain's flag.
                    RefreshNotifications(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in OnDisplayHybridPolicyMessageChanged", e);
                }
            }
        }

        #endregion

        #region Private Event Handlers


        void HandleInitializeAreAlert(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.HandleInitializeAreAlert"))
            {
                try
                {
                    // Initialisation is only started on a fully configured device; in any other
                    // state the command is ignored without logging.
                    if(_brain.LocalDeviceState != LocalDeviceState.FullyConfigured)
                       return;

                    // Starts encryption initialisation, then asks for the init state with
                    // GetAtRestEncryptionCompleted as the callback. The boxed 3 is the retry
                    // budget that the callback counts down.
                    _brain.InitializeEncryption(loggingContext, null);
                    _brain.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(), GetAtRestEncryptionCompleted, 3);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in HandleInitializeAreAlert", e);
                }
            }
        }

        void HandleDismissHybridPolicyMessage(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.HandleDismissHybridPolicyMessage"))
            {
                try
                {
                    // Clears the in-memory flag and persists the dismissal through UIHelpers, so
                    // the message is not shown again after a restart. The refresh then drops the
                    // alert from the list.
                    _brain.DisplayHybridPolicyMessage = false;
                    UIHelpers.SetHybridPolicyMsgDismissed(loggingContext, true);
                    OnDisplayHybridPolicyMessageChanged(loggingContext);
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in HandleDismissHybridPolicyMessage", e);
                }
            }
        }


        /// <summary>
        /// Callback for the at-rest encryption state query. It re-issues the query until the state
        /// reports InitComplete or the retry budget carried in userState runs out.
        /// </summary>
        void GetAtRestEncryptionCompleted(MessageResponse messageResponse, EmptyMessage input, GetAtRestEncryptionStateOutput output, object userState)
        {
            // The callback does not receive the caller's logging context, so it builds its own.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "AlertsStateHelper.GetAtRestEncryptionCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.GetAtRestEncryptionCompleted"))
            {
                try
                {
                    // userState must be a boxed int, as passed by HandleInitializeAreAlert and by
                    // this method itself. Anything else throws a cast exception, which is caught
                    // and logged, ending the polling.
                    int secondsToWait = (int)userState;

                    // A null output counts as not complete, so it is retried like any unfinished
                    // state.
                    if (output == null || output.InitState != AtRestEncryptionInitState.InitComplete)
                    {
                        // Trace from the first call with 3: each incomplete result waits 200 ms
                        // and asks again with 2, then 1, then 0. The reply carrying 0 stops the
                        // chain, so at most four queries are made in all. The sleep blocks
                        // whatever thread runs this callback.
                        if (secondsToWait > 0)
                        {
                            Thread.Sleep(200);
                            _brain.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(), GetAtRestEncryptionCompleted, secondsToWait -1);
                        }
                    }
                }
                catch(Exception e)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in GetAtRestEncryptionCompleted", e);
                }
            }

        }

        #endregion
        

        #region Private Methods
        
        // Handle alert command
        public void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request)
        {
            // A missing or unreadable "type" falls back to ViewFilesWithIssues, which has no
            // action here, so a malformed request does nothing.
            CommandType commandType = (CommandType)JsonParser.GetEnum(request, "type", CommandType.ViewFilesWithIssues);//type
            // The "more" field carries the URL for Url commands, matching the Command.More value
            // set in DisplayStateNotification. It defaults to empty, which HandleUrlAlertCommand
            // then rejects.
            string url = JsonParser.GetString(request, "more", String.Empty);//more

            switch (commandType)
            {
                case CommandType.Url:
                    HandleUrlAlertCommand(loggingContext, url);
                    break;
                case CommandType.ViewFilesWithIssues:
                    // Viewing files with issues is not handled in this class; the case only keeps
                    // the command from reaching the others.
                    break;
                case CommandType.DismissHybridPolicyMessage:
                    HandleDismissHybridPolicyMessage(loggingContext);
                    break;
                case CommandType.UpdateClient:
                    HandleUpdateClientAlert(loggingContext);
                    break;
                case CommandType.InitializeARE:
                    HandleInitializeAreAlert(loggingContext);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds every alert from current brain state and sends the whole set with InvokeAction.
        /// Order in the list is priority order: high-priority and snapshot-error messages, then
        /// device state notifications, then device-level issues. After those come the issues row,
        /// update row, vault server message and hybrid-policy message, with diagnostic messages
        /// last. Any exception, including a null summary, is caught and logged, and in that case
        /// nothing is sent, so the previous alerts remain.
        /// </summary>
        public void RefreshNotifications(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertStateHelper.RefreshNotifications"))
            {
                try
                {
                    SetAlertsStateMessage alertsMessage = new SetAlertsStateMessage();

                    // Callers should have ensured we have valid brain.DeviceLevelIssues, brain.CurrentMessageSummary,
                    // brain.CatalogSummary, and brain.IssueSummary
                    MessageSummary ms = _brain.CurrentMessageSummary;
                    // NumberOfMessages bounds every loop over the parallel Priorities and Messages
                    // arrays. Those arrays are indexed by the same i, so they must hold at least
                    // this many entries.
                    int numberOfMessages = ms.NumberOfMessages;
                    int loopCounter = numberOfMessages;
                    if (numberOfMessages > 0)
                    {
                        for (int i = 0; i < loopCounter; ++i)
                        {
                            // Only High entries are taken in this pass; snapshot errors get their
                            // own pass so that they follow all high-priority messages, whatever
                            // their order in the summary.
                            if (ms.Priorities[i] == ClientMessagePriority.High)
                            {
                                // Server-supplied message text is shown as is, so IsTranslatable
                                // is false.
                                alertsMessage.Alerts.Add(new Alert() { IsTranslatable = false, Message = ms.Messages[i]});
                            }
                        }

                        // Snapshot Errors
                        if (loopCounter > 0)
                        {
                            for (int i = 0; i < loopCounter; ++i)
                            {
                                if (ms.Priorities[i] == ClientMessagePriority.SnapshotError)
                                {
                                    alertsMessage.Alerts.Add(new Alert() { IsTranslatable = false, Message = ms.Messages[i] });
                                }
                            }
                        }

                        // We skip over non-high or snapshot priority messages in this loop since they are 
                        // displayed at the very end.
                    }

                    // With no cached localised messages, both the device-state notification and
                    // the waiting-for-customer-action notifications are skipped.
                    if (_currentNotificationMessagesList != null)
                    {
                        LocalisedNotificationMessage localizedNotificationMessage;
                        // Each unfinished device state maps to one notification type;
                        // FullyConfigured and any other state add no state notification.
                        switch (_brain.LocalDeviceState)
                        {
                            case LocalDeviceState.NotRegistered:
                                localizedNotificationMessage = GetLocalisedNotificationMessage(_currentNotificationMessagesList, NotificationType.NotRegistered);
                                break;
                            case LocalDeviceState.NotFullyConfigured:
                                localizedNotificationMessage = GetLocalisedNotificationMessage(_currentNotificationMessagesList, NotificationType.NotConfigured);
                                break;
                            case LocalDeviceState.RestoreOnly:
                                localizedNotificationMessage = GetLocalisedNotificationMessage(_currentNotificationMessagesList, NotificationType.RestoreOnly);
                                break;
                            default:
                                localizedNotificationMessage = null;
                                break;
                        }

                        if (localizedNotificationMessage != null)
                        {
                            DisplayStateNotification(localizedNotificationMessage, alertsMessage);
                        }

                        // Every matching WaitingForCustomerAction message is added, not just the
                        // first, unlike GetLocalisedNotificationMessage, which stops at the first
                        // match.
                        foreach (LocalisedNotificationMessage message in _currentNotificationMessagesList)
                        {
                            if (message.DisplayInClient && message.NotificationType == NotificationType.WaitingForCustomerAction)
                            {
                                DisplayStateNotification(message, alertsMessage);
                            }
                        }
                    }

                    Dictionary<DeviceLevelIssueType, DeviceLevelIssue> deviceIssuesDictionary = null;
                    DeviceLevelIssue devIssue;

                    // The issue sections run only when there is at least one issue; when this is
                    // false, deviceIssuesDictionary stays null and the later block guarded by the
                    // same flag is skipped too.
                    bool showMostIssues = _brain.DeviceLevelIssues != null && _brain.DeviceLevelIssues.Issues != null && _brain.DeviceLevelIssues.Issues.Length > 0;
                    if (showMostIssues)
                    {
                        deviceIssuesDictionary = new Dictionary<DeviceLevelIssueType, DeviceLevelIssue>(_brain.DeviceLevelIssues.Issues.Length);

                        foreach (DeviceLevelIssue issue in _brain.DeviceLevelIssues.Issues)
                        {
                            // Dictionary.Add throws on a repeated key, so two issues of the same
                            // IssueType abort the refresh through the catch below and no alerts
                            // are sent.
                            deviceIssuesDictionary.Add(issue.IssueType, issue);
                        }

                        // Catalog Sync issues
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.CatalogSyncStatus, out devIssue))
                        {
                            DisplayCatalogSyncStatus(devIssue, alertsMessage);
                            // Each handled issue is removed, so the dictionary ends up holding
                            // only the issue types this method does not display.
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.CatalogSyncStatus);
                        }
                        
                        /* show nohing for now while uploading files */
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.NumFilesUploaded, out devIssue))
                        {
                            // Uploaded-file progress is removed without adding an alert.
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.NumFilesUploaded);
                        }

                        // Only one encryption row is shown: an init-data issue takes precedence,
                        // and not-initialised is checked only when no init-data issue exists.
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.AtRestEncryptionInitData ,out devIssue))
                        {
                            DisplayAtRestEncryptionInitRow(devIssue, alertsMessage); //Addmessage to alerts if ARE issue exists
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.AtRestEncryptionInitData);
						}
						else if(deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.AtRestEncryptionNotInitialized ,out devIssue))
						{
						    DisplayAtRestEncryptionInitRow(devIssue, alertsMessage); //Addmessage to alerts if ARE issue exists
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.AtRestEncryptionNotInitialized);
						}

                        // Misc issues
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.NeedSnapshotButNotSupported, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_SnapshotNotSupported" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.NeedSnapshotButNotSupported);
                        }
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.SnapshotFailure, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_SnapshotFailure" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.SnapshotFailure);
                        }
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.LowDiskSpace, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_LowDiskSpace" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.LowDiskSpace);
                        }
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.UploadPausedOnMobileBroadband, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_UploadPausedOnMobileBroadband" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.UploadPausedOnMobileBroadband);
                        }
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.LowCacheSpace, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_LowCacheSpace" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.LowCacheSpace);
                        }

                        // skippedIt is set only when the quota-limited scan alert was actually
                        // shown, which then suppresses the approaching-quota alert. If the policy
                        // hides the quota-limited scan, the approaching-quota issue is still
                        // considered.
                        bool skippedIt = false;
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.LastScanLimitedByQuota, out devIssue))
                        {
                            bool displayIt = false;
                            // Shown only when this user policy setting exists and is true; a
                            // missing setting hides the alert.
                            UserPolicySetting us = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.MTA_DisplayStorgageRelatedIssueNotifications);
                            if (us != null)
                            {
                                displayIt = us.BooleanRuntimeSetting;
                            }
                            if (displayIt)
                            {
                                skippedIt = true;
                                LocalisedNotificationMessage localizedNotificationMessage = null;
                                if (_currentNotificationMessagesList != null)
                                {
                                    // A server-defined SubscriptionError notification, if present,
                                    // replaces the built-in quota text.
                                    localizedNotificationMessage = GetLocalisedNotificationMessage(_currentNotificationMessagesList, NotificationType.SubscriptionError);
                                }
                                if (localizedNotificationMessage != null)
                                {
                                    DisplayStateNotification(localizedNotificationMessage, alertsMessage);
                                }
                                else
                                {
                                    DisplayLastScanLimitedByQuota(devIssue, alertsMessage);
                                }
                                // Removed only when displayed; a hidden issue stays in the
                                // dictionary, which has no effect on later checks since none look
                                // at this type.
                                deviceIssuesDictionary.Remove(DeviceLevelIssueType.LastScanLimitedByQuota);
                            }
                        }

                        if (!skippedIt && deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.StorageApproachingQuota, out devIssue))
                        {
                            bool displayIt = false;
                            // A separate policy setting gates the approaching-quota alert, read
                            // the same way: missing means hidden.
                            UserPolicySetting us = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.MTA_DisplayBackupQuotaPercentageIssues);
                            if (us != null)
                            {
                                displayIt = us.BooleanRuntimeSetting;
                            }
							if (displayIt)
							{
                                LocalisedNotificationMessage localizedNotificationMessage = null;
                                if (_currentNotificationMessagesList != null)
                                {
                                    localizedNotificationMessage = GetLocalisedNotificationMessage(_currentNotificationMessagesList, NotificationType.SubscriptionError);
                                }
                                if (localizedNotificationMessage != null)
                                {
                                    DisplayStateNotification(localizedNotificationMessage, alertsMessage);
                                }
                                else
                                {
                                    DisplayStorageApproachingQuota(devIssue, alertsMessage);
                                }
                                deviceIssuesDictionary.Remove(DeviceLevelIssueType.StorageApproachingQuota);
                            }
						}
                    }

                    // Same guard as above; deviceIssuesDictionary is non-null whenever it holds,
                    // so these lowest-priority issues come after all other device issues.
                    if (showMostIssues)
                    {
                        // REALLY low priority issues
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.BackupsPausedDueToSchedule, out devIssue))
                        {
                            alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_BackupsPausedDueToSchedule" });
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.BackupsPausedDueToSchedule);
                        }
                        if (deviceIssuesDictionary.TryGetValue(DeviceLevelIssueType.Other, out devIssue))
                        {
                            // Other becomes one of two messages depending on whether it blocks
                            // storing files in the cache. The flag test is a bitwise AND against
                            // that aspect.
                            if ((devIssue.ProcessingAspectsPreventedByThisIssue & ProcessingAspect.StoreFilesInCache) != 0)
                            {
                                alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_OutOfCacheSpace" });
                            }
                            else
                            {
                                alertsMessage.Alerts.Add(new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_FreeUpSomeDiskSpace" });
                            }
                            deviceIssuesDictionary.Remove(DeviceLevelIssueType.Other);
                        }
                    }

                    // Only the actionable-issue count is passed as the non-retryable number, with
                    // retryable fixed at 0 and viewing enabled, so the row appears exactly when
                    // that count is positive.
                    DisplayFilesProtectedRow(_brain.CatalogSummary.NumberOfFilesProtected, 0, _brain.IssueSummary.NumberOfActionableIssues, true, alertsMessage);

                    // ClientCodeUpdate may be null before any update check, so it is tested before
                    // UpdateAvailable.
                    if (_brain.ClientCodeUpdate != null && _brain.ClientCodeUpdate.UpdateAvailable)
                    {
                        DisplayUpdateAvailableRow(alertsMessage);
                    }

                    if (!string.IsNullOrEmpty(_brain.VaultServerStateMessage))
                    {
                        alertsMessage.Alerts.Add(new Alert() { IsTranslatable = false, Message = _brain.VaultServerStateMessage });
                    }

                    if (_brain.DisplayHybridPolicyMessage)
                    {
                        // The hybrid-policy alert carries a Dismiss command. When clicked it comes
                        // back through HandleExecuteAlertCommand to
                        // HandleDismissHybridPolicyMessage, which clears the flag and refreshes.
                        alertsMessage.Alerts.Add(new Alert()
                            {
                                Message = "MainStatus_Notification_HybridPolicy",
                                IsTranslatable = true,
                                Command = 
                                            new Command()
                                                {
                                                    CommandType = CommandType.DismissHybridPolicyMessage,
                                                    LinkTextIsTranslatable = true,
                                                    LinkText = "MainStatus_Notification_HybridPolicy_Dismiss"
                                                }
                            });
                    }

					//User Messages
                    if (numberOfMessages > 0)
                    {
                        // Diagnostic messages are added last so they sit below every other alert;
                        // priorities other than High, SnapshotError and Diagnostic are never
                        // shown.
                        for (int i = 0; i < loopCounter; ++i)
                        {
                            if (ms.Priorities[i] == ClientMessagePriority.Diagnostic)
                            {
                                alertsMessage.Alerts.Add(new Alert() { IsTranslatable = false, Message = ms.Messages[i] });
                            }
                        }
                    }

                    // The finished message replaces the whole alert set at once; this is the only
                    // place alerts leave this class.
                    _brain.InvokeAction(loggingContext, alertsMessage);
                }
                catch(Exception e)
                {
                     methodLogging.LogException(LogLevel.Warning, "Unexpected exception in RefreshNotifications", e);
                }
            }
        }

        // Get's a notification message stored in the notification messages list that matches the specific notification type
        LocalisedNotificationMessage GetLocalisedNotificationMessage(List<LocalisedNotificationMessage> list, NotificationType notificationType)
        {
            // Returns the first entry that is both shown in the client and of the given type, or
            // null for a null list or no match.
            if(list != null)
            {
                foreach(LocalisedNotificationMessage message in list)
                {
                    if(message.DisplayInClient && message.NotificationType==notificationType)
                    {
                        return message;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// InfoLong1 is treated as a percentage of quota used. At or below 100 the alert shows the
        /// remaining share: 85 gives 15. Above 100 it shows the overage with the over-quota text:
        /// 120 gives 20.
        /// </summary>
        void DisplayStorageApproachingQuota(DeviceLevelIssue devIssue, SetAlertsStateMessage alertsMessage)
        {
            string msgID;
            long percent;
            if (devIssue.InfoLong1 <= 100)
            {
                msgID = "MainStatus_NotificationDeviceLevelIssue_DisplayStorageApproachingQuota";
                percent = 100 - devIssue.InfoLong1;
            }
            else
            {
                msgID = "MainStatus_NotificationDeviceLevelIssue_DisplayStorageOverQuota";
                percent = devIssue.InfoLong1 - 100;
            }

            Alert alert = new Alert() { Message = msgID };
            alert.Replacements.Add(Replacement.GetPercentReplacement(percent));
            alertsMessage.Alerts.Add(alert);
        }



        void DisplayStateNotification(LocalisedNotificationMessage localizedNotificationMessage, SetAlertsStateMessage alertsMessage)
        {
            // Without a URL the message is added as plain untranslated text with no command.
            if (string.IsNullOrEmpty(localizedNotificationMessage.Url))
            {
                alertsMessage.Alerts.Add(new Alert() { IsTranslatable = false, Message = localizedNotificationMessage.Message });
                return;
            }

            Alert alert = new Alert() { IsTranslatable = false, Message = localizedNotificationMessage.Message };
            // The URL goes in More, which HandleExecuteAlertCommand reads back as "more". No link
            // text is set on this command.
            alert.Command = new Command() { CommandType = CommandType.Url, More = localizedNotificationMessage.Url };
            alertsMessage.Alerts.Add(alert);
        }

        void HandleUrlAlertCommand(LoggingContext loggingContext, string url)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.HandleUrlAlertCommand"))
            {
                try
                {
                    Uri uri;
                    // Only absolute http or https URIs are opened; relative paths, file URIs and
                    // other schemes are silently ignored. Launch failures are logged at Info level
                    // and not rethrown.
                    if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(url);
                    }
                }
                catch (Exception e)
                {
                     methodLogging.LogException(LogLevel.Info, e);
                }
            }
        }

        void DisplayLastScanLimitedByQuota(DeviceLevelIssue devIssue, SetAlertsStateMessage alertsMessage)
        {
            // InfoLong1 holds the scanned size and InfoLong2 the quota, both as bytes. They are
            // added to the alert in quota-then-size order, which is the order the message's
            // placeholders receive them.
            long actualSize = devIssue.InfoLong1;
            long storageQuota = devIssue.InfoLong2;

            Alert alert = new Alert() { Message = "MainStatus_NotificationDeviceLevelIssue_LastScanLimitedByQuota" };
            alert.Replacements.Add(Replacement.GetBytesReplacement(storageQuota));
            alert.Replacements.Add(Replacement.GetBytesReplacement(actualSize));
            alertsMessage.Alerts.Add(alert);
        }
     
        /// <summary>
        /// Rebuilds the cached localised notification list from a definition string, using the
        /// current device id and user notification events. Only the notification list is kept; the
        /// context-menu output is not stored.
        /// </summary>
        void ResetNotifications(LoggingContext loggingContext, string notificationDefinition, bool fromConstructor)
        {
            try
            {
                // The definition is recorded before parsing, so it changes even if the call below
                // fails.
                _currentNotificationDefinition = notificationDefinition;
                List<LocalisedContextMenuItem> localizedContextMenuItems;
                List<LocalisedNotificationMessage> localizedNotificationMessages;
                ResourceHelper.GetLocalisedContextMenusAndNotifications(notificationDefinition, _brain.CurrentClientStatus.DeviceId, _brain.CurrentUserNotificationEvents,false, out localizedContextMenuItems, out localizedNotificationMessages);
                // Assigned only after a successful call, so on failure the previous list, possibly
                // null, stays in use.
                _currentNotificationMessagesList = localizedNotificationMessages;
           }
            catch (Exception ex)
            {
                using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertsStateHelper.ResetNotifications"))
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
            }
            // The refresh runs even when parsing failed, so alerts are rebuilt from whatever list
            // is cached.
            if (!fromConstructor)
            {
                RefreshNotifications(loggingContext);
            }
        }       

        void DisplayFilesProtectedRow(long numFilesProtected, int numFilesWithRetryableIssues, int numFilesWithNonRetryableIssues, bool viewIssues, SetAlertsStateMessage alertsMessage)
        {
            // Example from RefreshNotifications: 0 retryable plus 4 actionable gives 4, so the row
            // reads four files with issues.
            int totalFilesWithIssues = numFilesWithNonRetryableIssues + numFilesWithRetryableIssues;
            if (totalFilesWithIssues > 0)
            {
                Alert alert = new Alert();
                alert.Message = "MainStatus_Notifications_NumFilesWithIssues";
                alert.Replacements.Add(Replacement.GetNumberReplacement(totalFilesWithIssues));
                // The alert is added only when viewIssues is true; with false, nothing is added
                // even if issues exist.
                if (viewIssues)
                {
                    alert.Command = new Command() { CommandType = CommandType.ViewFilesWithIssues, LinkText = "MainStatus_Notifications_ViewIssuesLink", LinkTextIsTranslatable = true };
                    alertsMessage.Alerts.Add(alert);
                }
            }
        }

        /// <summary>
        /// Policy settings gate the quota alerts, so any policy set change triggers a rebuild; the
        /// arguments are not used.
        /// </summary>
        public void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState)
        {
            RefreshNotifications(loggingContext);
        }

        void DisplayCatalogSyncStatus(DeviceLevelIssue devIssue, SetAlertsStateMessage alertsMessage)
        {
            // Resource strings are resolved here rather than by the UI, so the alert is marked
            // untranslatable. With none of the checked bits set, the plain sync-status text is
            // shown.
            string msgID = ResourceHelper.GetResourceString(StringNames.Catalog_Status_Sync);

            // Bits are tested from highest to lowest and the first match wins. InfoLong1 =
            // 0x6000000 has both 0x4000000 and 0x2000000 set and yields the internal-error text,
            // not the vault-full text.
            if ((devIssue.InfoLong1 & 0x8000000) == 0x8000000) // Mapping to CatalogErrorReSendClient
            {
                msgID = ResourceHelper.GetResourceString(StringNames.vault_error_fatal);
            }
            else if ((devIssue.InfoLong1 & 0x4000000) == 0x4000000) // Mapping to CatalogErrorInternalError
            {
                msgID = ResourceHelper.GetResourceString(StringNames.Catalog_Error_Internal);
            }
            else if ((devIssue.InfoLong1 & 0x2000000) == 0x2000000) // Mapping to CatalogErrorLowDiskSpace
            {
                msgID = ResourceHelper.GetResourceString(StringNames.Catalog_Error_VaultFull);
            }
            else if ((devIssue.InfoLong1 & 0x1000000) == 0x1000000) // Mapping to SyncFailed
            {
                msgID = ResourceHelper.GetResourceString(StringNames.Catalog_Error_Internal);
            }

            alertsMessage.Alerts.Add(new Alert() { Message = msgID, IsTranslatable = false });
        }

        void DisplayUpdateAvailableRow(SetAlertsStateMessage alertsMessage)
        {
            Alert alert = new Alert();
            // The update version is the alert's only placeholder value, whichever of the three
            // messages is chosen.
            alert.Replacements.Add(Replacement.GetStringReplacement(_brain.ClientCodeUpdate.UpdateVersion));

            // Configuration is read on every call, with a fresh ResourceConfiguration supplied as
            // the default.
            ResourceConfiguration resourceConfiguration = DalvabexConfiguration.GetConfiguration<ResourceConfiguration>("Resources", "ResourcePolicy", new ResourceConfiguration());

            // A non-zero side-by-side installer number takes precedence over the Mandatory flag.
            if (resourceConfiguration.SideBySideInstallerNumber != 0)
            {
                alert.Message = "MainStatus_Notifications_UpdateSideBySideIsAvailable";
            }
            else if (_brain.ClientCodeUpdate.Mandatory)
            {
                alert.Message = "MainStatus_Notifications_MandatoryUpdateIsAvailable";
            }
            else
            {
                alert.Message = "MainStatus_Notifications_UpdateIsAvailable";
            }
            // The link comes back as an UpdateClient command, which HandleUpdateClientAlert passes
            // to the brain's puppet.
            alert.Command = new Command() { CommandType = CommandType.UpdateClient, LinkText = "MainStatus_Notifications_GetUpdateLink", LinkTextIsTranslatable = true };

            alertsMessage.Alerts.Add(alert);
        }

        void DisplayAtRestEncryptionInitRow(DeviceLevelIssue devIssue, SetAlertsStateMessage alertsMessage)
        {
            Alert alert = new Alert();
            bool displayInitLink = true;
            // Init-data issues report a reason in InfoLong1; 11 shows a not-allowed message with
            // no init link, and any other value shows the failed-init message with a link.
            if (devIssue.IssueType == DeviceLevelIssueType.AtRestEncryptionInitData)
            {
                if (devIssue.InfoLong1 == 11) // AtRestEncryptionNotAllowed
                {
                    alert.Message = "MainStatus_Notifications_ARENotAllowed";
                    displayInitLink = false;
                }
                else
                {
                    alert.Message = "MainStatus_Notifications_AREFailedInit";
                }
            }
            else if (devIssue.IssueType == DeviceLevelIssueType.AtRestEncryptionNotInitialized)
            {
                alert.Message = "MainStatus_Notifications_ARENotInit";
            }
            else
            {
                // Any other issue type adds no alert at all.
                return;
            }

            if (displayInitLink)
            {
                // The link comes back as an InitializeARE command, handled by
                // HandleInitializeAreAlert, which starts init only on a fully configured device.
                alert.Command = new Command() { CommandType = CommandType.InitializeARE, LinkText = "MainStatus_Notifications_InitARELink", LinkTextIsTranslatable = true };
            }

            alertsMessage.Alerts.Add(alert);
        }

        void HandleUpdateClientAlert(LoggingContext loggingContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "AlertStateHelper.HandleUpdateClientAlert"))
            {
                try
                {
                    // Update failures are logged at Info level and not shown as alerts.
                    _brain.BrainPuppet.UpdateClient(loggingContext);
                }
                catch (Exception e)
                {
                    methodLogging.LogException(LogLevel.Info, "Error calling updater", e);
                }
            }
        }
        #endregion

        #region Member variables

        /// <summary>
        /// Set once in the constructor; every refresh reads brain state through it, and
        /// InvokeAction sends the result back through it.
        /// </summary>
        BrainBase _brain;
        /// <summary>
        /// Last protected-file count seen by OnCatalogSummaryChanged, starting at 0.
        /// </summary>
        int _numberOfFilesProtected;
        /// <summary>
        /// Last definition string given to ResetNotifications, kept even when parsing it failed.
        /// </summary>
        string _currentNotificationDefinition;
        /// <summary>
        /// Cached localised messages shared by RefreshNotifications and the quota branches; null
        /// until ResetNotifications first succeeds.
        /// </summary>
        List<LocalisedNotificationMessage> _currentNotificationMessagesList;

        #endregion
    }
}
