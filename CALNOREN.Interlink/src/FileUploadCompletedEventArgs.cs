using System;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Informs subscribers that a single file upload has been completed.
    /// </summary>
    public class FileUploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a FileUploadCompletedEventArgs instance.
        /// </summary>
        /// <param name="fileName">The name of the file that has been uploaded</param>
        /// <param name="result">The result returned from the handler</param>

        public FileUploadCompletedEventArgs(string fileName, string result)
        {
            // Both values are fixed here and cannot be changed by subscribers afterwards.
            this.FileName = fileName;
            // The result is the handler's raw response string, passed through without being
            // parsed.
            this.Result = result;
        }

        /// <summary>
        /// Gets the name of the file that has been uploaded.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets the result returned from the handler after the upload has been completed.
        /// </summary>

        public string Result { get; private set; }
    }
}
