// Stand-in for the maker's protection service client library (Dalvabex.Client.Infrastructure.ProtectionService), not this
// product's code. The real client talks over IPC to the protection service, a separate program; this one reaches the
// in-process stand-in of that service (ProtectionServiceStandIn) whose state file the settings name.
using System;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    /// <summary>What the service announces to its clients: a changed state item or an event.</summary>
    public enum ServiceNotification
    {
        ServerOnline,
        CatalogSummary,
        ClientCodeUpdate,
        ConnectivityStatus,
        CurrentActivity,
        CurrentClientStatus,
        CurrentFileBeingProcessed,
        CurrentMessageSummary,
        NotificationDefinitions,
        CurrentRestoreFileBeingProcessed,
        TransferSpeedBytesPerSecond,
        UserNotificationEvents,
        DeviceLevelIssues,
        DeviceId,
        DownloadProcessingInformation,
        EstimatedTransferBytesRemaining,
        FileProcessingState,
        FilesRequiringProcessingCount,
        IssueSummary,
        JobInformation,
        LastCompleteBackupTime,
        LocalDeviceState,
        NewActivity,
        PolicySetChanged,
        RestoreProcessingState,
        ScannerContext,
        ScannerProcessingState,
        UploadProcessingInformation,
        UploadTransferStatus,
        VaultEraseProcessingInformation,
        VaultEraseProcessingState,
        VaultIsOnline,
        VaultServerState,
        VaultServerStateMessage
    }

    public delegate void ServiceNotificationHandler(LoggingContext loggingContext, ServiceNotification notification, object value);

    /// <summary>
    /// The client end of the connection to the protection service.
    /// </summary>
    public class ProtectionServiceCommunication
    {
        private readonly ProtectionServiceStandIn _service;
        private volatile bool _connected;

        public ProtectionServiceCommunication(LoggingContext loggingContext)
        {
            _service = ProtectionServiceStandIn.ForStateFile(loggingContext, ProtectionServiceStandIn.StateFilePath());
        }

        /// <summary>Raised for each announcement of the service while connected.</summary>
        public event ServiceNotificationHandler Notification;

        public bool ServerOnline
        {
            get { return _connected && _service.Online; }
        }

        /// <summary>Connects; the service then announces its whole current state.</summary>
        public void Connect(LoggingContext loggingContext)
        {
            _connected = true;
            _service.Attach(loggingContext, this);
        }

        public void Disconnect(LoggingContext loggingContext, int timeWillingToWaitMs)
        {
            _connected = false;
            _service.Detach(this);
        }

        /// <summary>Asks the service to carry out a command and returns its response.</summary>
        public MessageResponse Invoke<TInput, TOutput>(LoggingContext loggingContext, string command, TInput input, out TOutput output)
        {
            output = default(TOutput);
            if (!ServerOnline)
            {
                return new MessageResponse(MessageOutcome.ShutingDown, "The protection service is not online.");
            }
            object result;
            MessageResponse response = _service.Execute(loggingContext, command, input, out result);
            if (result is TOutput)
            {
                output = (TOutput)result;
            }
            return response;
        }

        internal void Deliver(LoggingContext loggingContext, ServiceNotification notification, object value)
        {
            if (_connected)
            {
                Notification?.Invoke(loggingContext, notification, value);
            }
        }
    }
}
