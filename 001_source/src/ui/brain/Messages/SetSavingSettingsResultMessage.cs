/*
 * Reports whether saving settings succeeded, as a success flag in the data, and marks itself as
 * not suppressible, overriding the base default of true.
 */
namespace ui.brain.Messages
{
   using Newtonsoft.Json.Linq;

   public class SetSavingSettingsResultMessage : BaseBrainUIMessage
   {
      public SetSavingSettingsResultMessage() : base(MessageType.SET_SAVING_SETTINGS_RESULT) { }

      public bool Success { get; set; }

      public override bool SuppressIfPossible { get { return false; } }

      protected override JObject DataPayload
      {
         get
         {
            Data["success"] = Success;
            return base.DataPayload;
         }
      }
   }
}
