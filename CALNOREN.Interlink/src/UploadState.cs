namespace CALNOREN.Interlink
{
    /// <summary>
    /// State of the upload dialog. The Done variants are used when AllowNewUpload is off.
    /// </summary>
    public enum UploadState
    {
        NotStarted,
        Pending,
        PendingSingleFile,
        InProgress,
        Canceled,
        CanceledDone,
        Completed,
        CompletedDone,
        PartialComplete,
        PartialCompleteDone
    }
}
