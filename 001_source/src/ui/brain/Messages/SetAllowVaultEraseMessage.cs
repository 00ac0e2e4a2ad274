/*
 * Writes the Allowed flag into the inherited Data object and then returns base.DataPayload.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetAllowVaultEraseMessage : BaseBrainUIMessage
  {
    public bool Allowed { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        Data["allowed"] = Allowed;
        return base.DataPayload;
      }
    }

    public SetAllowVaultEraseMessage() : base(MessageType.SET_ALLOW_VAULT_ERASE)
    {
    }
  }
}
