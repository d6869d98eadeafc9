/*
 * Holds one request's or one worker thread's persistable objects under case-insensitive keys and
 * persists them all when Save is called. WebStorageModule creates one per request or worker thread
 * and calls Save when that scope ends.
 */
namespace Obnevio.WebAccess.WebStorage
{
    using System;
    using System.Collections.Concurrent;

    public class PersistableCollection
    {
        private ConcurrentDictionary<string, IPersistable> toSave = new ConcurrentDictionary<string, IPersistable>(StringComparer.CurrentCultureIgnoreCase);

        public IPersistable GetOrAdd(string key, Func<string, IPersistable> factory)
        {
            // Under contention the factory may run more than once, but only one result is stored
            // and returned for the key.
            return this.toSave.GetOrAdd(key, factory);
        }

        public void Add(string key, IPersistable obj)
        {
            // Overwrites any object already stored under the key, so only the last one added for a
            // name gets persisted.
            this.toSave[key] = obj;
        }

        public void Save()
        {
            foreach (var key in this.toSave.Keys)
            {
                IPersistable persistable;
                if (this.toSave.TryGetValue(key, out persistable))
                {
                    persistable.Persist();
                }
            }
        }
    }
}
