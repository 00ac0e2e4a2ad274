/*
 * Sends device provisioning details to the UI. The message requires a DeviceHasBeenProvisioned
 * instance and nests that object's AsJObject output under data.deviceHasBeenProvisioned. The
 * payload getter rebuilds the JSON on every read, so changes made to the details object after
 * construction show up in later payloads.
 */
using Newtonsoft.Json.Linq;
using System;

namespace ui.brain.Messages
{
  public class SetDeviceProvisionMessage : BaseBrainUIMessage
  {
    internal DeviceHasBeenProvisioned _DeviceHasBeenProvisioned;

    public SetDeviceProvisionMessage(DeviceHasBeenProvisioned deviceHasBeenProvisioned) : base(MessageType.SET_DEVICE_PROVISION)
    {
      // A null argument is rejected here, so the payload getter can call AsJObject without a null
      // check.
      _DeviceHasBeenProvisioned = deviceHasBeenProvisioned ?? throw new ArgumentNullException("DeviceHasBeenProvisionedOutput" );
    }

    protected override JObject DataPayload
    {
      get
      {
        var data = new JObject();
        data["deviceHasBeenProvisioned"] = _DeviceHasBeenProvisioned.AsJObject();
        return new JObject() {
          { "type", MessageType.ToString() },
          { "data", data }
        };
      }
    }
  }

  public class DeviceHasBeenProvisioned
  {
    public string DeviceId { get; set; }
    public string ActivationUrl { get; set; }
    public string ClientVersion { get; set; }
    public string SupportInfo { get; set; }
    public string ViewLicenseTerms { get; set; }
    public bool ShowVisitWebsiteButton { get; set; }

    public DeviceHasBeenProvisioned(string deviceId, string activationUrl, string clientVersion, string supportInfo)
    {
      DeviceId = deviceId;
      ActivationUrl = activationUrl;
      ClientVersion = clientVersion;
      SupportInfo = supportInfo;
    }

    /// <summary>
    /// Each property becomes a JSON property, and null strings are sent as JSON null.
    /// ViewLicenseTerms and ShowVisitWebsiteButton are not set by the constructor, so they stay
    /// null and false unless assigned afterwards.
    /// </summary>
    public JObject AsJObject()
    {
      return new JObject() {
        { "deviceId", DeviceId },
        { "activationUrl", ActivationUrl },
        { "clientVersion", ClientVersion },
        { "supportInfo", SupportInfo },
        { "viewLicenseTerms", ViewLicenseTerms },
        { "showVisitWebsiteButton", ShowVisitWebsiteButton }
      };
    }
  }
}
