/*
 * Sends the totals for a restore job, meaning file count, total bytes and whether it has finished,
 * as a fresh object. The type is taken from the MessageType property.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    public class UpdateRestoreJobDetailsMessage : BaseBrainUIMessage
    {
        #region Public Properties
        public int NumberOfFiles { get; set; }
        public long TotalBytes { get; set; }
        public bool Finished { get; set; }
        /// <summary>
        /// This message overrides the flag to false.
        /// </summary>
        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }
        protected override JObject DataPayload
        {
            get
            {
                // The base payload is not used here. The whole object is rebuilt on each read of
                // this property.
                return new JObject
                {
                    {"type", MessageType.ToString()},
                    { "data",
                        new JObject
                        {
                            {"numberOfFiles",NumberOfFiles},
                            {"totalBytes", TotalBytes},
                            {"finished", Finished}
                        }
                    }
                };
            }
        }
        #endregion
        #region Con(de)structors
        public UpdateRestoreJobDetailsMessage() : base(MessageType.UPDATE_RESTORE_JOB_DETAILS) { }
        #endregion
    }
}
