// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): the controls and panels that the
// library and its XAML name, with templates, content and the events it subscribes to.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
    }

    public class Control : FrameworkElement
    {
        private bool styleApplied;
        private FrameworkElement templateRoot;
        private Dictionary<string, object> templateNames;

        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(Control), null);

        public Control()
        {
            IsEnabled = true;
            IsTabStop = true;
        }

        protected object DefaultStyleKey { get; set; }
        public ControlTemplate Template { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        /// <summary>
        /// A plain property in this stub: in Silverlight, IsEnabled is a dependency property whose
        /// change raises IsEnabledChanged.
        /// </summary>
        public bool IsEnabled { get; set; }
        public bool IsTabStop { get; set; }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        internal FrameworkElement TemplateRoot { get { return templateRoot; } }

        public bool Focus()
        {
            return IsEnabled && TakeFocus();
        }

        /// <summary>Applies the default style (DefaultStyleKey in its assembly's Themes/generic.xaml) and the
        /// Style, then builds the template once and calls OnApplyTemplate.</summary>
        public bool ApplyTemplate()
        {
            if (!styleApplied)
            {
                styleApplied = true;
                var defaultStyle = Style.Default(DefaultStyleKey as Type);
                if (defaultStyle != null) defaultStyle.Apply(this);
                if (Style != null) Style.Apply(this);
            }
            if (templateRoot != null || Template == null) return false;
            templateRoot = Template.LoadContent(this, out templateNames);
            templateRoot.NameScope = templateNames;
            AddVisualChild(templateRoot);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object found = null;
            if (templateNames != null) templateNames.TryGetValue(childName, out found);
            return found as DependencyObject;
        }
    }

    public class ContentPresenter : FrameworkElement { }

    public class ItemsPresenter : FrameworkElement { }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;
        private DataTemplate contentTemplate;
        private UIElement contentChild;

        public object Content
        {
            get { return content; }
            set { content = value; ShowContent(); }
        }

        public DataTemplate ContentTemplate
        {
            get { return contentTemplate; }
            set { contentTemplate = value; ShowContent(); }
        }

        /// <summary>An element is shown as it is; other content through ContentTemplate, with itself as DataContext.</summary>
        private void ShowContent()
        {
            RemoveVisualChild(contentChild);
            contentChild = content as UIElement;
            if (contentChild == null && content != null && contentTemplate != null)
            {
                var root = contentTemplate.LoadContent();
                root.DataContext = content;
                contentChild = root;
            }
            AddVisualChild(contentChild);
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set { RemoveVisualChild(content); content = value; AddVisualChild(content); }
        }
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>
        /// Setting Command neither changes IsEnabled nor listens to CanExecuteChanged here, so
        /// CanExecute is only checked when a click happens; in Silverlight, the button's enabled
        /// state follows the command's CanExecute.
        /// </summary>
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        /// <summary>Raises Click, then runs Command when it can execute.</summary>
        protected virtual void OnClick()
        {
            var handler = Click;
            if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
        }

        internal void PerformClick()
        {
            if (IsEnabled) OnClick();
        }
    }

    public class Button : ButtonBase
    {
        public Button()
        {
            DefaultStyleKey = typeof(Button);
        }
    }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        /// <summary>The browser's navigation, at the host's edge: the address and target are written out.</summary>
        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null) Console.WriteLine("Navigate: " + NavigateUri + " " + (TargetName ?? string.Empty));
        }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public Brush Foreground { get; set; }
    }

    public class TextBox : Control
    {
        /// <summary>
        /// Setting Text raises no TextChanged event here, unlike Silverlight's TextBox.
        /// </summary>
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public bool AcceptsReturn { get; set; }
        public bool IsReadOnly { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get { return child; }
            set { RemoveVisualChild(child); child = value; AddVisualChild(child); }
        }

        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }
    }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner) { this.owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.AddVisualChild(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            owner.RemoveVisualChild(item);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) owner.RemoveVisualChild(item);
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }
    }

    public sealed class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty =
            DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty TopProperty =
            DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; }
    }

    public sealed class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty =
            DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public Grid()
        {
            RowDefinitions = new List<RowDefinition>();
            ColumnDefinitions = new List<ColumnDefinition>();
        }

        public List<RowDefinition> RowDefinitions { get; private set; }
        public List<ColumnDefinition> ColumnDefinitions { get; private set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public sealed class DragStartedEventArgs : RoutedEventArgs
    {
        internal DragStartedEventArgs() { }
    }

    public sealed class DragDeltaEventArgs : RoutedEventArgs
    {
        internal DragDeltaEventArgs(double horizontalChange, double verticalChange)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
        }
        public double HorizontalChange { get; private set; }
        public double VerticalChange { get; private set; }
    }

    public delegate void DragStartedEventHandler(object sender, DragStartedEventArgs e);
    public delegate void DragDeltaEventHandler(object sender, DragDeltaEventArgs e);

    public sealed class Thumb : Control
    {
        public event DragStartedEventHandler DragStarted;
        public event DragDeltaEventHandler DragDelta;

        /// <summary>A drag by (dx, dy): DragStarted, then one DragDelta.</summary>
        internal void Drag(double dx, double dy)
        {
            if (DragStarted != null) DragStarted(this, new DragStartedEventArgs { OriginalSource = this });
            if (DragDelta != null) DragDelta(this, new DragDeltaEventArgs(dx, dy) { OriginalSource = this });
        }
    }

    [ContentProperty("Child")]
    public sealed class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        public UIElement Child
        {
            get { return child; }
            set { RemoveVisualChild(child); child = value; AddVisualChild(child); }
        }

        /// <summary>Opening shows the child (Loaded); closing removes it (Unloaded).</summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value) return;
                isOpen = value;
                if (value) Open.Add(this); else Open.Remove(this);
                SetLive(value);
            }
        }
    }
}
