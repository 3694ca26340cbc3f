// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): the element tree, its events,
// DataContext inheritance, Loaded/Unloaded, SizeChanged and focus. No layout pass and no rendering.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        /// <summary>
        /// This stub accepts a negative width or height. Silverlight's Size throws
        /// ArgumentException for one.
        /// </summary>
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) : this() { Radius = uniformRadius; }
        internal double Radius { get; private set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size previousSize, Size newSize)
        {
            PreviousSize = previousSize;
            NewSize = newSize;
        }
        public Size PreviousSize { get; private set; }
        public Size NewSize { get; private set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public static class DataFormats
    {
        public static readonly string FileDrop = "FileDrop";
    }

    public interface IDataObject
    {
        bool GetDataPresent(string format);
        object GetData(string format);
    }

    public sealed class DragEventArgs : RoutedEventArgs
    {
        internal DragEventArgs(IDataObject data) { Data = data; }
        public IDataObject Data { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public abstract class UIElement : DependencyObject
    {
        private readonly List<UIElement> children = new List<UIElement>();
        private static UIElement focused;

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        /// <summary>
        /// Visibility is a plain field in this stub, and setting it to Collapsed changes nothing
        /// else. In Silverlight a collapsed element takes no space and gets no mouse input.
        /// </summary>
        public Visibility Visibility { get; set; }
        public bool AllowDrop { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseButtonEventHandler MouseRightButtonDown;
        public event MouseButtonEventHandler MouseRightButtonUp;
        public event MouseEventHandler LostMouseCapture;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event DragEventHandler Drop;

        /// <summary>The element above this one: logical parent, templated parent or popup.</summary>
        internal UIElement VisualParent { get; private set; }

        internal IList<UIElement> VisualChildren { get { return children; } }

        /// <summary>True while the element is in a tree that is shown (Loaded has run, Unloaded not yet).</summary>
        internal bool IsLive { get; private set; }

        internal static UIElement FocusedElement { get { return focused; } }

        internal void AddVisualChild(UIElement child)
        {
            if (child == null) return;
            // A child that already has a parent is moved here without complaint. Adding such an
            // element to the Children of a Silverlight panel throws InvalidOperationException.
            if (child.VisualParent != null) child.VisualParent.RemoveVisualChild(child);
            children.Add(child);
            child.VisualParent = this;
            child.OnParentChanged();
            if (IsLive) child.SetLive(true);
        }

        internal void RemoveVisualChild(UIElement child)
        {
            if (child == null || !children.Remove(child)) return;
            child.VisualParent = null;
            if (child.IsLive) child.SetLive(false);
            child.OnParentChanged();
        }

        internal virtual void OnParentChanged() { }

        internal virtual void OnLive(bool live) { }

        internal void SetLive(bool live)
        {
            if (IsLive == live) return;
            IsLive = live;
            OnLive(live);
            foreach (var child in children.ToList())
                if (child.VisualParent == this) child.SetLive(live);
            if (!live && focused == this) focused = null;
            RaiseLiveChanged(live);
        }

        internal virtual void RaiseLiveChanged(bool live) { }

        /// <summary>
        /// Nothing is captured in this stub: the result only says whether the element is live. This
        /// class never raises LostMouseCapture, while Silverlight captures the mouse and raises
        /// that event when capture ends.
        /// </summary>
        public bool CaptureMouse()
        {
            return IsLive;
        }

        /// <summary>Moves focus here: LostFocus goes up the old element's chain, GotFocus up this one's.</summary>
        internal bool TakeFocus()
        {
            if (focused == this) return true;
            var old = focused;
            focused = this;
            if (old != null) old.Bubble(e => e.LostFocus, new RoutedEventArgs { OriginalSource = old });
            Bubble(e => e.GotFocus, new RoutedEventArgs { OriginalSource = this });
            return true;
        }

        private void Bubble(Func<UIElement, RoutedEventHandler> handlerOf, RoutedEventArgs args)
        {
            for (var e = this; e != null; e = e.VisualParent)
            {
                var handler = handlerOf(e);
                if (handler != null) handler(e, args);
            }
        }

        /// <summary>Raises a mouse event here and on each element above until one handles it.</summary>
        internal bool RaiseMouse(string name, MouseButtonEventArgs args)
        {
            return BubbleUntilHandled(args, () => args.Handled, e =>
            {
                var handler = name == "MouseLeftButtonDown" ? e.MouseLeftButtonDown
                    : name == "MouseLeftButtonUp" ? e.MouseLeftButtonUp
                    : name == "MouseRightButtonDown" ? e.MouseRightButtonDown
                    : name == "MouseRightButtonUp" ? e.MouseRightButtonUp : null;
                if (handler != null) handler(e, args);
            });
        }

        internal bool RaiseKeyUp(KeyEventArgs args)
        {
            return BubbleUntilHandled(args, () => args.Handled, e => { if (e.KeyUp != null) e.KeyUp(e, args); });
        }

        internal bool RaiseDrop(DragEventArgs args)
        {
            return BubbleUntilHandled(args, () => args.Handled, e => { if (e.Drop != null && e.AllowDrop) e.Drop(e, args); });
        }

        private bool BubbleUntilHandled(RoutedEventArgs args, Func<bool> handled, Action<UIElement> raise)
        {
            args.OriginalSource = this;
            for (var e = this; e != null && !handled(); e = e.VisualParent) raise(e);
            return handled();
        }
    }

    public abstract class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        private object lastDataContext;
        private double width = double.NaN, height = double.NaN;
        private ResourceDictionary resources;
        internal readonly List<BindingExpression> Bindings = new List<BindingExpression>();

        /// <summary>Names registered by the XAML or template that this element is the root of.</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        public FrameworkElement()
        {
            MaxWidth = MaxHeight = double.PositiveInfinity;
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        public string Name { get; set; }
        public Style Style { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        /// <summary>
        /// MinWidth, MaxWidth, MinHeight and MaxHeight limit nothing in this stub, because
        /// ActualWidth and ActualHeight come from Width and Height alone.
        /// </summary>
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }

        public double Width
        {
            get { return width; }
            // SizeChanged fires synchronously from this setter, and only when the set size changes
            // the actual size. For example, setting Width from NaN to 0 keeps ActualWidth at 0, so
            // no event is raised. Silverlight raises SizeChanged after a layout pass instead.
            set { var old = RenderSize; width = value; OnSizeChanged(old); }
        }

        public double Height
        {
            get { return height; }
            set { var old = RenderSize; height = value; OnSizeChanged(old); }
        }

        /// <summary>No layout pass: the actual size is the size set, else 0.</summary>
        public double ActualWidth { get { return double.IsNaN(width) ? 0 : width; } }
        public double ActualHeight { get { return double.IsNaN(height) ? 0 : height; } }

        internal Size RenderSize { get { return new Size(ActualWidth, ActualHeight); } }

        private void OnSizeChanged(Size old)
        {
            var size = RenderSize;
            var handler = SizeChanged;
            if (handler != null && (old.Width != size.Width || old.Height != size.Height))
                handler(this, new SizeChangedEventArgs(old, size) { OriginalSource = this });
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        internal bool HasResources { get { return resources != null; } }

        /// <summary>
        /// The DataContext property keeps its value in private fields rather than under this key.
        /// So SetValue(DataContextProperty, x) and GetValue(DataContextProperty) neither change nor
        /// see it, and only ClearValue with this key reaches it, through OnValueCleared. In
        /// Silverlight the property and this key are one value.
        /// </summary>
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);

        public DependencyObject Parent { get { return VisualParent; } }

        /// <summary>Set here, or inherited from the element above; ClearValue goes back to inheriting.</summary>
        public object DataContext
        {
            get
            {
                if (hasDataContext) return dataContext;
                var parent = VisualParent as FrameworkElement;
                return parent != null ? parent.DataContext : null;
            }
            set
            {
                dataContext = value;
                hasDataContext = true;
                DataContextMayHaveChanged();
            }
        }

        internal override void OnValueCleared(DependencyProperty dp)
        {
            if (dp != DataContextProperty) return;
            dataContext = null;
            hasDataContext = false;
            DataContextMayHaveChanged();
        }

        internal override void OnParentChanged()
        {
            DataContextMayHaveChanged();
        }

        internal void DataContextMayHaveChanged()
        {
            var now = DataContext;
            if (!ReferenceEquals(now, lastDataContext))
            {
                lastDataContext = now;
                foreach (var binding in Bindings.ToList()) binding.Attach(now);
            }
            foreach (var child in VisualChildren.OfType<FrameworkElement>().ToList())
                child.DataContextMayHaveChanged();
        }

        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                var scope = (e as FrameworkElement) != null ? ((FrameworkElement)e).NameScope : null;
                object found;
                if (scope != null && scope.TryGetValue(name, out found)) return found;
            }
            return null;
        }

        internal override void OnLive(bool live)
        {
            var control = this as System.Windows.Controls.Control;
            if (live && control != null) control.ApplyTemplate();
        }

        internal override void RaiseLiveChanged(bool live)
        {
            var handler = live ? Loaded : Unloaded;
            if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
        }

        /// <summary>Finds a resource on this element or above, then in the application's resources.</summary>
        internal object FindResource(object key)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                var fe = e as FrameworkElement;
                if (fe != null && fe.HasResources && fe.Resources.Contains(key)) return fe.Resources[key];
            }
            return Application.Current != null && Application.Current.Resources.Contains(key) ? Application.Current.Resources[key] : null;
        }
    }
}
