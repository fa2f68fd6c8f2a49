// Stand-in for FishNet (the network library): SyncList<T>, a list a NetworkBehaviour synchronises to its
// observers. Every change raises OnChange (operation, index, old item, new item, asServer) for the sides the
// behaviour is initialized on (see SyncVar), followed by a Complete operation for that side.
using System;
using System.Collections;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public enum SyncListOperation : byte
    {
        Add = 0,
        Insert = 1,
        Set = 2,
        RemoveAt = 3,
        Clear = 4,
        Complete = 5,
    }

    public class SyncList<T> : SyncBase, IList<T>, IReadOnlyList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);

        readonly List<T> m_Items = new List<T>();

        public event SyncListChanged OnChange;

        public SyncList()
        {
        }

        public SyncList(SyncTypeSettings settings) : base(settings)
        {
        }

        public SyncList(List<T> collection, SyncTypeSettings settings = default) : base(settings)
        {
            if (collection != null)
                m_Items.AddRange(collection);
        }

        /// <summary>The items (the list itself; do not modify it directly).</summary>

        public int Count => m_Items.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => m_Items[index];
            set
            {
                T previous = m_Items[index];
                m_Items[index] = value;
                Raise(SyncListOperation.Set, index, previous, value);
            }
        }

        public void Add(T item)
        {
            m_Items.Add(item);
            Raise(SyncListOperation.Add, m_Items.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                return;
            foreach (T item in items)
                Add(item);
        }

        public void Insert(int index, T item)
        {
            m_Items.Insert(index, item);
            Raise(SyncListOperation.Insert, index, default, item);
        }

        public bool Remove(T item)
        {
            int index = m_Items.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T previous = m_Items[index];
            m_Items.RemoveAt(index);
            Raise(SyncListOperation.RemoveAt, index, previous, default);
        }

        public int RemoveAll(Predicate<T> match)
        {
            int removed = 0;
            for (int i = m_Items.Count - 1; i >= 0; i--)
            {
                if (match(m_Items[i]))
                {
                    RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public void Clear()
        {
            m_Items.Clear();
            Raise(SyncListOperation.Clear, -1, default, default);
        }

        /// <summary>Marks an item changed in place (e.g. a mutated reference type) and reports it as a Set.</summary>
        public void Dirty(int index)
        {
            if (index < 0 || index >= m_Items.Count)
                return;
            Raise(SyncListOperation.Set, index, m_Items[index], m_Items[index]);
        }

        public void Dirty(T item) => Dirty(m_Items.IndexOf(item));

        public bool Contains(T item) => m_Items.Contains(item);

        public int IndexOf(T item) => m_Items.IndexOf(item);

        public int FindIndex(Predicate<T> match) => m_Items.FindIndex(match);

        public T Find(Predicate<T> match) => m_Items.Find(match);

        public List<T> FindAll(Predicate<T> match) => m_Items.FindAll(match);

        public void CopyTo(T[] array, int arrayIndex) => m_Items.CopyTo(array, arrayIndex);

        public List<T>.Enumerator GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_Items.GetEnumerator();

        void Raise(SyncListOperation op, int index, T oldItem, T newItem)
        {
            SyncListChanged handler = OnChange;
            if (handler == null)
                return;
            foreach (bool asServer in ChangeSides())
            {
                foreach (Delegate d in handler.GetInvocationList())
                    Guard(() => ((SyncListChanged)d)(op, index, oldItem, newItem, asServer));
                foreach (Delegate d in handler.GetInvocationList())
                    Guard(() => ((SyncListChanged)d)(SyncListOperation.Complete, -1, default, default, asServer));
            }
        }
    }
}
