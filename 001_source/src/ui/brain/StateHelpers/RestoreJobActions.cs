/*
 * Coordinates the restore workflow between the UI and the brain: it submits a restore request,
 * commits it through a chain of asynchronous stages, and cancels jobs. SubmitRestoreRequest builds
 * a request from a RestoreSet, applies the replacement and location rules to its root locations,
 * and hands it to the brain; SubmitRestoreRequestCompleted later reports the server's job id.
 * Commit checks whether another restore is running, then starts a chain in which each brain call's
 * callback starts the next stage: encryption state, destination check, write check, commit. Two
 * static events coordinate callers: one lets a single submission run at a time, the other reports
 * that no restore job is active. Every outcome reaches the UI through
 * SetRestoreJobConfirmationMessage as an all-good message or an error resource key.
 */
using System;
using System.Threading;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.IO;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.ProtectionService;
using ui.brain.Messages;

using ui.brain.Brains;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// All state is static, so every caller in the process shares one submission gate and one
    /// cached activity snapshot.
    /// </summary>
    public static class RestoreJobActions
    {
        /// <summary>
        /// Starts signalled, so the first submit does not block. Only SubmitRestoreRequest resets
        /// it, just before handing a request to the brain. It is set again in
        /// SubmitRestoreRequestCompleted's finally block, or in SubmitRestoreRequest's catch block
        /// if the handoff throws. Submit and Commit each wait up to 10 seconds on it.
        /// </summary>
        private static ManualResetEvent _jobSubmittedEvent = new ManualResetEvent(true);
        /// <summary>
        /// Guards _lastCurrentActivity together with the set and reset of
        /// _lastCurrentActivityEmptyEvent, so a snapshot and its event state always change as one
        /// step.
        /// </summary>
        private static object _lastCurrentActivityLockObject = new object();
        /// <summary>
        /// Signalled when the last reported activity has no restoring job. It starts unsignalled.
        /// GetCurrentActivity resets it when a job is running, and Commit waits up to one second
        /// for it.
        /// </summary>
        private static ManualResetEvent _lastCurrentActivityEmptyEvent = new ManualResetEvent(false);
        /// <summary>
        /// The latest snapshot pushed in through SetCurrentActivity. Commit reads it through
        /// GetCurrentActivity only to decide whether to wait, and then re-reads the brain's live
        /// CurrentActivity.
        /// </summary>
        private static CurrentActivity _lastCurrentActivity = new CurrentActivity();

        /// <summary>
        /// Stores the pushed snapshot and, if it carries no restoring job id, signals the empty
        /// event so that a Commit waiting on it can continue at once. A snapshot with a job id does
        /// not reset the event here; only GetCurrentActivity resets it.
        /// </summary>
        public static void SetCurrentActivity(CurrentActivity currentActivity)
        {
            lock (_lastCurrentActivityLockObject)
            {
                _lastCurrentActivity = currentActivity;
                if (_lastCurrentActivity.CurrentlyRestoringJobId.Equals(Guid.Empty))
                    _lastCurrentActivityEmptyEvent.Set();
            }
        }

        /// <summary>
        /// Returns the cached snapshot, resetting the empty event when a job id is present. The
        /// check and the reset happen under the same lock as SetCurrentActivity, so a later wait
        /// blocks until a snapshot with an empty job id arrives.
        /// </summary>
        private static CurrentActivity GetCurrentActivity()
        {
            lock (_lastCurrentActivityLockObject)
            {
                if (!_lastCurrentActivity.CurrentlyRestoringJobId.Equals(Guid.Empty))
                    _lastCurrentActivityEmptyEvent.Reset();

                return _lastCurrentActivity;
            }
        }

        /// <summary>
        /// Builds and sends a restore request, but only starts the submission: the server's job id
        /// arrives later through SubmitRestoreRequestCompleted, which passes it to
        /// currentJobIdCallback. The returned request is the locally built object, whose Id Commit
        /// later compares with the running job.
        /// </summary>
        public static RestoreOrVaultEraseRequest SubmitRestoreRequest(LoggingContext loggingContext, BrainBase brain, RestoreSet restoreSet, Action<Guid> currentJobIdCallback)
        {
            RestoreOrVaultEraseRequest restoreOrVaultEraseRequest = null;

            using (MethodLogging submitRestoreLogging = new MethodLogging(loggingContext, "RestoretaskSummary.SubmitRestoreRequest"))
            {
                try
                {
                    // We don't allow more than one job a time to submit, therefore if this event has been blocked it means that a job is currently submitting
                    // and therefore we shouldn't create a new job request
                    if (!_jobSubmittedEvent.WaitOne(10000))
                        throw new Exception("Job already being submitted.");

                    // If the number of files and folders to be restored is zero then we can't proceed ==> exit out
                    if (restoreSet.LocationSpaceSelection == null || restoreSet.LocationSpaceSelection.RootLocations == null || restoreSet.LocationSpaceSelection.RootLocations.Length == 0)
                    {
                        // An empty selection is rejected before the gate is reset, so nothing
                        // needs to be set again. The error message carries an empty resource key,
                        // and the method returns null.
                        submitRestoreLogging.Log(LogLevel.Error, "No files or folders selected.  Cannot submit an empty restore request.");
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, string.Empty);
                        // Returns null, the value the request variable still holds at this point.
                        return restoreOrVaultEraseRequest;
                    }

                    // While we could set the restore rules when the job is created on the UI, setting these here dramatically reduces the code that we need to support restores
                    SetRestoreRules(loggingContext, restoreSet);

                    // The request is built from the selection that now carries the rules, plus the
                    // owner name from DalvabexClient.
                    restoreOrVaultEraseRequest = new RestoreOrVaultEraseRequest(restoreSet.LocationSpaceSelection, DalvabexClient.GetOwnerName());
                    // Always false here; the RestoreSet has no setting that changes it.
                    restoreOrVaultEraseRequest.RestoreFileFromFirstBackupAfterTheDateChosen = false;

                    restoreOrVaultEraseRequest.RestoreTimeUtc = restoreSet.RestoreTimeUtc;

                    restoreOrVaultEraseRequest.IncludeDeletedFiles = restoreSet.IncludeDeletedFiles;

                    if (submitRestoreLogging.MethodLogLevel == LogLevel.Debug)
                        submitRestoreLogging.Log(LogLevel.Debug, "Submitting a restore request", restoreOrVaultEraseRequest.ToString());

                    // Closing the gate just before the handoff makes a second Submit or a Commit
                    // wait until the completion callback sets it again. The error paths above
                    // never reach this line, so the gate stays open on them.
                    _jobSubmittedEvent.Reset();

                    // The brain and the job id callback travel as user state, because the static
                    // completion method has no other way to reach them.
                    brain.SubmitRestoreRequest(loggingContext, restoreOrVaultEraseRequest, SubmitRestoreRequestCompleted, new SubmitRestoreRequestUserArgs { Brain = brain, CurrentJobIdCallback = currentJobIdCallback });
                }
                catch (Exception exception)
                {
                    // The request may still be null here if the exception came from the gate wait
                    // or from SetRestoreRules. In that case an empty string is logged.
                    string requestString = restoreOrVaultEraseRequest == null ? string.Empty : restoreOrVaultEraseRequest.ToString();
                    submitRestoreLogging.LogException(LogLevel.Warn, "Exception while trying to submit a restore request.  Can't proceed.", requestString, exception);
                    // The event is reset once the request is built: set it again so that later submits and commits are not blocked
                    if (restoreOrVaultEraseRequest != null)
                        _jobSubmittedEvent.Set();
                    // Each failure caught here sends the generic submission error key. A gate
                    // timeout also lands here, through the exception thrown above.
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_SubmissionError");
                }
            }

            // If the exception came after the request was built, the request is still returned
            // even though an error message was sent. In that case the caller gets a non-null
            // request.
            return restoreOrVaultEraseRequest;
        }

        /// <summary>
        /// User state for the submit callback: the brain used to send confirmation messages, and
        /// the action that receives the server's job id.
        /// </summary>
        private class SubmitRestoreRequestUserArgs
        {
            public BrainBase Brain { get; set; }
            public Action<Guid> CurrentJobIdCallback { get; set; }
        }

        /// <summary>
        /// Handles the brain's reply to a submission. On success it passes the new job id to the
        /// caller and sends all-good; otherwise it sends an error key. Whatever the outcome, the
        /// finally block reopens the submission gate.
        /// </summary>
        private static void SubmitRestoreRequestCompleted(MessageResponse messageResponse, RestoreOrVaultEraseRequest restoreRequest, SubmissionResult actionResult, object callerState)
        {
            var userState = (SubmitRestoreRequestUserArgs)callerState;
            var brain = userState.Brain;
            var currentJobIdCallback = userState.CurrentJobIdCallback;

            // Builds a new logging context because the callback signature carries none from the
            // caller.
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.SubmitRestoreRequestCompleted");

            using (MethodLogging submitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.SubmitRestoreRequestCompleted"))
            {
                try
                {
                    // Builds the detailed dump only at debug level. The same fields are built
                    // again below at error level when the reply is a failure.
                    if (submitRestoreLogging.MethodLogLevel == LogLevel.Debug)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("Job Id = " + restoreRequest.Id);
                        stringBuilder.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        stringBuilder.AppendLine("Message Information = " + messageResponse.Information);
                        stringBuilder.AppendLine("Message Error Code = " + messageResponse.ErrorCode);
                        stringBuilder.AppendLine("ActionResult.success = " + (actionResult == null ? "NA" : actionResult.Success.ToString()));

                        submitRestoreLogging.Log(LogLevel.Debug, "Response from SubmitRestoreRequestCompleted.", stringBuilder.ToString());
                    }

                    // The reply counts as a failure when either the message outcome is not Success
                    // or the action result is not successful.
                    if (messageResponse.MessageOutcome != MessageOutcome.Success || !(actionResult.Success))
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("Job Id = " + restoreRequest.Id);
                        stringBuilder.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        stringBuilder.AppendLine("Message Information = " + messageResponse.Information);
                        stringBuilder.AppendLine("Message Error Code = " + messageResponse.ErrorCode);
                        stringBuilder.AppendLine("ActionResult.success = " + (actionResult == null ? "NA" : actionResult.Success.ToString()));

                        submitRestoreLogging.Log(LogLevel.Error, "SubmitRestoreRequestCompleted returned with an error.", stringBuilder.ToString());

                        // FailureInvalid maps to the feature-unavailable key. Any other failure
                        // outcome maps to the generic submission error.
                        if (messageResponse.MessageOutcome == MessageOutcome.FailureInvalid)
                        {
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "Misc_CatalogSync_FeatureUnavailable");
                        }
                        else
                        {
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_SubmissionError");
                        }
                    }
                    else
                    {
                        // The job id comes from the server's action result, not from the locally
                        // built request. The callback runs before the all-good message is sent.
                        currentJobIdCallback(actionResult.JobId);

                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationAllGood(loggingContext, brain);
                    }
                }
                catch (Exception e)
                {
                    submitRestoreLogging.LogException(LogLevel.Error, "Exception while processing a submit restore request completed message.", e);

                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_SubmissionError");
                }
                finally
                {
                    // Reopening the gate in finally means a throwing callback or a failed reply
                    // cannot leave later Submit and Commit calls waiting their 10 seconds and then
                    // failing.
                    _jobSubmittedEvent.Set();
                }
            }
        }

        /// <summary>
        /// Writes the same replacement rule and location rule into every root LocationSelection,
        /// and sets an alternate path on each root when restoring elsewhere.
        /// </summary>
        private static void SetRestoreRules(LoggingContext loggingContext, RestoreSet restoreSet)
        {
            FileReplacementRules fileReplacementRule;

            // RenameFiles true selects ArchiveExistingFiles, and false selects
            // AlterNameForExistingFiles.
            if (restoreSet.RenameFiles)
                fileReplacementRule = FileReplacementRules.ArchiveExistingFiles;
            else
                fileReplacementRule = FileReplacementRules.AlterNameForExistingFiles;

            RestoreLocationRules restoreLocationRules;

            // Restoring to the original location selects RestoreInPlace; any other choice selects
            // RestoreInAlternateLocation.
            if (restoreSet.RestoreToOriginalLocation)
                restoreLocationRules = RestoreLocationRules.RestoreInPlace;
            else
                restoreLocationRules = RestoreLocationRules.RestoreInAlternateLocation;

            // SubmitRestoreRequest has already rejected a null or empty RootLocations, so this
            // loop runs at least once.
            foreach (LocationSelection locationSelection in restoreSet.LocationSpaceSelection.RootLocations)
            {
                locationSelection.FileReplacementRules = fileReplacementRule;
                locationSelection.RestoreLocationRules = restoreLocationRules;

                // AlternateLocation is written only when a target folder is given and the restore
                // is not in place; otherwise any existing value is left as is.
                if (!string.IsNullOrEmpty(restoreSet.RestoreLocation) && !restoreSet.RestoreToOriginalLocation)
                {
                    // Cross-platform roots get their own subfolder. For example, RestoreLocation
                    // "D:\Out" with postfix "ab:cd" becomes "D:\Out\ab_cd", because every ':' is
                    // replaced with '_' before Path.Combine.
                    if ((locationSelection.LocationActionStatus & LocationActionStatus.IsRootCrossPlatformPath) == LocationActionStatus.IsRootCrossPlatformPath &&
                        locationSelection.AlternateLocationPostFix != string.Empty)
                    {
                         //If we're restoring a cross platform path append the path guid to the restore path
                         locationSelection.AlternateLocation = Path.Combine(restoreSet.RestoreLocation, locationSelection.AlternateLocationPostFix.Replace(':', '_'));
                    }
                    else
                        locationSelection.AlternateLocation = restoreSet.RestoreLocation;
                }
            }
        }

        /// <summary>
        /// True only when some other job (a non-empty id different from currentRequestId) is
        /// restoring and the brain marks it as administrative. It reads the brain's live activity,
        /// not the cached snapshot.
        /// </summary>
        public static bool IsAdminRestoreInProgress(LoggingContext loggingContext, BrainBase brain, Guid currentRequestId)
        {
            CurrentActivity currentActivity = brain.CurrentActivity;

            var currentlyRestoringJobId = currentActivity.CurrentlyRestoringJobId;

            return currentlyRestoringJobId != Guid.Empty && 
                   currentlyRestoringJobId != currentRequestId &&
                   currentActivity.IsAnAdministrativeRestore;
        }

        /// <summary>
        /// True when no job is restoring, when the running job is the caller's own, or when the
        /// running job is still in SubmissionPending. For example, an empty id returns true without
        /// looking at the job status.
        /// </summary>
        public static bool IsRestoreSubmissionProcessing(LoggingContext loggingContext, BrainBase brain, Guid currentRequestId)
        {
            CurrentActivity currentActivity = brain.CurrentActivity;

            var currentlyRestoringJobId = currentActivity.CurrentlyRestoringJobId;

            return currentlyRestoringJobId == Guid.Empty ||
                   currentlyRestoringJobId == currentRequestId ||
                   currentActivity.RestoringJobStatus == JobStatus.SubmissionPending;
        }
        
        /// <summary>
        /// Carries one commit through every asynchronous stage as user state. Stage 1 may fill
        /// AtRestEncryptionInitState, and Stage 2 overwrites RestoreLocation with the full path for
        /// in-place restores.
        /// </summary>
        private class CommitRestoreStageArgs
        {
            public BrainBase Brain { get; set; }
            public Guid RestoreRequestId { get; set; }
            public string RestoreLocation { get; set; }
            public string FullRestorePath { get; set; }
            public bool RestoreLocationIsOriginal { get; set; }
            public AtRestEncryptionInitState AtRestEncryptionInitState { get; set; }
            public CommitRestoreCompleted CommitRestoreCompleted { get; set; }
        }

        /// <summary>
        /// Invoked only from CommitRestoreJobCompleted, after the brain reports that the job was
        /// committed successfully.
        /// </summary>
        public delegate void CommitRestoreCompleted();
        
        /// <summary>
        /// Checks the inputs and any competing restore, sends all-good, and then starts the
        /// asynchronous commit stages. The confirmed flag is false on the first call; when another
        /// non-administrative job is active, the UI is asked to confirm and Commit is expected to
        /// be called again with true. It only waits on the submission gate and never resets it.
        /// </summary>
        public static void Commit(LoggingContext loggingContext, BrainBase brain, RestoreOrVaultEraseRequest restoreRequest, RestoreSet restoreSet, CommitRestoreCompleted commitRestoreCompletedCallback, bool confirmed)
        {
            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.Commit"))
            {
                try
                {
                    // We don't allow commits while another job being submitted, therefore if this event has been blocked it means that a job is currently 
                    // submitting and therefore we shouldn't create a new job request
                    if (!_jobSubmittedEvent.WaitOne(10000))
                        throw new Exception("Can't commit job while job submission in progress");

                    // A restore that is not in place needs a chosen target folder; without one,
                    // the UI gets the choose-location message and nothing is started.
                    if (string.IsNullOrEmpty(restoreSet.RestoreLocation) && !restoreSet.RestoreToOriginalLocation)
                    {
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_RestoreLocation_PleaseChooseMessage");
                        return;
                    }

                    // Reading through GetCurrentActivity resets the empty event when a job is
                    // cached, so the wait below really waits for a later empty snapshot.
                    var currentActivity = GetCurrentActivity();
                    var currentlyRestoringJobId = currentActivity.CurrentlyRestoringJobId;

                    //wait for any current restore job request to compelte the operation
                    if (!currentlyRestoringJobId.Equals(Guid.Empty) && !currentlyRestoringJobId.Equals(restoreRequest.Id))
                    {
                        commitRestoreLogging.Log(LogLevel.Debug, "Starting to wait for empty current restore job.");

                        // Waits up to one second for SetCurrentActivity to report that no job is
                        // restoring. Either result only gets logged; the decision below uses fresh
                        // data.
                        if (_lastCurrentActivityEmptyEvent.WaitOne(1000))
                            commitRestoreLogging.Log(LogLevel.Debug, "Done waiting.  No restore job.");
                        else
                            commitRestoreLogging.Log(LogLevel.Debug, "Done waiting.  Restore job running.");
                    }

                    // Re-reads the brain's live activity, because the running job may have
                    // finished or changed during the wait.
                    currentActivity = brain.CurrentActivity;
                    currentlyRestoringJobId = currentActivity.CurrentlyRestoringJobId;

                    // Only a different running job can block this commit. No job, or the job
                    // matching this request's Id, goes straight to the common path below.
                    if (!currentlyRestoringJobId.Equals(Guid.Empty) && !currentlyRestoringJobId.Equals(restoreRequest.Id))
                    {
                        // A different job still in SubmissionPending that is not administrative is
                        // not treated as a conflict, and falls through to the common path.
                        if(currentActivity.IsAnAdministrativeRestore || currentActivity.RestoringJobStatus != JobStatus.SubmissionPending)
                        {
                            commitRestoreLogging.Log(LogLevel.Debug, "", string.Format("CurrentlyRestoringJob:{0}, {1}, {2}",
                                currentActivity.RestoreServerTransferStatus,
                                currentActivity.RestoringJobStatus,
                                currentActivity.CurrentlyRestoringJobId));

                            // An administrative restore cannot be displaced, so the commit stops
                            // with a warning key whatever the confirmed flag says.
                            if (currentActivity.IsAnAdministrativeRestore)
                            {
                                SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_ActiveAdministrativeRestoreWarning");
                                return;
                            }

                            // Without confirmation the UI gets the cancel-active-restore
                            // confirmation key as an error and nothing is committed. Calling again
                            // with confirmed true continues past this point.
                            if (!confirmed)
                            {
                                SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_CancelActiveRestoreConfirmation");
                                return;
                            }

                            // All-good is sent before the asynchronous stages run, so a later
                            // stage may follow it with an error message for the same commit.
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationAllGood(loggingContext, brain);

                            var commitRestoreStageArgs = new CommitRestoreStageArgs
                            {
                                Brain = brain,
                                RestoreRequestId = restoreRequest.Id,
                                RestoreLocation = restoreSet.RestoreLocation,
                                FullRestorePath = restoreSet.FullPath,
                                CommitRestoreCompleted = commitRestoreCompletedCallback,
                                RestoreLocationIsOriginal = restoreSet.RestoreToOriginalLocation
                            };

                            // The stage args are built the same way as on the common path below;
                            // only the route to this point differs.
                            BeginCommitStages(loggingContext, commitRestoreStageArgs);
                            return;
                        }
                    }

                    // Common path for no competing job, this request's own job, or a
                    // non-administrative competing job still in SubmissionPending.
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationAllGood(loggingContext, brain);

                    var restoreStageArgs = new CommitRestoreStageArgs
                    {
                        Brain = brain,
                        RestoreRequestId = restoreRequest.Id,
                        RestoreLocation = restoreSet.RestoreLocation,
                        FullRestorePath = restoreSet.FullPath,
                        CommitRestoreCompleted = commitRestoreCompletedCallback,
                        RestoreLocationIsOriginal = restoreSet.RestoreToOriginalLocation
                    };

                    BeginCommitStages(loggingContext, restoreStageArgs);
                }
                catch (Exception exception)
                {
                    // Any exception here, including the gate timeout thrown above, ends in the
                    // generic submission error key.
                    commitRestoreLogging.LogException(LogLevel.Error, "Exception while trying to commit a restore request.", exception);
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, brain, "RestoreTaskSummary_SubmissionError");
                }
            }
        }
        
        /// <summary>
        /// Entry point of the stage chain. Any exception that escapes Stage 1 is only logged here,
        /// with no message to the UI.
        /// </summary>
        private static void BeginCommitStages(LoggingContext loggingContext, CommitRestoreStageArgs args)
        {
            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.BeginCommitStages"))
            {
                try
                {
                    CommitRestoreStage1(loggingContext, args);
                }
                catch (Exception exception)
                {
                    commitRestoreLogging.LogException(LogLevel.Error, "Unexpected exception in BtnNext_Click_Completed", exception);
                }
            }
        }
        
        /// <summary>
        /// Stage 1 only asks the brain for the at-rest encryption state; the chain continues in
        /// CommitRestoreStage1Completed when the reply arrives.
        /// </summary>
        private static void CommitRestoreStage1(LoggingContext loggingContext, CommitRestoreStageArgs args)
        {
            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage1"))
            {
                try
                {
                    args.Brain.GetAtRestEncryptionInitState
                    (loggingContext,
                     new EmptyMessage(),
                    CommitRestoreStage1Completed,
                    args);
                }
                catch (Exception exception)
                {
                    commitRestoreLogging.LogException(LogLevel.Error, "Unexpected exception in CommitRestoreStage1", exception);
                }
            }
        }
        /// <summary>
        /// If the state is NotConfigured or IncorrectInstallationApplicationPath, it asks the brain
        /// to initialize encryption, records that state, and queries again, continuing in
        /// CommitRestoreStage1ReallyCompleted. Any other state goes straight to Stage 2. A failed
        /// query ends the commit with an error key.
        /// </summary>
        private static void CommitRestoreStage1Completed
        (
            MessageResponse messageResponse,
            EmptyMessage input,
            GetAtRestEncryptionStateOutput output,
            object userState
        )
        {
            var args = (CommitRestoreStageArgs)userState;
            // The callback builds its own logging context because the reply signature has none.
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.CommitRestoreStage1Completed");

            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage1Completed"))
            {
                try
                {

                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        // Only these two states start initialization. Initialized and every other
                        // state skip it.
                        if (output.InitState == AtRestEncryptionInitState.NotConfigured ||
                           output.InitState == AtRestEncryptionInitState.IncorrectInstallationApplicationPath)
                        {
                            var efsClientSideHelper = new EfsClientSideHelper();
                            // InitializeEncryption is given the reply just received. The second
                            // state query is then sent with the same args as user state.
                            args.Brain.InitializeEncryption(loggingContext, output);
                            args.AtRestEncryptionInitState = output.InitState;

                            args.Brain.GetAtRestEncryptionInitState(loggingContext, 
                                                                    new EmptyMessage(),
                                                                    CommitRestoreStage1ReallyCompleted,
                                                                    args);
                        }
                        else
                        {
                            // On this path the reply's state is not copied into args, so Stage 2's
                            // encryption check sees whatever args already held.
                            CommitRestoreStage2(loggingContext, args);
                        }
                    }
                    else
                    {
                        // A failed state query ends the commit with the ARE-initialization error
                        // key.
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, args.Brain, "RestoreTaskSummary_AREInitFailed_CannotRestoreErrorDialog");
                    }
                }
                catch (Exception exception)
                {
                    methodLogging.LogException(LogLevel.Warn, "Exception while trying to initialize ARE during commit restore stage 1.", exception);
                    // An exception in this callback uses the title key, not the dialog key that
                    // the failed query above uses.
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, args.Brain, "RestoreTaskSummary_AREInitFailed_CannotRestoreTitle");
                }
            }
        }

        /// <summary>
        /// Continues to Stage 2 only when the second query succeeds and reports Initialized,
        /// recording that state in args first. Any other result sends the ARE error key and stops.
        /// </summary>
        private static void CommitRestoreStage1ReallyCompleted(
            MessageResponse messageResponse,
            EmptyMessage input,
            GetAtRestEncryptionStateOutput output,
            object userState)
        {
            var args = (CommitRestoreStageArgs)userState;

            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.CommitRestoreStage1ReallyCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage1ReallyCompleted"))
            {
                try
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.Success &&
                       output.InitState == AtRestEncryptionInitState.Initialized)
                    {
                        args.AtRestEncryptionInitState = output.InitState;
                        CommitRestoreStage2(loggingContext, args);
                    }
                    else
                    {
                        /*This really shouldn't ever get hit, but if the initialize didn't work, we'll tell the customer that bottoms up.*/
                        SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext,
                            args.Brain, "RestoreTaskSummary_AREInitFailed_CannotRestoreErrorDialog");

                        return;
                    }
                }
                catch (Exception exception)
                {
                    // An exception here is only logged; the UI gets no further message.
                    methodLogging.LogException(LogLevel.Error, "Unexpected exception in CommitRestoreStage1ReallyCompleted", exception);
                }

            }
        }

        /// <summary>
        /// Resolves the final restore location and decides whether the destination needs an
        /// encryption check before the write check in Stage 3. An empty FullRestorePath skips all
        /// checks, Mac and Unix go straight to Stage 3, and other platforms test the nearest
        /// existing folder for the Encrypted attribute.
        /// </summary>
        private static void CommitRestoreStage2(LoggingContext loggingContext, CommitRestoreStageArgs args)
        {
            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage2"))
            {
                try
                {
                    // In-place restores write to the selected full path, so it replaces
                    // RestoreLocation from here on, for Stage 3 and for the commit.
                    if (args.RestoreLocationIsOriginal)
                        args.RestoreLocation = args.FullRestorePath;

                    // An empty full path skips both the encryption check and the service write
                    // check.
                    if (string.IsNullOrEmpty(args.FullRestorePath))
                    {
                        //Don't bother validating for root file system restores.  We'll assume the customer knows what they're doing
                        const string message = "Call to VerifyServiceCanWrite bypassed because restoring a root directory";
                        // A success response and a can-write result are built locally, so
                        // CommitRestoreStage3Completed commits the job as if the service had
                        // approved the location.
                        var dummyMessageResponse = new MessageResponse(MessageOutcome.Success, message);

                        var input = new VerifyServiceCanWriteToLocationInput(args.RestoreLocation, false);
                        var output = new VerifyServiceCanWriteToLocationOutput(true, ServiceCannotWriteReasons.Success);

                        // This calls the Stage 3 completion handler directly, not Stage 3, so no
                        // write check request reaches the brain.
                        CommitRestoreStage3Completed(dummyMessageResponse, input, output, args);
                    }
                        
                    else if (Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        //No ARE available on the Mac
                        CommitRestoreStage3(loggingContext, args);
                    }
                    else
                    {
                        //ok, we'll look at the fs at the destination, if it's encrypted and ARE is uninitialized, abort              

                        var targetLocation = new DirectoryInfo(args.RestoreLocation);

                        //Walk up to the nearest existing parent of the restore location
                        while (!targetLocation.Exists)
                        {
                            // Walks up to the nearest folder that exists. For example, if only
                            // "C:\Restore" exists for "C:\Restore\A\B", the checks use
                            // "C:\Restore". A path whose root is missing throws, and the catch
                            // below sends the ARE error key.
                            if (targetLocation.Parent == null)
                            {
                                throw new ApplicationException("Unable to determine if the restore location is valid, because the Root of the path does not exist. Restore location: " + args.RestoreLocation + ". Perhaps this is the original location and it does not exist on the current device.");
                            }
                            
                            targetLocation = targetLocation.Parent;
                        }


                        // The attributes come from the existing ancestor, not from the target
                        // folder itself, which may not exist yet.
                        FileAttributes attributes = targetLocation.Attributes;

                        // Blocks the restore only when the folder is encrypted and the recorded
                        // encryption state is not Initialized; an unencrypted folder passes
                        // whatever the state.
                        if (attributes > 0 &&
                            (attributes & FileAttributes.Encrypted) != 0 &&
                            args.AtRestEncryptionInitState != AtRestEncryptionInitState.Initialized)
                        {
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext,
                                args.Brain, "RestoreTaskSummary_AREInitFailed_CannotRestoreErrorDialog");
                            return;
                        }

                        // Reached only when the folder is not encrypted, or encryption is
                        // initialized; the write check comes next.
                        CommitRestoreStage3(loggingContext, args);
                    }
                }
                catch (Exception exception)
                {
                    // Both the missing-root exception and any other failure here end with the
                    // ARE-initialization error key, not a location error.
                    commitRestoreLogging.LogException(LogLevel.Error, "Exception while trying to verify the encrypted state of the restore location.", exception);
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, args.Brain, "RestoreTaskSummary_AREInitFailed_CannotRestoreErrorDialog");
                }
            }
        }
        
        /// <summary>
        /// Asks the brain whether the service can write to the resolved RestoreLocation; the chain
        /// continues in CommitRestoreStage3Completed.
        /// </summary>
        private static void CommitRestoreStage3(LoggingContext loggingContext, CommitRestoreStageArgs args)
        {
            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage3"))
            {
                try
                {
                    if (commitRestoreLogging.MethodLogLevel == LogLevel.Debug)
                        commitRestoreLogging.Log(LogLevel.Debug, "Verifying service can write to specified location.", "Location = " + args.RestoreLocation);

                    // The false argument is logged later as the path-must-exist flag, so the check
                    // accepts a location that does not exist yet.
                    var input = new VerifyServiceCanWriteToLocationInput(args.RestoreLocation, false);

                    args.Brain.VerifyServiceCanWriteToLocation(loggingContext,
                        input,
                        CommitRestoreStage3Completed,
                        args);

                }
                catch (Exception exception)
                {
                    commitRestoreLogging.LogException(LogLevel.Error, "Exception while verifying that service can write to a location.", exception);
                    // Only a synchronous failure lands here; a negative reply is handled in the
                    // completion callback.
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, args.Brain, "RestoreTaskSummary_UnableToAccessRestoreLocation_Message");
                }
            }
        }
        /// <summary>
        /// Commits the job only when the check succeeded and the service can write. Every other
        /// path, including exceptions, falls through to the single error message at the end.
        /// </summary>
        private static void CommitRestoreStage3Completed(MessageResponse messageResponse, VerifyServiceCanWriteToLocationInput verifyInput, VerifyServiceCanWriteToLocationOutput verifyOutput, object callerState)
        {
            var commitRestoreStageArgs = (CommitRestoreStageArgs)callerState;
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.CommitRestoreStage3Completed");

            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CommitRestoreStage3Completed"))
            {
                try
                {
                    // verifyOutput may be null here, so its fields are added to the dump only when
                    // present.
                    if (commitRestoreLogging.MethodLogLevel == LogLevel.Debug)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        stringBuilder.AppendLine("Message Information = " + messageResponse.Information);
                        stringBuilder.AppendLine("Message Error Code = " + messageResponse.ErrorCode);

                        if (verifyOutput != null)
                        {
                            stringBuilder.AppendLine("PathToWrite = " + verifyInput.PathToWrite);
                            stringBuilder.AppendLine("ServiceCanWrite = " + verifyOutput.ServiceCanWrite);
                            stringBuilder.AppendLine("Reason = " + verifyOutput.Reason);
                        }

                        commitRestoreLogging.Log(LogLevel.Debug, "Response from verifying service can write to a location.", stringBuilder.ToString());
                    }

                    // A non-success outcome skips straight to the shared error message after the
                    // try block.
                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        if (verifyOutput.ServiceCanWrite)
                        {
                            // Commits the job by its request Id; the reply arrives in
                            // CommitRestoreJobCompleted. The return that follows skips the shared
                            // error message.
                            commitRestoreStageArgs.Brain.CommitJobForProcessing(loggingContext, new IdentityMessage(commitRestoreStageArgs.RestoreRequestId), CommitRestoreJobCompleted, commitRestoreStageArgs);

                            return;
                        }
                        else
                        {
                            // A refused write is logged with its reason and then falls through to
                            // the shared error message.
                            commitRestoreLogging.Log(LogLevel.Error, string.Format("Unable to write to the restore location, cannot proceed. Error code is {0}.  Path is {1}.  Validate that the entire path must exist is {2}", verifyOutput.Reason, verifyInput.PathToWrite, verifyInput.PathMustExist));
                        }
                    }

                }
                catch (Exception exception)
                {
                    // The exception is logged here, and the same location error is then sent
                    // below.
                    commitRestoreLogging.LogException(LogLevel.Error, "Exception while processing return from verifying if the service can write to a restore location.", exception);
                }

                // Shared failure exit: a non-success reply, a refused write and a caught exception
                // all send this one location error key.
                SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, commitRestoreStageArgs.Brain, "RestoreTaskSummary_UnableToAccessRestoreLocation_Message");
            }

        }

        /// <summary>
        /// Final step of a commit. On success it invokes the caller's CommitRestoreCompleted
        /// delegate; otherwise it logs the reply and sends an error key.
        /// </summary>
        private static void CommitRestoreJobCompleted(MessageResponse messageResponse, IdentityMessage jobIdentity, SimpleStringMessage simpleMessage, object callerState)
        {
            var commitRestoreStageArgs = (CommitRestoreStageArgs)callerState;
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.CommitRestoreStage3Completed");

            using (MethodLogging commitRestoreLogging = new MethodLogging(loggingContext, "RestoretaskSummary.CommitRestoreJobCompleted"))
            {
                try
                {
                    // Success needs both a successful message outcome and a successful result from
                    // the reply.
                    if (messageResponse.MessageOutcome == MessageOutcome.Success && simpleMessage.Success)
                    {
                        // No further confirmation message is sent here; all-good was already sent
                        // by Commit.
                        commitRestoreStageArgs.CommitRestoreCompleted();
                    }
                    else
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("Job Id = " + jobIdentity.Id);
                        stringBuilder.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        stringBuilder.AppendLine("Message Information = " + messageResponse.Information);
                        stringBuilder.AppendLine("Message Error Code = " + messageResponse.ErrorCode);
                        stringBuilder.AppendLine("SimpleMessage.success = " + simpleMessage.Success);
                        stringBuilder.AppendLine("SimpleMessage.value = " + simpleMessage.Value);

                        commitRestoreLogging.Log(LogLevel.Error, "CommitRestoreJobCompleted returned with an error.", stringBuilder.ToString());

                        // FailureInvalid maps to the feature-unavailable key, and any other
                        // failure maps to the generic submission error, as after a submission.
                        if (messageResponse.MessageOutcome == MessageOutcome.FailureInvalid)
                        {
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, commitRestoreStageArgs.Brain, "Misc_CatalogSync_FeatureUnavailable");
                        }
                        else
                        {
                            SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, commitRestoreStageArgs.Brain, "RestoreTaskSummary_SubmissionError");
                        }
                    }
                }
                catch (Exception exception)
                {
                    commitRestoreLogging.LogException(LogLevel.Error, "Exception while processing a commit restore request completed message.", exception);

                    // An exception here, including one thrown from the caller's completion
                    // delegate, ends in the generic submission error key.
                    SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError(loggingContext, commitRestoreStageArgs.Brain, "RestoreTaskSummary_SubmissionError");
                }
            }
        }

        /// <summary>
        /// Asks the brain to cancel a job whose submission is being abandoned and ignores the
        /// reply, so nothing is shown or logged when the cancel itself fails.
        /// </summary>
        public static void CancelRestoreSubmission(LoggingContext loggingContext, BrainBase brain, Guid jobId)
        {
            using (MethodLogging cancelRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CancelRestoreSubmission"))
            {
                try
                {
                    // An empty id is treated as no job to cancel, and the method returns without
                    // calling the brain.
                    if (jobId == Guid.Empty)
                        return;

                    var input = new IdentityMessage(jobId);

                    // The reply goes to a callback that does nothing, with no user state.
                    brain.CancelJob(loggingContext, input, (w, x, y, z) => { }, null);
                }
                catch (Exception exception)
                {
                    cancelRestoreLogging.LogException(LogLevel.Error, "Exception while processing return from CancelRestoreSubmission.", exception);
                }
            }
        }

        /// <summary>
        /// Asks the brain to cancel a running restore job. The reply is only logged, at debug
        /// level, in CancelRestoreJobCompleted.
        /// </summary>
        public static void CancelRestoreJob(LoggingContext loggingContext, BrainBase brain, Guid jobId)
        {
            using (MethodLogging cancelRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CancelRestoreJob"))
            {
                try
                {
                    // An empty id is treated as no job to cancel, and the method returns without
                    // calling the brain.
                    if (jobId == Guid.Empty)
                        return;

                    if (cancelRestoreLogging.MethodLogLevel == LogLevel.Debug)
                        cancelRestoreLogging.Log(LogLevel.Debug, "Cancelling a restore job.", "JobId = " + jobId);

                    var input = new IdentityMessage(jobId);

                    // No user state is passed, because the completion callback needs nothing from
                    // the caller.
                    brain.CancelJob(loggingContext, input, CancelRestoreJobCompleted, null);
                }
                catch (Exception exception)
                {
                    cancelRestoreLogging.LogException(LogLevel.Error, "Exception while processing return from CancelRestoreJob.", exception);
                }
            }
        }

        /// <summary>
        /// Only logs the cancel reply at debug level. It sends no UI message and changes no state,
        /// whatever the outcome.
        /// </summary>
        private static void CancelRestoreJobCompleted(MessageResponse messageResponse, IdentityMessage jobIdentity, SimpleStringMessage simpleMessage, object callerState)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "RestoreStateHelper.CancelRestoreJobCompleted");

            using (MethodLogging cancelRestoreLogging = new MethodLogging(loggingContext, "RestoreStateHelper.CancelRestoreJobCompleted"))
            {
                try
                {
                    if (cancelRestoreLogging.MethodLogLevel == LogLevel.Debug)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("Job Id = " + jobIdentity.Id.ToString());
                        stringBuilder.AppendLine("MessageOutcome = " + messageResponse.MessageOutcome);
                        stringBuilder.AppendLine("Message Information = " + messageResponse.Information);
                        stringBuilder.AppendLine("Message Error Code = " + messageResponse.ErrorCode);
                        stringBuilder.AppendLine("SimpleMessage = " + simpleMessage);

                        cancelRestoreLogging.Log(LogLevel.Debug, "Response from Cancelling a restore job", stringBuilder.ToString());
                    }
                }
                catch (Exception exception)
                {
                    cancelRestoreLogging.LogException(LogLevel.Error, "Exception while processing return from CancelRestoreJobCompleted.", exception);
                }
            }
        }
    }
}
