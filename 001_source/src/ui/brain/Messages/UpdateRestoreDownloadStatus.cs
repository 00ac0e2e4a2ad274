/*
 * Reports the restore download state and any counters that are known. Each nullable figure is
 * written to data only when it has a value, and the state goes out as its enum name.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    public class UpdateRestoreDownloadStatus : BaseBrainUIMessage
    {
        #region Public Properties
        public RestoreDownloadState State { get; set; }

        public int? NumberOfFilesStillRemainingToDownload
        {
            get;set;
        }
        public long? EstimatedTransferBytesRemaining { get; set; }
        public double? CurrentTransferSpeedBytesPerSecond { get; set; }
        protected override JObject DataPayload
        {
            get
            {
                // The base payload is reused and its data key is overwritten with the object built
                // here.
                JObject payload = base.DataPayload;
                JObject data = new JObject();

                // The state is always present, while the three figures below may each be missing
                // from the JSON.
                data["state"] = State.ToString();
                if (NumberOfFilesStillRemainingToDownload.HasValue)
                {
                    data["numberOfFilesStillRemainingToDownload"] = NumberOfFilesStillRemainingToDownload;
                }
                if (EstimatedTransferBytesRemaining.HasValue)
                {
                    data["estimatedTransferBytesRemaining"] = EstimatedTransferBytesRemaining;
                }
                if (CurrentTransferSpeedBytesPerSecond.HasValue)
                {
                    data["currentTransferSpeedBytesPerSecond"] = CurrentTransferSpeedBytesPerSecond;
                }
                payload["data"] = data;
                return payload;
            }
        }
        #endregion
        public UpdateRestoreDownloadStatus() : base(MessageType.UPDATE_RESTORE_DOWNLOAD_STATUS) { }
    }
}
