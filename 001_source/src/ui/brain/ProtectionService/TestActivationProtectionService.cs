/*
 * Stands in for the protection service by answering activation calls with fixed, successful
 * results. ActivateDevice, DeviceHasBeenProvisioned and GetActivationInformation each start a new
 * thread that sleeps briefly and then calls the supplied completion handler, so results arrive
 * asynchronously on another thread. The private hasBeenActivated flag links them: ActivateDevice's
 * callback sets it and later provisioning results report it. MessageResponse,
 * ActivationInformation and ActivationOutcome are read when a callback fires, so a test can
 * replace them between calls. Most other members throw NotImplementedException; a few are empty
 * and never call their handler.
 */
namespace ui.brain.ProtectionService
{
   using Dalvabex.API;
   using Dalvabex.Client.Infrastructure;
   using Dalvabex.Client.Infrastructure.Notifier;
   using Dalvabex.Client.Infrastructure.ProtectionService;
   using Dalvabex.Common.Infrastructure;
   using Dalvabex.Common.Infrastructure.Configuration;
   using Dalvabex.Common.Infrastructure.Messaging;
   using Dalvabex.Common.Infrastructure.Messaging.Restore;
   using System;
   using System.Threading;
   using ui.brain.Brains;

   public class TestActivationProtectionService : IProtectionService
   {
      /// <summary>
      /// Starts false and is only ever set to true, by ActivateDeviceCallback;
      /// DeviceHasBeenProvisionedCallback copies its current value into each provisioning output.
      /// </summary>
      private bool hasBeenActivated;

      /// <summary>
      /// Seeds the canned answers: activation information for a device in ACTIVATED status using
      /// the ENROLMENT_CODE escrow method with a Success code, plus success values for the generic
      /// response and the activation outcome. The callbacks return these unless a test replaces
      /// them through the public setters.
      /// </summary>
      public TestActivationProtectionService()
      {
         this.ActivationInformation = new ActivationInformation(
             Dalvabex.Client.Infrastructure.VaultDeviceServiceReference.DatabaseDeviceStatus.ACTIVATED,
             Dalvabex.Client.Infrastructure.VaultDeviceServiceReference.ActivationEscrowMethod.ENROLMENT_CODE,
             ActivationReturnCodes.Success,
             string.Empty,
             string.Empty,
             true,
             new byte[10]);

         this.MessageResponse = new MessageResponse(MessageOutcome.Success, "Amazing Info!");
         this.ActivationOutcome = new ActivationOutcome(ActivationReturnCodes.Success);
      }

      /// <summary>
      /// Passed as the first argument to the completion handler in each of the three callbacks;
      /// defaults to a success outcome.
      /// </summary>
      public MessageResponse MessageResponse { get; set; }

      /// <summary>
      /// Handed back by GetActivationInformationCallback as read when that callback runs.
      /// </summary>
      public ActivationInformation ActivationInformation { get; set; }

      /// <summary>
      /// Handed back by ActivateDeviceCallback as the outcome of every activation.
      /// </summary>
      public ActivationOutcome ActivationOutcome { get; set; }

      /// <summary>
      /// Bundles one ActivateDevice call's input, handler and user state into the single object a
      /// ParameterizedThreadStart can carry to the worker thread.
      /// </summary>
      private class ActivateDeviceArgs
      {
         public ActivationInput ActivationInput { get; set; }
         public CommandCompletedHandler<ActivationInput, ActivationOutcome> ActivateDeviceCompletedHandler { get; set; }
         public object UserState { get; set; }
      }

      /// <summary>
      /// Same bundling for one DeviceHasBeenProvisioned call.
      /// </summary>
      private class DeviceHasBeenProvisionedArgs
      {
         public DeviceHasBeenProvisionedInput Input { get; set; }
         public CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> DeviceHasBeenProvisionedCompletedHandler { get; set; }
         public object UserState { get; set; }
      }

      /// <summary>
      /// Same bundling for one GetActivationInformation call.
      /// </summary>
      private class GetActivationInformationArgs
      {
         public ActivationIdentity ActivationIdentity { get; set; }

