/*
 * Keeps the recent-activity view supplied with data by asking the brain for activity lists and
 * per-item file lists, then sending each result back to the brain as a UI message through
 * InvokeAction. Each request passes a callback and a state object to the brain, and the matching
 * completion method uses that state to rebuild its context when the answer arrives. Activity-list
 * requests carry a rising tracking number, so a reply older than the one already shown is dropped.
 * The last applied activity lists are cached under their own lock, and detail requests look up the
 * selected item in that cache, so details can only be found for items from an activity list that
 * has already been applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Newtonsoft.Json.Linq;

using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.API;

using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    public class RecentActivityStateHelper
    {
        #region Internal Types

        /// <summary>
        /// Passed to GetActivityList as the state object and handed back, cast, in
        /// GetActivityListCompleted, where TrackingNumber decides whether the reply is still
        /// current; AutoRefresh is only read when logging an error reply.
        /// </summary>
        public class ActivityTracking
        {
            public int TrackingNumber;
            public bool AutoRefresh;

            public ActivityTracking(int trackingNumber, bool autoRefresh)
            {
                AutoRefresh = autoRefresh;
                TrackingNumber = trackingNumber;
            }
        }

        #endregion Internal Types



        #region Fields

        BrainBase _brain;

        /// <summary>
        /// Number of the most recent activity-list request; incremented under
        /// _trackingNumberLockObject before each request, so numbers rise by one per request.
        /// </summary>
        private int _nextTrackingNumber;
        /// <summary>
        /// Guards both tracking numbers and the whole handling of an activity-list reply, so the
        /// stale check and the update of _displayedActivityTrackingNumber happen as one step.
        /// </summary>
        private object _trackingNumberLockObject = new object();

        /// <summary>
        /// Tracking number of the reply last applied to the view; starts at 0 and only moves when a
        /// successful reply is applied while Enabled is true.
        /// </summary>
        private int _displayedActivityTrackingNumber;

        /// <summary>
        /// Guards the two cached lists below, which GetActivityListCompleted replaces and
        /// HandleGetRecentActivityDetails searches.
        /// </summary>
        private object _recentActivityLockObject = new object();
        /// <summary>
        /// Lists from the last applied reply; null until the first one arrives, in which case a
        /// detail lookup throws inside First and is answered with a failed detail message.
        /// </summary>
        List<ProcessingSet> _recentProcessingSets;
        List<JobInfo> _recentJobInfos { get; set; }

        #endregion Fields



        #region Properties

        /// <summary>
        /// When false, successful activity-list replies are discarded without touching the cache or
        /// the displayed tracking number; error replies are still logged.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion Properties



        #region Constructor

        public RecentActivityStateHelper(LoggingContext loggingContext, BrainBase brain)
        {
            _brain = brain;
            // Starts enabled so the first activity reply is applied.
            Enabled = true;
        }

        #endregion Constructor



        #region Methods

        /// <summary>
        /// Entry point for new-activity notifications; any exception is logged here and not passed
        /// back to the caller.
        /// </summary>
        public void OnNewActivity(LoggingContext loggingContext)
        {
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.OnNewActivity"))
            {

                try
                {
                    GetRecentActivityListData(loggingContext);
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Exception while updating activity list from NewActivity event", ex);
                }

            }
        }

        /// <summary>
        /// Starts one activity-list request whose reply arrives later in GetActivityListCompleted;
        /// if building or sending it throws, the error is logged and the view keeps its current
        /// data.
        /// </summary>
        private void GetRecentActivityListData(LoggingContext loggingContext)
        {
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityList.GetRecentActivityListData"))
            {

                try
                {
                    // Incrementing and sending under the same lock keeps tracking numbers in the
                    // order the requests are issued; because C# locks are reentrant, a callback
                    // the brain runs synchronously on this thread can still enter
                    // GetActivityListCompleted.
                    lock(_trackingNumberLockObject)
                    {

                        _nextTrackingNumber++;

                        ActivityType activityType = ActivityType.All;

                        ClientUISettings settings = DalvabexConfiguration.GetConfiguration("UserInterface", "Settings", new ClientUISettings());

                        var trackingObj = new ActivityTracking(_nextTrackingNumber, true);

                        // Asks for every activity type from DateTime.MinValue up to now, so the
                        // time window is effectively unbounded and the result size is limited by
                        // the configured NumberOfJobsToDisplayInRecentActivity.
                        ActivityRequestMessage message = new ActivityRequestMessage(activityType,
                                                                                    JobStatus.ActiveForActivity,
                                                                                    DateTime.MinValue,
                                                                                    DateTime.UtcNow,
                                                                                    settings.NumberOfJobsToDisplayInRecentActivity);


                        // The tracking object comes back as the last argument of
                        // GetActivityListCompleted.
                        _brain.GetActivityList(loggingContext, message, GetActivityListCompleted, trackingObj);

                    }
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while processing recent activity return.", ex);
                }
            }
        }

        /// <summary>
        /// Applies an activity-list reply only if it is not older than the one already shown.
        /// Example: requests 3 and 4 are outstanding; if 4 arrives first it is shown and the
        /// displayed number becomes 4, and 3 arriving later fails the 3 &lt; 4 test and is dropped;
        /// if 3 arrives first, both are shown in turn. A reply with the same number as the
        /// displayed one is not treated as stale.
        /// </summary>
        private void GetActivityListCompleted(MessageResponse messageResponse, ActivityRequestMessage activityRequestMessage, ActivityMessage activityMessage, object activityTrackingObj)
        {
            // The callback has no caller context, so it builds its own for logging.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Get Activation Information Completed");
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityList.GetActivityListCompleted"))
            {

                try
                {
                    lock (_trackingNumberLockObject)
                    {

                        var activityTracking = (ActivityTracking)activityTrackingObj;

                        if (activityTracking.TrackingNumber < _displayedActivityTrackingNumber)
                        {
                            // This data is out of date and no longer of interest.
                            return;
                        }

                        // A failed reply never changes the view or the cache; a NotSupported
                        // outcome is dropped without logging, and any other non-success outcome is
                        // logged together with the tracking data and the query flags.
                        if (messageResponse.MessageOutcome != MessageOutcome.Success)
                        {
                            if (messageResponse.MessageOutcome != MessageOutcome.NotSupported)
                            {
                                StringBuilder logString = new StringBuilder();

                                logString.AppendFormat("MessageOutcome = {0}", messageResponse.MessageOutcome);

                                if (activityTrackingObj != null)
                                {
                                    logString.AppendFormat("ActivityTrackingNumber = {0}; AutoRefresh = {1}", activityTracking.TrackingNumber, activityTracking.AutoRefresh);
                                }
                                else
                                {
                                    logString.AppendLine("Activity tracking Object is null.");
                                }

                                if (activityMessage != null)
                                {
                                    logString.AppendFormat("Backup query succeeded = {0}; Job query succeeded = {1}; More backups exist = {2}; More jobs exist {3}",
                                                            activityMessage.BackupActivityQuerySuceeded, activityMessage.JobActivityQuerySuceeded,
                                                            activityMessage.MoreBackupActivityExistsInTheTimePeriod, activityMessage.MoreJobActivityExistsInTheTimePeriod);
                                }
                                else
                                {
                                    logString.AppendLine("activity message is null.");
                                }

                                logMethod.Log(LogLevel.High, "Error message returned from GetActivityList", logString.ToString());
                            }
                        }
                        else if (Enabled == true)
                        {
                            // Recorded before the lists are stored, so from here on any reply with
                            // a lower number is ignored.
                            _displayedActivityTrackingNumber = activityTracking.TrackingNumber;

                            RecentActivityMessage recentActivityMessage = new RecentActivityMessage();

                            // Store raw data as we get it
                            lock (_recentActivityLockObject)
                            {
                                // new List copies the response arrays; the message and the cached
                                // field receive the same new list, which detail lookups later
                                // search by Id or JobId.
                                recentActivityMessage.ProcessingSets = _recentProcessingSets = new List<ProcessingSet>(activityMessage.BackupProcessingSet);
                                recentActivityMessage.JobInfos = _recentJobInfos = new List<JobInfo>(activityMessage.JobActivityList);
                            }
                            // Sent outside _recentActivityLockObject but still inside
                            // _trackingNumberLockObject, so no later reply can be applied until
                            // this message has been handed to the brain.
                            _brain.InvokeAction(loggingContext, recentActivityMessage);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while processing recent activity return.", ex);
                }

            }
        }

        /// <summary>
        /// Requests up to 100 job-activity entries from the last day (TimeSpan(1,0,0,0) is one day)
        /// to find the latest finished restore; no tracking object is passed, so these replies are
        /// not ordered against each other.
        /// </summary>
        public void OnCurrentActivityChanged(LoggingContext loggingContext)
        {
            ActivityRequestMessage message = new ActivityRequestMessage(ActivityType.JobActivity,
                                                                        JobStatus.ActiveForActivity,
                                                                        DateTime.UtcNow.Subtract(new TimeSpan(1, 0, 0, 0)),
                                                                        DateTime.UtcNow,
                                                                        100);

            // Get the most recent done job to get the last restore information.
            _brain.GetActivityList(loggingContext, message, GetLastRestoreCompleted, null);
        }

        /// <summary>
        /// Chooses the status text for the last restore. Only the first restore job in the returned
        /// array with status Done, Cancelled or Failed is examined, and the loop stops there
        /// whatever the outcome. Rules are tested in order: all files succeeded, all files failed,
        /// some files failed, then Cancelled, then Failed. Example: 10 files, 7 succeeded, 3 failed
        /// gives CompletedWithErrors; 10 files, 10 failed gives Failed; a cancelled job with 0
        /// files matches the first rule (0 == 0) and gives CompletedOn.
        /// </summary>
        void GetLastRestoreCompleted(MessageResponse messageResponse, ActivityRequestMessage activityRequestMessage, ActivityMessage activityMessage, object stateAtTimeOfCall)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RecentActivityStateHelper.UpdateLastRestoreCompleted");
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.GetLastRestoreCompleted"))
            {

                try
                {
                    // A failed reply, an unsuccessful job query or a missing job list ends the
                    // method without sending anything, so the previous last-restore display stays
                    // as it was.
                    if (messageResponse.MessageOutcome != MessageOutcome.Success || activityMessage.JobActivityQuerySuceeded != QueryOutcome.Succeeded || activityMessage.JobActivityList == null)
                    {
                        return;
                    }

                    SetLastRestoreResultMessage message = new SetLastRestoreResultMessage();

                    for (int counter = 0; counter < activityMessage.JobActivityList.Length; counter++)
                    {
                        JobInfo jobInfo = activityMessage.JobActivityList[counter];

                        // A Done job with some files not succeeded yet none failed (for example 10
                        // files, 8 succeeded, 0 failed) matches none of the inner branches, so the
                        // message keeps its default text and end time.
                        if (jobInfo.JobType == JobType.Restore && (jobInfo.JobStatus == JobStatus.Done || jobInfo.JobStatus == JobStatus.Cancelled || jobInfo.JobStatus == JobStatus.Failed))
                        {
                            if (jobInfo.NumberOfFiles == jobInfo.NumberOfSuccessfullFiles)
                            {
                                message.LastRestoreMessage = "MainStatus_CurrentActivity_LastRestoreCompletedOn";
                                message.LastRestoreEndTime = activityMessage.JobActivityList[counter].EndTimeUtc;
                                break;
                            }
                            else if (jobInfo.NumberOfFailedFiles == jobInfo.NumberOfFiles)
                            {
                                message.LastRestoreMessage = "MainStatus_CurrentActivity_LastRestoreFailed";
                                message.LastRestoreEndTime = activityMessage.JobActivityList[counter].EndTimeUtc;
                                break;
                            }
                            else if (jobInfo.NumberOfFailedFiles > 0)
                            {
                                message.LastRestoreMessage = "MainStatus_CurrentActivity_LastRestoreCompletedWithErrors";
                                message.LastRestoreEndTime = activityMessage.JobActivityList[counter].EndTimeUtc;
                                break;
                            }
                            else if (jobInfo.JobStatus == JobStatus.Cancelled)
                            {
                                message.LastRestoreMessage = "MainStatus_CurrentActivity_LastRestoreCancelled";
                                message.LastRestoreEndTime = activityMessage.JobActivityList[counter].EndTimeUtc;
                                break;
                            }
                            else if (jobInfo.JobStatus == JobStatus.Failed)
                            {
                                message.LastRestoreMessage = "MainStatus_CurrentActivity_LastRestoreFailed";
                                message.LastRestoreEndTime = activityMessage.JobActivityList[counter].EndTimeUtc;
                                break;
                            }

                            // Stops after the first finished restore job even when no branch
                            // matched.
                            break;
                        }
                    }

                    // Also sent when no finished restore job was found, in which case it carries
                    // the message's default values.
                    _brain.InvokeAction(loggingContext, message);
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while getting last restore for display.", ex);
                }
            }
        }


        #region Job Details

        /// <summary>
        /// Answers a detail request from the UI. The id must parse as a Guid, and listType selects
        /// which cached list to search. A bad id or a failed lookup sends an
        /// UpdateRecentActivityDetailMessage with Success false and the raw id, while a successful
        /// lookup starts a file-list request whose completion handler sends the real reply. An
        /// unrecognised listType, or a job type other than Restore or Vaulterase, sends nothing.
        /// </summary>
        public void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.HandleGetRecentActivityDetails"))
            {

                string recentActivityIdString = string.Empty;
                Guid recentActivityId = Guid.Empty;
                try
                {
                    // A missing id falls back to a default string rather than failing here; an id
                    // that is present but malformed makes the Guid constructor throw.
                    recentActivityIdString = data.GetString("id", Guid.Empty.ToString());
                    recentActivityId = new Guid(recentActivityIdString);
                }
                catch (System.Exception ex)
                {
                    // Parse failures are logged at Normal level and answered at once; the return
                    // keeps the lookup below from running without a valid id.
                    logMethod.LogException(LogLevel.Normal, "Exception parsing Processing Set Id.", ex);

                    UpdateRecentActivityDetailMessage message = new UpdateRecentActivityDetailMessage(null)
                    {
                        Id = recentActivityIdString,
                        Success = false
                    };

                    _brain.InvokeAction(loggingContext, message);
                    return;
                }

                try
                {
                    RecentActivityType recentActivityType = (RecentActivityType)data.GetEnum("listType", RecentActivityType.Unknown);

                    ClientUISettings settings = DalvabexConfiguration.GetConfiguration("UserInterface", "Settings", new ClientUISettings());

                    switch (recentActivityType)
                    {
                        // First throws when no cached processing set has this Id, and the catch
                        // below turns that into a failed reply.
                        case RecentActivityType.ProcessingSet:
                            {
                                ProcessingSet recentActivityProcessingSet = null;
                                lock (_recentActivityLockObject)
                                {
                                    // Find it in the list
                                    recentActivityProcessingSet = _recentProcessingSets.First(ps => ps.Id == recentActivityId);
                                }

                                // Called after the lock is released; the ProcessingSet that was
                                // found is passed on as request state.
                                HandleProcessingSetDetails(loggingContext, recentActivityProcessingSet, settings);
                            }
                            break;

                        case RecentActivityType.JobInfo:
                            {
                                // Unlike the processing-set case, both the lookup and the start of
                                // the file-list request run under the lock.
                                lock (_recentActivityLockObject)
                                {
                                    JobInfo recentJobInfo = _recentJobInfos.First(ji => ji.JobId == recentActivityId);

                                    // The page size comes from
                                    // LimitOfFilesToShowInJobDetailsDialog; the completion
                                    // handlers report MoreFilesExists so the UI can tell when the
                                    // list was cut short.
                                    var query = new JobFileListQuery(recentJobInfo.JobId, 0, settings.LimitOfFilesToShowInJobDetailsDialog);

                                    switch (recentJobInfo.JobType)
                                    {
                                        case JobType.Restore:
                                            HandleRestoreJobDetails(loggingContext, recentJobInfo, query, settings);
                                            break;
                                        case JobType.Vaulterase:
                                            HandleVaultEraseDetails(loggingContext, recentJobInfo, query, settings);
                                            break;
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    // Covers a missing item, a null cache and any failure while starting the
                    // file-list request.
                    logMethod.LogException(LogLevel.Normal, "Exception Looking up activity details.", ex);

                    UpdateRecentActivityDetailMessage message = new UpdateRecentActivityDetailMessage(null)
                    {
                        Id = recentActivityIdString,
                        Success = false
                    };

                    _brain.InvokeAction(loggingContext, message);
                }
            }
        }

        #region restore

        /// <summary>
        /// Passes the JobInfo as user state so GetRestoreJobFileListCompleted can rebuild the reply
        /// around it.
        /// </summary>
        private void HandleRestoreJobDetails(LoggingContext loggingContext, JobInfo jobInfo, JobFileListQuery query, ClientUISettings clientUISettings)
        {
            // We need to go grab the job detail
            _brain.GetRestoreJobFileList(loggingContext, query, GetRestoreJobFileListCompleted, jobInfo);
        }

        /// <summary>
        /// Always sends exactly one reply: the message starts with Success false and InvokeAction
        /// runs after the try, so failures, negative query results and exceptions all reach the UI
        /// as unsuccessful. Only a ShutingDown outcome also sets an Error key.
        /// </summary>
        private void GetRestoreJobFileListCompleted(MessageResponse messageResponse, JobFileListQuery fileListQuery, RestoreJobListMessage restoreJobListMessage, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RecentActivityStateHelper.GetRestoreJobFileListCompleted");
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.GetRestoreJobFileListCompleted"))
            {
                var restoreJobInternals = new RestoreJobInternals
                {
                    JobInfo = (JobInfo)userState
                };

                var message = new UpdateRecentActivityDetailMessage(restoreJobInternals)
                {
                    Id = restoreJobInternals.JobInfo.JobId.ToString(),
                    Success = false
                };

                try
                {
                    if (messageResponse.MessageOutcome != MessageOutcome.Success)
                    {
                        logMethod.Log(LogLevel.Medium, "Unable to get file activity list.", "MessageResponse = " + messageResponse.Information);

                        if (messageResponse.MessageOutcome == MessageOutcome.ShutingDown)
                        {
                            message.Error = "Misc_CatalogSync_FeatureUnavailable";
                        }
                    }
                    else if (restoreJobListMessage.QueryResult == JobFileListQueryResult.Succeeded)
                    {
                        message.Success = true;

                        restoreJobInternals.MoreAvailable = restoreJobListMessage.MoreFilesExists;
                        restoreJobInternals.JobStatus = restoreJobListMessage.JobStatus;

                        // We created this job
                        restoreJobInternals.HasOriginalFileNames = !restoreJobInternals.JobInfo.IsAnAdministrativeRestoreJobForAnotherDevice;

                        // Copies the returned entries unchanged. Unlike the vault-erase and backup
                        // handlers, restore replies are not filtered, and only this handler sets
                        // JobStatus and HasOriginalFileNames (false for administrative restores
                        // made for another device).
                        restoreJobInternals.Files = new List<RestoreProcessingEntry>(restoreJobListMessage.Files);
                    }
                    else
                    {
                        logMethod.Log(LogLevel.Medium, "File list query returned a negative result.", "QueryResult = " + restoreJobListMessage.QueryResult);
                    }
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while getting file list for job details", ex);
                }

                _brain.InvokeAction(loggingContext, message);
            }
        }

        #endregion restore


        #region Vault erase

        private void HandleVaultEraseDetails(LoggingContext loggingContext, JobInfo jobInfo, JobFileListQuery query, ClientUISettings clientUISettings)
        {
            // We need to go grab the job detail
            _brain.GetVaultEraseJobFileList(loggingContext, query, GetVaultEraseJobFileListCompleted, jobInfo);
        }

        /// <summary>
        /// Follows the same reply pattern as the restore handler: one message is always sent,
        /// Success is set only when the query succeeded, and Error is set only on ShutingDown.
        /// </summary>
        private void GetVaultEraseJobFileListCompleted(MessageResponse messageResponse, JobFileListQuery fileListQuery, VaultEraseJobListMessage vaultEraseJobListMessage, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RecentActivityStateHelper.GetRestoreJobFileListCompleted");
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.GetRestoreJobFileListCompleted"))
            {
                var vaultEraseJobInternals = new VaultEraseJobInternals() { JobInfo = (JobInfo)userState };
                var message = new UpdateRecentActivityDetailMessage(vaultEraseJobInternals)
                {
                    Id = vaultEraseJobInternals.JobInfo.JobId.ToString(),
                    Success = false
                };

                try
                {
                    if (messageResponse.MessageOutcome != MessageOutcome.Success)
                    {
                        logMethod.Log(LogLevel.Medium, "Unable to get file activity list.", "MessageResponse = " + messageResponse.Information);

                        if (messageResponse.MessageOutcome == MessageOutcome.ShutingDown)
                        {
                            message.Error = "Misc_CatalogSync_FeatureUnavailable";
                        }
                    }
                    else if (vaultEraseJobListMessage.QueryResult == JobFileListQueryResult.Succeeded)
                    {
                        message.Success = true;

                        // Entries whose FilePath is null or empty are dropped below, so Files can
                        // hold fewer entries than the query returned while MoreAvailable still
                        // reflects the query.
                        vaultEraseJobInternals.MoreAvailable = vaultEraseJobListMessage.MoreFilesExists;

                        // Remove the directories from the list
                        vaultEraseJobInternals.Files = new List<VaultEraseProcessingEntry>(vaultEraseJobListMessage.Files.Where(vepe => !(String.IsNullOrEmpty(vepe.FilePath))));
                    }
                    else
                    {
                        logMethod.Log(LogLevel.Medium, "File list query returned a negative result.", "QueryResult = " + vaultEraseJobListMessage.QueryResult);
                    }
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while getting file list for job details", ex);
                }

                _brain.InvokeAction(loggingContext, message);
            }
        }

        #endregion Vault erase


        #region Processing set

        /// <summary>
        /// Unlike the job paths, the query is built here from the processing set's Id, and the set
        /// itself travels as user state.
        /// </summary>
        private void HandleProcessingSetDetails(LoggingContext loggingContext, ProcessingSet processingSet, ClientUISettings clientUISettings)
        {
            // We need to go grab the job detail
            JobFileListQuery query = new JobFileListQuery(processingSet.Id, 0, clientUISettings.LimitOfFilesToShowInJobDetailsDialog);
            _brain.GetBackupActivityFileList(loggingContext, query, GetBackupActivityFileListCompleted, processingSet);
        }

        /// <summary>
        /// Follows the same reply pattern as the other completion handlers. On success it also
        /// passes on Locations and keeps only files whose status is Waiting, InProgress, Succeeded,
        /// Failed or Skipped; any other status is dropped. Example: a reply with 5 entries, one of
        /// them in a status outside that set, yields 4 Files.
        /// </summary>
        private void GetBackupActivityFileListCompleted(MessageResponse messageResponse, JobFileListQuery fileListQuery, FileProcessingJobListMessage fileProcessingJobListMessage, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RecentActivityStateHelper.GetBackupActivityFileListCompleted");
            using (MethodLogging logMethod = new MethodLogging(loggingContext, "RecentActivityStateHelper.GetBackupActivityFileListCompleted"))
            {
                var processingSetInternals = new ProcessingSetInternals() { ProcessingSet = (ProcessingSet)userState };
                var message = new UpdateRecentActivityDetailMessage(processingSetInternals)
                {
                    Id = processingSetInternals.ProcessingSet.Id.ToString(),
                    Success = false
                };

                try
                {

                    if (messageResponse.MessageOutcome != MessageOutcome.Success)
                    {
                        logMethod.Log(LogLevel.Medium, "Unable to get file activity list.", "MessageResponse = " + messageResponse.Information);

                        if (messageResponse.MessageOutcome == MessageOutcome.ShutingDown)
                        {
                            message.Error = "Misc_CatalogSync_FeatureUnavailable";
                        }
                    }
                    else if (fileProcessingJobListMessage.QueryResult == JobFileListQueryResult.Succeeded)
                    {
                        message.Success = true;

                        processingSetInternals.Files = new List<FileProcessingEntry>();

                        processingSetInternals.MoreAvailable = fileProcessingJobListMessage.MoreFilesExists;
                        processingSetInternals.Locations = fileProcessingJobListMessage.Locations;

                        foreach (FileProcessingEntry fpe in fileProcessingJobListMessage.Files)
                        {
                            if (fpe.ProcessingStatus == FileProcessingStatus.Waiting ||
                                fpe.ProcessingStatus == FileProcessingStatus.InProgress ||
                                fpe.ProcessingStatus == FileProcessingStatus.Succeeded ||
                                fpe.ProcessingStatus == FileProcessingStatus.Failed ||
                                fpe.ProcessingStatus == FileProcessingStatus.Skipped)
                                {
                                processingSetInternals.Files.Add(fpe);
                            }
                        }

                    }
                    else
                    {
                        logMethod.Log(LogLevel.Medium, "File list query returned a negative result.", "QueryResult = " + fileProcessingJobListMessage.QueryResult);
                    }
                }
                catch (System.Exception ex)
                {
                    logMethod.LogException(LogLevel.High, "Unexpected exception while getting file list for job details", ex);
                }

                // Runs outside the try, so the UI gets an answer even when building the file list
                // threw.
                _brain.InvokeAction(loggingContext, message);
            }
        }

        #endregion processing set
        #endregion Job Details
        #endregion Methods
    }
}
