/*
 * Collects the library's fixed texts as constants: HTTP method names, error messages, and the
 * captions and prompts of its message boxes and empty file list.
 */
namespace CALNOREN.Interlink
{
    /// <summary>
    /// The library's resource strings.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Prefix of the handler's answer to Prepare: MaxChunkSize=&lt;KB&gt;.
        /// </summary>
        internal const string Cookie_MaxChunkSize = "MaxChunkSize=";
        /// <summary>
        /// HTTP method tokens are case-sensitive, so these must stay upper-case.
        /// </summary>
        internal const string HTTP_GET = "GET";
        internal const string HTTP_POST = "POST";
        internal const string Ex_Canceled = "The request was canceled.";
        internal const string Ex_FileAlreadyExists = "The file already exists on the server.";
        internal const string Ex_UnknownError = "An unknown error occurred.";
        internal const string UploadFileDialog_NoFilesText = "No files selected. Click Browse or drop files here.";
        internal const string CancelUpload_Question = "The upload is still running. Do you want to cancel it?";
        internal const string CancelUpload_Title = "Cancel Upload";
        /// <summary>
        /// The {0} slot is filled by composite formatting, so this text needs a format call with
        /// one argument before it is shown.
        /// </summary>
        internal const string UnableToAddFile_Message = "Unable to add the file [ {0} ].";
        internal const string UnableToAddFile_Title = "Add File";
    }
}