         public CommandCompletedHandler<ActivationIdentity, ActivationInformation>
             GetActivationInformationCompletedHandler
         {
            get; set;
         }

         public object UserState { get; set; }
      }

      /// <summary>
      /// Each read creates a new ManualResetEvent that is already signaled, so a wait on it returns
      /// at once, and every caller gets its own instance.
      /// </summary>
      public EventWaitHandle ServerOnlineEvent { get { return new ManualResetEvent(true); } }
      /// <summary>
      /// Setting this throws NotImplementedException; the completion handlers run directly on the
      /// worker threads this class starts.
      /// </summary>
      public SynchronizationContext SynchronizationContext { set { throw new NotImplementedException(); } }
      /// <summary>
      /// Always reports the service as online.
      /// </summary>
      public bool ProtectionServiceOnline { get { return true; } }
      public DeviceHasBeenProvisionedOutput DeviceHasBeenProvisionedOutput { get; set; }
      /// <summary>
      /// Reading any of the status properties from here down to VaultServerStateMessage throws
      /// NotImplementedException, so tests using this class must stay off code paths that query
      /// them.
      /// </summary>
      public CatalogSummary CatalogSummary { get { throw new NotImplementedException(); } }
      public MessageConnectivityStatus ConnectivityStatus { get { throw new NotImplementedException(); } }
      public CurrentActivity CurrentActivity { get { throw new NotImplementedException(); } }
      public FileProcessingInformation CurrentFileBeingProcessed { get { throw new NotImplementedException(); } }
      public RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get { throw new NotImplementedException(); } }
      public double CurrentTransferSpeedBytesPerSecond { get { throw new NotImplementedException(); } }
      public DeviceLevelIssues DeviceLevelIssues { get { throw new NotImplementedException(); } }
      public TransferProcessingInformation DownloadProcessingInformation { get { throw new NotImplementedException(); } }
      public long EstimatedTransferBytesRemaining { get { throw new NotImplementedException(); } }
      public DateTime LastCompleteBackupTimeUtc { get { throw new NotImplementedException(); } }
      public LocalDeviceState LocalDeviceState { get { throw new NotImplementedException(); } }
      public int NumberOfActionableIssues { get { throw new NotImplementedException(); } }
      public int NumberOfFilesRequiringProcessing { get { throw new NotImplementedException(); } }
      public ScannerContext ScannerContext { get { throw new NotImplementedException(); } }
      public TransferProcessingInformation TransferProcessingInformation { get { throw new NotImplementedException(); } }

      public TransferStatus UploadTransferStatus { get { throw new NotImplementedException(); } }

      public ProcessingState VaultEraseProcessingState { get { throw new NotImplementedException(); } }
      public bool VaultIsOnline { get { throw new NotImplementedException(); } }
      public VaultServerState VaultServerState { get { throw new NotImplementedException(); } }
      public CurrentClientStatus CurrentClientStatus { get { throw new NotImplementedException(); } }
      public ClientCodeUpdate ClientCodeUpdate { get { throw new NotImplementedException(); } }
      public MessageSummary CurrentMessageSummary { get { throw new NotImplementedException(); } }
      public string CurrentNotificationDefinitions { get { throw new NotImplementedException(); } }
      public UserNotificationEventType CurrentUserNotificationEvents { get { throw new NotImplementedException(); } }
      public IssueSummary IssueSummary { get { throw new NotImplementedException(); } }
      public string VaultServerStateMessage { get { throw new NotImplementedException(); } }

      /// <summary>
      /// Runs on the thread ActivateDevice starts: waits 100 ms so the result arrives after a
      /// delay, marks the device activated, then reports the current MessageResponse and
      /// ActivationOutcome with the caller's original input and user state.
      /// </summary>
      private void ActivateDeviceCallback(object state)
      {
         ActivateDeviceArgs args = (ActivateDeviceArgs)state;
         Thread.Sleep(100);
         // Set before the handler runs, so a provisioning check started from inside the handler
         // already sees the device as activated.
         this.hasBeenActivated = true;
         args.ActivateDeviceCompletedHandler(
             this.MessageResponse,
             args.ActivationInput,
             this.ActivationOutcome,
             args.UserState);
      }

