/*
 * Serves session state from StorageCenter persistent stores, one per configured storage tech,
 * under the session ID fixed in the constructor. Each accessor maps the requested WebStorageTech
 * to a store and builds keys from the session and a name through WebStorageUtil. SetStorage writes
 * at once, whereas AddPersistedObject and GetPersistedObject hand objects to WebStorageModule,
 * which saves them when the request or registered worker thread ends. One long-poll message queue
 * is kept in memory per instance and can be read out and replaced as an object.
 */
namespace Obnevio.WebAccess.WebStorage
{
    using System.Linq;

    public class StorageCenterStateServer : IStateServer
    {
        private readonly System.Collections.Generic.Dictionary<Obnevio.StorageCenter.StorageTech, Obnevio.StorageCenter.IReadonlyCache> readonlyCaches;

        /// <summary>
        /// Every data accessor looks up its store here, so asking for a tech absent from
        /// options.PersistentStorageTech throws KeyNotFoundException.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Obnevio.StorageCenter.StorageTech, Obnevio.StorageCenter.IPersistentStorage> persistentStorages;

        /// <summary>
        /// Target of WebStorageTech.Default; stays at the enum's default value when no persistent
        /// tech is configured.
        /// </summary>
        private Obnevio.StorageCenter.StorageTech defaultStorageTech;

        private string m_SessionID;

        public StorageCenterStateServer(Obnevio.StorageCenter.IStorageCenter storageCenter, StorageOptions options)
        {
            // The literal "<global>" selects the shared global session ID instead of a per-user
            // one.
            if (options.SessionID == "<global>")
            {
                this.m_SessionID = WebStorageUtil.GlobalSessionID;
            }
            else
            {
                this.m_SessionID = options.SessionID;
            }

            // ToDictionary throws ArgumentException if a tech is listed twice, so each list must
            // hold distinct values.
            this.readonlyCaches = options.ReadonlyCacheTech.ToDictionary(x => x, x => storageCenter.GetReadonlyCache(x, options.UseScopedCache));
            this.persistentStorages = options.PersistentStorageTech.ToDictionary(x => x, x => storageCenter.GetPersistentStorage(x, options.UseScopedCache));

            if (persistentStorages.Count > 0)
            {
                // Whichever key the dictionary enumerates first becomes the tech that Default
                // resolves to.
                this.defaultStorageTech = persistentStorages.Keys.First();
            }
        }

        /// <summary>
        /// Maps the web-layer enum one-to-one onto the StorageCenter enum; for Default it returns
        /// the passed default, so with Redis as defaultStorageTech a Default request resolves to
        /// Redis.
        /// </summary>
        private Obnevio.StorageCenter.StorageTech MapStorageTech(WebStorageTech storageTech, Obnevio.StorageCenter.StorageTech defaultStorageTech)
        {
            switch (storageTech)
            {
                case WebStorageTech.Dynamo:
                    return Obnevio.StorageCenter.StorageTech.Dynamo;
                case WebStorageTech.Memory:
                    return Obnevio.StorageCenter.StorageTech.Memory;
                case WebStorageTech.Redis:
                    return Obnevio.StorageCenter.StorageTech.Redis;
                case WebStorageTech.Default:
                    return defaultStorageTech;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(storageTech));
            }
        }

        public string SessionID
        {
            get
            {
                return m_SessionID;
            }
        }

        /// <summary>
        /// The item is only wrapped and registered here, not written. WebStorageModule saves it
        /// when the request or worker thread ends, and drops it when neither a request context nor
        /// a registered worker thread exists.
        /// </summary>
        public void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = MapStorageTech(storageTech, defaultStorageTech);
            var serverStore = persistentStorages[serverTech];

