// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): item lists with a container per
// item, following ItemsSource changes, and selection.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Controls
{
    /// <summary>
    /// This collection is read-only in this stub: items arrive only through ItemsSource.
    /// Silverlight's ItemCollection also accepts Add and Remove when no ItemsSource is set.
    /// </summary>
    public sealed class ItemCollection : IEnumerable<object>
    {
        internal readonly List<object> List = new List<object>();

        public int Count { get { return List.Count; } }
        public object this[int index] { get { return List[index]; } }
        public int IndexOf(object item) { return List.IndexOf(item); }
        public IEnumerator<object> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return List.GetEnumerator(); }
    }

    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        internal readonly List<DependencyObject> Containers = new List<DependencyObject>();

        public ItemsControl() { Items = new ItemCollection(); }

        public ItemCollection Items { get; private set; }
        public DataTemplate ItemTemplate { get; set; }
        public Style ItemContainerStyle { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (ReferenceEquals(itemsSource, value)) return;
                var old = itemsSource as INotifyCollectionChanged;
                if (old != null) old.CollectionChanged -= OnSourceChanged;
                itemsSource = value;
                var now = value as INotifyCollectionChanged;
                if (now != null) now.CollectionChanged += OnSourceChanged;
                OnSourceChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                for (int i = 0; i < e.NewItems.Count; i++) Insert(e.NewStartingIndex + i, e.NewItems[i]);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                for (int i = 0; i < e.OldItems.Count; i++) RemoveAt(e.OldStartingIndex);
            }
            else
            {
                while (Items.Count > 0) RemoveAt(Items.Count - 1);
                if (itemsSource != null) foreach (var item in itemsSource) Insert(Items.Count, item);
            }
            OnItemsChanged(e);
        }

        private void Insert(int index, object item)
        {
            Items.List.Insert(index, item);
            var container = GetContainerForItemOverride();
            Containers.Insert(index, container);
            PrepareContainerForItemOverride(container, item);
            AddVisualChild(container as UIElement);
        }

        private void RemoveAt(int index)
        {
            var container = Containers[index];
            Items.List.RemoveAt(index);
            Containers.RemoveAt(index);
            RemoveVisualChild(container as UIElement);
        }

        internal virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        /// <summary>
        /// This stub makes a new container for every item, even an item that is itself a UIElement.
        /// Silverlight uses such an item as its own container.
        /// </summary>
        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return new ContentPresenter();
        }

        /// <summary>The container shows its item through ItemTemplate, with the item as its DataContext.</summary>
        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            var fe = (FrameworkElement)element;
            fe.DataContext = item;
            var control = element as ContentControl;
            if (control != null)
            {
                if (ItemContainerStyle != null) control.Style = ItemContainerStyle;
                control.ContentTemplate = ItemTemplate;
                control.Content = item;
            }
        }
    }

    public sealed class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ListBox : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Items.IndexOf(value) < 0) value = null;
                if (Equals(selectedItem, value)) return;
                var old = selectedItem;
                selectedItem = value;
                for (int i = 0; i < Containers.Count; i++)
                {
                    var item = Containers[i] as ListBoxItem;
                    if (item != null) item.SetSelected(Equals(Items[i], value));
                }
                var handler = SelectionChanged;
                if (handler != null)
                    handler(this, new SelectionChangedEventArgs(
                        old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }) { OriginalSource = this });
            }
        }

        public int SelectedIndex
        {
            get { return selectedItem == null ? -1 : Items.IndexOf(selectedItem); }
            set { SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null; }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItem();
        }

        internal override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (selectedItem != null && Items.IndexOf(selectedItem) < 0) SelectedItem = null;
        }

        internal void Select(ListBoxItem container, bool selected)
        {
            int index = Containers.IndexOf(container);
            if (index < 0) return;
            if (selected) SelectedItem = Items[index];
            else if (Equals(selectedItem, Items[index])) SelectedItem = null;
        }
    }

    public class ListBoxItem : ContentControl
    {
        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                var owner = VisualParent as ListBox;
                if (owner != null) owner.Select(this, value); else isSelected = value;
            }
        }

        internal void SetSelected(bool value) { isSelected = value; }
    }
}
