/*
 * Replaces data in base.DataPayload. When LastRestoreMessage is null or empty, data is an empty
 * object. Otherwise data holds the message and the end time, and a null end time becomes JSON
 * null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace ui.brain.Messages
{
  public class SetLastRestoreResultMessage : BaseBrainUIMessage
  {
    public string LastRestoreMessage { get; set; }
    public DateTime? LastRestoreEndTime { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        var m = base.DataPayload;
        var d = new JObject();
        if (!string.IsNullOrEmpty(LastRestoreMessage))
        {
          d["lastRestoreMessage"] = LastRestoreMessage;
          d["lastRestoreEndTime"] = LastRestoreEndTime?.ToString("o");
        }
        m["data"] = d;
        return m;
      }
    }

    public SetLastRestoreResultMessage() : base(MessageType.SET_LAST_RESTORE_RESULT)
    {
    }
  }
}
