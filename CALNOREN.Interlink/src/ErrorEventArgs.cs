using System;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Provides information about the type of (file upload) error that has
    /// occurred.
    /// </summary>

    public sealed class ErrorEventArgs : EventArgs
    {

        /// <summary>
        /// Set only in the constructor, so the exception given at construction never changes.
        /// </summary>
        private Exception _lastException;

        /// <summary>
        /// Constructs an ErrorEventArgs instance.
        /// </summary>
        /// <param name="lastException">An Exception instance.</param>
        public ErrorEventArgs(Exception lastException)
        {
            // Null is accepted and passed through unchanged.
            _lastException = lastException;
        }

        /// <summary>
        /// Gets the last exception that was passed.
        /// </summary>
        public Exception LastException
        {
            // Returns the exception passed to the constructor, which may be null.
            get { return _lastException; }
        }
    }
}
