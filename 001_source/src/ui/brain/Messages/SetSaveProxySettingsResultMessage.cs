/*
 * Returns false from SuppressIfPossible and writes the proxy save result name into the inherited
 * Data object before returning base.DataPayload.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetSaveProxySettingsResultMessage : BaseBrainUIMessage
  {
    public SaveProxyResult SaveResult { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        Data["result"] = SaveResult.ToString();
        return base.DataPayload;
      }
    }

    public SetSaveProxySettingsResultMessage() : base(MessageType.SET_SAVE_PROXY_SETTINGS_RESULT)
    {
    }
  }
}
