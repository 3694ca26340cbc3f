// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): ChildWindow's show/close cycle,
// visual states (recorded, not animated) and the tree walk a host uses.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    public class ChildWindow : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(object), typeof(ChildWindow), null);

        private readonly Popup popup = new Popup();
        private bool? dialogResult;
        private ButtonBase closeButton;

        public ChildWindow()
        {
            DefaultStyleKey = typeof(ChildWindow);
        }

        public event EventHandler Closed;
        public event EventHandler<CancelEventArgs> Closing;

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>Setting a result closes the window, as Silverlight's does.</summary>
        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                if (dialogResult == value) return;
                dialogResult = value;
                Close();
            }
        }

        internal bool IsOpen { get { return popup.IsOpen; } }

        /// <summary>
        /// Only the CloseButton part is wired here; Silverlight's ChildWindow also uses its Chrome
        /// part to let the user drag the window and its Overlay part to cover the page behind it.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (closeButton != null) closeButton.Click -= CloseButton_Click;
            closeButton = GetTemplateChild("CloseButton") as ButtonBase;
            if (closeButton != null) closeButton.Click += CloseButton_Click;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Applies the template, shows the window in its popup (Loaded), then OnOpened. Not modal.</summary>
        public void Show()
        {
            if (popup.IsOpen) return;
            ApplyTemplate();
            popup.Child = this;
            popup.IsOpen = true;
            OnOpened();
        }

        /// <summary>Runs OnClosing, which may cancel; otherwise hides the window, then raises Closed.</summary>
        public void Close()
        {
            if (!popup.IsOpen) return;
            var e = new CancelEventArgs();
            OnClosing(e);
            if (e.Cancel)
            {
                dialogResult = null;
                return;
            }
            if (!popup.IsOpen) return;
            popup.IsOpen = false;
            OnClosed(EventArgs.Empty);
        }

        protected virtual void OnOpened() { }

        protected virtual void OnClosing(CancelEventArgs e)
        {
            var handler = Closing;
            if (handler != null) handler(this, e);
        }

        protected virtual void OnClosed(EventArgs e)
        {
            var handler = Closed;
            if (handler != null) handler(this, e);
        }
    }
}

namespace System.Windows
{
    using System.Windows.Controls;

    [ContentProperty("States")]
    public sealed class VisualStateGroup : DependencyObject
    {
        public VisualStateGroup() { States = new List<VisualState>(); }
        public string Name { get; set; }
        public List<VisualState> States { get; private set; }
        public VisualState CurrentState { get; internal set; }
    }

    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }
    }

    public static class VisualStateManager
    {
        public static readonly DependencyProperty VisualStateGroupsProperty =
            DependencyProperty.RegisterAttached("VisualStateGroups", typeof(List<VisualStateGroup>), typeof(VisualStateManager), null);

        public static List<VisualStateGroup> GetVisualStateGroups(FrameworkElement obj)
        {
            var groups = (List<VisualStateGroup>)obj.GetValue(VisualStateGroupsProperty);
            if (groups == null) obj.SetValue(VisualStateGroupsProperty, groups = new List<VisualStateGroup>());
            return groups;
        }

        /// <summary>Records the state as its group's current state; false when no group on the control's
        /// template root (or a UserControl's content) has it.</summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            // The useTransitions argument is never read here, so Silverlight's VisualTransition
            // animations between states never apply.
            var userControl = control as UserControl;
            var root = userControl != null ? userControl.Content as FrameworkElement : control.TemplateRoot;
            if (root == null) return false;
            foreach (var group in GetVisualStateGroups(root))
            {
                var state = group.States.FirstOrDefault(s => s.Name == stateName);
                if (state != null)
                {
                    group.CurrentState = state;
                    return true;
                }
            }
            return false;
        }
    }
}

namespace System.Windows.Media
{
    using System.Windows.Controls.Primitives;

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            var element = reference as UIElement;
            return element == null ? 0 : element.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren[childIndex];
        }

        /// <summary>The popups shown now: open child windows and menus, oldest first.</summary>
        public static IEnumerable<Popup> GetOpenPopups()
        {
            return Popup.Open.ToList();
        }
    }
}
