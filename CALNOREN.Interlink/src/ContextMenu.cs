/*
 * Builds a pop-up menu over an owner control and shows it at a given point. The constructor binds
 * one list view to the MenuItems collection and styles it once from a XAML resource dictionary.
 * Each Show that finds the menu closed creates a fresh Popup: a transparent canvas the size of the
 * owner, under a border that wraps that same view. A click on the canvas, a selection, or the view
 * losing focus or mouse capture all lead to HidePopup, which closes the popup and gives focus back
 * to the owner.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;


namespace CALNOREN.Interlink
{
    public sealed class ContextMenu
    {
        /// <summary>
        /// Null until the first Show; replaced by a new instance each time a closed menu is shown
        /// again.
        /// </summary>
        private Popup popup;
        /// <summary>
        /// One view is reused for every popup, so items and styling persist between showings, and
        /// it can sit in only one border at a time.
        /// </summary>
        private ContextMenuView ctxView;
        public ContextMenu(Control owner)
        {
            Owner = owner;
            MenuItems = new ObservableCollection<ContextMenuItem>();

            ctxView = new ContextMenuView();
            ctxView.ItemsSource = MenuItems;

            // The URI points into the assembly's component resources; if a key read below is
            // missing or holds another type, the `as` cast leaves that property null.
            var styles = new ResourceDictionary(){Source = new Uri("/CALNOREN.Interlink;component/Themes/ContextMenuStyle.xaml", UriKind.Relative)};
            ctxView.Resources.MergedDictionaries.Add(styles);

            ctxView.Template = styles["ContextMenuTemplate"] as ControlTemplate;
            ctxView.ItemTemplate = styles["ContextMenuItemTemplate"] as DataTemplate;
            ctxView.ItemContainerStyle = styles["ContextMenuItemContainerStyle"] as Style;

            ctxView.BorderThickness = new Thickness(0);
            ctxView.Background = new SolidColorBrush(Color.FromArgb(255, 239, 239, 239));

            // Any of these three events closes the menu.
            ctxView.SelectionChanged += new SelectionChangedEventHandler(ctxView_SelectionChanged);
            ctxView.LostFocus += new RoutedEventHandler(ctxView_LostFocus);
            ctxView.LostMouseCapture += new MouseEventHandler(ctxView_LostMouseCapture);
        }

        /// <summary>
        /// Its ActualWidth and ActualHeight size the popup content in Initialize, so it must be
        /// non-null and laid out by the time Show runs.
        /// </summary>
        public Control Owner { get; private set; }

        public ObservableCollection<ContextMenuItem> MenuItems { get; private set; }


        /// <summary>
        /// Acts as a toggle while the menu is open: a second call hides the menu and returns
        /// without showing it at the new position.
        /// </summary>
        public void Show(Point currentMousePosition)
        {
            if (popup != null && popup.IsOpen)
            {
                HidePopup();
                return;
            }
            // A closed menu is shown again at the new position; the list leaves the old popup.
            if (popup != null) ((Border)ctxView.Parent).Child = null;
            popup = Initialize(currentMousePosition);
            popup.IsOpen = true;
        }

        /// <summary>
        /// Relies on Show having already created the popup.
        /// </summary>
        internal void HidePopup()
        {
            popup.IsOpen = false;
            if (Owner != null)
            {
                Owner.Focus();
            }
        }

        /// <summary>
        /// Any click outside the menu lands on the transparent canvas and closes it. The mouse
        /// point becomes the border's left and top margin, so with a point of (40, 25) the menu's
        /// top-left corner sits 40 right and 25 down from the grid's origin.
        /// </summary>
        private Popup Initialize(Point currentMousePosition)
        {
            var popup = new Popup();
            var LayoutRoot = new Grid();

            var borderArea = new Canvas();
            borderArea.MouseLeftButtonDown += (sender, e) => this.HidePopup();
            borderArea.MouseRightButtonDown += (sender, e) =>
            {
                // Marking the right click handled stops it from bubbling on to other handlers.
                e.Handled = true;
                this.HidePopup();
            };
            // A transparent brush, unlike a null background, makes the canvas take part in hit
            // testing, so it can receive the clicks.
            borderArea.Background = new SolidColorBrush(Colors.Transparent);

            var contextMenuBorder = new Border()
                                        {
                                            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                            VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                            CornerRadius = new CornerRadius(2),
                                            BorderThickness = new Thickness(1),
                                            BorderBrush = new SolidColorBrush(Colors.Gray),
                                            Margin = new Thickness(currentMousePosition.X, currentMousePosition.Y, 0, 0),
                                            Child = ctxView
                                        };

            popup.Child = LayoutRoot;
            LayoutRoot.Children.Add(borderArea);
            LayoutRoot.Children.Add(contextMenuBorder);

            LayoutRoot.Width = Owner.ActualWidth;
            LayoutRoot.Height = Owner.ActualHeight;

            borderArea.Width = LayoutRoot.Width;
            borderArea.Height = LayoutRoot.Height;

            return popup;
        }

        private void ctxView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HidePopup();
            // The menu closes before the item runs. Setting SelectedItem to null below raises this
            // handler again; that time the item is null, so it only hides the popup.
            ContextMenuItem item = ctxView.SelectedItem as ContextMenuItem;
            if (item != null)
            {
                // Clearing the selection lets the same item be picked again the next time.
                ctxView.SelectedItem = null;
                item.FireClickAndExecute();
            }
        }

        private void ctxView_LostFocus(object sender, RoutedEventArgs e)
        {
            HidePopup();
        }

        private void ctxView_LostMouseCapture(object sender, MouseEventArgs e)
        {
            HidePopup();
        }
    }
}
