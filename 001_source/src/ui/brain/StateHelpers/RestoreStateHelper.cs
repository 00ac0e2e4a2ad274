/*
 * Connects the brain's restore events and UI requests to UI status messages and to restore job
 * actions. Activity and progress notifications are turned into download-state or current-file
 * messages. Which of these is sent depends on whether the job needs a server transfer and on the
 * job's status. HandleCreateRestoreJob parses the request into _restoreSet and submits a restore
 * request. HandleStartRestore must come after it, because it commits that stored request and set.
 * Picking an alternate restore folder runs as a chain of asynchronous calls: an encryption-state
 * check (only for encrypted folders), then a write check, and finally a folder-selected or error
 * message.
 */
using System;
using System.Text;
using System.IO;

using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Infrastructure.Encryption;

using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

using Newtonsoft.Json.Linq;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Keeps the state of one restore flow: the parsed set, the pending request and the job id
    /// reported on submission.
    /// </summary>
    public class RestoreStateHelper
    {
        private BrainBase _brain; 
        private RestoreSet _restoreSet;
        /// <summary>
        /// Non-null only between a submission and its commit or cancel.
        /// </summary>
        private RestoreOrVaultEraseRequest _restoreRequest;

        /// <summary>
        /// Set by the submit callback; it stays Guid.Empty until that callback runs, and job events
        /// are matched against it.
        /// </summary>
        private Guid _currentRestoreJobId;

        public RestoreStateHelper(LoggingContext loggingContext, BrainBase brain)
        {
            this._brain = brain;
        }

        #region Download Status changes

        /// <summary>
        /// Hands the new activity to RestoreJobActions first and then refreshes the download
        /// display, so the display reflects the update.
        /// </summary>
        public void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnCurrentActivityChanged"))
            {
                mLog.Log(LogLevel.HYPERDEBUG, _brain.CurrentActivity.CurrentlyRestoringJobId.ToString());

                try
                {
                    RestoreJobActions.SetCurrentActivity(currentActivity);
                    RefreshDownloadActivityDisplay(loggingContext);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Unexpected exception in RestoreStateHelper.OnCurrentActivityChanged", e);
                }
            } 
        }

        public void OnDownloadProcessingInformationChanged(LoggingContext loggingContext)
        {
            using(MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnDownloadProcessingInformationChanged"))
            {
                try
                {    
                    RefreshDownloadActivityDisplay(loggingContext);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Unexpected exception in RestoreStateHelper.OnDownloadProcessingInformationChanged", e);
                }
            }
        }

        /// <summary>
        /// The condition here is the exact negation of the one in RefreshRestoreActivityDisplay, so
        /// each activity change is shown by one of the two paths only.
        /// </summary>
        private void RefreshDownloadActivityDisplay(LoggingContext loggingContext)
        {
            CurrentActivity currentActivity = _brain.CurrentActivity;
            // With no transfer needed and the job still running normally, the UI shows
            // PreparingToRestore and skips the transfer details.
            if (currentActivity.RestoreServerTransferStatus == JobServerTransferStatus.NoTransferRequired &&
                currentActivity.RestoringJobStatus != JobStatus.CANCELED &&
                currentActivity.RestoringJobStatus != JobStatus.Completed_with_error &&
                currentActivity.RestoringJobStatus != JobStatus.Paused_Service_Stopping)
            {
                UpdateRestoreDownloadStatus updateRestoreDownloadStatus = new UpdateRestoreDownloadStatus();
                updateRestoreDownloadStatus.State = RestoreDownloadState.PreparingToRestore;
                _brain.InvokeAction(loggingContext, updateRestoreDownloadStatus);
                return;
            }

            DisplayCurrentRestoreDetails(loggingContext);
        }

        /// <summary>
        /// Maps the server transfer status to a download state. Downloading also reports the bytes
        /// left and the transfer speed; statuses with no case of their own count as done.
        /// </summary>
        private void DisplayCurrentRestoreDetails(LoggingContext loggingContext)
        {
            UpdateRestoreDownloadStatus updateRestoreDownloadStatus = new UpdateRestoreDownloadStatus();
            CurrentActivity currentActivity = _brain.CurrentActivity;

            switch (currentActivity.RestoreServerTransferStatus)
            {
                case JobServerTransferStatus.PrepareForTransfer:
                    int filesRequiringTransfer = _brain.DownloadProcessingInformation.FilesRequiringTransfer;
                    // For example, 12 files still needing transfer gives PreparingFiles with a
                    // count of 12, while 0 gives PreparingToRestore.
                    if (filesRequiringTransfer > 0)
                    {
                        updateRestoreDownloadStatus.State = RestoreDownloadState.PreparingFiles;
                        updateRestoreDownloadStatus.NumberOfFilesStillRemainingToDownload = filesRequiringTransfer;
                    }
                    else
                    {
                        updateRestoreDownloadStatus.State = RestoreDownloadState.PreparingToRestore;
                    }
                    break;

                case JobServerTransferStatus.Downloading:
                    updateRestoreDownloadStatus.State = RestoreDownloadState.DownloadingBlocks;
                    updateRestoreDownloadStatus.EstimatedTransferBytesRemaining = _brain.DownloadProcessingInformation.EstimatedTransferBytesRemaining;
                    updateRestoreDownloadStatus.CurrentTransferSpeedBytesPerSecond = _brain.DownloadProcessingInformation.CurrentTransferSpeedBytesPerSecond;
                    break;

                case JobServerTransferStatus.NoTransferRequired:
                case JobServerTransferStatus.Completed:
                // Completed, NoTransferRequired and any unlisted status all show DoneDownloading.
                default:
                    updateRestoreDownloadStatus.State = RestoreDownloadState.DoneDownloading;
                    break;
            }
            _brain.InvokeAction(loggingContext, updateRestoreDownloadStatus);
        }

        #endregion

        #region Restore Job Details

        /// <summary>
        /// Sends job details only for processing-information events; events of any other type are
        /// ignored.
        /// </summary>
        public void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnJobInformationEvent"))
            {
                try
                {
                    // Tests the ProcessingInformationChangedEvent flag, since the event type can
                    // combine several flags.
                    if ((eventInformation.EventInformationType & JobEventInformationType.ProcessingInformationChangedEvent) > 0)
                    {
                        UpdateRestoreJobDetailsMessage updateRestoreJobDetailsMessage = new UpdateRestoreJobDetailsMessage();
                        // Events for another job, or any event before the submit callback has set
                        // the id, send zeros and Finished false, which clears the displayed
                        // details.
                        if (eventInformation.JobId == this._currentRestoreJobId)
                        {
                            updateRestoreJobDetailsMessage.NumberOfFiles = eventInformation.JobInfo.NumberOfFiles;
                            updateRestoreJobDetailsMessage.TotalBytes = eventInformation.JobInfo.TotalFilesSize;
                            // Finished is true only for Completed, not for Completed_with_error or
                            // other end states.
                            updateRestoreJobDetailsMessage.Finished = eventInformation.JobInfo.JobStatus == JobStatus.Completed;
                        }
                        else
                        {
                            updateRestoreJobDetailsMessage.NumberOfFiles = 0;
                            updateRestoreJobDetailsMessage.TotalBytes = 0;
                            updateRestoreJobDetailsMessage.Finished = false;
                        }
                        _brain.InvokeAction(loggingContext, updateRestoreJobDetailsMessage);
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while processing a job information event.", e);
                }
            }
        }

        #endregion

        #region Restore Status changes

        public void OnRestoreProcessingStateChanged(LoggingContext loggingContext)
        {
            using(MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnRestoreProcessingStateChanged"))
            {
                try
                {    
                    RefreshRestoreActivityDisplay(loggingContext);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Unexpected exception in RestoreStateHelper.OnRestoreProcessingStateChanged", e);
                }
            }
        }

        public void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext)
        {
            using(MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnCurrentRestoreFileBeingProcessedChanged"))
            {   
                try
                {    
                    RefreshRestoreActivityDisplay(loggingContext);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Unexpected exception in RestoreStateHelper.OnCurrentRestoreFileBeingProcessedChanged", e);
                }
            }        
        }

        /// <summary>
        /// Runs only when the download path does not show PreparingToRestore. It sends the
        /// current-file message and then the download-state message.
        /// </summary>
        private void RefreshRestoreActivityDisplay(LoggingContext loggingContext)
        {
            CurrentActivity currentActivity = _brain.CurrentActivity;
            if (currentActivity.RestoreServerTransferStatus != JobServerTransferStatus.NoTransferRequired ||
                currentActivity.RestoringJobStatus == JobStatus.CANCELED ||
                currentActivity.RestoringJobStatus == JobStatus.Completed_with_error ||
                currentActivity.RestoringJobStatus == JobStatus.Paused_Service_Stopping)
            {
                UpdateCurrentRestoreFileDetails updateCurrentRestoreFileDetails = new UpdateCurrentRestoreFileDetails();
                
                string filename = _brain.CurrentRestoreFileBeingProcessed.FileName;

                // The paused check comes first, so a stopping service shows its own text whatever
                // file name is present.
                if (currentActivity.RestoringJobStatus == JobStatus.Paused_Service_Stopping)
                {
                    // When Translatable is true, CurrentFilename holds a resource key rather than
                    // a file name.
                    updateCurrentRestoreFileDetails.CurrentFilename = "MainStatus_CurrentActivity_RestoringUserState";
                    updateCurrentRestoreFileDetails.CurrentFilenameTranslatable = true;
                }
                else if (String.IsNullOrEmpty(filename))
                {
                    updateCurrentRestoreFileDetails.CurrentFilename = "MainStatus_CurrentActivity_DownloadingData";
                    updateCurrentRestoreFileDetails.CurrentFilenameTranslatable = true;
                }
                else if (filename == "?")
                {
                    // A file name of "?" is shown as the blocked-by-policy text instead of a name.
                    updateCurrentRestoreFileDetails.CurrentFilename = "DeviceActivity_FilenamesBlockedByPolicy";
                    updateCurrentRestoreFileDetails.CurrentFilenameTranslatable = true;
                }
                else
                {
                    // A real file name is sent as is and marked not translatable.
                    updateCurrentRestoreFileDetails.CurrentFilename = filename;
                    updateCurrentRestoreFileDetails.CurrentFilenameTranslatable = false;
                }
               
                updateCurrentRestoreFileDetails.NumberOfFilesProcessed = _brain.CurrentRestoreFileBeingProcessed.NumberOfFilesProcessed;
                updateCurrentRestoreFileDetails.NumberOfFilesToRestore = _brain.CurrentRestoreFileBeingProcessed.NumberOfFilesToRestore;

                // The threshold is read from configuration on every refresh, with a fresh
                // ClientUISettings as the fallback.
                ClientUISettings clientUISettings = DalvabexConfiguration.GetConfiguration<ClientUISettings>("UserInterface", "Settings", new ClientUISettings());
                long minSizeToShow = clientUISettings.FileSizeMinBytesToShowPercentProcessed;
                long fileSize = _brain.CurrentRestoreFileBeingProcessed.FileSizeBytes;
                // Size and percent are only sent for files at or above the threshold. For example,
                // with a threshold of 1000000, a 400000-byte file leaves both fields unset.
                if (fileSize >= minSizeToShow)
                {
                    updateCurrentRestoreFileDetails.CurrentFileSizeInBytes = fileSize;
                    updateCurrentRestoreFileDetails.CurrentFilePercentCompletes = _brain.CurrentRestoreFileBeingProcessed.PercentageComplete;
                }

                _brain.InvokeAction(loggingContext, updateCurrentRestoreFileDetails);
        
                // The download state is refreshed after the file details in every case this branch
                // handles.
                DisplayCurrentRestoreDetails(loggingContext);
            }
        }
        #endregion

        /// <summary>
        /// Commits the request and set stored by HandleCreateRestoreJob; both are null if no job
        /// was created. The confirmed flag defaults to false.
        /// </summary>
        public void HandleStartRestore(LoggingContext loggingContext, JObject jObject)
        {
            Boolean confirmed = JsonParser.GetBoolean(jObject, "confirmed", false);
            RestoreJobActions.Commit(loggingContext, _brain, _restoreRequest, _restoreSet, CommitRestoreCompleted, confirmed);
        }

        /// <summary>
        /// Runs when the commit finishes, so a later cancel does not try to cancel a committed
        /// request.
        /// </summary>
        private void CommitRestoreCompleted()
        {
            _restoreRequest = null;
        }

        /// <summary>
        /// Parses the request and checks that something is selected and that no administrative
        /// restore is running. It then sets FullPath and replaces any pending submission with a new
        /// one.
        /// </summary>
        public void HandleCreateRestoreJob(LoggingContext loggingContext, JObject jObject)
        {
            using(MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.HandleCreateRestoreJob"))
            {
                try
                {
                    int catalogLocationCount = -1;
                    CatalogLocation selectedCatalogLocation = null;

                    // Parse does not throw, so a bad request turns into an empty selection, which
                    // the next check rejects.
                    _restoreSet = RestoreSet.Parse(loggingContext, jObject, out selectedCatalogLocation, out catalogLocationCount);
                    LocationSpaceSelection locationSpaceSelection = _restoreSet.LocationSpaceSelection;

                    // RootLocations is null when every selected location was filtered out or of an
                    // unsupported type.
                    if(locationSpaceSelection == null || locationSpaceSelection.RootLocations == null || locationSpaceSelection.RootLocations.Length == 0)
                    {
                        // Sends the error with an empty message key.
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, _brain, String.Empty);
                        return;
                    }

                    //Check for an running admin restore, and if one is found, send an error.
                    CurrentActivity currentActivity = this._brain.CurrentActivity;
                    // A running job blocks a new one only if it is administrative.
                    if (currentActivity.CurrentlyRestoringJobId != Guid.Empty && currentActivity.IsAnAdministrativeRestore)
                    {
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, this._brain, 
                            "RestoreTaskSummary_ActiveAdministrativeRestoreWarning");
                        return;
                    }

                    //
                    // If at least one location was selected, use the full path of the first one.
                    //
                    if (catalogLocationCount >= 1)
                    {
                        // The first location is a folder or drive whenever one was selected,
                        // because of how RestoreSet orders the list.
                        _restoreSet.FullPath = selectedCatalogLocation.FullPath;
                    }
                    
                    //On Mac and Unix, make the path rooted and replace backslashes with forward slashes
                    if (System.Environment.OSVersion.Platform == PlatformID.MacOSX || System.Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        // Only paths not already starting with '/' are changed; a path that
                        // already starts with '/' keeps any backslashes.
                        if (!string.IsNullOrEmpty(_restoreSet.FullPath) && _restoreSet.FullPath[0] != '/')
                        {
                            // For example, "Users\me\docs" becomes "/Users/me/docs".
                            _restoreSet.FullPath = "/" + _restoreSet.FullPath.Replace("\\", "/");
                        }
                    }

                    // A single selected drive gets its Name appended to the path, joined with the
                    // platform separator.
                    if (catalogLocationCount == 1 && selectedCatalogLocation != null && selectedCatalogLocation.LocationType == LocationType.FilesystemDrive)
                    {
                        _restoreSet.FullPath = System.IO.Path.Combine(_restoreSet.FullPath, selectedCatalogLocation.Name);
                    }

                    // Cancels any earlier pending submission first, so only one request is tracked
                    // at a time.
                    HandleCancelRestoreSubmission(loggingContext);
                   
                    // The callback stores the new job id, which OnJobInformationEvent later uses
                    // to pick out events for this job.
                    _restoreRequest = RestoreJobActions.SubmitRestoreRequest(loggingContext, _brain, _restoreSet, delegate(Guid x)
                    {
                        _currentRestoreJobId = x;
                    });
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while transitioning from CatalogBrowse to Restore Summary. Re-initializaing Catalog Browser", e);
                }
            }
        }

        /// <summary>
        /// Cancels the job the brain reports as currently restoring; it does nothing when no job id
        /// is set.
        /// </summary>
        public void HandleCancelRestoreJob(LoggingContext loggingContext)
        {
            using(MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.HandleCancelRestoreJob"))
            {   
                try
                {
                    Guid restoreJobId = _brain.CurrentActivity.CurrentlyRestoringJobId;
                    
                    if (restoreJobId == Guid.Empty)
                    {
                        return;
                    }

                    RestoreJobActions.CancelRestoreJob(loggingContext, _brain, restoreJobId);
                }
                catch(Exception e)
                {
                    mLog.LogException(LogLevel.WARNING, "Exception with cancelling running restore job.", e);
                }
            }
        }

        /// <summary>
        /// Cancels a submitted but uncommitted request and forgets it. With no pending request it
        /// does nothing.
        /// </summary>
        public void HandleCancelRestoreSubmission(LoggingContext loggingContext)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.HandleCancelRestoreSubmission"))
            {
                try
                {
                    if (_restoreRequest != null)
                    {
                        RestoreJobActions.CancelRestoreSubmission(loggingContext, _brain, _restoreRequest.Id);
                        _restoreRequest = null;
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.WARNING, "Exception with cancelling restore submission.", e);
                }
            }
        }

        /// <summary>
        /// Sends an error result with an empty selected folder; replacement is null unless a value
        /// is passed, such as the path that was not found.
        /// </summary>
        private void SendSelectFolderError(LoggingContext loggingContext, string errorString, string replacement = null)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.SendSelectFolderError"))
            {
                SetSelectRestoreFolderResultMessage selectRestoreFolderResultMessage = new SetSelectRestoreFolderResultMessage();
                selectRestoreFolderResultMessage.ErrorMessage = errorString;
                selectRestoreFolderResultMessage.ResultType = SelectRestoreFolderResultType.Error;
                selectRestoreFolderResultMessage.SelectedFolder = String.Empty;
                selectRestoreFolderResultMessage.Replacement = replacement;

                _brain.InvokeAction(loggingContext, selectRestoreFolderResultMessage);
                // The callback passed here logs the string it receives at HYPERDEBUG.
                selectRestoreFolderResultMessage.SendPayload((s) => { mLog.Log(LogLevel.HYPERDEBUG, "SendSelectFolderError", s); });
            } // End using
        }

        /// <summary>
        /// Entry point of the folder check. An empty selection is reported as a cancel; a missing
        /// path is reported as an error. Encrypted paths first go through the encryption-state
        /// check, and all other paths go straight to the write check.
        /// </summary>
        public void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.OnRestoreLocationSelected"))
            {
                try
                {
                    if (String.IsNullOrEmpty(selectedFolder))
                    {
                        //User Cancelled folder selection. Send results.
                        var selectRestoreFolderResultMessage = new SetSelectRestoreFolderResultMessage();
                        selectRestoreFolderResultMessage.ErrorMessage = string.Empty;
                        selectRestoreFolderResultMessage.ResultType = SelectRestoreFolderResultType.Cancelled;
                        selectRestoreFolderResultMessage.SelectedFolder = String.Empty;

                        _brain.InvokeAction(loggingContext, selectRestoreFolderResultMessage);
                        selectRestoreFolderResultMessage.SendPayload((s) => { mLog.Log(LogLevel.HYPERDEBUG, "OnRestoreLocationSelected", s); });
                    }
                    else
                    {
                        //Make sure the chosen location is a folder that actually exists.
                        FileInfo directoryInfo = new FileInfo(selectedFolder);
                        // The code treats an attributes value of -1 as the path not existing and
                        // reports it with the path as the replacement.
                        FileAttributes fileAttributes = directoryInfo.Attributes;

                        if (fileAttributes == (FileAttributes)(-1))
                        {
                            SendSelectFolderError(loggingContext, "RestoreTaskSummary_AlternateLocationError_FolderNoteFound", selectedFolder);
                            return;
                        }

                        //
                        // Verify that the location is not encrypted. 
                        //
                        bool locationIsEncrypted = (fileAttributes & FileAttributes.Encrypted) != 0;
                        // Without the Encrypted attribute, no encryption-state query is needed.
                        if (!locationIsEncrypted)
                        {
                            //
                            // Location is not encrypted so we are free to verify that we can write to it.
                            //
                            ValidateRestoreLocation(loggingContext, selectedFolder);
                        }
                        else
                        {
                            //
                            // Location is encrypted. Check the ARE state to see if we can write to encrypted locations.
                            //
                            if (mLog.MethodLogLevel == LogLevel.HYPERDEBUG)
                            {
                                mLog.Log(LogLevel.HYPERDEBUG, "Checking ARE init state to see if we can write to encrypted location.", "Location = " + selectedFolder);
                            }
                            EmptyMessage emptyMessage = new EmptyMessage();
                            // The folder is passed as callerState so that the callback can
                            // continue with the same path.
                            _brain.GetAtRestEncryptionInitState(loggingContext, emptyMessage, GetAtRestEncryptionStateCompleted, selectedFolder);
                        }
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while verifying that service can write to a location.", e);
                }
            }
        }

        /// <summary>
        /// Rejects the encrypted folder when at-rest encryption is initialized; otherwise it goes
        /// on to the write check. A failed query sends the generic cannot-restore error.
        /// </summary>
        private void GetAtRestEncryptionStateCompleted(MessageResponse messageResponse, EmptyMessage input, GetAtRestEncryptionStateOutput output, object callerState)
        {
            // Uses a fresh logging context because this runs as a callback, outside the caller's
            // context.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.GetAtRestEncryptionStateCompleted");
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreTaskSummary.GetAtRestEncryptionStateCompleted"))
            {
                try
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        if (output.InitState == AtRestEncryptionInitState.AtRestEncryptionInitialized)
                        {
                            SendSelectFolderError(loggingContext, "RestoreTaskSummary_CannotRestoreToEncryptedLocation_Error_Message");
                        }
                        else
                        {
                            // callerState is the folder passed in OnRestoreLocationSelected.
                            ValidateRestoreLocation(loggingContext, (string)callerState);
                        }
                    }
                    else
                    {
                        SendSelectFolderError(loggingContext, "RestoreTaskSummary_CannotRestoreToLocationError_Message");
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while processing return from GetAtRestEncryptionStateCompleted.", e);
                }
            }
        }

        /// <summary>
        /// Both the unencrypted path and the encryption callback end up here; the outcome arrives
        /// in VerifyServiceCanWriteCompleted.
        /// </summary>
        private void ValidateRestoreLocation(LoggingContext loggingContext, string selectedFolder)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreTaskSummary.ValidateRestoreLocation"))
            {
                try
                {
                    if (mLog.MethodLogLevel == LogLevel.HYPERDEBUG)
                    {
                        mLog.Log(LogLevel.HYPERDEBUG, "Verifying service can write to specified location.", "Location = " + selectedFolder);
                    }
                    VerifyServiceCanWriteToLocationInput input = new VerifyServiceCanWriteToLocationInput(selectedFolder);
                    _brain.VerifyServiceCanWriteToLocation(loggingContext, input, VerifyServiceCanWriteCompleted, selectedFolder);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while verifying that service can write to a location.", e);
                }
            }
        }

        /// <summary>
        /// Last step of the folder check. The folder is accepted only when the call succeeded and
        /// the service reports that it can write there; otherwise the generic error is sent.
        /// </summary>
        private void VerifyServiceCanWriteCompleted(MessageResponse messageResponse, VerifyServiceCanWriteToLocationInput verifyInput,
            VerifyServiceCanWriteToLocationOutput verifyOutput, object callerState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.VerifyServiceCanWriteCompleted");
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreStateHelper.VerifyServiceCanWriteCompleted"))
            {
                try
                {
                    if (mLog.MethodLogLevel == LogLevel.HYPERDEBUG)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        sb.AppendLine("Message Information = " + messageResponse.Information);
                        sb.AppendLine("Message Error Code = " + messageResponse.ErrorCode);
                        // Output fields are logged only when an input is present.
                        if (verifyInput != null)
                        {
                            sb.AppendLine("PathToWrite = " + verifyInput.PathToWrite);
                            sb.AppendLine("ServiceCanWrite = " + verifyOutput.ServiceCanWrite);
                            sb.AppendLine("Reason = " + verifyOutput.Reason);
                        }
                        mLog.Log(LogLevel.HYPERDEBUG, "Response from verifying service can write to a location.", sb.ToString());
                    }

                    if (messageResponse.MessageOutcome == MessageOutcome.Success &&
                        verifyOutput.ServiceCanWrite)
                    {
                        var selectRestoreFolderResultMessage = new SetSelectRestoreFolderResultMessage();
                        selectRestoreFolderResultMessage.ErrorMessage = String.Empty;
                        selectRestoreFolderResultMessage.ResultType = SelectRestoreFolderResultType.FolderSelected;
                        // The accepted folder comes from callerState, which is the path originally
                        // chosen.
                        selectRestoreFolderResultMessage.SelectedFolder = (string)callerState;
                        
                        _brain.InvokeAction(loggingContext, selectRestoreFolderResultMessage);
                        selectRestoreFolderResultMessage.SendPayload((s) => { mLog.Log(LogLevel.HYPERDEBUG, "VerifyServiceCanWriteCompleted", s); });
                    }
                    else
                    {
                        SendSelectFolderError(loggingContext, "RestoreTaskSummary_CannotRestoreToLocationError_Message");
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.ERROR, "Exception while processing return from VerifyServiceCanWriteCompleted.", e);
                }
            }
        }
    }
}
