using System;
using System.IO.IsolatedStorage;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Provides information about the type of event that a subscriber needs to act on.
    /// </summary>
    public class UploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs an instance of UploadCompletedEventArgs.
        /// </summary>
        public UploadCompletedEventArgs() { }
        /// <summary>
        /// Constructs an instance of UploadCompletedEventArgs.
        /// </summary>
        /// <param name="completedCount">The number of files completed uploading.</param>
        public UploadCompletedEventArgs(int completedCount) { this.CompletedCount = completedCount; }

        /// <summary>
        /// Gets a count representing the number of files completed uploading.
        /// </summary>
        /// <value>
        /// An <see cref="System.Int32">int</see> value; default is zero.
        /// </value>
        public int CompletedCount { get; set; }
    }
}
