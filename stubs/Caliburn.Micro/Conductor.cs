// Stand-in for Caliburn.Micro's conductors: Conductor<T> (one item, closed when another is activated) and
// Conductor<T>.Collection.OneActive (many items, one of them active). They activate, deactivate and close
// their items along with themselves and set the items' Parent.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>
    /// Denotes an instance which conducts other objects by managing an ActiveItem and maintaining a strict lifecycle.
    /// </summary>
    public interface IConductor
    {
        void ActivateItem(object item);

        void DeactivateItem(object item, bool close);
    }

    /// <summary>
    /// An implementation of <see cref="IConductor"/> that holds on to and activates only one item at a time.
    /// </summary>
    public partial class Conductor<T> : Screen, IConductor where T : class
    {
        private T activeItem;

        /// <summary>
        /// The currently active item.
        /// </summary>
        public T ActiveItem
        {
            get { return this.activeItem; }
            set { this.ActivateItem(value); }
        }

        /// <summary>
        /// Activates the specified item; the item active before is closed.
        /// </summary>
        public virtual void ActivateItem(T item)
        {
            if (item != null && item.Equals(this.activeItem))
            {
                if (this.IsActive)
                {
                    ScreenExtensions.TryActivate(item);
                }

                return;
            }

            this.ChangeActiveItem(item, true);
        }

        /// <summary>
        /// Deactivates the specified item, when it is the active one.
        /// </summary>
        public virtual void DeactivateItem(T item, bool close)
        {
            if (item == null || !item.Equals(this.activeItem))
            {
                return;
            }

            this.ChangeActiveItem(null, close);
        }

        void IConductor.ActivateItem(object item)
        {
            this.ActivateItem((T)item);
        }

        void IConductor.DeactivateItem(object item, bool close)
        {
            this.DeactivateItem((T)item, close);
        }

        protected override void OnActivate()
        {
            ScreenExtensions.TryActivate(this.activeItem);
        }

        protected override void OnDeactivate(bool close)
        {
            ScreenExtensions.TryDeactivate(this.activeItem, close);
        }

        /// <summary>
        /// Makes the item the active one, deactivating (and closing, when asked) the previous one.
        /// </summary>
        private void ChangeActiveItem(T newItem, bool closePrevious)
        {
            ScreenExtensions.TryDeactivate(this.activeItem, closePrevious);

            newItem = this.EnsureItem(newItem);

            if (this.IsActive)
            {
                ScreenExtensions.TryActivate(newItem);
            }

            this.activeItem = newItem;
            this.NotifyOfPropertyChange("ActiveItem");
        }

        /// <summary>
        /// Ensures that an item is ready to be activated: it becomes a child of this conductor.
        /// </summary>
        protected virtual T EnsureItem(T newItem)
        {
            var child = newItem as IChild;
            if (child != null && child.Parent != this)
            {
                child.Parent = this;
            }

            return newItem;
        }

        /// <summary>
        /// Conductors that hold a collection of items.
        /// </summary>
        public partial class Collection
        {
            /// <summary>
            /// An implementation of <see cref="IConductor"/> that holds on many items but only activates one at a time.
            /// </summary>
            public class OneActive : Screen, IConductor
            {
                private readonly BindableCollection<T> items = new BindableCollection<T>();
                private T activeItem;

                public OneActive()
                {
                    this.items.CollectionChanged += (s, e) =>
                    {
                        IEnumerable<object> added;
                        switch (e.Action)
                        {
                            case NotifyCollectionChangedAction.Add:
                            case NotifyCollectionChangedAction.Replace:
                                added = e.NewItems.Cast<object>();
                                break;
                            case NotifyCollectionChangedAction.Reset:
                                added = this.items;
                                break;
                            default:
                                added = Enumerable.Empty<object>();
                                break;
                        }

                        foreach (var child in added.OfType<IChild>())
                        {
                            child.Parent = this;
                        }
                    };
                }

                /// <summary>
                /// Gets the items that are currently being conducted.
                /// </summary>
                public BindableCollection<T> Items
                {
                    get { return this.items; }
                }

                /// <summary>
                /// The currently active item.
                /// </summary>
                public T ActiveItem
                {
                    get { return this.activeItem; }
                    set { this.ActivateItem(value); }
                }

                /// <summary>
                /// Activates the specified item; it joins the items when it is not one of them.
                /// </summary>
                public virtual void ActivateItem(T item)
                {
                    if (item != null && item.Equals(this.activeItem))
                    {
                        if (this.IsActive)
                        {
                            ScreenExtensions.TryActivate(item);
                        }

                        return;
                    }

                    this.ChangeActiveItem(item, false);
                }

                /// <summary>
                /// Deactivates the specified item; a closed item leaves the items and the next one becomes active.
                /// </summary>
                public virtual void DeactivateItem(T item, bool close)
                {
                    if (item == null)
                    {
                        return;
                    }

                    if (!close)
                    {
                        ScreenExtensions.TryDeactivate(item, false);
                        return;
                    }

                    if (item.Equals(this.activeItem))
                    {
                        var index = this.items.IndexOf(item);
                        this.ChangeActiveItem(this.DetermineNextItemToActivate(index), true);
                    }
                    else
                    {
                        ScreenExtensions.TryDeactivate(item, true);
                    }

                    this.items.Remove(item);
                }

                void IConductor.ActivateItem(object item)
                {
                    this.ActivateItem((T)item);
                }

                void IConductor.DeactivateItem(object item, bool close)
                {
                    this.DeactivateItem((T)item, close);
                }

                protected override void OnActivate()
                {
                    ScreenExtensions.TryActivate(this.activeItem);
                }

                protected override void OnDeactivate(bool close)
                {
                    if (close)
                    {
                        foreach (var item in this.items.ToArray())
                        {
                            ScreenExtensions.TryDeactivate(item, true);
                        }

                        this.items.Clear();
                    }
                    else
                    {
                        ScreenExtensions.TryDeactivate(this.activeItem, false);
                    }
                }

                private void ChangeActiveItem(T newItem, bool closePrevious)
                {
                    ScreenExtensions.TryDeactivate(this.activeItem, closePrevious);

                    if (newItem != null && !this.items.Contains(newItem))
                    {
                        this.items.Add(newItem);
                    }

                    if (this.IsActive)
                    {
                        ScreenExtensions.TryActivate(newItem);
                    }

                    this.activeItem = newItem;
                    this.NotifyOfPropertyChange("ActiveItem");
                }

                private T DetermineNextItemToActivate(int lastIndex)
                {
                    var toRemoveAt = lastIndex - 1;

                    if (toRemoveAt == -1 && this.items.Count > 1)
                    {
                        return this.items[1];
                    }

                    if (toRemoveAt > -1 && toRemoveAt < this.items.Count - 1)
                    {
                        return this.items[toRemoveAt];
                    }

                    return null;
                }
            }
        }
    }
}
