namespace CALNOREN.Interlink
{
    /// <summary>
    /// The step of an upload that a query asks the handler for. The name is sent in the query.
    /// </summary>
    internal enum FileQueryCommand
    {
        Prepare,
        CheckFileExists,
        NewFile,
        Append,
        CancelUpload,
        UploadComplete
    }
}
