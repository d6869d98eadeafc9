// Stand-in for the outside component Obnevio.StorageCenter: one process-local store per
// StorageTech, whatever the tech names. Items are read when fetched and written on Persist.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    public class MemoryStorageCenter : IStorageCenter
    {
        private readonly ConcurrentDictionary<StorageTech, MemoryPersistentStorage> storages = new ConcurrentDictionary<StorageTech, MemoryPersistentStorage>();

        public IReadonlyCache GetReadonlyCache(StorageTech tech, bool useScopedCache)
        {
            return new MemoryReadonlyCache();
        }

        public IPersistentStorage GetPersistentStorage(StorageTech tech, bool useScopedCache)
        {
            return storages.GetOrAdd(tech, _ => new MemoryPersistentStorage());
        }
    }

    public class MemoryReadonlyCache : IReadonlyCache
    {
    }

    public class MemoryPersistentStorage : IPersistentStorage
    {
        private readonly ConcurrentDictionary<string, object> items = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, object> dictionaries = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, ISet<string>> sets = new ConcurrentDictionary<string, ISet<string>>();

        public IPersistedItem<T> GetPersistedItem<T>(string key, string sortKey, PersistentStorageOptions options)
        {
            string itemKey = key + "|" + sortKey;
            object stored;
            var item = new MemoryPersistedItem<T>(items, itemKey);
            if (items.TryGetValue(itemKey, out stored) && stored is T)
                item.Value = (T)stored;
            return item;
        }

        public IDictionary<string, T> GetPersistedDictionary<T>(string key, PersistentStorageOptions options)
        {
            return (IDictionary<string, T>)dictionaries.GetOrAdd(key, _ => new ConcurrentDictionary<string, T>());
        }

        public ISet<string> GetPersistedSet(string key, PersistentStorageOptions options)
        {
            return sets.GetOrAdd(key, _ => new HashSet<string>());
        }
    }

    public class MemoryPersistedItem<T> : IPersistedItem<T>
    {
        private readonly ConcurrentDictionary<string, object> items;
        private readonly string itemKey;

        public MemoryPersistedItem(ConcurrentDictionary<string, object> items, string itemKey)
        {
            this.items = items;
            this.itemKey = itemKey;
        }

        public T Value { get; set; }

        public void Persist(PersistentStorageOptions options)
        {
            items[itemKey] = Value;
        }
    }
}
