/*
 * Sends a message of the given type whose data holds one boolean under a caller-chosen key.
 */
namespace ui.brain.Messages
{
   public class BooleanUIMessage : BaseBrainUIMessage
   {
      public BooleanUIMessage(
          MessageType msgType,
          string dataKeyName,
          bool msgValue)
          : base(msgType)
      {
         this.Data[dataKeyName] = msgValue;
      }
   }
}
