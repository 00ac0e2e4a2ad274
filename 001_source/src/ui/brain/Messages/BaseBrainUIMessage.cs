/*
 * Defines the common envelope for UI messages: a JSON object holding the message type name under
 * "type" and a data object under "data", rendered to a string and passed to a caller-supplied send
 * function. Subclasses either fill the shared Data object or override DataPayload, and
 * HasSamePayloadAs compares two messages by rendering both.
 */
namespace ui.brain.Messages
{
   using System;
   using Newtonsoft.Json.Linq;

   /// <summary>
   /// Base message for sending messages to the UI.
   /// A child class would override DataPayload with its own message-specific JSON.
   /// </summary>
   public abstract partial class BaseBrainUIMessage
   {
      public BaseBrainUIMessage(MessageType messageType)
      {
         this.MessageType = messageType;
      }

      public virtual bool SuppressIfPossible { get { return true; } }

      protected JObject Data = new JObject();

      public MessageType MessageType { get; set; }

      protected virtual JObject DataPayload
      {
         get
         {
            return new JObject
            {
               { "type", this.MessageType.ToString() },
               { "data", Data }
            };
         }
      }

      public void SendPayload(Action<string> sendingFunction)
      {
         sendingFunction(this.DataPayload.ToString());
      }

      public virtual bool HasSamePayloadAs(BaseBrainUIMessage otherMessage)
      {
         string thisPayload = string.Empty;
         // Rendering runs each DataPayload getter, which in some subclasses writes into Data
         // first; the comparison is exact string equality, so property order and formatting count.
         this.SendPayload(s => { thisPayload = s; });

         string otherPayload = string.Empty;
         otherMessage.SendPayload(s => { otherPayload = s; });

         return thisPayload == otherPayload;
      }
   }
}
