// The host's part, and no more: starts the stand-in host with the page address given on the command line
// (the upload handler's server), opens UploadFileDialog.UploadFiles on the given files on the UI thread and
// prints what the dialog reports.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CALNOREN.Interlink.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <page address, e.g. http://127.0.0.1:8080/> <file> [<file> ...]");
                return 2;
            }

            new Application(new Uri(args[0]), 1024, 768);
            var done = new ManualResetEventSlim();
            var dialog = Deployment.Current.Dispatcher.Invoke(() =>
            {
                var d = UploadFileDialog.UploadFiles(args.Skip(1).Select(f => new FileInfo(f)));
                d.FileUploaded += (s, e) => Console.WriteLine("FileUploaded: " + e.FileName + " -> " + e.Result);
                d.Completed += (s, e) => { Console.WriteLine("Completed: " + e.CompletedCount + " file(s) uploaded"); done.Set(); };
                d.Closed += (s, e) => done.Set();
                return d;
            });
            if (dialog.Files.All(f => f.State != FileStates.Ready))
            {
                Console.WriteLine("No file to upload.");
                return 1;
            }
            done.Wait();
            var states = Deployment.Current.Dispatcher.Invoke(() => dialog.State + "; " + string.Join(", ", dialog.Files.Select(f => f.FileName + ": " + f.State + (f.LastException.Length > 0 ? " (" + f.LastException + ")" : ""))));
            Console.WriteLine("State: " + states);
            return dialog.State == UploadState.CompletedDone ? 0 : 1;
        }
    }
}
