// Stand-in for the outside component Obnevio.StorageCenter: only the types and members that
// WebStorage calls, written from those calls. MemoryStorageCenter.cs holds the in-memory store.
using System;
using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    public enum StorageTech
    {
        Memory,
        Dynamo,
        Redis
    }

    public class PersistentStorageOptions
    {
        public string ApplicationName { get; set; }
        public string SessionID { get; set; }
        public TimeSpan TimeoutSpan { get; set; }
    }

    public interface IPersistedItem<T>
    {
        T Value { get; set; }
        void Persist(PersistentStorageOptions options);
    }

    public interface IReadonlyCache
    {
    }

    public interface IPersistentStorage
    {
        IPersistedItem<T> GetPersistedItem<T>(string key, string sortKey, PersistentStorageOptions options);
        IDictionary<string, T> GetPersistedDictionary<T>(string key, PersistentStorageOptions options);
        ISet<string> GetPersistedSet(string key, PersistentStorageOptions options);
    }

    public interface IStorageCenter
    {
        IReadonlyCache GetReadonlyCache(StorageTech tech, bool useScopedCache);
        IPersistentStorage GetPersistentStorage(StorageTech tech, bool useScopedCache);
    }
}