      /// <summary>
      /// Throws NotImplementedException without calling the handler, as does the FDA
      /// instrumentation method below.
      /// </summary>
      public void SetMainBundleIdForMacApplication(LoggingContext context, string bundleId, CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> setMainBundleIdForMacApplicationCompleteHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void MacOsFdaInstrumentationCollect(LoggingContext context, string fdaModalStateJson, CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> fdaInstrumentationCollectCompleteHandler, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Returns at once; the result comes only through activateDeviceCompletedHandler, called on a
      /// new thread about 100 ms later, and overlapping calls each get their own thread and
      /// callback.
      /// </summary>
      public void ActivateDevice(
          LoggingContext context,
          ActivationInput activationInput,
          CommandCompletedHandler<ActivationInput, ActivationOutcome> activateDeviceCompletedHandler,
          object userState)
      {
         ActivateDeviceArgs args = new ActivateDeviceArgs
         {
            ActivationInput = activationInput,
            ActivateDeviceCompletedHandler = activateDeviceCompletedHandler,
            UserState = userState
         };

         // A thread created this way is a foreground thread by default, so it keeps the process
         // alive until its callback returns.
         Thread t = new Thread(new ParameterizedThreadStart(this.ActivateDeviceCallback));
         t.Start(args);
      }

      /// <summary>
      /// Throws NotImplementedException, as does CommitJobForProcessing below; neither calls its
      /// handler.
      /// </summary>
      public void CancelJob(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted, object userState)
      {
         throw new NotImplementedException();
      }

      public void CommitJobForProcessing(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Waits only 10 ms, then builds a success result with a fixed activation configuration that
      /// needs no passphrase and starts the client after activation, plus the current
      /// hasBeenActivated value. If ActivateDevice and DeviceHasBeenProvisioned are called back to
      /// back, this 10 ms callback can fire before the 100 ms activation callback and so report the
      /// device as not yet activated.
      /// </summary>
      private void DeviceHasBeenProvisionedCallback(object state)
      {
         DeviceHasBeenProvisionedArgs args = (DeviceHasBeenProvisionedArgs)state;
         Thread.Sleep(10);
         DeviceHasBeenProvisionedOutput output =
             new DeviceHasBeenProvisionedOutput(
                 new Dalvabex.Client.Infrastructure.DeviceActivation.ActivationConfiguration
                 {
                    ActivationCode = "XXXX-XXXX-XXXX-XXXX-XXXX",
                    ActivationUrl = "http://localhost:3140",
                    PassphraseRequired = false,
                    StartClientPostActivate = true
                 },
                 ActivationReturnCodes.Success,
                 this.hasBeenActivated)
             {
                // A new random GUID on each call, so repeated provisioning checks report different
                // device ids.
                DeviceId = Guid.NewGuid()
             };

         // The handler receives the shared MessageResponse, the caller's input and user state, and
         // the freshly built output.
         args.DeviceHasBeenProvisionedCompletedHandler(this.MessageResponse, args.Input, output, args.UserState);
      }

      /// <summary>
      /// Like ActivateDevice, returns at once and delivers the result on a new thread.
      /// </summary>
      public void DeviceHasBeenProvisioned(LoggingContext context,
          DeviceHasBeenProvisionedInput input,
          CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> deviceHasBeenProvisionedCompletedHandler,
          object userState)
      {
         DeviceHasBeenProvisionedArgs args = new DeviceHasBeenProvisionedArgs
         {
            DeviceHasBeenProvisionedCompletedHandler = deviceHasBeenProvisionedCompletedHandler,
            Input = input,
            UserState = userState
         };

         Thread t = new Thread(new ParameterizedThreadStart(this.DeviceHasBeenProvisionedCallback));
         t.Start(args);
      }

      /// <summary>
      /// Throws NotImplementedException, so code that disposes the service through this method
      /// cannot run against this class.
      /// </summary>
      public void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs)
      {
         throw new NotImplementedException();
      }

      public void ForceAScanToBeScheduledImmediately(LoggingContext context, CommandCompletedHandler<EmptyMessage, SimpleStringMessage> forceAScanToBeScheduledImmediatelyCompleted, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Waits 100 ms and then reads ActivationInformation, so a test that replaces that property
      /// within the delay has the new value delivered for the earlier request.
      /// </summary>
      private void GetActivationInformationCallback(object state)
      {
         GetActivationInformationArgs args = (GetActivationInformationArgs)state;
         Thread.Sleep(100);
         args.GetActivationInformationCompletedHandler(
             this.MessageResponse,
             args.ActivationIdentity,
             this.ActivationInformation,
             args.UserState);
      }

      /// <summary>
      /// Returns at once; the handler is called on a new thread after the 100 ms delay.
      /// </summary>
      public void GetActivationInformation(LoggingContext context,
          ActivationIdentity activationIdentity,
          CommandCompletedHandler<ActivationIdentity, ActivationInformation> getActivationInformationCompletedHandler,
          object userState)
      {
         GetActivationInformationArgs args = new GetActivationInformationArgs
         {
            ActivationIdentity = activationIdentity,
            GetActivationInformationCompletedHandler = getActivationInformationCompletedHandler,
            UserState = userState,
         };

         Thread t = new Thread(new ParameterizedThreadStart(this.GetActivationInformationCallback));
         t.Start(args);
      }

      /// <summary>
      /// Throws NotImplementedException, as do the encryption, user policy and catalog methods down
      /// to SaveUserPolicyConfiguration; none calls its handler.
      /// </summary>
      public void GetActivityList(LoggingContext context, ActivityRequestMessage activityRequestMessage, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted, object userState)
      {
         throw new NotImplementedException();
      }

      public void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input, CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void GetUserPolicyConfiguration(LoggingContext context, GetConfigurationInput getConfigurationInput, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void GetUserPolicySettings(LoggingContext context, GetUserPolicySettingInput getSettingInput, CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> getUserPolicySettingCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState)
      {
         throw new NotImplementedException();
      }

      public void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery query, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void SaveUserPolicyConfiguration(LoggingContext context, SaveConfigurationInput saveConfigurationInput, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Empty: returns without calling saveUserPolicySettingCompletedHandler, so that handler
      /// never runs.
      /// </summary>
      public void SaveUserSettings(LoggingContext context, UserPolicySettingList userPolicySettingList, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler, object userState)
      {
      }

      /// <summary>
      /// Throws NotImplementedException without calling the handler.
      /// </summary>
      public void SearchCatalog(LoggingContext context, CatalogSearchQuery query, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Ignores the brain it is given.
      /// </summary>
      public void SetBrain(IBrain brain)
      {
      }

      /// <summary>
      /// Throws NotImplementedException, as do the rule query and write-location checks below.
      /// </summary>
      public void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest restoreRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void UserPolicyProcessingRuleQuery(LoggingContext context, RuleQueryInput ruleQueryInput, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Empty: getUserProxyCompletedHandler is never called.
      /// </summary>
      public void UserPolicyGetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler, object userState)
      {
      }

      /// <summary>
      /// Throws NotImplementedException, as do the vault erase and backup file list methods below.
      /// </summary>
      public void UserPolicySetUserProxy(LoggingContext context, WebProxyItem userProxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest vaultEraseRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      public void GetBackupActivityFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Empty: the handler is never called, and the same holds for the vault erase list and file
      /// issue list methods below.
      /// </summary>
      public void GetRestoreJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted, object userState)
      {
      }

      public void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted, object userState)
      {
      }

      public void GetFileIssueList(LoggingContext context, IssueListQuery query, CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler, object userState)
      {
      }

      /// <summary>
      /// Throws NotImplementedException without calling the handler.
      /// </summary>
      public void PerformIssueActions(LoggingContext context, FileIssueActionMessage fileIssueActionMessage, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler, object userState)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Ignores the proxy it is given.
      /// </summary>
      public void SendDiscoveredProxyToService(WebProxyItem proxy)
      {
      }
   }
}
