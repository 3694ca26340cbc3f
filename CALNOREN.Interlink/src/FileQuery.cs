using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Browser;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// FileQuery creates a GET query request that needs to be sent to a server handler.
    /// 
    /// The query text is made of the current UTC timestamp, the handler, the job id,
    /// the file name and the command, separated by commas. A SHA1 hash of that text
    /// is appended, the result is Base64 encoded and then URL encoded.
    /// 
    /// Upload queries have the format ?u={encoded query}
    /// Download queries have the format ?d={encoded query}
    /// </summary>
    internal sealed class FileQuery
    {
        #region Public Properties

        public FileQuery()
        {
        }

        public Guid JobId { get; set; }
        public string FileName { get; set; }
        public FileQueryCommand Command { get; set; }

        #endregion

        #region Public Methods

        #region Static - Methods

        /// <summary>
        /// Builds the same encoded query as a download query. Only the "?u=" prefix differs.
        /// </summary>
        public static string CreateUploadFileQuery(string handler, Guid jobId, string fileName, FileQueryCommand command)
        {
            string encodedQuery = GetEncodedQuery(handler, jobId.ToString(), fileName, command.ToString());
            return string.Format(uploadTemplate, encodedQuery);
        }

        /// <summary>
        /// Same as the upload query, but with the "?d=" prefix.
        /// </summary>
        public static string CreateDownloadFileQuery(string handler, Guid jobId, string fileName, FileQueryCommand command)
        {
            string encodedQuery = GetEncodedQuery(handler, jobId.ToString(), fileName, command.ToString());
            return string.Format(downloadTemplate, encodedQuery);
        }

        /// <summary>
        /// This is needed to transfer files to specific http Handlers.
        /// 
        /// A relative uri is resolved against the uri of the hosting html page.
        /// </summary>
        /// <param name="resourceRelativeUri">The relative or absolute uri of the resource.</param>
        /// <returns>The absolute uri of the resource.</returns>
        public static Uri ResolveUrl(String resourceRelativeUri)
        {
            Uri uri = new Uri(resourceRelativeUri, UriKind.RelativeOrAbsolute);

            // Absolute uris are returned before the browser checks, so they still work out of
            // browser or with the Html Bridge disabled.
            if (uri.IsAbsoluteUri)
                return uri;

            // Out of browser there is no hosting page to resolve against.
            if (Application.Current.IsRunningOutOfBrowser)
                throw new InvalidOperationException("When running out of browser, you must specify an absolute URL.");

            // Without the Html Bridge, HtmlPage.Document cannot be read.
            if (!HtmlPage.IsEnabled)
                throw new InvalidOperationException("The Html Bridge is disabled, you must specify an absolute URL.");

            return new Uri(HtmlPage.Document.DocumentUri, resourceRelativeUri);
        }
        #endregion

        #endregion

        #region Private Methods

        #region Static - Methods

        private static string GetEncodedQuery(string handler, string jobId, string fileName, string command)
        {
            // The timestamp uses the invariant culture so its text does not depend on the user's
            // locale. Fields are joined by commas, so a comma inside a file name or handler adds
            // extra fields for a reader that splits on commas.
            return GetEncodedQuery(DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                                        handler + "," + 
                                        jobId + "," + 
                                        fileName + "," + 
                                        command);
        }

        /// <summary>
        /// GetEncodedQuery appends the hashcode of the query string and then encodes the result
        /// </summary>
        /// <param name="queryString">The query text to encode.</param>
        /// <returns>The Base64 and URL encoded query.</returns>
        private static string GetEncodedQuery(string queryString)
        {
            // hash query
            byte[] plainText = Encoding.UTF8.GetBytes(queryString);
            // SHA1 always yields 20 bytes, so the hash is the last 20 bytes of the decoded query
            // and the UTF-8 text is everything before it.
            HashAlgorithm hashAlgorithm = new SHA1Managed();
            byte[] queryHash = hashAlgorithm.ComputeHash(plainText);

            byte[] combinedQuery = new byte[plainText.Length + queryHash.Length];
            Array.Copy(plainText, combinedQuery, plainText.Length);
            Array.Copy(queryHash, 0, combinedQuery, plainText.Length, queryHash.Length);
            // Base64 output can contain '+', '/' and '=', which have meaning in a query string, so
            // it is URL encoded as well.
            string encodedString = Convert.ToBase64String(combinedQuery);
            return HttpUtility.UrlEncode(encodedString);
        }

        #endregion

        #endregion

        #region Private Fields

        #region Static - Fields

        static private string uploadTemplate = "?u={0}";
        static private string downloadTemplate = "?d={0}";

        #endregion

        #endregion
    }
}
