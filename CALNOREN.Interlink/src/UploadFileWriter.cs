using System;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Drives one upload through these steps: prepare, check whether the file exists, new file,
    /// repeated append chunks, then complete or cancel. Each step starts the next one from its
    /// async callback.
    /// </summary>
    internal sealed class UploadFileWriter
    {
        private struct Responses
        {
            public const string AppendFileRetry = "append-file-retry";
            public const string FileAlreadyExists = "file-already-exists";
            public const string FileDoesNotExist = "file-does-not-exist";
        }

        private string metadata = String.Empty;

        /// <summary>
        /// Avoids "The request was aborted: Could not create SSL/TLS secure channel."
        /// when uploading big files (and only when posting chunks, not on initial POST)
        /// </summary>
        private long chunkOffset = 4128L;
        /// <summary>
        /// The default ceiling in bytes. SetMaxChunkSize replaces it with the handler's limit in KB
        /// times 1024, minus chunkOffset.
        /// </summary>
        private long maxChunk = 4190176L;

        /// <summary>
        /// Starting chunksize, will grow or shrink to match transfer rates.
        /// </summary>
        private long chunkSize = 1024L;
        private long KB4 = 4096L;
        private long KB1 = 1024L;
        private string handlerUri, handlerKey, fileName;
        private Guid jobId;
        private UploadFileViewModel fileViewModel;
        private Stopwatch watch;
        private Action<string, Action<bool>> fileAlreadyExistsHandler;
        private bool isCancelRequested = false, isComplete = false, isErrored = false;
        private long fileLen, totalBytesSent = 0, bytesSent = 0;

        public UploadFileWriter()
        {

        }

        internal void BeginWrite(UploadFileViewModel viewModel, string metadata, Action<string, Action<bool>> handleFileAlreadyExists)
        {
            // Once an upload has finished, errored or been canceled, this writer is not started
            // again.
            if (this.isComplete) return;

            // A new job id per write keeps every request in this upload tied to the same
            // handler-side job.
            this.jobId = Guid.NewGuid();
            this.fileAlreadyExistsHandler = handleFileAlreadyExists;
            this.totalBytesSent = 0L;
            this.fileViewModel = viewModel;
            this.handlerKey = viewModel.HandlerKey;
            this.fileName = viewModel.FileName;
            this.metadata = metadata;
            this.fileLen = viewModel.FileLength;
            this.handlerUri = viewModel.UploadUri;
            this.watch = new Stopwatch();
            this.PrepareRequest();
        }

        internal void RequestCancel()
        {
            this.isCancelRequested = true;
        }

        private void PrepareRequest()
        {
            var requestUri = this.GetRequestUri(FileQueryCommand.Prepare);
            var httpWebClient = new WebClient();

            // Tell the handler we want to PrepareRequest for a POST
            httpWebClient.UploadStringCompleted += new UploadStringCompletedEventHandler(this.PrepareRequestCompleted);
            httpWebClient.UploadStringAsync(requestUri, this.metadata);
        }

        private void PrepareRequestCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    this.SetFileError(e.Error);
                    return;
                }

                var result = e.Result;
                if (result.Length > 0)
                {
                    // The handler must answer with the max-chunk cookie prefix. Any other text is
                    // treated as an error message.
                    if (result.StartsWith(Strings.Cookie_MaxChunkSize))
                    {
                        this.SendFileCheck(result);
                    }
                    else
                    {
                        this.SetFileError(new WebException(result));
                    }
                }
                else
                {
                    this.SetFileError(new WebException("Missing response from Prepare Request."));
                }
            }
            else
            {
                // A canceled prepare call is reported as an error, not through the cancel path.
                this.SetFileError(new WebException(Strings.Ex_Canceled));
            }
        }

        private void SendFileCheck(string maxChunkResponse)
        {
            // Set the max size of chunks uploaded by querying cookie from handler
            this.SetMaxChunkSize(maxChunkResponse);

            // Set up the request with relevant info
            var httpWebRequest = this.CreateRequest(FileQueryCommand.CheckFileExists, Strings.HTTP_GET);

            // We need to see if the file already exists, if so, prompt the user if it
            // should be overwritten. Either server or client file blob can be damaged and
            // need to be overwritten.
            httpWebRequest.BeginGetResponse(new AsyncCallback(ReadFileCheckResponse), httpWebRequest);
        }

        /// <summary>
        /// Reads the file check response from the handler and determines if the user should be 
        /// prompted to overwrite the file. 
        /// </summary>
        /// <param name="asynchronousResult"></param>
        private void ReadFileCheckResponse(IAsyncResult asynchronousResult)
        {
            var responseString = string.Empty;
            try
            {
                // Some error cases don't need us to do anything, like len <= 0 etc.
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);

                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    streamReader.Close();
                    httpWebResponse.Close();
                }

                if (!string.IsNullOrEmpty(responseString))
                {
                    switch (responseString)
                    {
                        case Responses.FileDoesNotExist:
                            if (!isCancelRequested)
                            {
                                this.SendNewFile();
                            }
                            else
                            {
                                this.SendCancel();
                            }
                            break;
                        case Responses.FileAlreadyExists:
                            if (this.fileAlreadyExistsHandler != null)
                            {
                                // The prompt answers later through OverwriteFile, so the upload
                                // stays paused until the user decides.
                                this.fileAlreadyExistsHandler(this.fileName, this.OverwriteFile);
                            }
                            else
                            {
                                this.SetFileError(new WebException(Strings.Ex_FileAlreadyExists));
                            }
                            break;
                        default:
                            this.SetFileError(new WebException(responseString));
                            break;
                    }

                }
                else
                {
                    this.SetFileError(new WebException(Strings.Ex_UnknownError));
                }

            }
            catch (Exception ex)
            {
                this.SetFileError(ex);
            }
        }

        /// <summary>
        /// Callback for the file already exists prompt invocation from above.
        /// </summary>
        /// <param name="okToOverwrite"></param>
        private void OverwriteFile(bool okToOverwrite)
        {
            // If the user asked to cancel while the prompt was open, the answer is ignored and the
            // upload is canceled.
            if (isCancelRequested)
            {
                this.SendCancel();
                return;
            }
            if (okToOverwrite)
            {
                this.SendNewFile();
            }
            else
            {
                this.SetFileError(new WebException(Strings.Ex_FileAlreadyExists));
            }
        }


        /// <summary>
        /// Posts a request to the handler to delete any partially uploaded file and set
        /// up a new file for writing.
        /// </summary>
        private void SendNewFile()
        {
            var httpWebRequest = this.CreateRequest(FileQueryCommand.NewFile, Strings.HTTP_GET);
            httpWebRequest.BeginGetResponse(new AsyncCallback(ReadNewFileResponse), httpWebRequest);
        }

        /// <summary>
        /// Reads the response from the new file set up requested in the previous step.
        /// </summary>
        /// <param name="asynchronousResult"></param>
        private void ReadNewFileResponse(IAsyncResult asynchronousResult)
        {
            var responseString = string.Empty;

            try
            {
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);

                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    streamReader.Close();
                    httpWebResponse.Close();
                }

                // A successful new-file setup returns an empty body. Any text is the handler's
                // error.
                if (responseString.Length > 0)
                {
                    this.SetFileError(new WebException(responseString));
                    return;
                }

                // Start the initial chunk post...
                if (!this.isCancelRequested)
                {
                    this.AppendChunk();
                }
                else
                {
                    this.SendCancel();
                }
            }
            catch (Exception ex)
            {
                this.SetFileError(ex);
                this.SendCancel();
            }
        }

        /// <summary>
        /// Write a chunk to the open request steam for posting.
        /// </summary>
        private void AppendChunk()
        {
            // if this is not the first chunk, reset the chunk size to match
            // the transfer rate of the prior chunk...
            if (this.bytesSent > 0)
            {
                // The next chunk size is the bytes per second measured on the last chunk, so about
                // one second of data goes per request.
                var time = this.watch.Elapsed.TotalSeconds;
                // Guards against dividing by zero when the tick count did not advance.
                if (time == 0) time = 0.001;
                var transferRate = (this.bytesSent / time);
                this.SetChunkSize(transferRate);
            }

            // append the next chunk...
            var httpWebRequest = this.CreateRequest(FileQueryCommand.Append, Strings.HTTP_POST);
            httpWebRequest.BeginGetRequestStream(new AsyncCallback(WriteChunk), httpWebRequest);
        }

        private void RetryLastChunk(long lastChunk)
        {
            // rewind to the last position so the chunk can be retried...
            this.totalBytesSent -= lastChunk;
            this.AppendChunk();
        }

        /// <summary>
        /// Asynchronous call to write a chunk to the http request stream.
        /// </summary>
        /// <param name="asynchronousResult"></param>
        private void WriteChunk(IAsyncResult asynchronousResult)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;

                using (var stream = httpWebRequest.EndGetRequestStream(asynchronousResult))
                {
                    // Move to last position
                    fileViewModel.FileStream.Position = this.totalBytesSent;

                    // Create a read buffer
                    var buffer = new byte[this.KB4];

                    // Make sure the next buffer read is not beyond the end of stream...
                    var remainder = this.fileLen - this.totalBytesSent;
                    if (buffer.Length > remainder)
                    {
                        // Shrinks the buffer at the end of the file, so a read never goes past
                        // fileLen. For example, 100 bytes left gives a buffer of 100.
                        buffer = new byte[remainder];
                    }

                    // reset the bytes sent for this chunk...
                    bytesSent = 0;

                    // get a new crypto object for chunk...
                    var sha256 = new SHA256Managed();

                    // create a crypto stream for write back into a "null" stream...
                    // so we can continue reading the file...
                    var cs = new CryptoStream(Stream.Null, sha256, CryptoStreamMode.Write);

                    // start reading and writing...
                    var chunkLen = fileViewModel.FileStream.Read(buffer, 0, buffer.Length);
                    // Reads in 4 KB pieces until chunkSize is reached. A chunk can therefore go up
                    // to 4095 bytes beyond chunkSize.
                    while (chunkLen != 0)
                    {

                        // compute the hashcode for this chunk...
                        cs.Write(buffer, 0, chunkLen);

                        // write the chunk to the request stream...
                        stream.Write(buffer, 0, chunkLen);

                        // update this chunk bytes sent...
                        bytesSent += chunkLen;

                        // update the total we've sent so far...
                        totalBytesSent += chunkLen;

                        // if we are in error, spin down...
                        if (fileViewModel.State == FileStates.Error)
                        {
                            break;
                        }

                        // if we are just supposed to be canceling, abort...
                        if (isCancelRequested)
                        {
                            httpWebRequest.Abort();
                            this.SendCancel();
                            return;
                        }

                        // we've reached our chunksize, so we're done here...
                        if (bytesSent >= this.chunkSize)
                        {
                            break;
                        }

                        // read/write again until our chunksize is reached...
                        chunkLen = fileViewModel.FileStream.Read(buffer, 0, buffer.Length);

                    }

                    // close the crypto stream...
                    cs.Close();

                    // write the hash for this chunk as the final bytes on the request stream...
                    stream.Write(sha256.Hash, 0, 32);
                    sha256.Clear();

                    stream.Close();

                }

                // reset the transfer-rate watch and listen for response from handler...
                this.watch.Reset();
                // The watch is started after the response request is begun, so it times how long
                // the handler takes to answer this chunk.
                httpWebRequest.BeginGetResponse(new AsyncCallback(ReadChunkResponse), httpWebRequest);
                this.watch.Start();

            }
            catch (Exception ex)
            {
                this.SetFileError(ex);
                this.SendCancel();
            }

        }

        /// <summary>
        /// Handles the response received by a posting a chunk.
        /// </summary>
        /// <param name="asynchronousResult"></param>
        private void ReadChunkResponse(IAsyncResult asynchronousResult)
        {
            var responseString = string.Empty;
            // This chunk's counts, taken before the next chunk starts and changes them.
            var total = this.totalBytesSent;
            var sent = this.bytesSent;

            try
            {
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);

                // Stop the watch and wait till the next POST finishes
                this.watch.Stop();

                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    streamReader.Close();
                    httpWebResponse.Close();
                }

