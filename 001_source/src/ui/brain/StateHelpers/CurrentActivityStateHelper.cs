/*
 * Turns protection-service and brain state changes into UI messages sent through the brain's
 * InvokeAction. Each On... handler rebuilds one or more of four messages: the current activity
 * type, scan and last-backup times, backup statistics with quota, and current processing details.
 * Quota values come from user policy in OnProcessPolicySetChange, which the constructor calls.
 * They are kept in three fields behind a lock object, so UpdateBackupStats reads them as one set.
 * Apart from the quota fields, each message is built from the protection service and brain as they
 * are at the time of the call.
 */
#region USING DIRECTIVES
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Messaging;
using System;
using System.Linq;
using Dalvabex.API;
using ui.brain.ProtectionService;
using ui.brain.Messages;
using ui.brain.Brains;

#endregion

namespace ui.brain.StateHelpers
{
    public class CurrentActivityStateHelper
    {
        #region VARIABLES
        public bool Enabled { get; set; }
        /// <summary>
        /// Guards _showQuota, _quotaUnrestricted and _quotaBytes so that a policy change and a
        /// stats update never see a half-written set.
        /// </summary>
        private Object lockObject = new Object();
        private BrainBase _brain;
        private IProtectionService _protectionService;

        /// <summary>
        /// Quota display state taken from policy; it reaches the UI only through UpdateBackupStats.
        /// </summary>
        private bool _showQuota;
        private bool _quotaUnrestricted;
        private Int64 _quotaBytes;


        #endregion

        #region STATE HELPER METHODS

        /// <summary>
        /// Sets the quota fields to their off state, then applies the current policy, which also
        /// sends the first BackupStatsMessage. The brain and protection service must therefore be
        /// assigned before that call.
        /// </summary>
        public CurrentActivityStateHelper(LoggingContext loggingContext, BrainBase brain, IProtectionService protectionService)
        {
            _brain = brain;
            _protectionService = protectionService;
            Enabled = true;

            _showQuota = false;
            _quotaUnrestricted = false;
            _quotaBytes = 0;
            OnProcessPolicySetChange(loggingContext);
        }


        public void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
        {
            UpdateBackupStats(loggingContext);
        }

        public void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext)
        {
            UpdateProcessingInfo(loggingContext);
        }


