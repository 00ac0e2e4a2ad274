/*
 * Replaces the data entry of base.DataPayload with the current activity name and the
 * administrative-restore flag. The constructor sets that flag to false.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetCurrentActivityMessage : BaseBrainUIMessage
  {
    public CurrentActivityType ActivityType { get; set; }
    public bool IsAnAdministrativeRestore { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        var m = base.DataPayload;

        var d = new JObject();
        d["currentActivity"] = ActivityType.ToString();
        d["isAnAdministrativeRestore"] = IsAnAdministrativeRestore;
        m["data"] = d;
        return m;
      }
    }

    public SetCurrentActivityMessage() : base(MessageType.SET_CURRENT_ACTIVITY)
    {
      IsAnAdministrativeRestore = false;
    }
  }
}
