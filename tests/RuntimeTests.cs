/*
 * Checks library parts that need the running UI host: value converters bound in loaded XAML, the
 * click timing of MouseClickManager, and the buttons of DebugMessageDialog. Each test gets a new
 * Application from the constructor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Xunit;
using static CALNOREN.Interlink.Tests.Host;

namespace CALNOREN.Interlink.Tests
{
    // The library on the Silverlight stand-in.
    public class RuntimeTests
    {
        public RuntimeTests() => Start();

        [Fact]
        public void ConvertersFormatBoundValuesInLoadedXaml()
        {
            var folder = TempFolder();
            User();
            var dialog = UI(() => UploadFileDialog.Show(new[] { MakeFile(folder, "a.txt", 1536) }, 2, false, true));
            var row = All<UploadFileView>(dialog).Single();
            // 1536 bytes is 1536 / 1024 = 1.5 KB, shown with two decimals.
            Assert.Equal("1.50 KB", Find<TextBlock>(row, "txtFileSize").Text);

            UserInput.Click(Find<Button>(row, "btnFileInfo"));
            WaitFor(() => Shown<UploadFileDetail>() != null);
            var detail = Shown<UploadFileDetail>();
            Assert.Equal("1.50 KB", Find<TextBlock>(detail, "txtFileSize").Text);
            // A file that has not started shows zero progress, zero elapsed time and a zero rate.
            Assert.Equal("0 %", Find<TextBlock>(detail, "txtPercentage").Text);
            Assert.Equal("00:00:00", Find<TextBlock>(detail, "txtElapsed").Text);
            Assert.Equal("00 sec  00 ms", Find<TextBlock>(detail, "txtElapsedTime").Text);
            Assert.Equal("0 bytes/s", Find<TextBlock>(detail, "txtTransferRate").Text);
            UI(() => { detail.Close(); dialog.Close(); });
        }

        [Fact]
        public void MouseClickManagerTellsSingleFromDoubleClicks()
        {
            int clicks = 0, doubleClicks = 0;
            bool clickOnUiThread = false;
            // With a 200 ms interval, two clicks in a row count as one double click and raise no
            // single click, even after 400 ms.
            var manager = UI(() => new MouseClickManager(new Button(), 200));
            manager.DoubleClick += (s, e) => doubleClicks++;
            manager.Click += (s, e) => { clicks++; clickOnUiThread = Deployment.Current.Dispatcher.CheckAccess(); };

            manager.HandleClick(null, null);
            manager.HandleClick(null, null);
            Thread.Sleep(400);
            Assert.Equal((0, 1), (clicks, doubleClicks));

            // A lone click is held back until the interval passes and then raised on the UI
            // thread; UI(() => { }) runs the queued dispatcher work before the counts are read.
            manager.HandleClick(null, null);
            Assert.Equal(0, clicks);
            Thread.Sleep(400);
            UI(() => { });
            Assert.Equal((1, 1), (clicks, doubleClicks));
            Assert.True(clickOnUiThread);
        }

        [Fact]
        public void DebugMessageDialogShowsItsMessageAndClosesWithItsButtons()
        {
            // OKButton closes with DialogResult true and btnCancel with false; both raise Closed
            // and leave no dialog shown.
            foreach (var (button, result) in new[] { ("OKButton", true), ("btnCancel", false) })
            {
                var dialog = UI(() => { var d = new DebugMessageDialog { Message = "line 1" }; d.Show(); return d; });
                Assert.Equal("line 1", Find<TextBox>(dialog, "txtRichText").Text);
                bool closed = false;
                dialog.Closed += (s, e) => closed = true;

                UserInput.Click(Find<Button>(dialog, button));

                Assert.Equal(result, UI(() => dialog.DialogResult));
                Assert.True(closed);
                Assert.Null(Shown<DebugMessageDialog>());
            }
        }
    }
}
