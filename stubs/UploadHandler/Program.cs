// The project's replacement for the server-side upload handler of the SDK's server libraries, which are
// not part of this project. It speaks the protocol the client side uses (UploadFileWriter, FileQuery):
// Prepare, CheckFileExists, NewFile, Append, UploadComplete and CancelUpload on /FileUpload.ashx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CALNOREN.Interlink.UploadHandler
{
    internal static class Program
    {
        private const string HandlerPath = "/FileUpload.ashx";
        private const string PartialFolderName = ".partial";

        private static string uploadFolder, partialFolder;
        private static long maxChunkKb = 4096;
        private static readonly HashSet<string> handlerKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object moveLock = new object();

        private static int Main(string[] args)
        {
            int port;
            if (!ParseArguments(args, out port))
            {
                Console.Error.WriteLine("Usage: UploadHandler.exe <port> <uploadFolder> [--max-chunk-kb N] [--handler KEY ...]");
                return 2;
            }

            Directory.CreateDirectory(partialFolder);
            var prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot listen on " + prefix + ": " + ex.Message);
                return 1;
            }

            Console.WriteLine("Listening on " + prefix.TrimEnd('/') + HandlerPath + ", uploads go to " + uploadFolder);
            Console.Out.Flush();

            // Serves until the process is killed; every request runs on its own pool thread, so the
            // client's concurrent uploads do not wait on each other.
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static bool ParseArguments(string[] args, out int port)
        {
            port = 0;
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1 || port > 65535)
                return false;
            uploadFolder = Path.GetFullPath(args[1]);
            partialFolder = Path.Combine(uploadFolder, PartialFolderName);
            for (var i = 2; i < args.Length; i++)
            {
                if (args[i] == "--max-chunk-kb" && i + 1 < args.Length
                    && long.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out maxChunkKb) && maxChunkKb > 0)
                    i++;
                else if (args[i] == "--handler" && i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                    // "--handler A B" and "--handler A --handler B" both work; any key given replaces the default.
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--")) handlerKeys.Add(args[++i]);
                else
                    return false;
            }
            if (handlerKeys.Count == 0) handlerKeys.Add("UploadHandler");
            return true;
        }

        private static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            string answer;
            try
            {
                if (!string.Equals(context.Request.Url.AbsolutePath, HandlerPath, StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 404;
                    answer = "Not found.";
                }
                else
                {
                    byte[] body;
                    using (var buffer = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }
                    answer = Handle(context.Request.RawUrl, body);
                }
            }
            catch (Exception ex)
            {
                answer = ex.Message;
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer to.
                response.Abort();
            }
        }

        private static string Handle(string rawUrl, byte[] body)
        {
            // The query is ?u= + URL-encoded Base64 of (UTF-8 text + its 20-byte SHA-1). The raw URL is
            // unescaped here rather than through QueryString, so a '+' of the Base64 alphabet survives
            // even if a client left it unescaped.
            var query = rawUrl.IndexOf('?') < 0 ? string.Empty : rawUrl.Substring(rawUrl.IndexOf('?') + 1);
            var encoded = query.Split('&').Where(p => p.StartsWith("u=", StringComparison.Ordinal))
                .Select(p => Uri.UnescapeDataString(p.Substring(2))).FirstOrDefault();
            byte[] combined;
            try
            {
                combined = encoded == null ? new byte[0] : Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                return "Invalid query.";
            }
            if (combined.Length <= 20) return "Invalid query.";
            var text = new byte[combined.Length - 20];
            Array.Copy(combined, text, text.Length);
            using (var sha1 = SHA1.Create())
            {
                if (!sha1.ComputeHash(text).SequenceEqual(combined.Skip(text.Length))) return "Invalid query.";
            }

            // timestamp,handler,jobId,fileName,command - the file name may hold commas.
            var fields = Encoding.UTF8.GetString(text).Split(',');
            if (fields.Length < 5) return "Invalid query.";
            var handler = fields[1];
            var command = fields[fields.Length - 1];
            var fileName = string.Join(",", fields, 3, fields.Length - 4);
            Guid jobId;
            if (!handlerKeys.Contains(handler)) return "Unknown handler: " + handler;
            if (!Guid.TryParse(fields[2], out jobId)) return "Invalid job id: " + fields[2];
            if (fileName.Length == 0 || fileName == "." || fileName == ".." || fileName == PartialFolderName
                || fileName.IndexOfAny(new[] { '/', '\\' }) >= 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "Invalid file name: " + fileName;

            var target = Path.Combine(uploadFolder, fileName);
            var partial = Path.Combine(partialFolder, jobId.ToString("D"));
            switch (command)
            {
                case "Prepare":
                    return "MaxChunkSize=" + maxChunkKb.ToString(CultureInfo.InvariantCulture);
                case "CheckFileExists":
                    return File.Exists(target) ? "file-already-exists" : "file-does-not-exist";
                case "NewFile":
                    File.Delete(partial);
                    File.WriteAllBytes(partial, new byte[0]);
                    return string.Empty;
                case "Append":
                    if (body.Length < 32) return "Append body too short: " + body.Length + " bytes.";
                    var chunkLength = body.Length - 32;
                    using (var sha256 = SHA256.Create())
                    {
                        if (!sha256.ComputeHash(body, 0, chunkLength).SequenceEqual(body.Skip(chunkLength)))
                            return "append-file-retry";
                    }
                    if (!File.Exists(partial)) return "No upload started for job " + jobId.ToString("D") + ".";
                    using (var stream = new FileStream(partial, FileMode.Append, FileAccess.Write))
                        stream.Write(body, 0, chunkLength);
                    return string.Empty;
                case "UploadComplete":
                    if (!File.Exists(partial)) return "No upload started for job " + jobId.ToString("D") + ".";
                    var size = new FileInfo(partial).Length;
                    lock (moveLock)
                    {
                        // Overwriting was agreed on at NewFile time (the client asks the user first).
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(partial, target);
                    }
                    return fileName + " (" + size.ToString(CultureInfo.InvariantCulture) + " bytes)";
                case "CancelUpload":
                    File.Delete(partial);
                    return string.Empty;
                default:
                    return "Unknown command: " + command;
            }
        }
    }
}
