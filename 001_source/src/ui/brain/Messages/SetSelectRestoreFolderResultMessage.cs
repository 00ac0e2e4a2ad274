/*
 * Returns false from SuppressIfPossible. It replaces data in base.DataPayload with the result
 * type, the error text and the selected folder, and null values among these appear as JSON null.
 * Replacement is added only when it is non-empty.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetSelectRestoreFolderResultMessage : BaseBrainUIMessage
  {
    public string ErrorMessage { get; set; }
    public string SelectedFolder { get; set; }
    public SelectRestoreFolderResultType ResultType { get; set; }
    public string Replacement { get; set; }

    public override bool SuppressIfPossible => false;

    protected override JObject DataPayload
    {
      get
      {
        var msg = base.DataPayload;

        var d = new JObject();
        d["resultType"] = ResultType.ToString();
        d["errorMessage"] = ErrorMessage;
        d["selectedFolder"] = SelectedFolder;
        if (!string.IsNullOrEmpty(this.Replacement))
        {
          d["replacement"] = this.Replacement;
        }
        msg["data"] = d;
        return msg;
      }
    }

    public SetSelectRestoreFolderResultMessage() : base(MessageType.SET_SELECT_RESTORE_FOLDER_RESULT)
    {
    }
  }
}
