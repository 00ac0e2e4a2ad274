namespace ui.brain.Messages
{
    /// <summary>
    /// Restore download stages in their declared order, from None to DoneDownloading.
    /// </summary>
    public enum RestoreDownloadState 
    {
        None,
        PreparingToRestore,
        PreparingFiles,
        DownloadingBlocks,
        DoneDownloading
    }
}