#region Diagnostic

                if (fileViewModel.IsDebugWriting)
                {
                    var span = this.watch.Elapsed;
                    var time = span.TotalSeconds;
                    if (time == 0) time = 0.001;
                    var transferRate = System.Convert.ToInt64(this.bytesSent / time);

                    this.WriteDebugLine("**********************************************");
                    this.WriteDebugLine(this.fileViewModel.FileName + " Activity");
                    this.WriteDebugLine("----------------------------------------------");
                    this.WriteDebugLine("Elapsed Time:\t" + (time).ToString());
                    this.WriteDebugLine("Transfer Rate:\t" + transferRate + "\t(" + (transferRate / KB1) + " KB/s)");
                    this.WriteDebugLine("Bytes Sent:\t" + bytesSent + "\t(" + (bytesSent / KB1) + " KB)");
                }
#endregion

                if (responseString.Length > 0)
                {
                    switch (responseString)
                    {
                        case Responses.AppendFileRetry:
                            if (!this.isCancelRequested)
                            {
                                // The handler asked for this chunk to be sent again. bytesSent is
                                // exactly its length, so the rewind covers the whole chunk.
                                this.RetryLastChunk(this.bytesSent);
                            }
                            else
                            {
                                this.SendCancel();
                            }
                            break;
                        default:
                            this.SetFileError(new WebException(responseString));
                            this.SendCancel();
                            break;
                    }
                }
                else
                {
                    if (!this.isCancelRequested)
                    {
                        // Keeps appending until every byte of the file has been sent, then tells
                        // the handler the upload is complete.
                        if (this.totalBytesSent < this.fileLen)
                        {
                            this.AppendChunk();
                        }
                        else
                        {
                            // all done, tell the handler...
                            this.SendComplete();
                        }
                    }
                    else
                    {
                        this.SendCancel();
                    }
                }

            }
            catch (Exception ex)
            {
                this.SetFileError(ex);
                this.SendCancel();
            }
            finally
            {
                // update the UI...
                var dispatcher = Deployment.Current.Dispatcher;
                // Progress runs on the UI dispatcher because this callback arrives on a network
                // thread. It runs on every outcome, including errors.
                dispatcher.BeginInvoke(() => { fileViewModel.UploadProgress(total, sent); });
            }
        }

        private void SendCancel()
        {
            // The UI is told the upload is canceling before the handler cancel request is sent.
            this.OnCanceling();
            var httpWebRequest = this.CreateRequest(FileQueryCommand.CancelUpload, Strings.HTTP_GET);
            httpWebRequest.BeginGetResponse(new AsyncCallback(ReadCancelResponse), httpWebRequest);
        }

        private void ReadCancelResponse(IAsyncResult asynchronousResult)
        {

            try
            {
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    streamReader.ReadToEnd();
                    streamReader.Close();
                    httpWebResponse.Close();
                }
            }
            catch (Exception ex)
            {
                this.WriteDebugLine(ex.ToString());
            }

            // Runs even if the cancel request failed, so the client still ends in the canceled
            // state.
            this.SetFileCanceled();
        }

        private void SendComplete()
        {
            var httpWebRequest = this.CreateRequest(FileQueryCommand.UploadComplete, Strings.HTTP_GET);
            httpWebRequest.BeginGetResponse(new AsyncCallback(ReadCompleteResponse), httpWebRequest);
        }

        private void ReadCompleteResponse(IAsyncResult asynchronousResult)
        {
            var responseString = string.Empty;

            try
            {
                var httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);

                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    streamReader.Close();
                    httpWebResponse.Close();
                }
            }
            catch (Exception ex)
            {
                this.WriteDebugLine(ex.ToString());
                // A failed complete request leaves the file unfinished on the handler.
                this.SetFileError(ex);
                return;
            }

            this.SetFileFinished(responseString);
        }

        /// <summary>
        /// Sets the max upload chunk size from the handler's response and makes
        /// sure that it falls within a valid range.
        /// </summary>
        /// <param name="maxChunkResponse"></param>
        private void SetMaxChunkSize(string maxChunkResponse)
        {
            if (!string.IsNullOrEmpty(maxChunkResponse))
            {
                // Ok, we've recieved a string in the format: MaxChunkSize=000 (in KB),
                // and it is parsed/used here...

                maxChunkResponse = maxChunkResponse.Replace(Strings.Cookie_MaxChunkSize, string.Empty);
                // Expects only digits after the prefix. A non-numeric value throws, and that
                // exception reaches SendFileCheck's caller.
                var maxChunk = long.Parse(maxChunkResponse);
                if (maxChunk > 0L)
                {
                    // SL5: Leave maxChunk up to the handler, so we don't have any mismatch
                    // and for different apps we can have different limits
                    maxChunk *= KB1;

                    // Example: a limit of 4096 KB gives 4194304 − 4128 = 4190176 bytes, the same
                    // as the default.
                    this.maxChunk = maxChunk - this.chunkOffset;
                }

            }
        }

        /// <summary>
        /// Sets the next upload chunk size based on the transfer rate of the previous
        /// chunk upload.
        /// </summary>
        /// <param name="transferRate"></param>
        private void SetChunkSize(double transferRate)
        {
            // SL5: Leave maxChunk up to the handler, so we don't have any mismatch
            // and for different apps we can have different limits
            this.chunkSize = System.Convert.ToInt64(transferRate);
            if (!fileViewModel.IsDebugWriting)
            {                
                if (this.chunkSize > this.maxChunk)
                {
                    chunkSize = this.maxChunk;
                }
            }
            else 
            {
                if (this.chunkSize > this.maxChunk)
                {
                    this.WriteDebugLine("Next Chunk:\t" + chunkSize + "\t(" + (chunkSize / KB1) + " KB) Too Big");
                    chunkSize = this.maxChunk;
                    this.WriteDebugLine("Next Chunk:\t" + chunkSize + "\t(" + (chunkSize / KB1) + " KB) Adjusted");
                }
                else
                {
                    this.WriteDebugLine("Next Chunk:\t" + chunkSize + "\t(" + (chunkSize / KB1) + " KB)");
                }

                this.WriteDebugLine("");
            }
        }