            // All named objects of a session share one object key and differ only by the sort key
            // built from the name and 1.
            var item = serverStore.GetPersistedItem<DataType>(WebStorageUtil.GetObjectKey(this.SessionID), WebStorageUtil.GetObjectSortKey(keyName, 1), new Obnevio.StorageCenter.PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = this.SessionID,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            });

            // HttpContext.Current is null off request threads, which routes the object to the
            // current worker thread's collection.
            WebStorageModule.AddPersistedObject(System.Web.HttpContext.Current, keyName, new StorageCenterPersistedObject<DataType>(SessionID, value, item));
        }

        public System.Collections.Generic.IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = MapStorageTech(storageTech, defaultStorageTech);
            var serverStore = persistentStorages[serverTech];

            // The key combines dictName with the session ID, so the same name in two sessions
            // yields separate dictionaries.
            return serverStore.GetPersistedDictionary<DataType>(WebStorageUtil.GetDictionaryKey(dictName, this.SessionID), new Obnevio.StorageCenter.PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = this.SessionID,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            });
        }

        public IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = this.MapStorageTech(storageTech, this.defaultStorageTech);

            // The object is cached under keyName alone. Repeated calls within one request return
            // the same instance, and a later call with another storageTech gets the one cached
            // first. Outside a request or worker thread, the factory runs on every call.
            return WebStorageModule.GetOrAddPersistedObject<DataType>(System.Web.HttpContext.Current, keyName, _ =>
            {
                var item = this.persistentStorages[serverTech].GetPersistedItem<DataType>(WebStorageUtil.GetObjectKey(this.SessionID), WebStorageUtil.GetObjectSortKey(keyName, 1), new Obnevio.StorageCenter.PersistentStorageOptions());
                return new StorageCenterPersistedObject<DataType>(this.SessionID, item);
            });
        }

        public System.Collections.Generic.ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = MapStorageTech(storageTech, defaultStorageTech);
            var serverStore = persistentStorages[serverTech];

            // The set key combines setName with the session ID, like the dictionary key.
            return serverStore.GetPersistedSet(WebStorageUtil.GetSetKey(setName, SessionID), new Obnevio.StorageCenter.PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = this.SessionID,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            });
        }

        public IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = MapStorageTech(storageTech, defaultStorageTech);
            var serverStore = persistentStorages[serverTech];

            // Reads the same item slot that AddPersistedObject and SetStorage use for this name,
            // but unlike AddPersistedObject it does not register the returned cell with
            // WebStorageModule.
            var item = serverStore.GetPersistedItem<DataType>(WebStorageUtil.GetObjectKey(SessionID), WebStorageUtil.GetObjectSortKey(cellName, 1), new Obnevio.StorageCenter.PersistentStorageOptions());
            return new StorageCenterStorageCell<DataType>(SessionID, cellName, item);
        }

        public void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent)
        {
            var serverTech = MapStorageTech(storageTech, defaultStorageTech);
            var serverStore = persistentStorages[serverTech];

            var cell = serverStore.GetPersistedItem<DataType>(WebStorageUtil.GetObjectKey(this.SessionID), WebStorageUtil.GetObjectSortKey(cellName, 1), new Obnevio.StorageCenter.PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = this.SessionID,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            });

            // The value is set and persisted immediately, not deferred to the end of the request.
            cell.Value = data;

            cell.Persist(new Obnevio.StorageCenter.PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = this.SessionID,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            });
        }

        /// <summary>
        /// Only one key is ever used, so this holds at most one queue per state-server instance.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>> queues = new System.Collections.Concurrent.ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>>();

        /// <summary>
        /// The queue lives in this process on this instance, as the DynamoDB servers keep it
        /// without SQS.
        /// </summary>
        public Common.IWebStorageQueue<Web.Util.LongPollMessage> GetLongPollMessageQueue()
        {
            // GetOrAdd makes every wrapper returned by this instance share the same underlying
            // queue, though each call creates a new wrapper.
            return new Common.InProcMessageQueue<Web.Util.LongPollMessage>(this.queues.GetOrAdd("LongPollMessageQueue", unused => new Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>()));
        }

        public object SerializeMessageQueue(Common.IWebStorageQueue<Web.Util.LongPollMessage> queue)
        {
            // The cast throws InvalidCastException for a queue of any other implementation.
            return ((Common.InProcMessageQueue<Web.Util.LongPollMessage>)queue).longPoll;
        }

        public void SetSerializedMessageQueue(object serializedQueue)
        {
            // Replaces the stored queue, so wrappers handed out afterwards wrap the restored one.
            // Any object that is not a LongPollMessageQueue throws InvalidCastException.
            this.queues["LongPollMessageQueue"] = (Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>)serializedQueue;
        }

        public DataType Deserialize<DataType>(byte[] data)
        {
            return SerializationWrapper.Deserialize<DataType>(data);
        }
    }
}
