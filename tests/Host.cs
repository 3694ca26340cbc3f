/*
 * Helpers every test class shares: a new Application per test, calls sent to the UI dispatcher,
 * console input that scripts the user's answers and console output that captures what is shown, a
 * breadth-first walk of the visual tree, polling, and test files. Test parallelization is off for
 * the whole assembly, so no two tests use the process-wide Console and Application at the same
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CALNOREN.Interlink.Tests
{
    // The host's part for the tests: the stand-in host with a page address, calls on the UI thread, the
    // user's answers on standard input, and a look at what is shown.
    internal static class Host
    {
        /// <summary>
        /// Tests that upload pass the page address of their own server.
        /// </summary>
        public static void Start(string pageAddress = "http://127.0.0.1:9/")
        {
            new Application(new Uri(pageAddress), 1024, 768);
        }

        public static T UI<T>(Func<T> f) => Deployment.Current.Dispatcher.Invoke(f);

        public static void UI(Action a) => Deployment.Current.Dispatcher.Invoke(a);

        // The lines the user types at the prompts; what is shown is returned.
        public static StringWriter User(params string[] answers)
        {
            // Answers are joined by newlines with one more at the end, so User("a", "b") feeds
            // "a\nb\n" and User() a single empty line; each call replaces both console streams.
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
            var shown = new StringWriter();
            // Synchronized, so writes from several threads do not interleave inside the writer.
            Console.SetOut(TextWriter.Synchronized(shown));
            return shown;
        }

        /// <summary>
        /// Breadth-first from root, root included; the list is built on the UI thread and then
        /// handed out, so callers read element properties through UI again.
        /// </summary>
        public static IEnumerable<T> All<T>(DependencyObject root) where T : DependencyObject
        {
            return UI(() =>
            {
                var found = new List<T>();
                var queue = new Queue<DependencyObject>(new[] { root });
                while (queue.Count > 0)
                {
                    var e = queue.Dequeue();
                    if (e is T t) found.Add(t);
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++) queue.Enqueue(VisualTreeHelper.GetChild(e, i));
                }
                return found;
            });
        }

        /// <summary>
        /// First throws when no element of that type has the name.
        /// </summary>
        public static T Find<T>(DependencyObject root, string name) where T : FrameworkElement =>
            All<T>(root).First(e => e.Name == name);

        // The newest window or menu shown, of that type.
        public static T Shown<T>() where T : UIElement =>
            UI(() => VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<T>().LastOrDefault());

        public static void WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            // Polls the condition on the UI thread every 20 ms; past the deadline, 30 s by
            // default, a TimeoutException ends the test.
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!UI(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time.");
                Thread.Sleep(20);
            }
        }

        public static FileInfo MakeFile(string folder, string name, int size)
        {
            var bytes = new byte[size];
            // Seeding Random with the size makes the content depend on the size alone, so equal
            // sizes give equal bytes.
            new Random(size).NextBytes(bytes);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return new FileInfo(path);
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "interlink-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
