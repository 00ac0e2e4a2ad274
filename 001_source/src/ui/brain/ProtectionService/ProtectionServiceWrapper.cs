/*
 * Connects the brain to a protection service and passes traffic both ways. Commands from callers
 * are queued and carried out one at a time on a dedicated background thread, and each reply goes
 * to the caller's completion handler on the thread pool. Notifications raised by the connection
 * are handled under a lock and stored in fields that the read-only properties expose, and most are
 * passed on to whichever brain SetBrain last set. ServerOnlineEvent follows the ServerOnline
 * notifications so callers can wait for the service. Dispose stops the queue from taking commands,
 * detaches from the notifications and disconnects, and commands sent after that fail at once with
 * a shutting-down response.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using ui.brain.Brains;

namespace ui.brain.ProtectionService {
  /// <summary>
  /// The brain's side of the protection service: passes commands to the service's client, keeps the last state the
  /// service announced and forwards each announcement to the current brain.
  /// </summary>
  public class ProtectionServiceWrapper : IProtectionService {
    /// <summary>
    /// Assigned once, in the constructor, after the command thread has started; read by Call,
    /// ProtectionServiceOnline and Dispose.
    /// </summary>
    private readonly ProtectionServiceCommunication _protectionServiceCommunication;
    /// <summary>
    /// Starts unsignalled and is set or reset only by ServerOnline notifications, and reset again
    /// by Dispose; being a manual-reset event, once set it stays signalled for every waiter until
    /// reset.
    /// </summary>
    private readonly ManualResetEvent _serverOnlineEvent = new ManualResetEvent(false);
    /// <summary>
    /// The default BlockingCollection is backed by a ConcurrentQueue, so commands come out first
    /// in, first out; it has no bound, so Add never blocks the caller, and RunCommands is its only
    /// consumer.
    /// </summary>
    private readonly BlockingCollection<Action> _commands = new BlockingCollection<Action>();
    /// <summary>
    /// Held for the whole handling of a notification, brain callbacks included, so a brain callback
    /// that blocks delays every later notification; the property getters do not take it.
    /// </summary>
    private readonly object _stateLock = new object();
    /// <summary>
    /// Volatile because SetBrain and Dispose write it from threads other than the one raising
    /// notifications; while null, notifications still update the stored state but reach no brain.
    /// </summary>
    private volatile IBrain _brain;

    /// <summary>
    /// Each reference field given a fresh instance here is also replaced by a fresh instance when
    /// its notification carries null, so its getter never returns null.
    /// </summary>
    private CatalogSummary _catalogSummary = new CatalogSummary();
    private ClientCodeUpdate _clientCodeUpdate = new ClientCodeUpdate();
    private MessageConnectivityStatus _connectivityStatus;
    private CurrentActivity _currentActivity = new CurrentActivity();
    private CurrentClientStatus _currentClientStatus = new CurrentClientStatus();
    private FileProcessingInformation _currentFileBeingProcessed = new FileProcessingInformation();
    private MessageSummary _currentMessageSummary = new MessageSummary();
    private string _currentNotificationDefinitions = string.Empty;
    private RestoreFileProcessingInformation _currentRestoreFileBeingProcessed = new RestoreFileProcessingInformation();
    private double _currentTransferSpeedBytesPerSecond;
    private UserNotificationEventType _currentUserNotificationEvents;
    private DeviceLevelIssues _deviceLevelIssues = new DeviceLevelIssues();
    private TransferProcessingInformation _downloadProcessingInformation = new TransferProcessingInformation();
    private long _estimatedTransferBytesRemaining;
    /// <summary>
    /// The fields that go through ChangeState (_fileProcessingState, _localDeviceState,
    /// _restoreProcessingState, _scannerProcessingState, _vaultServerState,
    /// _vaultServerStateMessage) start at the type default or an empty string, and that start value
    /// is what the first notification is compared with: a first value equal to it is stored but not
    /// forwarded.
    /// </summary>
    private ProcessingState _fileProcessingState;
    private IssueSummary _issueSummary = new IssueSummary();
    /// <summary>
    /// Holds DateTime.MinValue until the first LastCompleteBackupTime notification is handled.
    /// </summary>
    private DateTime _lastCompleteBackupTimeUtc = DateTime.MinValue;
    private LocalDeviceState _localDeviceState;
    private int _numberOfFilesRequiringProcessing;
    private ProcessingState _restoreProcessingState;
    private ScannerContext _scannerContext = new ScannerContext();
    private ProcessingState _scannerProcessingState;
    private TransferProcessingInformation _transferProcessingInformation = new TransferProcessingInformation();
    private TransferStatus _uploadTransferStatus;
    /// <summary>
    /// Only stored when its notification arrives; unlike the other processing states it is not
    /// passed through ChangeState and no brain is told.
    /// </summary>
    private ProcessingState _vaultEraseProcessingState;
    private bool _vaultIsOnline;
    private VaultServerState _vaultServerState;
    private string _vaultServerStateMessage = string.Empty;

    public ProtectionServiceWrapper(LoggingContext loggingContext) {
      using (MethodLogging ml = new MethodLogging(loggingContext, "ProtectionServiceWrapper.ProtectionServiceWrapper")) {
        // The thread can start before the connection exists because no command can be queued until
        // the constructor returns; until then it just waits on the empty queue, and as a
        // background thread it does not keep the process alive at exit.
        Thread commandThread = new Thread(RunCommands) { IsBackground = true, Name = "Protection service commands" };
        commandThread.Start();
        _protectionServiceCommunication = new ProtectionServiceCommunication(loggingContext);
        // The handler is attached before Connect, so notifications raised from the connection
        // onward reach OnServiceNotification.
        _protectionServiceCommunication.Notification += OnServiceNotification;
        _protectionServiceCommunication.Connect(loggingContext);
      }
    }

    /// <summary>
    /// Callers can wait on this for the service to come online; it reflects the last ServerOnline
    /// notification handled.
    /// </summary>
    public EventWaitHandle ServerOnlineEvent { get { return _serverOnlineEvent; } }
    public SynchronizationContext SynchronizationContext { set; private get; }
    /// <summary>
    /// Reads the connection's own flag rather than ServerOnlineEvent, which changes only when a
    /// ServerOnline notification is handled.
    /// </summary>
    public bool ProtectionServiceOnline { get { return _protectionServiceCommunication.ServerOnline; } }
    public DeviceHasBeenProvisionedOutput DeviceHasBeenProvisionedOutput { get; set; }

    /// <summary>
    /// Each getter returns the value stored by the last notification of its kind, or the field's
    /// starting value until one arrives.
    /// </summary>
    public CatalogSummary CatalogSummary { get { return _catalogSummary; } }
    public ClientCodeUpdate ClientCodeUpdate { get { return _clientCodeUpdate; } }
    public MessageConnectivityStatus ConnectivityStatus { get { return _connectivityStatus; } }
    public CurrentActivity CurrentActivity { get { return _currentActivity; } }
    public CurrentClientStatus CurrentClientStatus { get { return _currentClientStatus; } }
    public FileProcessingInformation CurrentFileBeingProcessed { get { return _currentFileBeingProcessed; } }
    public MessageSummary CurrentMessageSummary { get { return _currentMessageSummary; } }
    public string CurrentNotificationDefinitions { get { return _currentNotificationDefinitions; } }
    public RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get { return _currentRestoreFileBeingProcessed; } }
    public double CurrentTransferSpeedBytesPerSecond { get { return _currentTransferSpeedBytesPerSecond; } }
    public UserNotificationEventType CurrentUserNotificationEvents { get { return _currentUserNotificationEvents; } }
    public DeviceLevelIssues DeviceLevelIssues { get { return _deviceLevelIssues; } }
    public TransferProcessingInformation DownloadProcessingInformation { get { return _downloadProcessingInformation; } }
    public long EstimatedTransferBytesRemaining { get { return _estimatedTransferBytesRemaining; } }
    public IssueSummary IssueSummary { get { return _issueSummary; } }
    public DateTime LastCompleteBackupTimeUtc { get { return _lastCompleteBackupTimeUtc; } }
    public LocalDeviceState LocalDeviceState { get { return _localDeviceState; } }
    public int NumberOfFilesRequiringProcessing { get { return _numberOfFilesRequiringProcessing; } }
    public ScannerContext ScannerContext { get { return _scannerContext; } }
    public TransferProcessingInformation TransferProcessingInformation { get { return _transferProcessingInformation; } }
    public TransferStatus UploadTransferStatus { get { return _uploadTransferStatus; } }
    public ProcessingState VaultEraseProcessingState { get { return _vaultEraseProcessingState; } }
    public bool VaultIsOnline { get { return _vaultIsOnline; } }
    public VaultServerState VaultServerState { get { return _vaultServerState; } }
    public string VaultServerStateMessage { get { return _vaultServerStateMessage; } }

    /// <summary>
    /// Takes effect from the next notification; one already being handled keeps the brain it read
    /// when it began.
    /// </summary>
    public void SetBrain(IBrain brain) {
      _brain = brain;
    }

    #region Commands

    /// <summary>
    /// Each command method names its command and hands it to Send, so the service receives commands
    /// in the order the methods were called, but completion handlers run on the thread pool and
    /// those of consecutive commands may run at the same time or in either order.
    /// </summary>
    public void ActivateDevice(LoggingContext context, ActivationInput activationInput, CommandCompletedHandler<ActivationInput, ActivationOutcome> activateDeviceCompletedHandler, object userState) {
      Send(context, "ActivateDevice", activationInput, activateDeviceCompletedHandler, userState);
    }

    public void CancelJob(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted, object userState) {
      Send(context, "CancelJob", jobIdentity, cancelJobCompleted, userState);
    }

    public void CommitJobForProcessing(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted, object userState) {
      Send(context, "CommitJobForProcessing", jobIdentity, commitJobForProcessingCompleted, userState);
    }

    public void DeviceHasBeenProvisioned(LoggingContext context, DeviceHasBeenProvisionedInput input, CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> deviceHasBeenProvisionedCompletedHandler, object userState) {
      Send(context, "DeviceHasBeenProvisioned", input, deviceHasBeenProvisionedCompletedHandler, userState);
    }

    public void ForceAScanToBeScheduledImmediately(LoggingContext context, CommandCompletedHandler<EmptyMessage, SimpleStringMessage> forceAScanToBeScheduledImmediatelyCompleted, object userState) {
      // The command takes no input, so an EmptyMessage is built here to fill the input slot.
      Send(context, "ForceAScanToBeScheduledImmediately", new EmptyMessage(), forceAScanToBeScheduledImmediatelyCompleted, userState);
    }

    public void GetActivationInformation(LoggingContext context, ActivationIdentity activationIdentity, CommandCompletedHandler<ActivationIdentity, ActivationInformation> getActivationInformationCompletedHandler, object userState) {
      Send(context, "GetActivationInformation", activationIdentity, getActivationInformationCompletedHandler, userState);
    }

    public void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input, CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler, object userState) {
      Send(context, "GetAtRestEncryptionInitState", input, GetAtRestEncryptionCompletedHandler, userState);
    }

    public void GetActivityList(LoggingContext context, ActivityRequestMessage activityRequestMessage, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted, object userState) {
      Send(context, "GetActivityList", activityRequestMessage, getActivityCompleted, userState);
    }

    public void GetBackupActivityFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted, object userState) {
      Send(context, "GetBackupActivityFileList", fileListQuery, getBackupActivityFileListCompleted, userState);
    }

    public void GetFileIssueList(LoggingContext context, IssueListQuery query, CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler, object userState) {
      Send(context, "GetFileIssueList", query, getFileIssueListCompletedHandler, userState);
    }

    public void GetRestoreJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted, object userState) {
      Send(context, "GetRestoreJobFileList", fileListQuery, getRestoreJobFileListCompleted, userState);
    }

    public void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted, object userState) {
      Send(context, "GetVaultEraseJobFileList", fileListQuery, getVaultEraseJobFileListCompleted, userState);
    }

    public void GetUserPolicyConfiguration(LoggingContext context, GetConfigurationInput getConfigurationInput, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler, object userState) {
      Send(context, "GetUserPolicyConfiguration", getConfigurationInput, getConfigurationCompletedhandler, userState);
    }

    public void GetUserPolicySettings(LoggingContext context, GetUserPolicySettingInput getSettingInput, CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> getUserPolicySettingCompletedHandler, object userState) {
      Send(context, "GetUserPolicySettings", getSettingInput, getUserPolicySettingCompletedHandler, userState);
    }

    /// <summary>
    /// Has the service initialise at-rest encryption; returns once the service has done so, as callers read the state right after.
    /// </summary>
    public void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState) {
      using (MethodLogging ml = new MethodLogging(context, "ProtectionServiceWrapper.InitializeEncryption")) {
        SimpleStringMessage output;
        // Calls the service directly on the caller's thread rather than through the queue, so this
        // call is not ordered with queued commands and may run while one of them is running.
        MessageResponse response = Call(context, "InitializeEncryption", currentState, out output);
        // A failure is only logged and never thrown; Call has already turned any exception from
        // the connection into a response.
        if (response.MessageOutcome != MessageOutcome.Success) {
          ml.Log(LogLevel.Warning, "InitializeEncryption was not carried out.", response.Information);
        }
      }
    }

    public void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery query, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler, object userState) {
      Send(context, "LoadCatalogLocationChildren", query, catalogReadCompletedHandler, userState);
    }

    public void PerformIssueActions(LoggingContext context, FileIssueActionMessage fileIssueActionMessage, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler, object userState) {
      Send(context, "PerformIssueActions", fileIssueActionMessage, performIssueActionsCompletedHandler, userState);
    }

    public void SaveUserPolicyConfiguration(LoggingContext context, SaveConfigurationInput saveConfigurationInput, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler, object userState) {
      Send(context, "SaveUserPolicyConfiguration", saveConfigurationInput, saveConfigurationCompletedhandler, userState);
    }

    public void SaveUserSettings(LoggingContext context, UserPolicySettingList userPolicySettingList, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler, object userState) {
      Send(context, "SaveUserSettings", userPolicySettingList, saveUserPolicySettingCompletedHandler, userState);
    }

    public void SearchCatalog(LoggingContext context, CatalogSearchQuery query, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler, object userState) {
      Send(context, "SearchCatalog", query, catalogSearchCompletedhandler, userState);
    }

    public void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest restoreRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler, object userState) {
      Send(context, "SubmitRestoreRequest", restoreRequest, restoreRequestCompletedHandler, userState);
    }

    public void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest vaultEraseRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler, object userState) {
      Send(context, "SubmitVaultEraseRequest", vaultEraseRequest, vaultEraseRequestCompletedHandler, userState);
    }

    public void UserPolicyGetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler, object userState) {
      // The command takes no input, so a NoInputMessage is built here, and the completion handler
      // sees that message as its input.
      Send(context, "UserPolicyGetUserProxy", new NoInputMessage(), getUserProxyCompletedHandler, userState);
    }

    public void UserPolicySetUserProxy(LoggingContext context, WebProxyItem userProxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler, object userState) {
      // Wraps the one proxy in a one-element array; the completion handler is typed on
      // ProxyContextMessage, so it receives this wrapper rather than the WebProxyItem passed in.
      Send(context, "UserPolicySetUserProxy", new ProxyContextMessage(new WebProxyItem[] { userProxy }), setUserProxyCompletedHandler, userState);
    }

    public void UserPolicyProcessingRuleQuery(LoggingContext context, RuleQueryInput ruleQueryInput, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler, object userState) {
      Send(context, "UserPolicyProcessingRuleQuery", ruleQueryInput, processingRuleQueryCompletedhandler, userState);
    }

    public void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler, object userState) {
      Send(context, "VerifyServiceCanWriteToLocation", verifyServiceCanWriteToLocationInput, verifyServiceCanWriteToLocationCompletedHandler, userState);
    }

    public void MacOsFdaInstrumentationCollect(LoggingContext context, string fdaModalStateJson, CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> fdaInstrumentationCollectCompleteHandler, object userState) {
      // The JSON string is wrapped in a SimpleStringMessage as it stands, and that message is what
      // the completion handler receives as input.
      Send(context, "MacOsFdaInstrumentationCollect", new SimpleStringMessage(true, fdaModalStateJson), fdaInstrumentationCollectCompleteHandler, userState);
    }

    public void SetMainBundleIdForMacApplication(LoggingContext context, string bundleId, CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> setMainBundleIdForMacApplicationCompleteHandler, object userState) {
      Send(context, "SetMainBundleIdForMacApplication", new SimpleStringMessage(true, bundleId), setMainBundleIdForMacApplicationCompleteHandler, userState);
    }

    public void SendDiscoveredProxyToService(WebProxyItem proxy) {
      // No caller context is passed in, so this method makes its own for the send.
      LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "ProtectionServiceWrapper.SendDiscoveredProxyToService");
      // The type arguments must be written out because a null handler gives the compiler nothing
      // to infer TOutput from; with no handler the service's response is dropped.
      Send<ProxyContextMessage, SimpleOutputMessage>(context, "SendDiscoveredProxyToService", new ProxyContextMessage(new WebProxyItem[] { proxy }), null, null);
    }

    public void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs) {
      using (MethodLogging ml = new MethodLogging(loggingContext, "ProtectionServiceWrapper.Dispose")) {
        // Clearing the brain first means a notification handled while Dispose runs updates state
        // but reaches no brain.
        _brain = null;
        // From here on _commands.Add throws and Send answers with a shutting-down response;
        // commands already queued are still taken and run by RunCommands, which ends once the
        // queue is empty.
        _commands.CompleteAdding();
        // The handler is detached before Disconnect, so anything the connection raises while
        // disconnecting is not handled here.
        _protectionServiceCommunication.Notification -= OnServiceNotification;
        _protectionServiceCommunication.Disconnect(loggingContext, timeWillingToWaitMs);
        // Reset last so a waiter does not see the service as online after disposal, even if a
        // ServerOnline notification was handled during the steps above.
        _serverOnlineEvent.Reset();
      }
    }

    /// <summary>
    /// Queues a command: the service carries the commands out in the order given, and each completion handler is
    /// called once on a worker thread, with a failed response if the service could not be asked.
    /// </summary>
    private void Send<TInput, TOutput>(LoggingContext context, string command, TInput input, CommandCompletedHandler<TInput, TOutput> completedHandler, object userState) {
      // This closure runs on the command thread and blocks it until Call returns, so the next
      // command waits for this one's reply.
      Action run = () => {
        TOutput output;
        MessageResponse response = Call(context, command, input, out output);
        if (completedHandler != null) {
          // The handler is moved off the command thread so a slow or blocking handler cannot hold
          // up the queue.
          ThreadPool.QueueUserWorkItem(_ => Complete(command, completedHandler, response, input, output, userState));
        }
      };
      try {
        // BlockingCollection.Add throws InvalidOperationException once CompleteAdding has been
        // called, which Dispose does.
        _commands.Add(run);
      } catch (InvalidOperationException) {
        if (completedHandler != null) {
          MessageResponse closed = new MessageResponse(MessageOutcome.ShutingDown, "The connection to the protection service is closed.");
          // The handler still runs exactly once, with the default output: null for reference
          // types, zero or empty for value types.
          ThreadPool.QueueUserWorkItem(_ => Complete(command, completedHandler, closed, input, default(TOutput), userState));
        }
      }
    }

    private MessageResponse Call<TInput, TOutput>(LoggingContext context, string command, TInput input, out TOutput output) {
      // Needed for the code to compile: the catch path returns without Invoke having assigned
      // output, so a failed call always hands back the default.
      output = default(TOutput);
      try {
        return _protectionServiceCommunication.Invoke(context, command, input, out output);
      } catch (Exception e) {
        // Any exception becomes a failure response instead of escaping to the command thread; for
        // command "CancelJob" and exception message "X", the information reads "CancelJob failed:
        // X".
        return new MessageResponse(MessageOutcome.FailureInvalid, command + " failed: " + e.Message);
      }
    }

    private static void Complete<TInput, TOutput>(string command, CommandCompletedHandler<TInput, TOutput> completedHandler, MessageResponse response, TInput input, TOutput output, object userState) {
      // An unhandled exception on a thread-pool thread ends the process, so a throwing handler is
      // caught and logged here instead.
      try {
        completedHandler(response, input, output, userState);
      } catch (Exception e) {
        LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "ProtectionServiceWrapper.Complete");
        using (MethodLogging ml = new MethodLogging(context, "ProtectionServiceWrapper.Complete")) {
          ml.LogException(LogLevel.Error, "Completion handler of " + command + " failed.", e);
        }
      }
    }

    private void RunCommands() {
      // Blocks while the queue is empty; the loop ends only after CompleteAdding has been called
      // and every queued command has run, which lets the thread finish.
      foreach (Action command in _commands.GetConsumingEnumerable()) {
        command();
      }
    }

    #endregion Commands

    #region Service notifications

    private void OnServiceNotification(LoggingContext context, ServiceNotification notification, object value) {
      // The brain is read once, so every callback for this notification goes to the same brain
      // even if SetBrain or Dispose changes _brain meanwhile.
      IBrain brain = _brain;
      try {
        lock (_stateLock) {
          switch (notification) {
            case ServiceNotification.ServerOnline:
              // Unboxing a null value to bool throws, and the catch below logs it; the event then
              // keeps its previous state.
              if ((bool)value) {
                _serverOnlineEvent.Set();
              } else {
                _serverOnlineEvent.Reset();
              }
              break;
            case ServiceNotification.CatalogSummary:
              // A value of another type throws InvalidCastException and is logged below; null is
              // allowed and replaced with a new empty summary.
              _catalogSummary = (CatalogSummary)value ?? new CatalogSummary();
              brain?.OnCatalogSummaryChanged(context, _catalogSummary);
              break;
            case ServiceNotification.ClientCodeUpdate:
              _clientCodeUpdate = (ClientCodeUpdate)value ?? new ClientCodeUpdate();
              brain?.OnClientCodeUpdateChanged(context, _clientCodeUpdate);
              break;
            case ServiceNotification.ConnectivityStatus:
              _connectivityStatus = (MessageConnectivityStatus)value;
              // Stored and forwarded as given; unlike most reference-typed values here, a null is
              // not replaced.
              brain?.OnProtectionServiceConnectivityStatusChanged(context, _connectivityStatus);
              break;
            case ServiceNotification.CurrentActivity:
              _currentActivity = (CurrentActivity)value ?? new CurrentActivity();
              brain?.OnCurrentActivityChanged(context, _currentActivity);
              break;
            case ServiceNotification.CurrentClientStatus:
              // Some notifications are only stored and reach no brain: this one,
              // TransferSpeedBytesPerSecond, EstimatedTransferBytesRemaining,
              // UploadTransferStatus, VaultEraseProcessingState and VaultIsOnline.
              _currentClientStatus = (CurrentClientStatus)value ?? new CurrentClientStatus();
              break;
            case ServiceNotification.CurrentFileBeingProcessed:
              _currentFileBeingProcessed = (FileProcessingInformation)value ?? new FileProcessingInformation();
              brain?.OnCurrentFileBeingProcessedChanged(context, _currentFileBeingProcessed);
              break;
            case ServiceNotification.CurrentMessageSummary:
              _currentMessageSummary = (MessageSummary)value ?? new MessageSummary();
              // The brain gets no value with this call; the new summary is reachable through
              // CurrentMessageSummary.
              brain?.OnCurrentMessageSummaryChanged(context);
              break;
            case ServiceNotification.NotificationDefinitions:
              _currentNotificationDefinitions = (string)value ?? string.Empty;
              brain?.OnNotificatonDefinitionsChanged(context, _currentNotificationDefinitions);
              break;
            case ServiceNotification.CurrentRestoreFileBeingProcessed:
              _currentRestoreFileBeingProcessed = (RestoreFileProcessingInformation)value ?? new RestoreFileProcessingInformation();
              brain?.OnCurrentRestoreFileBeingProcessedChanged(context, _currentRestoreFileBeingProcessed);
              break;
            case ServiceNotification.TransferSpeedBytesPerSecond:
              _currentTransferSpeedBytesPerSecond = (double)value;
              break;
            case ServiceNotification.UserNotificationEvents:
              _currentUserNotificationEvents = (UserNotificationEventType)value;
              brain?.OnCurrentUserNotificationEvents(context, _currentUserNotificationEvents);
              break;
            case ServiceNotification.DeviceLevelIssues:
              _deviceLevelIssues = (DeviceLevelIssues)value ?? new DeviceLevelIssues();
              brain?.OnDeviceLevelIssuesChanged(context, _deviceLevelIssues);
              break;
            case ServiceNotification.DeviceId:
              // The notification's value is not used; the brain gets this wrapper as sender and
              // empty event arguments.
              brain?.OnDeviceIdChanged(context, this, EventArgs.Empty);
              break;
            case ServiceNotification.DownloadProcessingInformation:
              _downloadProcessingInformation = (TransferProcessingInformation)value ?? new TransferProcessingInformation();
              brain?.OnDownloadProcessingInformationChanged(context, _downloadProcessingInformation);
              break;
            case ServiceNotification.EstimatedTransferBytesRemaining:
              _estimatedTransferBytesRemaining = (long)value;
              break;
            case ServiceNotification.FileProcessingState:
              // Only told when the state differs from the stored one; the plain assignments above
              // and below call the brain every time, even with an unchanged value.
              ChangeState(ref _fileProcessingState, (ProcessingState)value, (current, previous) => brain?.OnFileProcessingStateChanged(context, current, previous));
              break;
            case ServiceNotification.FilesRequiringProcessingCount:
              _numberOfFilesRequiringProcessing = (int)value;
              brain?.OnFilesRequiringProcessingCountChanged(context, _numberOfFilesRequiringProcessing);
              break;
            case ServiceNotification.IssueSummary:
              _issueSummary = (IssueSummary)value ?? new IssueSummary();
              brain?.OnIssueSummaryChanged(context, _issueSummary);
              break;
            case ServiceNotification.JobInformation:
              // Job information, new activities and vault erase processing information are passed
              // on without being stored, so no property exposes them.
              brain?.OnJobInformationEvent(context, (JobEventInformation)value);
              break;
            case ServiceNotification.LastCompleteBackupTime:
              _lastCompleteBackupTimeUtc = (DateTime)value;
              brain?.OnLastCompleteBackupTimeChanged(context, _lastCompleteBackupTimeUtc);
              break;
            case ServiceNotification.LocalDeviceState:
              ChangeState(ref _localDeviceState, (LocalDeviceState)value, (current, previous) => brain?.OnLocalDeviceStateChanged(context, current, previous));
              break;
            case ServiceNotification.NewActivity:
              brain?.OnNewActivity(context, (ActivityType)value);
              break;
            case ServiceNotification.PolicySetChanged:
              if (brain != null) {
                // The callback uses the brain read at the start of this method, so it reaches that
                // brain even if SetBrain has changed _brain by the time RefreshInstance calls it.
                UserPolicySettings.RefreshInstance(context, (updated, list, state) => brain.OnProcessPolicySetChange(context, updated, list, state), null);
              }
              break;
            case ServiceNotification.RestoreProcessingState:
              ChangeState(ref _restoreProcessingState, (ProcessingState)value, (current, previous) => brain?.OnRestoreProcessingStateChanged(context, current, previous));
              break;
            case ServiceNotification.ScannerContext:
              _scannerContext = (ScannerContext)value ?? new ScannerContext();
              brain?.OnScannerContextChanged(context, _scannerContext);
              break;
            case ServiceNotification.ScannerProcessingState:
              ChangeState(ref _scannerProcessingState, (ProcessingState)value, (current, previous) => brain?.OnScannerProcessingStateChanged(context, current, previous));
              break;
            case ServiceNotification.UploadProcessingInformation:
              _transferProcessingInformation = (TransferProcessingInformation)value ?? new TransferProcessingInformation();
              brain?.OnUploadProcessingInformationChanged(context, _transferProcessingInformation);
              break;
            case ServiceNotification.UploadTransferStatus:
              _uploadTransferStatus = (TransferStatus)value;
              break;
            case ServiceNotification.VaultEraseProcessingInformation:
              brain?.OnVaultEraseProcessingInformationChanged(context, (VaultEraseProcessingInformation)value);
              break;
            case ServiceNotification.VaultEraseProcessingState:
              _vaultEraseProcessingState = (ProcessingState)value;
              break;
            case ServiceNotification.VaultIsOnline:
              _vaultIsOnline = (bool)value;
              break;
            case ServiceNotification.VaultServerState:
              ChangeState(ref _vaultServerState, (VaultServerState)value, (current, previous) => brain?.OnVaultServerStateChanged(context, current, previous));
              break;
            case ServiceNotification.VaultServerStateMessage:
              // A null message is stored as an empty string, so going from empty to null does not
              // count as a change.
              ChangeState(ref _vaultServerStateMessage, (string)value ?? string.Empty, (current, previous) => brain?.OnVaultServerStateMessageChanged(context, current, previous));
              break;
          }
        }
      } catch (Exception e) {
        // State fields assigned before a failing cast or brain call keep their new value; only the
        // rest of that notification's handling is lost.
        using (MethodLogging ml = new MethodLogging(context, "ProtectionServiceWrapper.OnServiceNotification")) {
          ml.LogException(LogLevel.Error, "Handling of the service notification " + notification + " failed.", e);
        }
      }
    }

    /// <summary>Keeps the state the service announced, and tells the brain (current, previous) when it changed.</summary>
    private static void ChangeState<T>(ref T state, T value, Action<T, T> changed) {
      // Example: stored state A and value B store B and call changed(B, A); a second notification
      // with B stores B again and calls nothing.
      T previous = state;
      state = value;
      // The static object.Equals compares enums by value and strings by content, and is true when
      // both are null.
      if (!Equals(state, previous)) {
        changed(state, previous);
      }
    }

    #endregion Service notifications
  }
}
