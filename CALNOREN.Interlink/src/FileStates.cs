namespace CALNOREN.Interlink
{
    /// <summary>
    /// State of one file in the dialog. The names are the visual states of UploadFileView.
    /// </summary>
    public enum FileStates
    {
        Ready,
        Pending,
        Uploading,
        Error,
        CancelPending,
        Canceling,
        Canceled,
        Finished,
        Removed
    }
}
