/*
 * Returns false from SuppressIfPossible and writes the vault-erase result type name into the
 * inherited Data object before returning base.DataPayload.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetStartVaultEraseResultMessage : BaseBrainUIMessage
  {
    public StartVaultEraseResultType ResultType { get; set; }

    public override bool SuppressIfPossible => false;
    protected override JObject DataPayload
    {
      get
      {
        Data["resultType"] = ResultType.ToString();
        return base.DataPayload;
      }
    }

    public SetStartVaultEraseResultMessage() : base(MessageType.SET_START_VAULT_ERASE_RESULT)
    {
    }
  }
}
