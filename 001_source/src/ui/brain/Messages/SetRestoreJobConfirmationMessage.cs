/*
 * Sends a restore-job confirmation that returns false from SuppressIfPossible, with the
 * confirmation type name and the error text under data. The static helpers build an Error or an
 * AllGood message, pass it to the brain's InvokeAction, and then call SendPayload with a callback
 * that logs inside a method-logging scope.
 */
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;

namespace ui.brain.Messages
{
  public class SetRestoreJobConfirmationMessage : BaseBrainUIMessage
  {
    public RestoreJobConfirmationType ConfirmationType { get; set; }
    public string ErrorMessage { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        var m = base.DataPayload;
        // ErrorMessage is written as-is, so a null value appears as JSON null and an empty one as
        // empty text.
        m["data"] = new JObject() { { "confirmationType", ConfirmationType.ToString() }, { "errorMessage", ErrorMessage } };
        return m;
      }
    }

    public SetRestoreJobConfirmationMessage() : base(MessageType.SET_RESTORE_JOB_CONFIRMATION)
    {
    }

    public static void SendJobCreationConfirmationError(LoggingContext loggingContext, BrainBase brain, string errorString)
    {
      using (var mLog = new MethodLogging(loggingContext, "SetRestoreJobConfirmationMessage.SendJobCreationConfirmationError"))
      {
        var message = new SetRestoreJobConfirmationMessage() { ErrorMessage = errorString, ConfirmationType = RestoreJobConfirmationType.Error };
        // The message goes to the brain first, and the payload-logging step runs after
        // InvokeAction returns. Each string that SendPayload hands to the callback is logged at
        // Information level.
        brain.InvokeAction(loggingContext, message);
        message.SendPayload((s) => mLog.Log(LogLevel.Information, "SendJobCreationConfirmationError", s));
      }
    }

    public static void SendJobCreationConfirmationAllGood(LoggingContext loggingContext, BrainBase brain)
    {
      using (var mLog = new MethodLogging(loggingContext, "SetRestoreJobConfirmationMessage.SendJobCreationConfirmationAllGood"))
      {
        // The AllGood case sends an empty error string rather than null.
        var message = new SetRestoreJobConfirmationMessage() { ErrorMessage = string.Empty, ConfirmationType = RestoreJobConfirmationType.AllGood };
        brain.InvokeAction(loggingContext, message);
        message.SendPayload((s) => mLog.Log(LogLevel.Information, "SendJobCreationConfirmationAllGood", s));
      }
    }
  }
}
