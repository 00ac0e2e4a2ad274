/*
 * Defines a message that carries nothing but its type name and returns false from
 * SuppressIfPossible.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class CompleteForcedScanMessage : BaseBrainUIMessage
  {
    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        return new JObject()
        {
          {"type", MessageType.ToString() }
        };
      }
    }

    public CompleteForcedScanMessage() : base(MessageType.COMPLETE_FORCED_SCAN)
    {
    }
  }
}
