/*
 * Uploads real files end to end. Each test starts UploadHandler.exe under mono on a free port with
 * an empty upload folder, then starts the Application on that server's page address. It drives the
 * dialog and waits for its Completed event. It then compares the server's files byte for byte with
 * the local ones and checks file states, the dialog's state, its events and the message boxes
 * printed to the console. Every server process and temporary folder goes into a list, so Dispose
 * can stop and delete them even after a failed test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Xunit;
using static CALNOREN.Interlink.Tests.Host;

namespace CALNOREN.Interlink.Tests
{
    // Uploads through the dialog's public API to the upload handler replacement, run as a child process.
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// Every server process started by Server, killed in Dispose.
        /// </summary>
        private readonly List<Process> servers = new List<Process>();
        /// <summary>
        /// Every folder made by Folder, deleted in Dispose.
        /// </summary>
        private readonly List<string> folders = new List<string>();

        // Starts UploadHandler.exe on a free port with a fresh upload folder; returns the page address.
        private (string page, string uploads) Server(params string[] options)
        {
            var uploads = Folder();
            var port = FreePort();
            // The executable is expected beside the test assembly; CodeBase is a URI, so its
            // LocalPath gives the folder.
            var exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(UploadTests).Assembly.CodeBase).LocalPath), "UploadHandler.exe");
            // Arguments are the quoted executable, the port, the quoted upload folder, then any
            // options such as --max-chunk-kb 64.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + uploads + "\" " + string.Join(" ", options))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var server = Process.Start(info);
            servers.Add(server);
            // The server's first output line says it is ready; waiting up to 30 s for it keeps the
            // test from posting before the server listens.
            var ready = server.StandardOutput.ReadLineAsync();
            Assert.True(ready.Wait(30000), "the upload handler did not start");
            // A null line means the process ended without output; that or any other first line
            // stops the test with the server's standard error attached.
            if (ready.Result == null || !ready.Result.StartsWith("Listening on http://127.0.0.1:" + port + "/FileUpload.ashx"))
                throw new InvalidOperationException("the upload handler did not start (" + exe + "): " + ready.Result + server.StandardError.ReadToEnd());
            // The page address ends in a slash; the handler answers at this address plus
            // FileUpload.ashx.
            return ("http://127.0.0.1:" + port + "/", uploads);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, and the listener stops at once
            // so the server can bind it; the same call also yields an address where nothing
            // listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Folder()
        {
            var folder = TempFolder();
            folders.Add(folder);
            return folder;
        }

        public void Dispose()
        {
            // A test that failed half-way may leave its dialog open: close it (OK at any prompt).
            User();
            // ToList comes first because closing a dialog removes its popup from the sequence
            // being read.
            UI(() => { foreach (var open in VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<UploadFileDialog>().ToList()) open.Close(); });
            foreach (var server in servers)
            {
                // HasExited and Kill throw InvalidOperationException when the process is gone;
                // that is ignored so cleanup carries on.
                try { if (!server.HasExited) server.Kill(); server.WaitForExit(5000); } catch (InvalidOperationException) { }
                server.Dispose();
            }
            foreach (var folder in folders)
            {
                // A folder that cannot be deleted is left behind rather than failing the test.
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // What the dialog reports, collected on the UI thread.
        private sealed class Report
        {
            /// <summary>
            /// Filled by the dialog's event handlers; the checks below expect FileUploaded entries
            /// before the Completed one, and Closed last.
            /// </summary>
            public readonly List<string> Events = new List<string>();
            /// <summary>
            /// True once any Completed entry has arrived, which is what WaitCompleted polls for.
            /// </summary>
            public bool Completed => Events.Any(e => e.StartsWith("Completed"));

            public Report(UploadFileDialog dialog)
            {
                // e.Result carries the server's answer, for example "a.txt (1000 bytes)", as the
                // first test checks.
                dialog.FileUploaded += (s, e) => Events.Add("FileUploaded " + e.FileName + " -> " + e.Result);
                dialog.Completed += (s, e) => Events.Add("Completed " + e.CompletedCount);
                dialog.Closed += (s, e) => Events.Add("Closed");
            }
        }

        private static void WaitCompleted(Report report)
        {
            // Waits with WaitFor's 30 s limit.
            WaitFor(() => report.Completed);
            // Runs what the dialog queued before Completed (its result message box), so it reads this test's input.
            UI(() => { });
        }

        /// <summary>
        /// Single throws unless exactly one file has that name.
        /// </summary>
        private static UploadFileViewModel File(UploadFileDialog dialog, string name) => UI(() => dialog.Files.Single(f => f.FileName == name));

        /// <summary>
        /// False when the file is missing on the server or any byte differs.
        /// </summary>
        private static bool SameBytes(FileInfo local, string folder) =>
            System.IO.File.Exists(Path.Combine(folder, local.Name))
            && System.IO.File.ReadAllBytes(local.FullName).SequenceEqual(System.IO.File.ReadAllBytes(Path.Combine(folder, local.Name)));

        /// <summary>
        /// Files still lying in the server's .partial folder; the tests expect none after an upload
        /// has finished or been canceled.
        /// </summary>
        private static string[] Partials(string uploads) => Directory.GetFiles(Path.Combine(uploads, ".partial"));

        private static void Close(UploadFileDialog dialog)
        {
            // Closes the dialog, then checks that no UploadFileDialog is left in an open popup.
            UI(() => dialog.Close());
            Assert.Null(Shown<UploadFileDialog>());
        }

        [Fact]
        public void EveryFileArrivesIntactInChunksWithinTheConcurrencyLimit()
        {
            // With 64 KB chunks the 300 KB big.bin takes several requests (300 / 64 rounds up to
            // 5), so its percentage passes values between 0 and 100.
            var (page, uploads) = Server("--max-chunk-kb", "64");
            Start(page);
            var local = Folder();
            var files = new[] { 1000, 2000, 3000, 1500, 2500 }.Select((size, i) => MakeFile(local, "small" + i + ".txt", size))
                .Concat(new[] { MakeFile(local, "big.bin", 300 * 1024) }).ToArray();
            var shown = User();

            // Counted on the UI thread from each file's State changes; mostUploading keeps the
            // highest count seen.
            int uploading = 0, mostUploading = 0;
            var bigPercentages = new List<int>();
            var (dialog, report) = UI(() =>
            {
                // Three is the most uploads at once that the InRange check below accepts.
                var d = UploadFileDialog.Show(files, 3, true, true);
                foreach (var file in d.Files)
                    file.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "State")
                        {
                            uploading = d.Files.Count(f => f.State == FileStates.Uploading);
                            mostUploading = Math.Max(mostUploading, uploading);
                        }
                        if (e.PropertyName == "Percentage" && file.FileName == "big.bin") bigPercentages.Add(file.Percentage);
                    };
                return (d, new Report(d));
            });
            WaitCompleted(report);

            Assert.All(files, f => Assert.True(SameBytes(f, uploads), f.Name + " arrived intact"));
            // At least two at once shows the files overlapped; more than three fails.
            Assert.InRange(mostUploading, 2, 3);
            Assert.Contains(bigPercentages, p => p > 0 && p < 100);
            Assert.Equal(100, bigPercentages.Last());
            // Files finish in any order, so the FileUploaded entries are compared sorted, and they
            // must be followed by one Completed entry that counts all six.
            Assert.Equal(files.Select(f => "FileUploaded " + f.Name + " -> " + f.Name + " (" + f.Length + " bytes)").OrderBy(e => e),
                report.Events.Take(files.Length).OrderBy(e => e));
            Assert.Equal(new[] { "Completed 6" }, report.Events.Skip(files.Length));
            Assert.Equal(UploadState.Completed, UI(() => dialog.State));
            // The dialog's overall percentage may reach 100 only after Completed, so it is polled.
            WaitFor(() => ((UploadFileDialogViewModel)dialog.DataContext).Percentage == 100);
            Assert.All(UI(() => dialog.Files.ToList()), f => Assert.Equal(FileStates.Finished, f.State));
            var label = Find<TextBlock>(dialog, "lblResultsMessage");
            Assert.Equal("Upload completed", UI(() => label.Text));
            Assert.Equal(Colors.Green, UI(() => ((SolidColorBrush)label.Foreground).Color));
            // Full success shows no message box.
            Assert.DoesNotContain("[MessageBox]", shown.ToString());
            Close(dialog);

            // UploadFiles turns AllowNewUpload off: the batch ends CompletedDone.
            var more = new[] { MakeFile(local, "more1.txt", 700), MakeFile(local, "more2.txt", 900) };
            // UploadFiles starts the upload without any click.
            var (done, doneReport) = UI(() => { var d = UploadFileDialog.UploadFiles(more); return (d, new Report(d)); });
            WaitCompleted(doneReport);
            Assert.All(more, f => Assert.True(SameBytes(f, uploads), f.Name + " arrived intact"));
            Assert.Equal("Completed 2", doneReport.Events.Last());
            Assert.Equal(UploadState.CompletedDone, UI(() => done.State));
            Assert.Equal(Colors.Green, UI(() => ((SolidColorBrush)Find<TextBlock>(done, "lblResultsMessage").Foreground).Color));
            Close(done);
        }

        [Fact]
        public void AnExistingFileIsOverwrittenOnlyWhenAllowedAndConfirmed()
        {
            var (page, uploads) = Server();
            Start(page);
            var local = Folder();
            // The bytes written to the server first, so every upload in this test meets an
            // existing file.
            var old = new byte[] { 1, 2, 3 };

            // Creates the dialog, sets it up, shows it on the files (already on the server) and uploads them.
            (UploadFileDialog, Report, string) Upload(Action<UploadFileDialog> setUp, string[] answers, params string[] names)
            {
                // Each name is written on the server with the old bytes, then made locally with
                // 2000 bytes, so the two copies differ.
                var files = names.Select(n => { System.IO.File.WriteAllBytes(Path.Combine(uploads, n), old); return MakeFile(local, n, 2000); }).ToArray();
                var shown = User(answers);
                var (d, r) = UI(() =>
                {
                    var dialog = new UploadFileDialog();
                    setUp(dialog);
                    var report = new Report(dialog);
                    dialog.Show(files);
                    return (dialog, report);
                });
                // Without AutoUpload nothing starts until Upload is clicked.
                if (!d.AutoUpload) UserInput.Click(Find<Button>(d, "btnUpload"));
                WaitCompleted(r);
                return (d, r, shown.ToString());
            }
            byte[] OnServer(string name) => System.IO.File.ReadAllBytes(Path.Combine(uploads, name));

            // AllowFileOverwrite off (the default): no prompt, the file fails and stays as it was.
            var (dialog, _, shown) = Upload(d => { }, new string[0], "off.txt");
            Assert.Equal(FileStates.Error, File(dialog, "off.txt").State);
            Assert.Equal("The file already exists on the server.", File(dialog, "off.txt").LastException);
            Assert.Equal(old, OnServer("off.txt"));
            Assert.DoesNotContain("File Exists", shown);
            Assert.Equal(UploadState.PartialComplete, UI(() => dialog.State));
            Close(dialog);

            // AllowFileOverwrite on and OK at the prompt: overwritten.
            (dialog, _, shown) = Upload(d => d.AllowFileOverwrite = true, new[] { "" }, "ok.txt");
            Assert.Contains("[MessageBox] File Exists: The requested file [ ok.txt ] already exists; overwrite? [OKCancel]", shown);
            Assert.Equal(FileStates.Finished, File(dialog, "ok.txt").State);
            Assert.NotEqual(old, OnServer("ok.txt"));
            Assert.True(SameBytes(new FileInfo(Path.Combine(local, "ok.txt")), uploads));
            Assert.Equal(UploadState.Completed, UI(() => dialog.State));
            Close(dialog);

            // AllowFileOverwrite on (with AutoUpload) and Cancel at the prompt: the file fails and stays as it was.
            (dialog, _, shown) = Upload(d => { d.AllowFileOverwrite = true; d.AutoUpload = true; }, new[] { "Cancel" }, "cancel.txt");
            Assert.Contains("[MessageBox] File Exists: The requested file [ cancel.txt ] already exists; overwrite?", shown);
            Assert.Equal(FileStates.Error, File(dialog, "cancel.txt").State);
            Assert.Equal("The file already exists on the server.", File(dialog, "cancel.txt").LastException);
            Assert.Equal(old, OnServer("cancel.txt"));
            Close(dialog);

            // The caller's FileAlreadyExistsHandler decides, whatever AllowFileOverwrite says; no prompt.
            var asked = new List<string>();
            (dialog, _, shown) = Upload(d => { d.AllowFileOverwrite = true; d.FileAlreadyExistsHandler = name => { asked.Add(name); return name == "yes.txt"; }; },
                new string[0], "yes.txt", "no.txt");
            // The handler is asked once for each file, in no fixed order, so the names are
            // compared sorted.
            Assert.Equal(new[] { "no.txt", "yes.txt" }, asked.OrderBy(n => n));
            Assert.DoesNotContain("File Exists", shown);
            Assert.Equal(FileStates.Finished, File(dialog, "yes.txt").State);
            Assert.True(SameBytes(new FileInfo(Path.Combine(local, "yes.txt")), uploads));
            Assert.Equal(FileStates.Error, File(dialog, "no.txt").State);
            Assert.Equal(old, OnServer("no.txt"));
            Close(dialog);
        }

        [Fact]
        public void TheCancelButtonStopsTheRunningUploads()
        {
            var (page, uploads) = Server("--max-chunk-kb", "64");
            Start(page);
            var local = Folder();
            // 20 << 20 is 20 MiB; with 64 KB chunks these run long enough to be caught mid-upload.
            var files = new[] { MakeFile(local, "big1.bin", 20 << 20), MakeFile(local, "big2.bin", 20 << 20), MakeFile(local, "small.txt", 1000) };

            // Show ends a canceled run in Canceled and UploadFiles in CanceledDone.
            foreach (var allowNewUpload in new[] { true, false })
            {
                var shown = User();
                var (dialog, report) = UI(() =>
                {
                    var d = allowNewUpload ? UploadFileDialog.Show(files, 2, true, true) : UploadFileDialog.UploadFiles(files);
                    return (d, new Report(d));
                });

                // Waits up to 10 s until two files are uploading at the same time.
                WaitFor(() => dialog.Files.Count(f => f.State == FileStates.Uploading) == 2, 10000);
                UserInput.Click(Find<Button>(dialog, "btnCancel"));
                WaitCompleted(report);

                Assert.All(UI(() => dialog.Files.ToList()), f => Assert.Equal(FileStates.Canceled, f.State));
                Assert.Equal(allowNewUpload ? UploadState.Canceled : UploadState.CanceledDone, UI(() => dialog.State));
                Assert.Equal("Upload was canceled", UI(() => Find<TextBlock>(dialog, "lblResultsMessage").Text));
                Assert.Contains("[MessageBox] Upload Canceled: Upload was canceled ...", shown.ToString());
                // Canceling leaves neither partial pieces nor finished files on the server.
                Assert.Empty(Partials(uploads));
                Assert.Empty(Directory.GetFiles(uploads));

                // After a canceled run the Cancel button closes the dialog with false.
                UserInput.Click(Find<Button>(dialog, "btnCancel"));
                Assert.False(UI(() => dialog.DialogResult));
                Assert.Equal("Closed", report.Events.Last());
                Assert.Null(Shown<UploadFileDialog>());
            }
        }

        [Fact]
        public void NullMetadataCallbackAndHandlerKeyUseTheDefaults()
        {
            var (page, uploads) = Server();
            Start(page);
            var local = Folder();
            User();
            // Both UploadFiles overloads get null for their optional arguments and still upload,
            // falling back to defaults.
            foreach (var upload in new Func<FileInfo, UploadFileDialog>[] {
                file => UploadFileDialog.UploadFiles(new[] { file }, null, null, null),
                file => UploadFileDialog.UploadFiles("/FileUpload.ashx", new[] { file }, null) })
            {
                // The name counts the files already on the server, so the first pass uploads
                // null0.txt and the second null1.txt.
                var file = MakeFile(local, "null" + Directory.GetFiles(uploads).Length + ".txt", 2000);
                var (dialog, report) = UI(() => { var d = upload(file); return (d, new Report(d)); });
                WaitCompleted(report);
                Assert.Equal(FileStates.Finished, File(dialog, file.Name).State);
                Assert.True(SameBytes(file, uploads), file.Name + " arrived intact");
                Close(dialog);
            }
        }

        [Fact]
        public void ARowsCancelButtonStopsOnlyThatFile()
        {
            var (page, uploads) = Server("--max-chunk-kb", "64");
            Start(page);
            var local = Folder();
            var big = MakeFile(local, "big.bin", 20 << 20);
            var small = new[] { MakeFile(local, "a.txt", 1000), MakeFile(local, "b.txt", 3000) };
            var shown = User();
            // Two uploads at a time, so the small files run beside big.bin.
            var (dialog, report) = UI(() => { var d = UploadFileDialog.Show(new[] { big }.Concat(small), 2, true, true); return (d, new Report(d)); });

            var bigFile = File(dialog, "big.bin");
            WaitFor(() => bigFile.State == FileStates.Uploading, 10000);
            // The row is matched by its view model object itself, read on the UI thread.
            var row = All<UploadFileView>(dialog).Single(r => UI(() => r.DataContext) == bigFile);
            UserInput.Click(Find<Button>(row, "btnCancel"));
            WaitCompleted(report);

            // Only big.bin is canceled: none of it reaches the server, the small files finish, and
            // the state is PartialComplete.
            Assert.Equal(FileStates.Canceled, bigFile.State);
            Assert.False(System.IO.File.Exists(Path.Combine(uploads, "big.bin")));
            Assert.Empty(Partials(uploads));
            Assert.All(small, f => Assert.Equal(FileStates.Finished, File(dialog, f.Name).State));
            Assert.All(small, f => Assert.True(SameBytes(f, uploads), f.Name + " arrived intact"));
            Assert.Equal(UploadState.PartialComplete, UI(() => dialog.State));
            Assert.Contains("[MessageBox] Upload Completed: Upload completed, but some files were canceled", shown.ToString());
            Close(dialog);
        }

        [Fact]
        public void ClosingDuringAnUploadCancelsItAndClosesWithFalse()
        {
            var (page, uploads) = Server("--max-chunk-kb", "64");
            Start(page);
            var local = Folder();
            var files = new[] { MakeFile(local, "big.bin", 20 << 20), MakeFile(local, "small.txt", 1000) };

            foreach (var allowNewUpload in new[] { true, false })
            {
                // The empty line answers OK to the prompt that the close button raises while an
                // upload runs.
                var shown = User("");
                var (dialog, report) = UI(() =>
                {
                    var d = allowNewUpload ? UploadFileDialog.Show(files, 2, true, true) : UploadFileDialog.UploadFiles(files);
                    return (d, new Report(d));
                });
                var bigFile = File(dialog, "big.bin");
                WaitFor(() => bigFile.State == FileStates.Uploading, 10000);

                UserInput.Click(Find<Button>(dialog, "CloseButton"));
                Assert.Contains("[MessageBox] Cancel Upload: The upload is still running. Do you want to cancel it? [OKCancel]", shown.ToString());
                // Closing ends asynchronously; UI(() => { }) then runs what was queued behind
                // Closed.
                WaitFor(() => report.Events.Contains("Closed"));
                UI(() => { });

                Assert.False(UI(() => dialog.DialogResult));
                Assert.Null(Shown<UploadFileDialog>());
                Assert.Equal(allowNewUpload ? UploadState.Canceled : UploadState.CanceledDone, UI(() => dialog.State));
                Assert.Equal(FileStates.Canceled, bigFile.State);
                Assert.False(System.IO.File.Exists(Path.Combine(uploads, "big.bin")));
                Assert.Empty(Partials(uploads));
                // Closing cancels without the Upload Canceled box.
                Assert.DoesNotContain("Upload Canceled", shown.ToString());
                // small.txt may have arrived, so the folder is emptied to give the next pass a
                // server with no files.
                foreach (var f in Directory.GetFiles(uploads)) System.IO.File.Delete(f);
            }
        }

        [Fact]
        public void UnknownHandlerAndSilentServerEndFilesInErrorAndClearAllMakesTheDialogUsable()
        {
            var (page, uploads) = Server();
            var local = Folder();
            var files = new[] { MakeFile(local, "a.txt", 1000), MakeFile(local, "b.txt", 2000) };

            // A handler key the server does not serve.
            Start(page);
            var shown = User();
            // The handler key "Other" names no handler the server knows, and the metadata callback
            // returns an empty string.
            var (dialog, report) = UI(() => { var d = UploadFileDialog.UploadFiles(files, f => string.Empty, "Folder", "Other"); return (d, new Report(d)); });
            WaitCompleted(report);
            Assert.All(UI(() => dialog.Files.ToList()), f =>
            {
                Assert.Equal(FileStates.Error, f.State);
                Assert.Contains("Unknown handler", f.LastException);
            });
            Assert.Equal(UploadState.PartialCompleteDone, UI(() => dialog.State));
            // No file succeeded, so Completed counts 0.
            Assert.Equal("Completed 0", report.Events.Last());
            Assert.Contains("[MessageBox] Upload Completed: Upload completed with errors", shown.ToString());
            Assert.Empty(Directory.GetFiles(uploads));

            // Clear All after an ended batch resets the dialog so it can take new files.
            UserInput.Click(Find<Button>(dialog, "btnClearAll"));
            Assert.Equal(UploadState.NotStarted, UI(() => dialog.State));
            Assert.Empty(UI(() => dialog.Files.ToList()));
            Assert.Equal("Ready", UI(() => Find<TextBlock>(dialog, "lblResultsMessage").Text));
            Close(dialog);

            // A page whose server does not answer.
            Start("http://127.0.0.1:" + FreePort() + "/");
            shown = User();
            (dialog, report) = UI(() => { var d = UploadFileDialog.UploadFiles(files); return (d, new Report(d)); });
            WaitCompleted(report);
            Assert.All(UI(() => dialog.Files.ToList()), f =>
            {
                Assert.Equal(FileStates.Error, f.State);
                Assert.False(string.IsNullOrEmpty(f.LastException));
            });
            Assert.Equal(UploadState.PartialCompleteDone, UI(() => dialog.State));
            Assert.Contains("[MessageBox] Upload Completed: Upload completed with errors", shown.ToString());

            // Cleared, pointed at the good server and given a file again, the same dialog uploads it.
            UserInput.Click(Find<Button>(dialog, "btnClearAll"));
            Assert.Equal(UploadState.NotStarted, UI(() => dialog.State));
            // Points the dialog at the working server's handler.
            UI(() => dialog.UploadUri = page + "FileUpload.ashx");
            // A new Report, because the old one already holds a Completed entry that would end the
            // wait at once.
            var again = new Report(dialog);
            // Dropping the file starts the upload without a click.
            UserInput.Drop(Find<ListBox>(dialog, "FileList"), files[0]);
            WaitCompleted(again);
            Assert.Equal(FileStates.Finished, File(dialog, "a.txt").State);
            Assert.True(SameBytes(files[0], uploads));
            Assert.Equal(UploadState.CompletedDone, UI(() => dialog.State));
            Close(dialog);
        }

        [Fact]
        public void TheDebugLogHoldsTheSelectedFilesUpload()
        {
            var (page, uploads) = Server();
            Start(page);
            User();
            var file = MakeFile(Folder(), "logged.txt", 3000);
            var (dialog, report) = UI(() => { var d = new UploadFileDialog(); d.Show(); return (d, new Report(d)); });
            // The log is turned on before the file is dropped, so the upload's activity is
            // recorded.
            Assert.True(UserInput.KeyUp(dialog, System.Windows.Input.Key.Z, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift));
            UserInput.Drop(Find<ListBox>(dialog, "FileList"), file);
            UserInput.Click(Find<ActionButton>(dialog, "btnUpload"));
            WaitCompleted(report);

            // A right click on the file count opens the log for the selected file.
            UserInput.Mouse(Find<TextBlock>(dialog, "txtFilesCount"), "MouseRightButtonUp", new Point(1, 1));
            Assert.Contains("logged.txt Activity", UI(() => Shown<DebugMessageDialog>().Message));
            UI(() => Shown<DebugMessageDialog>().Close());
            Close(dialog);
        }
    }
}
