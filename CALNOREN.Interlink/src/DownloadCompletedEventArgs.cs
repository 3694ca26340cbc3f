using System;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Informs subscribers that a download request has been completed.
    /// </summary>

    public class DownloadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a DownloadCompletedEventArgs instance.
        /// </summary>
        /// <param name="canceled">
        /// True indicates that the download was canceled; false, otherwise
        /// </param>
        /// <param name="error">Any error raised during the download.</param>

        public DownloadCompletedEventArgs(bool canceled, Exception error)
        {
            // Both values are fixed at construction; the setters are private, so subscribers only
            // read them.
            this.Canceled = canceled;
            // A null error together with canceled false means the download ended normally.
            this.Error = error;
        }

        /// <summary>
        /// True indicates that the download was canceled
        /// </summary>

        public bool Canceled { get; private set; }

        ///<summary>
        /// Gets any errors raised during the download.
        ///</summary>
        ///<value>
        /// An <see cref="System.Exception">Exception</see> instance; default, null;
        ///</value>

        public Exception Error { get; private set; }

    }
}
