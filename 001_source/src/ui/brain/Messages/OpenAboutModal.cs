/*
 * Defines two UI messages. The first carries only its type name and returns false from
 * SuppressIfPossible. The second is a license-terms error whose payload holds the error text under
 * data.message.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class OpenAboutModal : BaseBrainUIMessage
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
    public OpenAboutModal() : base(MessageType.OPEN_ABOUT_MODAL)
    {
    }
  }
  public class LicenseTermsMessageError : BaseBrainUIMessage
  {
    public string ErrorMessage { get; private set; }
    protected override JObject DataPayload
    {
      get
      {
        var data = new JObject();
        // Null and empty error text both become JSON null, so the receiver gets one value meaning
        // "no message".
        data["message"] = (string.IsNullOrEmpty(ErrorMessage) ? null : ErrorMessage);
        return new JObject() {
          { "type", MessageType.ToString() },
          { "data",data }
        };
      }
    }

    public LicenseTermsMessageError(string errorMessage) : base(MessageType.LICENSE_TERMS_ERROR)
    {
      ErrorMessage = errorMessage;
    }
  }
}