#region FinishProcessing
        /// <summary>
        /// Marks the upload as errored before completing, so a later cancel does not report
        /// canceled or completed again.
        /// </summary>
        private void SetFileError(Exception ex)
        {
            this.isErrored = true;
            this.isComplete = true;
            this.OnError(ex);
            this.OnCompleted("");
        }

        private void SetFileCanceled()
        {
            // The cancel path can run after an error has already completed the upload. This flag
            // prevents a second completion report.
            var isAlreadyCompleted = this.isComplete;

            if (!isAlreadyCompleted)
            {
                this.isComplete = true;
            }

            if (!this.isErrored)
            {
                // After an error, only the error is reported, not a cancellation.
                this.OnCanceled();
            }

            if (!isAlreadyCompleted)
            {
                this.OnCompleted();
            }

            // Clears the request so that a later BeginWrite is not canceled straight away.
            // BeginWrite still returns early once isComplete is set.
            this.isCancelRequested = false;
        }

        private void SetFileFinished(string result)
        {
            this.isComplete = true;
            this.OnFinished();
            this.OnCompleted(result);
        }

        
        private void WriteDebugLine(string message)
        {
            if (fileViewModel.IsDebugWriting)
            {
                fileViewModel.DebugString.AppendLine(message);
            }
        }
#endregion

        private void OnError(Exception ex)
        {
            this.fileViewModel.UploadError(ex.Message);
        }

        private void OnCanceling()
        {
            if (!this.isErrored)
            {
                this.fileViewModel.UploadCanceling();
            }
        }

        private void OnCanceled()
        {
            this.fileViewModel.UploadCanceled();
        }

        private void OnFinished()
        {
            this.fileViewModel.UploadFinished();
        }

        /// <summary>
        /// Updates the fileViewModel with the completion data.
        /// </summary>
        private void OnCompleted(string result = "")
        {
            this.fileViewModel.UploadCompleted(this.totalBytesSent, result);
        }

        private HttpWebRequest CreateRequest(FileQueryCommand command, string method)
        {
            var requestUri = this.GetRequestUri(command);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);

            httpWebRequest.Method = method;

            return httpWebRequest;
        }

        private Uri GetRequestUri(FileQueryCommand command)
        {
            // The handler URI must be ready to have the query appended directly.
            return new Uri(this.handlerUri + this.GetQuery(command));
        }

        private string GetQuery(FileQueryCommand command)
        {
            return FileQuery.CreateUploadFileQuery(handlerKey, jobId, fileName, command);
        }

    }
}
