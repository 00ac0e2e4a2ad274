/*
 * Reports scan timing to the UI. It sends the last scan start, the last complete backup and the
 * next scheduled scan as round-trip "o" timestamps.
 */
using Newtonsoft.Json.Linq;
using System;

namespace ui.brain.Messages
{
  public class ScanStateMessage : BaseBrainUIMessage
  {
    public DateTime LastScanStartTime { get; set; }
    public DateTime NextScheduledScanTime { get; set; }
    public bool ShowLastScanStartTime { get; set; }
    public DateTime LastCompleteBackUpTime { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        var data = new JObject();
        // DateTime.MinValue, the default for an unassigned property, is sent as an empty string.
        // The next scan time below has no such check, so an unset value is serialized as the
        // MinValue timestamp.
        data["lastScanTime"] = (LastScanStartTime == DateTime.MinValue ? string.Empty : LastScanStartTime.ToString("o"));
        data["lastCompleteBackupTime"] = (LastCompleteBackUpTime == DateTime.MinValue ? string.Empty : LastCompleteBackUpTime.ToString("o"));
        data["nextScanTime"] = NextScheduledScanTime.ToString("o");
        return new JObject() {
          { "type", MessageType.ToString() },
          { "data", data }
        };
      }
    }

    public ScanStateMessage() : base (MessageType.UPDATE_SCAN_STATE)
    {
    }
  }
}
