// Stand-in for DynamicDataDisplay's D3Collection<T>: an observable collection that tells its owner when an item comes and goes.
using System.Collections.ObjectModel;

namespace Microsoft.Research.DynamicDataDisplay.Common
{
    /// <summary>
    /// An observable collection with hooks for added and removed items.
    /// </summary>
    public abstract class D3Collection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            this.OnItemAdded(item);
        }

        protected override void RemoveItem(int index)
        {
            this.OnItemRemoving(this[index]);
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            this.OnItemRemoving(this[index]);
            base.SetItem(index, item);
            this.OnItemAdded(item);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                this.OnItemRemoving(item);
            }

            base.ClearItems();
        }

        protected abstract void OnItemAdded(T item);

        protected abstract void OnItemRemoving(T item);
    }
}
