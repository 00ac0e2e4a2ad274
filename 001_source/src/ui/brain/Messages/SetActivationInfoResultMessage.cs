/*
 * Returns false from SuppressIfPossible. It builds on base.DataPayload by replacing data with an
 * object that holds the result type name. activationInfoError is added only when that text is
 * non-empty.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetActivationInfoResultMessage : BaseBrainUIMessage
  {
    public string ActivationInfoError { get; set; } = string.Empty;
    public ActivationInfoResultType ResultType { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        var msg = base.DataPayload;

        var d = new JObject();
        d["resultType"] = ResultType.ToString();
        if (!string.IsNullOrEmpty(ActivationInfoError))
        {
          d["activationInfoError"] = ActivationInfoError;
        }
        msg["data"] = d;
        return msg;
      }
    }

    public SetActivationInfoResultMessage() : base(MessageType.SET_ACTIVATION_INFO_RESULT)
    {
    }
  }
}
