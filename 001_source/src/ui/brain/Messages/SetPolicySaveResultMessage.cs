/*
 * Returns false from SuppressIfPossible and reports a policy save result.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetPolicySaveResultMessage : BaseBrainUIMessage
  {
    public MessageOutcome MessageOutcome { get; set; }
    public SaveConfigurationStatus SaveConfigurationStatus { get; set; }
    public string MessageInfo { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        var data = new JObject();
        // Success needs both checks to pass. For example, a Success outcome with any status other
        // than Succeeded gives false.
        data["wasSuccessful"] = (MessageOutcome == MessageOutcome.Success && SaveConfigurationStatus == SaveConfigurationStatus.Succeeded);
        var error = new JObject();
        // The error object is always present and stays empty on success.
        data["error"] = error;
        // A messaging failure takes precedence over the save status. In that case the status is
        // not reported, and the error gets type "Messaging", the outcome name as code, and
        // MessageInfo.
        if (MessageOutcome != MessageOutcome.Success)
        {
          error["type"] = "Messaging";
          error["code"] = MessageOutcome.ToString();
          error["info"] = MessageInfo;
        }
        else if (SaveConfigurationStatus != SaveConfigurationStatus.Succeeded)
        {
          error["type"] = "Saving";
          error["code"] = SaveConfigurationStatus.ToString();
        }
        return new JObject() { 
          { "type", MessageType.ToString() },
          { "data", data }
        };
      }
    }

    public SetPolicySaveResultMessage() : base( MessageType.SET_POLICY_SAVE_RESULT )
    {
    }
  }
}
