// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): the application and its host page,
// resources, and the user at the host's edge (message boxes and the file picker on the console).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Browser;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Resources;

namespace System.Windows
{
    public class Application
    {
        /// <summary>The host's part: the page that hosts the plug-in and the plug-in's size.</summary>
        public Application(Uri documentUri, double actualWidth, double actualHeight)
        {
            Host = new SilverlightHost(actualWidth, actualHeight);
            Resources = new ResourceDictionary();
            HtmlPage.Document.DocumentUri = documentUri;
            Current = this;
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; private set; }
        public ResourceDictionary Resources { get; private set; }
        public bool IsRunningOutOfBrowser { get { return false; } }

        /// <summary>"Assembly;component/path" is that assembly's embedded resource; a bare path is the host program's.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var text = uriResource.OriginalString.TrimStart('/');
            int split = text.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            Assembly assembly = split < 0 ? Assembly.GetEntryAssembly()
                : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == text.Substring(0, split));
            var path = split < 0 ? text : text.Substring(split + 11);
            if (assembly == null) return null;
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : new StreamResourceInfo(assembly.GetManifestResourceStream(name), null);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadInto(component, resourceLocator);
        }
    }

    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    /// <summary>At the host's edge: the box is written to standard output and the answer read from standard
    /// input ("Cancel" cancels; an empty line or the end of input is OK).</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("[MessageBox] " + caption + ": " + messageBoxText + " [" + button + "]");
            var answer = Console.In.ReadLine();
            return button == MessageBoxButton.OKCancel && answer != null && answer.Trim().Equals("Cancel", StringComparison.OrdinalIgnoreCase)
                ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Resources
{
    public sealed class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }
        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}

namespace System.Windows.Interop
{
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    public sealed class SilverlightHost
    {
        internal SilverlightHost(double width, double height) { Content = new Content(width, height); }
        public Content Content { get; private set; }
    }

    public sealed class Content
    {
        internal Content(double width, double height) { ActualWidth = width; ActualHeight = height; }
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }
    }

    /// <summary>The host's part: delivers a user's input as the browser would, each on the UI thread.</summary>
    public static class UserInput
    {
        private static T OnUiThread<T>(Func<T> f)
        {
            return Deployment.Current.Dispatcher.Invoke(f);
        }

        /// <summary>Clicks a button (when enabled) or an item of a list (selecting it).</summary>
        public static void Click(UIElement element)
        {
            OnUiThread(() =>
            {
                var button = element as ButtonBase;
                if (button != null) button.PerformClick();
                var item = element as ListBoxItem;
                if (item != null && item.IsEnabled) item.IsSelected = true;
                return true;
            });
        }

        public static bool KeyUp(UIElement element, Key key, ModifierKeys modifiers)
        {
            return OnUiThread(() =>
            {
                Keyboard.Modifiers = modifiers;
                try { return element.RaiseKeyUp(new KeyEventArgs(key)); }
                finally { Keyboard.Modifiers = ModifierKeys.None; }
            });
        }

        /// <summary>Raises a mouse button event (MouseLeftButtonDown, MouseLeftButtonUp, MouseRightButtonDown,
        /// MouseRightButtonUp) at a point; it goes up the tree until handled.</summary>
        public static bool Mouse(UIElement element, string buttonEvent, Point position)
        {
            return OnUiThread(() => element.RaiseMouse(buttonEvent, new MouseButtonEventArgs(position)));
        }

        public static bool Drop(UIElement element, params FileInfo[] files)
        {
            return OnUiThread(() => element.RaiseDrop(new DragEventArgs(new FileDropData(files))));
        }

        public static void DragThumb(Thumb thumb, double horizontalChange, double verticalChange)
        {
            OnUiThread(() => { thumb.Drag(horizontalChange, verticalChange); return true; });
        }

        private sealed class FileDropData : IDataObject
        {
            private readonly FileInfo[] files;
            public FileDropData(FileInfo[] files) { this.files = files; }
            public bool GetDataPresent(string format) { return format == DataFormats.FileDrop; }
            public object GetData(string format) { return format == DataFormats.FileDrop ? files : null; }
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        private static readonly HtmlDocument document = new HtmlDocument();
        public static bool IsEnabled { get { return true; } }
        public static HtmlDocument Document { get { return document; } }
    }

    public sealed class HtmlDocument
    {
        internal HtmlDocument() { }
        public Uri DocumentUri { get; internal set; }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return WebUtility.UrlEncode(s);
        }
    }
}

namespace System.Windows.Controls
{
    /// <summary>At the host's edge: prints its filter and reads one line of paths separated by "|"
    /// (an empty line or the end of input cancels).</summary>
    public sealed class OpenFileDialog
    {
        public string Filter { get; set; }
        public bool Multiselect { get; set; }
        public IEnumerable<FileInfo> Files { get; private set; }
        public FileInfo File { get { return Files == null ? null : Files.FirstOrDefault(); } }

        public bool? ShowDialog()
        {
            Console.WriteLine("[OpenFileDialog] " + Filter + (Multiselect ? " (several files)" : string.Empty));
            var line = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return false;
            Files = line.Split('|').Where(p => p.Trim().Length > 0).Select(p => new FileInfo(p.Trim())).ToArray();
            return true;
        }
    }
}
