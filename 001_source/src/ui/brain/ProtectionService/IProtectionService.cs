/*
 * Declares the client-side contract for talking to a protection service, made of two parts:
 * commands and read-only status properties. Most commands take a LoggingContext, an input message,
 * a CommandCompletedHandler typed on that input and its result message, and an untyped userState
 * object, and they return void. Any result therefore reaches the caller only through the handler.
 * The properties expose current service, transfer, catalog, vault and device state for reading.
 */
using System;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using ui.brain.Brains;

namespace ui.brain.ProtectionService {
  public interface IProtectionService {
    /// <summary>
    /// Being an EventWaitHandle, it can be blocked on with WaitOne or combined with other handles;
    /// nothing here says which state signals it.
    /// </summary>
    EventWaitHandle ServerOnlineEvent { get; }
    /// <summary>
    /// Write-only: the context can be supplied through this interface but not read back.
    /// </summary>
    SynchronizationContext SynchronizationContext { set; }
    void ActivateDevice(LoggingContext context, ActivationInput activationInput, CommandCompletedHandler<ActivationInput, ActivationOutcome> activateDeviceCompletedHandler, object userState);
    /// <summary>
    /// CancelJob and CommitJobForProcessing take a job by IdentityMessage and both report back a
    /// SimpleStringMessage.
    /// </summary>
    void CancelJob(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted, object userState);
    void CommitJobForProcessing(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted, object userState);
    void DeviceHasBeenProvisioned(LoggingContext context, DeviceHasBeenProvisionedInput input, CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> deviceHasBeenProvisionedCompletedHandler, object userState);
    /// <summary>
    /// This is not IDisposable.Dispose, because the interface doesn't extend IDisposable, so a
    /// using block won't call it; timeWillingToWaitMs is an int count of milliseconds.
    /// </summary>
    void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs);
    /// <summary>
    /// Takes no input message, yet its handler is typed on EmptyMessage as input.
    /// </summary>
    void ForceAScanToBeScheduledImmediately(LoggingContext context, CommandCompletedHandler<EmptyMessage, SimpleStringMessage> forceAScanToBeScheduledImmediatelyCompleted, object userState);
    void GetActivationInformation(LoggingContext context, ActivationIdentity activationIdentity, CommandCompletedHandler<ActivationIdentity, ActivationInformation> getActivationInformationCompletedHandler, object userState);
    void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input, CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler, object userState);
    void GetActivityList(LoggingContext context, ActivityRequestMessage activityRequestMessage, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted, object userState);
    /// <summary>
    /// The three job file list queries take the same JobFileListQuery and differ only in result
    /// type, one for backup, restore and vault-erase lists each.
    /// </summary>
    void GetBackupActivityFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted, object userState);
    void GetFileIssueList(LoggingContext context, IssueListQuery query, CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler, object userState);
    void GetRestoreJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted, object userState);
    void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted, object userState);
    void GetUserPolicyConfiguration(LoggingContext context, GetConfigurationInput getConfigurationInput, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler, object userState);
    void GetUserPolicySettings(LoggingContext context, GetUserPolicySettingInput getSettingInput, CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> getUserPolicySettingCompletedHandler, object userState);
    /// <summary>
    /// Its argument has the result type of GetAtRestEncryptionInitState, so that call's output can
    /// be passed straight in; unlike most commands it has no completion handler.
    /// </summary>
    void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState);
    void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery query, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler, object userState);
    void PerformIssueActions(LoggingContext context, FileIssueActionMessage fileIssueActionMessage, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler, object userState);
    void SaveUserPolicyConfiguration(LoggingContext context, SaveConfigurationInput saveConfigurationInput, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler, object userState);
    void SaveUserSettings(LoggingContext context, UserPolicySettingList userPolicySettingList, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler, object userState);
    void SearchCatalog(LoggingContext context, CatalogSearchQuery query, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler, object userState);
    /// <summary>
    /// Restore and vault-erase submissions share the RestoreOrVaultEraseRequest input and the
    /// SubmissionResult output.
    /// </summary>
    void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest restoreRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler, object userState);
    void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest vaultEraseRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler, object userState);
    /// <summary>
    /// Has no input parameter; the handler's input type is NoInputMessage.
    /// </summary>
    void UserPolicyGetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler, object userState);
    /// <summary>
    /// Takes a WebProxyItem, but the handler's input type is ProxyContextMessage, so handler code
    /// works with that type rather than with the argument it was given.
    /// </summary>
    void UserPolicySetUserProxy(LoggingContext context, WebProxyItem userProxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler, object userState);
    void UserPolicyProcessingRuleQuery(LoggingContext context, RuleQueryInput ruleQueryInput, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler, object userState);
    void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler, object userState);
    /// <summary>
    /// No LoggingContext, no handler and a void return, so its signature gives the caller no result
    /// back.
    /// </summary>
    void SendDiscoveredProxyToService(WebProxyItem proxy);
    /// <summary>
    /// A plain bool that can be read without blocking, unlike waiting on ServerOnlineEvent.
    /// </summary>
    bool ProtectionServiceOnline { get; }
    /// <summary>
    /// Takes the IBrain from ui.brain.Brains; there is no matching getter on this interface.
    /// </summary>
    void SetBrain(IBrain brain);
    /// <summary>
    /// One of two writable properties and the only one that is also readable; its type matches the
    /// result of DeviceHasBeenProvisioned.
    /// </summary>
    DeviceHasBeenProvisionedOutput DeviceHasBeenProvisionedOutput { get; set; }
    CatalogSummary CatalogSummary { get; }
    ClientCodeUpdate ClientCodeUpdate { get; }
    MessageConnectivityStatus ConnectivityStatus { get; }
    CurrentActivity CurrentActivity { get; }
    CurrentClientStatus CurrentClientStatus { get; }
    FileProcessingInformation CurrentFileBeingProcessed { get; }
    MessageSummary CurrentMessageSummary { get; }
    string CurrentNotificationDefinitions { get; }
    RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get; }
    /// <summary>
    /// A double rate in bytes per second, whereas EstimatedTransferBytesRemaining below is a long
    /// byte count.
    /// </summary>
    double CurrentTransferSpeedBytesPerSecond { get; }
    /// <summary>
    /// Fully qualified because the Notifier namespace isn't among the usings above.
    /// </summary>
    Dalvabex.Client.Infrastructure.Notifier.UserNotificationEventType CurrentUserNotificationEvents { get; }
    DeviceLevelIssues DeviceLevelIssues { get; }
    TransferProcessingInformation DownloadProcessingInformation { get; }
    long EstimatedTransferBytesRemaining { get; }
    IssueSummary IssueSummary { get; }
    /// <summary>
    /// Named as UTC, but DateTime itself doesn't enforce DateTimeKind.
    /// </summary>
    DateTime LastCompleteBackupTimeUtc { get; }
    LocalDeviceState LocalDeviceState { get; }
    int NumberOfFilesRequiringProcessing { get; }
    ScannerContext ScannerContext { get; }
    /// <summary>
    /// The modal state goes in as a raw JSON string, while the handler is typed on
    /// SimpleStringMessage for both input and output.
    /// </summary>
    void MacOsFdaInstrumentationCollect(LoggingContext context, string fdaModalStateJson, 
      CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> fdaInstrumentationCollectCompleteHandler, 
      object userState);
    /// <summary>
    /// Same shape as the call above: a plain string argument, with SimpleStringMessage on both
    /// sides of the handler.
    /// </summary>
    void SetMainBundleIdForMacApplication(LoggingContext context, string bundleId, CommandCompletedHandler<SimpleStringMessage, SimpleStringMessage> setMainBundleIdForMacApplicationCompleteHandler, object userState);
    TransferProcessingInformation TransferProcessingInformation { get; }
    TransferStatus UploadTransferStatus { get; }
    ProcessingState VaultEraseProcessingState { get; }
    /// <summary>
    /// VaultIsOnline, VaultServerState and VaultServerStateMessage are separate getters, and the
    /// interface offers no call that reads them together.
    /// </summary>
    bool VaultIsOnline { get; }
    VaultServerState VaultServerState { get; }
    string VaultServerStateMessage { get; }
  }
}
