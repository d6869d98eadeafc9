/*
 * Forwards every ISet member to one private HashSet while holding a Monitor lock on that inner
 * set, which never leaves the class.
 */
using System.Collections;
using System.Collections.Generic;

namespace Web.Util.Collections
{
    /// <summary>
    /// A thread-safe set: every member runs under one lock, and enumeration walks a snapshot.
    /// </summary>
    public class ConcurrentSet<T> : ISet<T>
    {
        /// <summary>
        /// This set is both the store and the lock object. Each lock covers one forwarded call, so
        /// an outside Contains followed by Add is two steps, and another thread can act between
        /// them.
        /// </summary>
        private readonly HashSet<T> m_set = new HashSet<T>();

        public int Count { get { lock (m_set) return m_set.Count; } }

        public bool IsReadOnly => false;

        public bool Add(T item) { lock (m_set) return m_set.Add(item); }

        void ICollection<T>.Add(T item) => Add(item);

        public void Clear() { lock (m_set) m_set.Clear(); }

        public bool Contains(T item) { lock (m_set) return m_set.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { lock (m_set) m_set.CopyTo(array, arrayIndex); }

        public bool Remove(T item) { lock (m_set) return m_set.Remove(item); }

        /// <summary>
        /// Here and in the set methods below, the other sequence is enumerated under the lock, so a
        /// slow sequence stalls every other caller.
        /// </summary>
        public void ExceptWith(IEnumerable<T> other) { lock (m_set) m_set.ExceptWith(other); }

        public void IntersectWith(IEnumerable<T> other) { lock (m_set) m_set.IntersectWith(other); }

        public bool IsProperSubsetOf(IEnumerable<T> other) { lock (m_set) return m_set.IsProperSubsetOf(other); }

        public bool IsProperSupersetOf(IEnumerable<T> other) { lock (m_set) return m_set.IsProperSupersetOf(other); }

        public bool IsSubsetOf(IEnumerable<T> other) { lock (m_set) return m_set.IsSubsetOf(other); }

        public bool IsSupersetOf(IEnumerable<T> other) { lock (m_set) return m_set.IsSupersetOf(other); }

        public bool Overlaps(IEnumerable<T> other) { lock (m_set) return m_set.Overlaps(other); }

        public bool SetEquals(IEnumerable<T> other) { lock (m_set) return m_set.SetEquals(other); }

        public void SymmetricExceptWith(IEnumerable<T> other) { lock (m_set) m_set.SymmetricExceptWith(other); }

        public void UnionWith(IEnumerable<T> other) { lock (m_set) m_set.UnionWith(other); }

        public IEnumerator<T> GetEnumerator()
        {
            // The new List is filled under the lock, so the caller can enumerate while other
            // threads change the set.
            lock (m_set) return new List<T>(m_set).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
