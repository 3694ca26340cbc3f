// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): keyboard and mouse event types.
namespace System.Windows.Input
{
    public enum Key { None, Escape, Z }

    [Flags]
    public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4 }

    public static class Keyboard
    {
        /// <summary>The modifiers held during the key event being delivered.</summary>
        public static ModifierKeys Modifiers { get; internal set; }
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        private readonly Point position;

        internal MouseEventArgs(Point position)
        {
            this.position = position;
        }

        /// <summary>The position where the user pressed, relative to the plug-in (no layout to offset by).</summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return position;
        }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public sealed class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point position) : base(position) { }
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
