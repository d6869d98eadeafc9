/*
 * Implements IStateServer over SQL storage for one session, with each getter creating a new
 * SQL-backed cell, dictionary, set or persisted object bound to the session ID given at
 * construction. Persisted objects are handed to WebStorageModule together with
 * HttpContext.Current. The long-poll message queue lives in a dictionary whose session can be
 * redirected by the "LongPollQueueSession" cell. Serializing the queue therefore yields just that
 * session ID string, and restoring it writes the ID back to the cell.
 */
using System.Collections.Generic;
using System.Web;
using Obnevio.WebAccess.Common;
using Web.Util;

namespace Obnevio.WebAccess.WebStorage
{
    internal class SqlStateServer : IStateServer
    {
        private string m_SessionID;

        public SqlStateServer(string sessionID)
        {
            m_SessionID = sessionID;
        }

        public IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Sql, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new SqlStorageCell<DataType>(m_SessionID, cellName);
        }

        public void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Sql, WebStorageType storageType = WebStorageType.Persistent)
        {
            var storageCell = new SqlStorageCell<DataType>(m_SessionID, cellName);
            // Writes at once through a new cell; no cell object is kept between calls.
            storageCell.Write(data);
        }

        public IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Sql , WebStorageType storageType = WebStorageType.Persistent)
        {
            return new SqlStorageDictionary<DataType>(m_SessionID, dictName);
        }

        public ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Sql, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new SqlStorageSet(m_SessionID, setName);
        }

        public IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Sql, WebStorageType storageType = WebStorageType.Persistent)
        {
            // Gives WebStorageModule the current HttpContext, the key and a factory that builds a
            // SqlPersistedObject for this session and key.
            return WebStorageModule.GetOrAddPersistedObject<DataType>(
                HttpContext.Current,
                keyName,
                (unused) => new SqlPersistedObject<DataType>(m_SessionID, keyName)
            );
        }

        public void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Sql, WebStorageType storageType = WebStorageType.Persistent)
        {
            WebStorageModule.AddPersistedObject<DataType>(
                HttpContext.Current,
                keyName,
                new SqlPersistedObject<DataType>(m_SessionID, keyName, value)
            );
        }

        public IWebStorageQueue<LongPollMessage> GetLongPollMessageQueue()
        {
            // A null cell value means no redirect, so the queue uses this server's own session.
            string longPollSessionID = GetStorage<string>("LongPollQueueSession").Read();
            if (longPollSessionID == null)
                longPollSessionID = m_SessionID;

            // Return a message queue taking into account if we have shifted to a different session according to the LongPollQueueSession
            return new SqlMessageQueue<LongPollMessage>(new SqlStorageDictionary<LongPollMessage>(longPollSessionID, "LongPollQueueDictionary"));
        }

        /// <summary>
        /// The serialized form is only the session ID that backs the queue, resolved the same way
        /// as in GetLongPollMessageQueue, with null meaning this server's own session.
        /// </summary>
        public object SerializeMessageQueue(IWebStorageQueue<LongPollMessage> queue)
        {
            string longPollSessionID = GetStorage<string>("LongPollQueueSession").Read();
            if (longPollSessionID == null) // If the session ID is null, it's the default, which is the session in the cookie
                longPollSessionID = m_SessionID;
            return longPollSessionID;
        }

        public void SetSerializedMessageQueue(object serializedQueue)
        {
            // Restoring writes that session ID into the cell, so the next GetLongPollMessageQueue
            // reads that session's dictionary; an argument that is not a string fails the cast
            // with InvalidCastException.
            var sessionID = (string)serializedQueue;
            GetStorage<string>("LongPollQueueSession").Write(sessionID);
        }

        public DataType Deserialize<DataType>(byte[] data)
        {
            return SerializationWrapper.Deserialize<DataType>(data);
        }

        public string SessionID
        {
            get
            {
                return m_SessionID;
            }
        }
    }
}
