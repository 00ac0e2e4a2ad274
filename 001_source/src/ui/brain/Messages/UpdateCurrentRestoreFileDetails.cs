/*
 * Reports progress on the file currently being restored. It starts from the base payload and
 * replaces its data key with the counts and optional size and percentage.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    public class UpdateCurrentRestoreFileDetails : BaseBrainUIMessage
    {
        #region Public Properties
        public string CurrentFilename { get; set; }
        public bool CurrentFilenameTranslatable { get; set; }
        public int NumberOfFilesProcessed { get; set; }
        public int NumberOfFilesToRestore { get; set; }
        /// <summary>
        /// The size and percentage are nullable so that unknown values can be left out of the JSON.
        /// </summary>
        public long? CurrentFileSizeInBytes { get; set; }
        public double? CurrentFilePercentCompletes { get; set; }

        protected override JObject DataPayload
        {
            get
            {
                JObject payload = base.DataPayload;
                JObject data = new JObject();
                data["currentFilename"] = CurrentFilename;
                data["currentFilenameTranslatable"] = CurrentFilenameTranslatable;
                data["numberOfFilesProcessed"] = NumberOfFilesProcessed;
                data["numberOfFilesToRestore"] = NumberOfFilesToRestore;
                // Each optional value is written only when set, so the UI sees the key only when a
                // figure is known.
                if (CurrentFileSizeInBytes.HasValue)
                {
                    data["currentFileSizeInBytes"] = CurrentFileSizeInBytes;
                }
                if (CurrentFilePercentCompletes.HasValue)
                {
                    // The cast truncates toward zero, so 99.9 is sent as 99.
                    data["currentFilePercentCompletes"] = (int)CurrentFilePercentCompletes.Value;
                }
                payload["data"] = data;
                return payload;
            }
        }
        #endregion
        public UpdateCurrentRestoreFileDetails() : base(MessageType.UPDATE_CURRENT_RESTORE_FILE_DETAILS) { }
    }
}
