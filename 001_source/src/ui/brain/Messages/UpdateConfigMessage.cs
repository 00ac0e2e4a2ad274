/*
 * Pushes environment and branding settings to the UI in a message that returns false from
 * SuppressIfPossible. The constructor takes all eight values. The payload getter writes them into
 * the inherited Data object, with the three product names grouped into a nested branding object,
 * and then returns base.DataPayload. Each read of the payload writes the current property values
 * into Data again.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class UpdateConfigMessage : BaseBrainUIMessage
  {
    public string Language { get; set; }
    public string OperatingSystem { get; set; }
    public string UserDocumentsLocation { get; set; }
    public string ProductName { get; set; }
    public string ProductCloudEditionName { get; set; }
    public string ProductCloudEditionVersionFormat { get; set; }
    public bool IsCentrallyManagedDevice { get; set; }
    public bool IsHybridEnabled { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        Data["language"] = Language;
        Data["operatingSystem"] = OperatingSystem;
        Data["userDocumentsLocation"] = UserDocumentsLocation;
        Data["isCentrallyManagedDevice"] = IsCentrallyManagedDevice;
        Data["isHybridEnabled"] = IsHybridEnabled;
        JObject branding = new JObject();
        // The branding keys contain literal square brackets, for example "[ProductName]", so any
        // lookup on the receiving side has to use the bracketed names exactly as written.
        branding["[ProductName]"] = ProductName;
        branding["[ProductCloudEditionName]"] = ProductCloudEditionName;
        branding["[ProductCloudEditionVersionFormat]"] = ProductCloudEditionVersionFormat;
        Data["branding"] = branding;
        return base.DataPayload;
      }
    }
    public UpdateConfigMessage(string language, string operatingSystem, string userDocumentsLocation, string productName, string productCloudEditionName, string productCloudEditionVersionFormat, bool isCentrallyManagedDevice, bool isHybridEnabled) : base(MessageType.UPDATE_CONFIG)
    {
      Language = language;
      OperatingSystem = operatingSystem;
      UserDocumentsLocation = userDocumentsLocation;
      ProductName = productName;
      ProductCloudEditionName = productCloudEditionName;
      ProductCloudEditionVersionFormat = productCloudEditionVersionFormat;
      IsCentrallyManagedDevice = isCentrallyManagedDevice;
      IsHybridEnabled = isHybridEnabled;
    }
  }
}
