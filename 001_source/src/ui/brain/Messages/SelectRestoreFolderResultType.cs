/*
 * Folder picker outcome: cancelled, an error, or a folder was selected.
 */
namespace ui.brain.Messages
{
    public enum SelectRestoreFolderResultType
    {
        Cancelled,
        Error,
        FolderSelected
    }
}
