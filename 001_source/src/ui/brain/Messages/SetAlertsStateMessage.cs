/*
 * Builds the SET_ALERTS_STATE message that gives the UI its list of alerts. Each Alert renders
 * itself to JSON with its message text, translation flag, typed replacement values and, when a
 * command is attached, link fields. The message puts the JSON of at most the first three alerts
 * into the data's alerts array.
 */
namespace ui.brain.Messages
{
   using System.Collections.Generic;
   using System.Linq;
   using Newtonsoft.Json;
   using Newtonsoft.Json.Linq;

   public class SetAlertsStateMessage : BaseBrainUIMessage
   {
      public SetAlertsStateMessage() : base(MessageType.SET_ALERTS_STATE) { }

      public List<Alert> Alerts { get; private set; } = new List<Alert>();

      protected override JObject DataPayload
      {
         get
         {
            JArray alertsArray = new JArray();
            // Only the first three alerts are sent: with five in the list the last two are
            // dropped, and with none the alerts entry is an empty array.
            Alerts.Take(3).ToList().ForEach(a =>
            {
               alertsArray.Add(a.AsJson());
            });

            // Written into the shared Data on each read of the payload, so every render reflects
            // the Alerts list at that moment.
            Data["alerts"] = alertsArray;

            return base.DataPayload;
         }
      }
   }

   public class Alert
   {
      public string Message { get; set; }
      public bool IsTranslatable { get; set; } = true;
      public List<Replacement> Replacements { get; private set; } = new List<Replacement>();
      public Command Command { get; set; }

      /// <summary>
      /// Replacements keep their list order; linkText, linkTextIsTranslatable and command appear
      /// only when Command is set, so a plain alert carries no link fields.
      /// </summary>
      public JObject AsJson()
      {
         JObject outerMessage = new JObject();

         JArray replacementsArray = new JArray();
         Replacements.ForEach(
            replacement =>
            {
               replacementsArray.Add(replacement.AsJson());
            });
         outerMessage["isTranslatable"] = this.IsTranslatable;
         outerMessage["message"] = this.Message;
         outerMessage["replacements"] = replacementsArray;

         if (this.Command != null)
         {
            outerMessage["linkText"] = this.Command.LinkText;
            outerMessage["linkTextIsTranslatable"] = this.Command.LinkTextIsTranslatable;
            JObject commandMessage = new JObject();
            commandMessage["type"] = this.Command.CommandType.ToString();
            commandMessage["more"] = this.Command.More;
            outerMessage["command"] = commandMessage;
         }

         return outerMessage;
      }
   }

   /// <summary>
   /// Holds one typed value to substitute into an alert's message; the setters are private, so the
   /// static factories are what set them, and each pairs a type with a value of the matching
   /// numeric or string type.
   /// </summary>
   public class Replacement
   {
      public ReplacementType ReplacementType { get; private set; }
      public object Value { get; private set; }

      public static Replacement GetBytesReplacement(long value)
      {
         return new Replacement
         {
            ReplacementType = ReplacementType.Bytes,
            Value = value
         };
      }

      public static Replacement GetNumberReplacement(int value)
      {
         return new Replacement
         {
            ReplacementType = ReplacementType.Number,
            Value = value
         };
      }

      public static Replacement GetPercentReplacement(long value)
      {
         return new Replacement
         {
            ReplacementType = ReplacementType.Percent,
            Value = value
         };
      }

      public static Replacement GetStringReplacement(string value)
      {
         return new Replacement
         {
            ReplacementType = ReplacementType.String,
            Value = value
         };
      }

      public JObject AsJson()
      {
         JObject replacement = new JObject();
         replacement["type"] = this.ReplacementType.ToString();
         // Each cast matches what the factory stored: GetBytesReplacement(2048) boxes a long, so
         // (long) unboxes it directly, and Bytes and Percent share that path; a type not listed
         // gets only its type field.
         switch (this.ReplacementType)
         {
            case ReplacementType.Bytes:
            case ReplacementType.Percent:
               replacement["value"] = (long)this.Value;
               break;
            case ReplacementType.Number:
               replacement["value"] = (int)this.Value;
               break;
            case ReplacementType.String:
               replacement["value"] = (string)this.Value;
               break;
            default:
               break;
         }

         return replacement;
      }
   }

   public class Command
   {
      public string LinkText { get; set; }
      public bool LinkTextIsTranslatable { get; set; }
      public CommandType CommandType { get; set; }
      public string More { get; set; }
   }
}
