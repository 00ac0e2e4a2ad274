/*
 * Defines a folder-selection error message that returns false from SuppressIfPossible. Its payload
 * holds the error text and the chosen folder under data.
 */
using Newtonsoft.Json.Linq;
namespace ui.brain.Messages
{
  public class SelectFolderMessageError : BaseBrainUIMessage
  {
    public string ErrorMessage { get; private set; }
    public string SelectedFolder { get; private set; }

    public override bool SuppressIfPossible => false;


    protected override JObject DataPayload
    {
      get
      {
        var data = new JObject();
        // Null and empty strings both become JSON null, so each key is always present and either
        // holds text or null.
        data["message"] = (string.IsNullOrEmpty(ErrorMessage) ? null : ErrorMessage);
        data["folderName"] = (string.IsNullOrEmpty(SelectedFolder) ? null : SelectedFolder);
        return new JObject() {
          { "type", MessageType.ToString() },
          { "data",data }
        };
      }
    }

    public SelectFolderMessageError(string errorMessage, string selectedFolder) :
      base(MessageType.SELECT_FOLDER_ERROR)
    {
      ErrorMessage = errorMessage;
      SelectedFolder = selectedFolder;
    }
  }

}