        /// <summary>
        /// A scanner change affects both the processing details and the scan times, so both
        /// messages are sent again.
        /// </summary>
        public void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext)
        {
            UpdateProcessingInfo(loggingContext);
            UpdateCurrentActivity(loggingContext);
        
        }


        public void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            //updates include changing the status display from Ready, to Processing, to Waiting for connection.
            UpdateCurrentActivity(loggingContext);
        }


        public void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation)
        {
            UpdateCurrentActivity(loggingContext);
        }

        public void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            //this is how we are currently showing a backup is running
            UpdateCurrentActivity(loggingContext);
            UpdateProcessingInfo(loggingContext);
        }

        public void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount)
        {
            UpdateCurrentActivity(loggingContext);
            UpdateProcessingInfo(loggingContext);
        }

        public void OnCurrentActivityChanged(LoggingContext loggingContext)
        {
            using MethodLogging log = new MethodLogging(loggingContext, "CurrentActivityStateHelper.OnCurrentActivityChanged");
            try
            {
                // Unlicensed devices get no activity message at all, so the UI keeps whatever it
                // last showed.
                if (_brain.LocalDeviceState != LocalDeviceState.Licensed)
                {
                    return;
                }
                SetCurrentActivityMessage currentActivityMessage = new SetCurrentActivityMessage();
                // A restore job counts as in progress when its status is Started, Aborted,
                // Suspended or at a source or target limit. Any other status, or no job at all,
                // reports Protecting.
                CurrentActivity ca = _brain.CurrentActivity;
                //Account for resuming a restore
                if (ca.CurrentlyRestoringJobId != Guid.Empty)
                {
                    //we are restoring something
                    if (ca.RestoringJobStatus == JobStatus.Started ||
                        ca.RestoringJobStatus == JobStatus.Aborted ||
                        ca.RestoringJobStatus == JobStatus.Suspended ||
                        ca.RestoringJobStatus == JobStatus.AtSourceLimit ||
                        ca.RestoringJobStatus == JobStatus.AtTargetLimit)
                    {
                        // Within an active restore job, a vault erase that is processing or
                        // aborted is reported ahead of the restore.
                        if (_brain.VaultEraseProcessingState == ProcessingState.Processing ||
                            _brain.VaultEraseProcessingState == ProcessingState.Aborted)
                        {
                            //we are vault erasing
                            currentActivityMessage.ActivityType = CurrentActivityType.VaultErasing;
                        }
                        else
                        {
                            //we are restoring
                            currentActivityMessage.ActivityType = CurrentActivityType.Restoring;
                            // Only the Restoring case carries the administrative flag.
                            currentActivityMessage.IsAnAdministrativeRestore = ca.IsAnAdministrativeRestore;
                        }
                    }
                    else
                    {
                        //we are protecting
                        currentActivityMessage.ActivityType = CurrentActivityType.Protecting;
                    }
                }
                else
                {
                    //every other case ...at least for now
                    currentActivityMessage.ActivityType = CurrentActivityType.Protecting;
                }

                _brain.InvokeAction(loggingContext, currentActivityMessage);

            }
            catch ( Exception ex)
            {
                // Failures are logged as warnings and not rethrown, so they never reach the caller
                // that raised the event.
                log.LogException( LogLevel.Warning, "Unexpected exception trying to update current activity.", ex);
            }
        }

        /// <summary>
        /// Sends a ScanStateMessage, not an activity message. It carries the last scan start, the
        /// next scheduled scan and the last complete backup time. Nothing here catches exceptions,
        /// so any that occur reach the calling handler.
        /// </summary>
        public void UpdateCurrentActivity(LoggingContext loggingContext)
        {
            using MethodLogging log = new MethodLogging(loggingContext, "CurrentActivityStateHelper.UpdateCurrentActivity");

            // MinValue means no time to show. Example: with 0 files pending, the scanner idle, the
            // last scan ending at 10:00 and the last complete backup at 09:00, the 09:00 time is
            // sent. If files remain, or the scan end equals the backup time, MinValue is sent
            // instead.
            var LastCompleteBackupTimeToShow = DateTime.MinValue;
            if (_protectionService.NumberOfFilesRequiringProcessing <=0                     //we have nothing to backup... so it is safe to show last complete as being done.
                && _protectionService.ScannerContext.ScannerStatus != ScannerStatus.Scanning   //i am not scanning
                && _protectionService.ScannerContext.LastScanEndTime != _protectionService.LastCompleteBackupTimeUtc   //if the new scan did not end.. do not show the "last complete" time
                && _protectionService.LastCompleteBackupTimeUtc != DateTime.MinValue)           //ignore the case where it was not set. (when backups have not run)
            {
                LastCompleteBackupTimeToShow = _protectionService.LastCompleteBackupTimeUtc;
            }

            ScanStateMessage scanStateMessage = new ScanStateMessage
            {
                LastScanStartTime = _protectionService.ScannerContext.LastScanStartTime,
                NextScheduledScanTime = _protectionService.ScannerContext.NextScheduledScanTime,
                LastCompleteBackUpTime = LastCompleteBackupTimeToShow
            };
            _brain.InvokeAction(loggingContext, scanStateMessage);
        }

        public void UpdateBackupStats(LoggingContext loggingContext)
        {
            using MethodLogging log = new MethodLogging(loggingContext, "CurrentActivityStateHelper.UpdateBackupStats");

            // don't show the quota if we are unrestricted or the quota policy doesn't exist
            var backupStatsMessage = new BackupStatsMessage
            {
                CatalogSummary = _protectionService.CatalogSummary,
            };

            lock (lockObject)
            {
                // The quota is shown only when a policy turned it on and the size is below the
                // unrestricted threshold.
                backupStatsMessage.ShowQuota = _showQuota && !_quotaUnrestricted;
                backupStatsMessage.QuotaBytes = _quotaBytes;
            }

            _brain.InvokeAction( loggingContext, backupStatsMessage);
        }


        /// <summary>
        /// Packages the current file, transfer information and scanner context as the protection
        /// service reports them right now.
        /// </summary>
        public void UpdateProcessingInfo(LoggingContext loggingContext)
        {
            using var log = new MethodLogging(loggingContext, "CurrentActivityStateHelper.UpdateBackupStats");

            var processingInfoMessage = new ProcessingInfoMessage
            {
                CurrentFile = _protectionService.CurrentFileBeingProcessed,
                TransferInfo = _protectionService.TransferProcessingInformation,
                ScannerContext = _protectionService.ScannerContext,
            };

            // Process new message
            _brain.InvokeAction(loggingContext, processingInfoMessage);
        }

        public void OnProcessPolicySetChange(LoggingContext loggingContext)
        {
            using MethodLogging log = new MethodLogging(loggingContext, "CurrentActivityStateHelper.OnProcessPolicySetChange");

            UserPolicySetting userPolicySetting = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.BandWidthAllocationBackup);
            // The quota is considered only when the backup bandwidth allocation policy exists and
            // is on. The maximum catalog repository size setting then supplies the limit in MB.
            if (userPolicySetting != null && userPolicySetting.BooleanRuntimeSetting)
            {
                UserPolicySetting maxQuotaSetting = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.ClientCatalogRepoMaxSizeMB);
                // If the size setting is missing, the three fields keep their previous values.
                if (maxQuotaSetting is not null)
                {
                    Int64 maxMBs = maxQuotaSetting.LongRuntimeSetting;
                    lock (lockObject)
                    {
                        _showQuota = true;
                        // Example: 500 MB gives 500 × 1024 × 1024 = 524,288,000 bytes.
                        _quotaBytes = maxMBs * 1024 * 1024;
                        // Sizes of 104,857,600 MB (100 × 1024 × 1024) or more count as
                        // unrestricted, which hides the quota.
                        _quotaUnrestricted = maxMBs >= 100 * 1024 * 1024;
                    }
                }
            }
            else
            {
                lock (lockObject)
                {
                    _showQuota = false;
                    _quotaBytes = 0;
                    _quotaUnrestricted = false;
                }
            }

            // Runs on every path, so the UI gets the new quota state at once.
            UpdateBackupStats(loggingContext);
        }
        #endregion
    }
}
