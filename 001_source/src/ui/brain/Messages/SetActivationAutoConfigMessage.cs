/*
 * Starts from base.DataPayload and replaces its data entry with a new object. The object always
 * holds urlSetInAutoConfig. It holds activationCode and activationUrl only when each is non-empty.
 * Because both default to string.Empty, unset values are left out of the payload.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetActivationAutoConfigMessage : BaseBrainUIMessage
  {
    public string ActivationCode { get; set; } = string.Empty;
    public string ActivationUrl { get; set; } = string.Empty;
    public bool UrlSetInAutoConfig { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        var m = base.DataPayload;

        var d = new JObject();
        d["urlSetInAutoConfig"] = UrlSetInAutoConfig;
        if (!string.IsNullOrEmpty(ActivationCode))
        {
          d["activationCode"] = ActivationCode;
        }
        if (!string.IsNullOrEmpty(ActivationUrl))
        {
          d["activationUrl"] = ActivationUrl;
        }
        m["data"] = d;
        return m;
      }
    }
    public SetActivationAutoConfigMessage() : base(MessageType.SET_ACTIVATION_AUTO_CONFIG)
    {
    }
  }
}
