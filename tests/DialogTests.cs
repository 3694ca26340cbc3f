/*
 * Drives the upload dialog through what a user does before an upload starts: adding files through
 * Show, the file picker and drag and drop, the checks that reject files, removing and clearing
 * them, the detail window, the debug log toggle, resizing and the context menu. Each test gets a
 * new Application from the constructor and a temporary folder for its files. It acts through
 * UserInput and reads results back from the visual tree on the UI thread. Prompts and messages go
 * through the console, so a test first calls User to script the answers and capture what is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Xunit;
using static CALNOREN.Interlink.Tests.Host;

namespace CALNOREN.Interlink.Tests
{
    // The dialog's jobs before any upload, from their start as a user does them.
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// A new folder per test, because xUnit builds a new instance for each test; every file a
        /// test makes lives here and is removed with it in Dispose.
        /// </summary>
        readonly string folder = TempFolder();

        /// <summary>
        /// Runs before each test, so each test starts with a new Application on the default page
        /// address.
        /// </summary>
        public DialogTests() => Start();

        public void Dispose()
        {
            // Child windows a test left open, such as a detail or debug window, would otherwise be
            // found by the next test's Shown and GetOpenPopups lookups, so they are closed first,
            // on the UI thread.
            UI(() => { foreach (var w in VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<ChildWindow>()) w.Close(); });
            // The delete is recursive, so subfolders such as "other" go too.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The setUp callback runs before Show because settings such as MaxFileSizeKB and
        /// AllowMultiselect decide which of the files Show accepts; passing null skips it.
        /// </summary>
        UploadFileDialog Open(Action<UploadFileDialog> setUp, params FileInfo[] files) => UI(() =>
        {
            var dialog = new UploadFileDialog();
            setUp?.Invoke(dialog);
            dialog.Show(files);
            return dialog;
        });

        /// <summary>
        /// Renders each file as name:State, adding LastException in brackets when it is not empty,
        /// joined by ", " in list order; for example "a.txt:Ready, tool.exe:Error(Requested file
        /// not allowed.)".
        /// </summary>
        static string States(UploadFileDialog dialog) =>
            UI(() => string.Join(", ", dialog.Files.Select(f => f.FileName + ":" + f.State + (f.LastException.Length > 0 ? "(" + f.LastException + ")" : ""))));

        /// <summary>
        /// Matches a row by its view model's FileName, read on the UI thread; First throws when no
        /// row shows that name.
        /// </summary>
        static UploadFileView Row(UploadFileDialog dialog, string fileName) =>
            All<UploadFileView>(dialog).First(v => UI(() => ((UploadFileViewModel)v.DataContext).FileName == fileName));

        // The items of the newest menu shown, by their text.
        static ListBoxItem MenuItem(string text) =>
            All<ListBoxItem>(UI(() => VisualTreeHelper.GetOpenPopups().Last())).First(i => UI(() => ((ContextMenuItem)i.Content).Text) == text);

        /// <summary>
        /// An open popup whose child is a Grid is what these tests count as an open context menu.
        /// </summary>
        static bool MenuOpen() => UI(() => VisualTreeHelper.GetOpenPopups().Any(p => p.Child is Grid));

        [Fact]
        public void ShowListsAcceptedFilesAndRecordsEachRejectedOneAfterItsMessage()
        {
            // The second folder gives A.TXT a path of its own while its name differs from a.txt
            // only in case, and the dialog still rejects it as already selected; "subfolder" is
            // never created, yet it is reported as a folder.
            var other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
            var shown = User();
            // MaxFileSizeKB = 1 keeps the 10-byte files but rejects the 2048-byte large.bin as too
            // large.
            var dialog = Open(d => d.MaxFileSizeKB = 1,
                MakeFile(folder, "a.txt", 10), new FileInfo(Path.Combine(folder, "subfolder")), MakeFile(folder, "tool.exe", 10),
                MakeFile(other, "A.TXT", 10), MakeFile(folder, "large.bin", 2048), MakeFile(folder, "empty.txt", 0), MakeFile(folder, "b.txt", 10));

            // Rejected files stay in the list as Error rows carrying their reason, in the order
            // they were given, between the accepted ones.
            Assert.Equal("a.txt:Ready, subfolder:Error(Folders not allowed.), tool.exe:Error(Requested file not allowed.), " +
                "A.TXT:Error(File already selected.), large.bin:Error(File is too large.), empty.txt:Error(File is empty.), b.txt:Ready", States(dialog));
            // Each rejection also shows a message, captured from the console by User.
            foreach (var message in new[] { "appears to be a Folder", "[ tool.exe ] is not allowed", "has already been selected", "is too large", "zero length" })
                Assert.Contains(message, shown.ToString());
            Assert.Equal(UploadState.Pending, UI(() => dialog.State));
            Assert.DoesNotContain("Unable", shown.ToString());
            Assert.Equal(7, All<UploadFileView>(dialog).Count());

            // With AllowMultiselect off only the first file is kept; d.txt gets no row at all, not
            // even an Error one, and the state becomes PendingSingleFile.
            var single = Open(d => d.AllowMultiselect = false, MakeFile(folder, "c.txt", 10), MakeFile(folder, "d.txt", 10));
            Assert.Contains("only one file will be uploaded", shown.ToString());
            Assert.Equal("c.txt:Ready", States(single));
            Assert.Equal(UploadState.PendingSingleFile, UI(() => single.State));

            // The extension check ignores case, so Setup.EXE is refused like tool.exe; when every
            // file is refused the state is PartialComplete rather than Pending.
            var failed = Open(null, MakeFile(folder, "Setup.EXE", 10));
            Assert.Equal("Setup.EXE:Error(Requested file not allowed.)", States(failed));
            Assert.Equal(UploadState.PartialComplete, UI(() => failed.State));
        }

        [Fact]
        public void FilesArePickedThroughTheFileDialog()
        {
            var a = MakeFile(folder, "a.txt", 10);
            var b = MakeFile(folder, "b.txt", 10);
            // The file picker takes its answer from one console line of full paths joined by '|',
            // and prints the filter it was opened with.
            var shown = User(a.FullName + "|" + b.FullName);
            var dialog = UI(() => { var d = new UploadFileDialog(); d.BrowseAndShow(); return d; });
            Assert.Contains("[OpenFileDialog] All Files (*.*)|*.*", shown.ToString());
            Assert.Equal("a.txt:Ready, b.txt:Ready", States(dialog));

            // Browsing again appends to the list already shown: run.exe is added as an Error row,
            // and the Browse button stays enabled afterwards.
            User(MakeFile(folder, "c.txt", 10).FullName + "|" + MakeFile(folder, "run.exe", 10).FullName);
            UserInput.Click(Find<ActionButton>(dialog, "btnBrowse"));
            Assert.Equal("a.txt:Ready, b.txt:Ready, c.txt:Ready, run.exe:Error(Requested file not allowed.)", States(dialog));
            Assert.True(UI(() => Find<ActionButton>(dialog, "btnBrowse").IsEnabled));

            // An empty line cancels the picker, and BrowseAndShow then never shows the dialog.
            User("");
            var cancelled = UI(() => { var d = new UploadFileDialog(); d.BrowseAndShow(); return d; });
            Assert.False(UI(() => VisualTreeHelper.GetOpenPopups().Any(p => p.Child == cancelled)));
        }

        [Fact]
        public void FilesDroppedOnTheListAreAdded()
        {
            // Even with no answers, User swaps the console so messages land in a writer instead of
            // the real output.
            User();
            var dialog = Open(null);
            var list = Find<ListBox>(dialog, "FileList");
            UserInput.Drop(list, MakeFile(folder, "a.txt", 10), MakeFile(folder, "b.txt", 10));
            Assert.Equal("a.txt:Ready, b.txt:Ready", States(dialog));
            // The first dropped file becomes the selected list item.
            Assert.Equal(0, UI(() => list.SelectedIndex));

            // A single-file dialog that already holds c.txt ignores a further drop.
            var single = Open(d => d.AllowMultiselect = false, MakeFile(folder, "c.txt", 10));
            UserInput.Drop(Find<ListBox>(single, "FileList"), MakeFile(folder, "d.txt", 10));
            Assert.Equal("c.txt:Ready", States(single));
        }

        [Fact]
        public void ClearAllAndRemoveOneFile()
        {
            User();
            var dialog = Open(null, MakeFile(folder, "a.txt", 10), MakeFile(folder, "b.txt", 10), MakeFile(folder, "c.txt", 10), MakeFile(folder, "d.txt", 10));

            UserInput.Click(Find<Button>(Row(dialog, "a.txt"), "btnRemove"));
            Assert.Equal("b.txt:Ready, c.txt:Ready, d.txt:Ready", States(dialog));

            // Releasing the right button on a row opens that row's context menu as the newest
            // popup, which is where MenuItem searches.
            UserInput.Mouse(Row(dialog, "b.txt"), "MouseRightButtonUp", new Point(5, 5));
            UserInput.Click(MenuItem("Remove"));
            // Picking an item runs it and also closes the menu.
            Assert.False(MenuOpen());
            Assert.Equal("c.txt:Ready, d.txt:Ready", States(dialog));

            UserInput.Click(Find<ActionButton>(dialog, "btnClearAll"));
            // Clear All empties the list, resets the state to NotStarted and sets the results
            // label back to "Ready".
            Assert.Equal((0, UploadState.NotStarted, "Ready"), UI(() => (dialog.Files.Count, dialog.State, Find<TextBlock>(dialog, "lblResultsMessage").Text)));

            UserInput.Drop(Find<ListBox>(dialog, "FileList"), MakeFile(folder, "e.txt", 10));
            // Right-clicking the list itself rather than a row also offers Clear All.
            UserInput.Mouse(Find<ListBox>(dialog, "FileList"), "MouseRightButtonUp", new Point(5, 5));
            UserInput.Click(MenuItem("Clear All"));
            Assert.False(MenuOpen());
            Assert.Equal(0, UI(() => dialog.Files.Count));
        }

        [Fact]
        public void FileDetailOpensFromTheRowAndClosesBackToTheDialog()
        {
            User();
            var dialog = Open(null, MakeFile(folder, "a.txt", 10), MakeFile(folder, "b.txt", 20));
            RoutedEventArgs focus = null;
            // Records focus events so the test can check that closing the detail window gives
            // focus back to the dialog.
            dialog.GotFocus += (s, e) => focus = e;

            var row = Row(dialog, "b.txt");
            // Two left-button releases on the same row open its detail, which appears later, so
            // the test polls for it.
            UserInput.Mouse(row, "MouseLeftButtonUp", new Point(5, 5));
            UserInput.Mouse(row, "MouseLeftButtonUp", new Point(5, 5));
            WaitFor(() => Shown<UploadFileDetail>() != null);
            var detail = Shown<UploadFileDetail>();
            Assert.Equal(("b.txt", "20 bytes", "Ready"), UI(() => (Find<TextBlock>(detail, "txtFileName").Text, Find<TextBlock>(detail, "txtFileSize").Text, Find<TextBlock>(detail, "txtState").Text)));
            // Escape on the detail window closes it, and UserInput.KeyUp returns true for it.
            Assert.True(UserInput.KeyUp(detail, Key.Escape, ModifierKeys.None));
            Assert.Null(Shown<UploadFileDetail>());
            Assert.Same(dialog, focus.OriginalSource);

            UserInput.Mouse(Row(dialog, "a.txt"), "MouseRightButtonUp", new Point(5, 5));
            UserInput.Click(MenuItem("View Info"));
            WaitFor(() => Shown<UploadFileDetail>() != null);
            // Cleared after the detail opens, so the check below sees only the focus given back
            // when it closes.
            focus = null;
            UserInput.Click(Find<Button>(Shown<UploadFileDetail>(), "btnClose"));
            Assert.Null(Shown<UploadFileDetail>());
            Assert.Same(dialog, focus.OriginalSource);

            // Once ViewFileDetail is replaced, the row's info button calls it instead of opening
            // UploadFileDetail; here it returns a debug dialog showing the file name.
            dialog.ViewFileDetail = file => { var w = new DebugMessageDialog { Message = file.FileName }; w.Show(); return w; };
            UserInput.Click(Find<Button>(Row(dialog, "a.txt"), "btnFileInfo"));
            WaitFor(() => Shown<DebugMessageDialog>() != null);
            Assert.Equal("a.txt", UI(() => Shown<DebugMessageDialog>().Message));
            Assert.Null(Shown<UploadFileDetail>());

            // The host hides the dialog and shows it again: its rows are loaded again and still open their detail.
            var shownAgain = Open(null);
            UserInput.Drop(Find<ListBox>(shownAgain, "FileList"), MakeFile(folder, "c.txt", 30));
            UI(() => { var popup = VisualTreeHelper.GetOpenPopups().Single(p => p.Child == shownAgain); popup.IsOpen = false; popup.IsOpen = true; });
            // The row is looked up again after the popup reopened, so the double click reaches the
            // reloaded row.
            UserInput.Mouse(Row(shownAgain, "c.txt"), "MouseLeftButtonUp", new Point(5, 5));
            UserInput.Mouse(Row(shownAgain, "c.txt"), "MouseLeftButtonUp", new Point(5, 5));
            WaitFor(() => Shown<UploadFileDetail>() != null);
            Assert.Equal("c.txt", UI(() => Find<TextBlock>(Shown<UploadFileDetail>(), "txtFileName").Text));
        }

        [Fact]
        public void DebugLogToggleChangesTheListBackground()
        {
            User();
            var dialog = Open(null, MakeFile(folder, "a.txt", 10));
            var list = Find<ListBox>(dialog, "FileList");

            // While the debug log is off, a right click on the file count shows no debug dialog.
            UserInput.Mouse(Find<TextBlock>(dialog, "txtFilesCount"), "MouseRightButtonUp", new Point(1, 1));
            Assert.Null(Shown<DebugMessageDialog>());

            // Ctrl+Shift+Z turns the log on and sets the list background's alpha to 64; after that
            // the same right click opens the debug dialog.
            Assert.True(UserInput.KeyUp(dialog, Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
            Assert.Equal(64, UI(() => ((SolidColorBrush)list.Background).Color.A));
            UserInput.Mouse(Find<TextBlock>(dialog, "txtFilesCount"), "MouseRightButtonUp", new Point(1, 1));
            Assert.NotNull(Shown<DebugMessageDialog>());

            // A second Ctrl+Shift+Z turns it off and the background returns to white; Ctrl+Z
            // without Shift is not taken, so KeyUp returns false.
            Assert.True(UserInput.KeyUp(dialog, Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
            Assert.Equal(Colors.White, UI(() => ((SolidColorBrush)list.Background).Color));
            Assert.False(UserInput.KeyUp(dialog, Key.Z, ModifierKeys.Control));
        }

        [Fact]
        public void ThumbsResizeTheDialogDownToItsMinimumSize()
        {
            User();
            // thumb, drag, expected change of (left, top, width, height)
            foreach (var (thumb, dx, dy, change) in new[]
            {
                ("E", 100.0, 0.0, (0, 0, 100, 0)), ("S", 0.0, 50.0, (0, 0, 0, 50)), ("W", -40.0, 0.0, (-40, 0, 40, 0)),
                ("N", 0.0, -30.0, (0, -30, 0, 30)), ("SE", 10.0, 20.0, (0, 0, 10, 20)), ("SW", -10.0, 20.0, (-10, 0, 10, 20)),
                ("NE", 10.0, -20.0, (0, -20, 10, 20)), ("NW", -10.0, -20.0, (-10, -20, 10, 20)),
            })
            {
                // A new dialog for each thumb, closed at the end of the loop body, so every drag
                // starts from the same bounds.
                var dialog = Open(null, MakeFile(folder, "a.txt", 10));
                var root = Find<Grid>(dialog, "ContentRoot");
                var grid = Find<Grid>(dialog, "ContentGrid");
                (int, int, int, int) Bounds() => UI(() => ((int)Canvas.GetLeft(root), (int)Canvas.GetTop(root), (int)grid.Width, (int)grid.Height));
                var start = Bounds();

                // West and north thumbs move the left or top edge, so width or height grows by as
                // much as the position falls: W dragged by -40 gives left -40 and width +40, while
                // E dragged by 100 only adds 100 to the width.
                UserInput.DragThumb(Find<Thumb>(dialog, thumb), dx, dy);
                var now = Bounds();
                Assert.Equal(change, (now.Item1 - start.Item1, now.Item2 - start.Item2, now.Item3 - start.Item3, now.Item4 - start.Item4));

                // Dragged back past the start, it stops at its minimum size, where it started.
                UserInput.DragThumb(Find<Thumb>(dialog, thumb), -5 * dx, -5 * dy);
                // For E the drag back is -500, which would take the width 400 below its start; the
                // dialog holds it at the start instead.
                Assert.Equal(start, Bounds());
                UI(() => dialog.Close());
            }
        }

        [Fact]
        public void FileNameColumnAndHeaderFollowTheWidth()
        {
            User();
            var dialog = Open(null, MakeFile(folder, "a.txt", 10));
            var east = Find<Thumb>(dialog, "E");
            (double, double) Widths() => UI(() => (Find<TextBlock>(dialog, "txbFileHeader").Width, Find<TextBlock>(Row(dialog, "a.txt"), "txtFileName").Width));

            // At the starting width the header is 230 and the row's name column 215; an east drag
            // of 100 widens both by 100, and a drag back of 300 stops at the minimum and restores
            // both.
            Assert.Equal((230.0, 215.0), Widths());
            UserInput.DragThumb(east, 100, 0);
            Assert.Equal((330.0, 315.0), Widths());
            UserInput.DragThumb(east, -300, 0);
            Assert.Equal((230.0, 215.0), Widths());
        }

        [Fact]
        public void MenuItemsAreEnabledAsTheirCommandsAllow()
        {
            User();
            var dialog = Open(null, MakeFile(folder, "a.txt", 10), MakeFile(folder, "b.exe", 10));

            UserInput.Mouse(Row(dialog, "a.txt"), "MouseRightButtonUp", new Point(5, 5));
            // A ready file that is not uploading cannot be canceled but can be removed or viewed.
            Assert.Equal((false, true, true), UI(() => (MenuItem("Cancel").IsEnabled, MenuItem("Remove").IsEnabled, MenuItem("View Info").IsEnabled)));
            // A left press on the menu's backing Canvas at (900, 700), far from where the menu
            // opened, closes it without running any item.
            UserInput.Mouse(All<Canvas>(UI(() => VisualTreeHelper.GetOpenPopups().Last())).First(), "MouseLeftButtonDown", new Point(900, 700));
            Assert.False(MenuOpen());

            // A host's own menu opens again after it has closed, and runs the same item each time it is picked.
            int runs = 0;
            // A menu built outside the dialog, with the dialog as its owner and one item whose
            // Execute counts its runs.
            var menu = UI(() => { var m = new ContextMenu(dialog); m.MenuItems.Add(new TextContextMenuItem { Text = "Run", Execute = () => runs++ }); return m; });
            foreach (var expected in new[] { 1, 2 })
            {
                // Shown at the same point both times; the second pass checks that the menu opens
                // again after the first click closed it.
                UI(() => menu.Show(new Point(5, 5)));
                UserInput.Click(MenuItem("Run"));
                Assert.Equal((false, expected), (MenuOpen(), runs));
            }

            UserInput.Mouse(Row(dialog, "b.exe"), "MouseRightButtonUp", new Point(5, 5));
            // The rejected b.exe row can still be viewed but can be neither canceled nor removed.
            Assert.Equal((false, false, true), UI(() => (MenuItem("Cancel").IsEnabled, MenuItem("Remove").IsEnabled, MenuItem("View Info").IsEnabled)));
            // Clicking a disabled item does nothing: the menu stays open and both files remain.
            UserInput.Click(MenuItem("Remove"));
            Assert.True(MenuOpen());
            Assert.Equal(2, UI(() => dialog.Files.Count));
        }
    }
}
