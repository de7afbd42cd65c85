/*
 * Observable list of models that keeps its items attached to the same interceptor and owner chain
 * as the collection itself. Each insert, set, move, remove and clear runs inside a transaction
 * from BeginEdit. Items are deactivated before they leave and activated after they enter. Change
 * notifications raised on another thread are delivered to the thread that built the collection, or
 * through the interceptor's Invoke service. CopyFrom mirrors another collection either by matching
 * existing items by type or by overwriting, growing and trimming to the source's shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Runtime.Remoting;
using Newtonsoft.Json;

namespace SignalStudio
{
    [Serializable]
    public class ModelCollection<T> : ObservableCollection<T>, IModel where T : ModelBase
    {
        private static List<Setting> s_emptySettingList = new List<Setting>(0);
        [NonSerialized]
        private SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
        [NonSerialized]
        public ContextSetting ContextSetting = new ContextSetting("Context");

        /// <summary>
        /// Gets the owner of this model.
        /// </summary>
        public IModel Owner { get; private set; }

        public Interceptor Interceptor { get; private set; }

        /// <summary>
        /// When false, notifications are always raised synchronously on the calling thread.
        /// </summary>
        [JsonIgnore]
        public bool AsyncNotification { get; set; }

        /// <summary>
        /// Makes CopyFrom match existing items by type instead of overwriting.
        /// </summary>
        [JsonIgnore]
        public bool CopyExistItemsEnabled { get; set; }

        /// <summary>
        /// Keeps the current item count during an overwrite copy, so no items are appended or
        /// trimmed.
        /// </summary>
        [JsonIgnore]
        public bool CopyFixedSizeEnabled { get; set; }

        public ModelCollection()
        {
            this.AsyncNotification = true;
        }

        public ModelCollection(IEnumerable<T> collection)
            : base(collection)
        {
            this.AsyncNotification = true;
        }

        /// <summary>
        /// Returns the shared empty transaction when there is no interceptor, when the interceptor
        /// is a remoting proxy, or when this thread is already inside the interceptor, so nested
        /// edits do not open a second transaction. Otherwise the method and its arguments are
        /// recorded in a MethodTransaction.
        /// </summary>
        public Transaction BeginEdit(MethodBase currentMethod, params object[] arguments)
        {
            var interceptor = this.Interceptor;
            if (interceptor == null)
            {
                return Transaction.Empty;
            }
            else if (RemotingServices.IsTransparentProxy(interceptor))
            {
                return Transaction.Empty;
            }
            else if (interceptor.threadId == Thread.CurrentThread.ManagedThreadId)
            {
                return Transaction.Empty;
            }

            return new MethodTransaction(interceptor, this.ContextSetting, currentMethod as MethodInfo, arguments);
        }

        /// <summary>
        /// Follows the same rules as BeginEdit, but records a reset instead of a method call.
        /// </summary>
        public Transaction BeginReset()
        {
            var interceptor = this.Interceptor;
            if (interceptor == null)
            {
                return Transaction.Empty;
            }
            else if (RemotingServices.IsTransparentProxy(this.Interceptor))
            {
                return Transaction.Empty;
            }
            else if (interceptor.threadId == Thread.CurrentThread.ManagedThreadId)
            {
                return Transaction.Empty;
            }

            return new ResetTransaction(interceptor, this.ContextSetting);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Deferred delivery is used only when AsyncNotification is set and the interceptor is
            // local; every other case raises the event at once.
            if (AsyncNotification && this.Interceptor != null && RemotingServices.IsTransparentProxy(this.Interceptor) == false)
            {
                if (_synchronizationContext == null)
                {
                    // Without a captured context, the interceptor's Invoke service queues the
                    // event for the UI thread; if there is no such service, the event is raised
                    // synchronously.
                    var invoke = this.Interceptor.GetService(typeof(Invoke)) as Invoke;
                    if (invoke == null)
                    {
                        base.OnCollectionChanged(e);
                    }
                    else
                    {
                        invoke.OnUIThreadAsync(() => _OnCollectionChanged(e));
                    }
                }
                else
                {
                    // Being on the captured context or on the interceptor's main thread counts as
                    // the right thread.
                    bool syncronized = SynchronizationContext.Current == _synchronizationContext || this.Interceptor.MainThreadId == Thread.CurrentThread.ManagedThreadId;
                    if (syncronized)
                    {
                        base.OnCollectionChanged(e);
                        return;
                    }
                    else
                    {
                        // Posted notifications run later; their exceptions are logged as warnings
                        // on the application ancestor instead of propagating.
                        _synchronizationContext.Post(state =>
                        {
                            try { _OnCollectionChanged(e); }
                            catch (Exception ex) { this.Ancestor<ApplicationBase>().Log.Warning(ex.Message); }
                        }, e);
                    }
                }
            }
            else
            {
                base.OnCollectionChanged(e);
            }
        }

        protected override void ClearItems()
        {
            using (this.BeginEdit(MethodInfo.GetCurrentMethod()))
            {
                // Items are detached from the interceptor before the list empties, while they can
                // still be enumerated.
                foreach (T item in this.Items)
                {
                    item.DeactivateSettings();
                }

                base.ClearItems();
            }
        }

        protected override void InsertItem(int index, T item)
        {
            using (var t = this.BeginEdit(MethodInfo.GetCurrentMethod(), index, item))
            {
                // An index outside 0..Count is ignored without an exception, and nothing is
                // inserted; the new item is attached only when the collection itself has an
                // interceptor.
                if (index >= 0 && index <= this.Count)
                {
                    base.InsertItem(index, item);

                    if (this.Interceptor != null && index < this.Count)
                    {
                        item.ActivateSettings(this.Interceptor, this);
                    }
                }
            }
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            using (this.BeginEdit(MethodInfo.GetCurrentMethod(), oldIndex, newIndex))
            {
                base.MoveItem(oldIndex, newIndex);
            }
        }

        protected override void RemoveItem(int index)
        {
            using (this.BeginEdit(MethodInfo.GetCurrentMethod(), index))
            {
                // Out-of-range indexes are ignored; the item is detached before it leaves the
                // list.
                if (index >= 0 && index < this.Items.Count)
                {
                    var item = this.Items[index];
                    item.DeactivateSettings();

                    base.RemoveItem(index);
                }
            }
        }

        protected override void SetItem(int index, T item)
        {
            using (this.BeginEdit(MethodInfo.GetCurrentMethod(), index, item))
            {
                // The replaced item is detached first and the new one attached afterwards, under
                // the same transaction.
                if (index >= 0 && index < this.Items.Count)
                {
                    var oldItem = this.Items[index];
                    oldItem.DeactivateSettings();
                }

                base.SetItem(index, item);

                if (index >= 0 && index < this.Items.Count && this.Interceptor != null)
                {
                    var newItem = this.Items[index];
                    newItem.ActivateSettings(this.Interceptor, this);
                }
            }
        }

        /// <summary>
        /// Creates an item through T's public parameterless constructor and returns the new Count.
        /// For an abstract T, or a T without such a constructor, nothing is added and the unchanged
        /// Count is returned.
        /// </summary>
        public int Add()
        {
            var type = typeof(T);
            if (type.IsAbstract)
            {
                return this.Count;
            }

            using (BeginEdit(MethodInfo.GetCurrentMethod()))
            {
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    var item = constructor.Invoke(new object[0]) as T;
                    this.Add(item);
                }
            }

            return this.Count;
        }

        /// <summary>
        /// Zero means not yet looked up; TypeIndex and Initialize fill it from TypeCache on first
        /// need.
        /// </summary>
        int m_typeIndex;
        public int TypeIndex
        {
            get
            {
                if (m_typeIndex == 0)
                {
                    Initialize();
                }

                return m_typeIndex;
            }
        }

        internal void Initialize()
        {
            if (m_typeIndex > 0)
            {
                return;
            }

            m_typeIndex = TypeCache.GetIndex(this.GetType());
        }

        /// <summary>
        /// A null interceptor is ignored, and a collection whose current interceptor is a remoting
        /// proxy keeps it. Otherwise the collection takes the owner and interceptor, then passes
        /// the interceptor down to every item with itself as the items' owner.
        /// </summary>
        public void ActivateSettings(Interceptor interceptor, IModel owner)
        {
            if (interceptor == null)
            {
                return;
            }

            Initialize();

            if (RemotingServices.IsTransparentProxy(this.Interceptor))
            {
                return;
            }

            this.Owner = owner;
            this.Interceptor = interceptor;
            for(int i=0; i<this.Count; ++i)
            {
                var model = this[i];
                model.ActivateSettings(interceptor, this);
            }
        }

        public void DeactivateSettings()
        {
            // Mirrors ActivateSettings: only a local interceptor is released, and every item is
            // detached in turn.
            if (this.Interceptor == null || RemotingServices.IsTransparentProxy(this.Interceptor))
            {
                return;
            }

            this.Owner = null;
            this.Interceptor = null;
            for (int i = 0; i < this.Count; ++i)
            {
                var model = this[i];
                model.DeactivateSettings();
            }
        }

        public void Reset()
        {
            // All item resets share one reset transaction.
            using (this.BeginReset())
            {
                for (int i = 0; i < this.Count; ++i)
                {
                    var model = this[i];
                    model.Reset();
                }
            }
        }

        /// <summary>
        /// Couples all items of the collection.
        /// </summary>
        /// <param name="currentSetting"></param>
        public virtual void Couple(Setting currentSetting)
        {
            for (int i = 0; i < this.Count; ++i)
            {
                var model = this[i];
                model.Couple(currentSetting);
            }
        }

        /// <summary>
        /// Copies the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        public void CopyFrom(IModel source)
        {
            var sourceCollection = source as ModelCollection<T>;
            // A source that is not a ModelCollection<T> is ignored. A collection of the same T
            // with a different TypeIndex, such as a derived collection type, throws
            // ArgumentOutOfRangeException.
            if (sourceCollection == null)
            {
                return;
            }

            if (this.TypeIndex != source.TypeIndex)
            {
                throw new ArgumentOutOfRangeException("source");
            }
            
            using (BeginEdit(MethodInfo.GetCurrentMethod(), source))
            {
                if (this.CopyExistItemsEnabled)
                {
                    CopyExistItems(sourceCollection);
                }
                else
                {
                    CopyOverwrite(sourceCollection);
                }
            }
        }

        /// <summary>
        /// Keeps the item count and each item instance. The first pass pairs items at equal
        /// positions whose TypeIndex matches; the second lets each unpaired target take the first
        /// unpaired source of its type. For target [A, B] and source [B, A], the first pass pairs
        /// nothing, then target 0 copies source 1 and target 1 copies source 0. Targets without a
        /// match keep their values.
        /// </summary>
        private void CopyExistItems(ModelCollection<T> sourceCollection)
        {
            var sourceCopied = new bool[sourceCollection.Count];
            var targetCopied = new bool[this.Count];

            int count = Math.Min(sourceCollection.Count, this.Count);
            for (int i = 0; i < count; ++i)
            {
                var target = this[i];

                var source = sourceCollection[i];
                if (source != null && source.TypeIndex == target.TypeIndex)
                {
                    target.CopyFrom(source);
                    sourceCopied[i] = true;
                    targetCopied[i] = true;
                }
            }

            for (int i = 0; i < this.Count; ++i)
            {
                if (targetCopied[i] == false)
                {
                    var target = this[i];
                    for (int j = 0; j < sourceCollection.Count; j++)
                    {
                        if (sourceCopied[j] == false)
                        {
                            var source = sourceCollection[j];
                            if (source != null && source.TypeIndex == target.TypeIndex)
                            {
                                target.CopyFrom(source);
                                sourceCopied[j] = true;
                                targetCopied[i] = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes the list match the source position by position. Same-type items are copied in
        /// place, and items of another type are replaced by a fresh instance of the source's type.
        /// Extra source items are appended and surplus targets trimmed. With CopyFixedSizeEnabled,
        /// a target of 3 and a source of 5 copies only the first three. Without it, two items are
        /// appended, and a target of 5 with a source of 3 loses its last two.
        /// </summary>
        private void CopyOverwrite(ModelCollection<T> sourceCollection)
        {
            for (int i = 0; i < sourceCollection.Count; ++i)
            {
                if (i < this.Count)
                {
                    var source = sourceCollection[i];
                    var target = this[i];

                    if (target.TypeIndex != source.TypeIndex)
                    {
                        // The replacement is created from the source's cached type, so the copy
                        // below finds matching settings.
                        target = TypeCache.GetItem(source.TypeIndex).CreateInstance() as T;
                        target.ActivateSettings(this.Interceptor, this);
                        this.SetItem(i, target);
                    }

                    target.CopyFrom(source);
                }
                else
                {
                    if (CopyFixedSizeEnabled)
                    {
                        break;
                    }

                    var source = sourceCollection[i];
                    var target = TypeCache.GetItem(source.TypeIndex).CreateInstance() as T;

                    // Inserted before copying, so the item is already attached when its settings
                    // receive the source values.
                    this.InsertItem(this.Count, target);
                    target.CopyFrom(source);
                }
            }

            if (CopyFixedSizeEnabled == false)
            {
                while (this.Count > sourceCollection.Count)
                {
                    this.RemoveItem(this.Count - 1);
                }
            }
        }

        public IModel Duplicate()
        {
            // Creates a new instance of this collection's cached type and fills it through its
            // CopyFrom.
            var model = TypeCache.GetItem(this.TypeIndex).CreateInstance() as IModel;
            model.CopyFrom(this);
            return model;            
        }

        /// <summary>
        /// A collection exposes no settings of its own. All collections share this one empty list,
        /// and tree walks such as Child reach the items through IList instead.
        /// </summary>
        public List<Setting> SettingList
        {
            get { return s_emptySettingList; }
        }

        public IEnumerable<Setting> SortedSettings()
        {
            return s_emptySettingList;
        }

        /// <summary>
        /// Removes from the end until at most maxCount items remain; a zero or negative maxCount
        /// empties the list.
        /// </summary>
        public void ClipEnd(int maxCount)
        {
            while (this.Count > maxCount)
            {
                this.RemoveAt(this.Count - 1);
            }
        }

        /// <summary>
        /// Raises the base event from the deferred callbacks in OnCollectionChanged.
        /// </summary>
        void _OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            base.OnCollectionChanged(args);
        }
    }
}
