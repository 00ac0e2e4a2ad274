/*
 * Reports an activation outcome. It writes the result name and the reactivation flag into the
 * inherited Data object, adds errorMessage only when Error is non-empty, and then returns
 * base.DataPayload.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetActivateResultMessage : BaseBrainUIMessage
  {
    public string Error { get; set; } = string.Empty;
    public ActivateResult ActivateResult { get; set; }
    public bool IsReactivation { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        Data["result"] = ActivateResult.ToString();
        Data["isReactivation"] = IsReactivation;
        if(!string.IsNullOrEmpty(Error))
        {
          Data["errorMessage"] = Error;
        }
        return base.DataPayload;
      }
    }

    public SetActivateResultMessage() : base(MessageType.SET_ACTIVATE_RESULT)
    {
    }
  }
}
