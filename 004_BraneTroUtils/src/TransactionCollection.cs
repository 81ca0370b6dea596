/*
 * ObservableCollection that can batch changes. Between BeginTransaction and EndTransaction the
 * usual CollectionChanged events are suppressed, while overridden insert, remove, set and clear
 * hooks record the affected items in two lists. When the outermost EndTransaction brings the
 * SimpleMonitor counter back to zero, BlockCollectionChanged is raised once with everything added
 * and removed. AddRange wraps repeated Add calls in such a transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace BraneTro.Utils
{
    /// <summary>
    /// Аргументы события NotifyBlockCollectionChanged
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NotifyBlockCollectionChangedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Конструктор аргументов
        /// </summary>
        /// <param name="addItems"></param>
        /// <param name="removeItems"></param>
        public NotifyBlockCollectionChangedEventArgs(IList<T> addItems, IList<T> removeItems)
        {
            // The lists are stored as given, not copied; TransactionCollection passes its own
            // internal lists here.
            m_addItems = addItems;
            m_removeItems = removeItems;
        }

        /// <summary>
        /// Добавляемые элементы
        /// </summary>
        public IList<T> AddItems
        {
            get { return m_addItems; }
        }

        /// <summary>
        /// Удаляемые элементы
        /// </summary>
        public IList<T> RemoveItems
        {
            get { return m_removeItems; }
        }

        #region Fields
        private readonly IList<T> m_addItems;
        private readonly IList<T> m_removeItems;
        #endregion
    }

    public class TransactionCollection<T> : ObservableCollection<T>
    {
        #region Events
        public event NotifyBlockCollectionChangedEventHandler<T> BlockCollectionChanged;
        #endregion

        #region Fields

        private readonly SimpleMonitor m_trmonitor = new SimpleMonitor();
        private readonly List<T> m_addItems = new List<T>();
        private readonly List<T> m_removeItems = new List<T>();
        #endregion

        #region Functions
        public void AddRange(IEnumerable<T> items)
        {
            //Добавить через вызов Add, это поможет разделить логику
            //Межнесения элементов в коллекцию и добавления элемента
            BeginTransaction();
            foreach (T obj in items)
                Add(obj);
            EndTransaction();
        }
        #endregion

        public void BeginTransaction()
        {
            // Only the outermost call empties both lists, so a nested transaction (AddRange) keeps
            // what the outer one recorded before it.
            if (!m_trmonitor.Busy)
            {
                m_addItems.Clear();
                m_removeItems.Clear();
            }
            m_trmonitor.Enter();
        }

        public void EndTransaction()
        {
            // Dispose here only lowers the counter. The block event fires only when the counter
            // reaches zero, so the inner EndTransaction of a nested pair stays silent.
            m_trmonitor.Dispose();
            if (!m_trmonitor.Busy)
                OnBlockCollectionChanged();
        }

        private void OnBlockCollectionChanged()
        {
            // The event args wrap the live m_addItems and m_removeItems lists, so a handler that
            // keeps them sees their contents change when the next transaction clears them.
            if (BlockCollectionChanged != null)
                BlockCollectionChanged(this, new NotifyBlockCollectionChangedEventArgs<T>(m_addItems, m_removeItems));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Only CollectionChanged is suppressed; property-change notifications raised by the
            // base, such as for Count, still go out during a transaction.
            if (!m_trmonitor.Busy)
                base.OnCollectionChanged(e);
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            // Items are recorded whether or not a transaction is open, so changes made outside one
            // accumulate until the next BeginTransaction clears them.
            m_addItems.Add(item);
        }

        protected override void RemoveItem(int index)
        {
            // The item is captured before the base removes it, while it is still at index.
            m_removeItems.Add(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // Every current item counts as removed; clearing a collection of three items adds all
            // three to the remove list.
            m_removeItems.AddRange(this);
            base.ClearItems();
        }
        protected override void SetItem(int index, T item)
        {
            // A replacement is reported as one removal of the old item and one addition of the new
            // one.
            m_removeItems.Add(this[index]);
            m_addItems.Add(item);
            base.SetItem(index, item);
        }

        #region Nested classes
        [Serializable]
        private class SimpleMonitor : IDisposable
        {
            public void Dispose()
            {
                m_busyCount--;
            }

            public void Enter()
            {
                m_busyCount++;
            }

            public bool Busy
            {
                get
                {
                    return m_busyCount > 0;
                }
            }

            private int m_busyCount;
        }
        #endregion
    }
}
