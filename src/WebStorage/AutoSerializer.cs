/*
 * Collects SerializationItem objects and, on Dispose, calls Serialize on each in the order added,
 * but only if Commit was called first. Without Commit the items are dropped unserialized.
 */
namespace Obnevio.WebAccess.WebStorage
{
    using System;
    using System.Collections.Generic;

    public abstract class SerializationItem
    {
        public abstract void Serialize();
    }

    /// <summary>
    /// Automatic serialization...doesn't update expiration. Should be on the way out.
    /// </summary>
    public class AutoSerializer : IDisposable
    {
        List<SerializationItem> m_items = new List<SerializationItem>();

        bool m_commit = false;

        public void AddItem(SerializationItem item)
        {
            m_items.Add(item);
        }

        public void Commit()
        {
            m_commit = true;
        }

        public void Dispose()
        {
            // If Dispose runs with no prior Commit, as when a using block exits through an
            // exception, nothing is written.
            if (m_commit)
            {
                foreach (SerializationItem item in m_items)
                {
                    item.Serialize();
                }
            }
        }
    }
}
