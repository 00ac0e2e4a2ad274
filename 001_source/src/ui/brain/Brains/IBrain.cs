/*
 * Contract between the embedded web page and the platform code. The mac script handlers look up
 * public methods on the concrete brain type by the name the script sends, and pass any arguments
 * as strings, so the public method names act as the script API. The On members receive
 * state-change notifications from the client, each with a LoggingContext first. BrainPuppet gives
 * the brain a way to reach platform-specific actions.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Infrastructure.Notifier;
using ui.brain.Messages;

namespace ui.brain.Brains
{
    /// <summary>
    /// Interface for "Brain" instance which is really just a front to a class implementation responsible for interfaces between embedded Web Application and platform interfaces
    /// </summary>
    public interface IBrain
    {
        /// <summary>
        /// Settable from outside, so the platform supplies the puppet the brain uses for clipboard,
        /// folder browsers, closing the app and similar actions.
        /// </summary>
        IBrainPuppet BrainPuppet { get; set; }

        string Page { get; }

        /// <summary>
        /// Logs that a page loaded, to allow for timings.
        /// </summary>
        /// <param name="source">Which class source is logging this event such that we can determine from the log file if we are on the right page of different versions of HTML and can correlate with the timing</param>
        void LogTiming(string source);

        void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary);

        void OnClientCodeUpdateChanged(LoggingContext loggingContext, ClientCodeUpdate clientCodeUpdate);

        void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity);

        void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext, FileProcessingInformation currentFileProcessingInformation);

        /// <summary>
        /// Carries nothing beyond the logging context.
        /// </summary>
        void OnCurrentMessageSummaryChanged(LoggingContext loggingContext);

        /// <summary>
        /// Receives only the event type, with no further data.
        /// </summary>
        void OnCurrentUserNotificationEvents(LoggingContext loggingContext, UserNotificationEventType eventType);

        void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext, RestoreFileProcessingInformation restoreFileProcessingInformation);

        void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues);

        /// <summary>
        /// Unlike the other notifications, it takes a sender and EventArgs after the logging
        /// context, the shape of a standard EventHandler.
        /// </summary>
        void OnDeviceIdChanged(LoggingContext loggingContext, object sender, EventArgs e);

        void OnDownloadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation downloadProcessingInformation);

        /// <summary>
        /// State-change notifications like this one pass both the current and the previous value,
        /// so an implementation can act on the transition itself.
        /// </summary>
        void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState);

        /// <summary>
        /// Receives only the current count; no previous value is passed.
        /// </summary>
        void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount);

        void OnIssueSummaryChanged(LoggingContext loggingContext, IssueSummary issueSummary);

        void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation);

        /// <summary>
        /// Passes the time as a DateTime value with no previous value alongside it.
        /// </summary>
        void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext, DateTime dateTime);

        void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState currentState, LocalDeviceState previousState);

        void OnNewActivity(LoggingContext loggingContext, ActivityType activityType);

        void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition);

        /// <summary>
        /// Takes the same parameters as RefreshUserPolicySettingListHandler, with the logging
        /// context in front.
        /// </summary>
        void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState);

        void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus);

        void OnRestoreProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState);

        void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext);

        void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState);

        void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation);

        void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext, VaultEraseProcessingInformation vaultEraseProcessingInformation);

        void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState, VaultServerState previousState);

        void OnVaultServerStateMessageChanged(LoggingContext loggingContext, string currentMessage, string previousMessage);
    }
}
