/*
 * Declares the contracts for per-session storage: objects that can be persisted and reloaded,
 * callbacks for session lifecycle events, and the state server that hands out storage cells,
 * dictionaries, sets, persisted objects and the long-poll message queue. A state server exposes
 * the session id it serves. Each of its storage accessors lets the caller pick a storage
 * technology and a storage type.
 */
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
    public interface IPersistable
    {
        void Persist();

        string SessionID { get; }
    }

    /// <summary>
    /// Typed persisted value; IStateServer.GetPersistedObject returns one of these for a key name.
    /// </summary>
    public interface IPersistedObject<DataType> : IPersistable
    {
        DataType Value { get; set; }
        void Load();
    }

    /// <summary>
    /// WebStorageUtil creates the implementation from the SerializerType setting and hands it to
    /// the session manager it builds; session connection data passes through here as byte arrays.
    /// </summary>
    public interface IWebStorageSessionEvents
    {
        byte[] GetSerializedRepositoryConnections(string sessionId);

        void LogoutSerializedSessions(byte[] serializedSessionObjects);
        void LogoutExpiredSession(string sessionId);

        void SessionEnded(string sessionId);

        System.Collections.Generic.List<string> PopAbandonedSessions();
    }

    /// <summary>
    /// Obtained from WebStorageUtil.GetWebStorage for one session id; each accessor defaults to
    /// WebStorageTech.Default and WebStorageType.Persistent.
    /// </summary>
    public interface IStateServer
    {
        IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);
        void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);

        /// <summary>
        /// enforceConsistentRead defaults to true.
        /// </summary>
        IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);

        ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);

        IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);

        void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Default, WebStorageType storageType = WebStorageType.Persistent);

        string SessionID { get; }

        Common.IWebStorageQueue<Web.Util.LongPollMessage> GetLongPollMessageQueue();
        object SerializeMessageQueue(Common.IWebStorageQueue<Web.Util.LongPollMessage> queue);
        void SetSerializedMessageQueue(object serializedQueue);

        DataType Deserialize<DataType>(byte[] data);
    }
}
