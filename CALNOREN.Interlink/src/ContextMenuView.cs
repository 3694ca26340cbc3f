/*
 * A ListBox that disables the container of each ContextMenuItem whose CanExecute delegate returns
 * false when that container is prepared.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public class ContextMenuView : ListBox
    {
        public ContextMenuView()
        {

        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            var menuItem = item as ContextMenuItem;
            var listBoxItem = element as ListBoxItem;

            // CanExecute is checked only here, so later changes in its result do not re-enable or
            // disable a container that already exists.
            if (listBoxItem != null && menuItem != null
                && !menuItem.CanExecute.Invoke())
            {
                listBoxItem.IsEnabled = false;
            }
        }
    }
}
