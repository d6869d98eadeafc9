/*
 * Gives one session access to Redis-backed cells, dictionaries, sets and persisted objects, each
 * built with the session id fixed in the constructor. The static constructor opens a single
 * ConnectionMultiplexer from the configured host and shares its database through GetClient, which
 * the session and cleanup managers also use. Long-poll queues are tracked by a name stored in the
 * session's "LongPollQueueName" cell, with queue objects cached per process by name. CleanupQueues
 * drops a cached queue, and SerializeMessageQueue and SetSerializedMessageQueue turn a queue into
 * a transferable value and back.
 */
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Web.Util.Collections;

namespace Obnevio.WebAccess.WebStorage
{
    class RedisStateServer : IStateServer
    {
        private static ConnectionMultiplexer redisConnectionMultiplexer = null;
        private static IDatabase redisClient = null;
        private string m_SessionID;
        /// <summary>
        /// A process-wide cache of queue objects by queue name, shared by every instance; it is a
        /// plain Dictionary, so each access locks on the dictionary itself.
        /// </summary>
        private static Dictionary<string, Common.IWebStorageQueue<Web.Util.LongPollMessage>> s_activeQueues = new Dictionary<string, Common.IWebStorageQueue<Web.Util.LongPollMessage>>();
        /// <summary>
        /// Created lazily by InitQueues with case-insensitive keys; it holds an in-process queue
        /// handed to SetSerializedMessageQueue.
        /// </summary>
        private ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>> m_queues;

        static RedisStateServer()
        {
            // Runs once per process. If Connect throws, the type initializer fails and every later
            // use of RedisStateServer throws TypeInitializationException.
            redisConnectionMultiplexer = ConnectionMultiplexer.Connect(WebStorageUtil.GetRedisConfigSettings().Host);
            redisClient = redisConnectionMultiplexer.GetDatabase();

            ConnectionMultiplexer.SetFeatureFlag("preventthreadtheft", true);
        }

        public RedisStateServer(string sessionID)
        {
            // The literal "<global>" is mapped to WebStorageUtil.GlobalSessionID, so both
            // spellings reach the same storage.
            if (sessionID == "<global>")
            {
                m_SessionID = WebStorageUtil.GlobalSessionID;
            }
            else
            {
                m_SessionID = sessionID;
            }
        }

        public IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new RedisStorageCell<DataType>(this.m_SessionID, cellName);
        }

        public void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            RedisStorageCell<DataType> storageCell = new RedisStorageCell<DataType>(m_SessionID, cellName);
            storageCell.Write(data);
        }

        public IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new RedisStorageDictionary<DataType>(m_SessionID, dictName, enforceConsistentRead);
        }

        public ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new RedisStorageSet(m_SessionID, setName);
        }

        public IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            // The factory lambda ignores its argument and binds this instance's session id and
            // keyName; the current HTTP context is passed along.
            return WebStorageModule.GetOrAddPersistedObject<DataType>(System.Web.HttpContext.Current, keyName, unused => new RedisPersistedObject<DataType>(m_SessionID, keyName));
        }

        public void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Redis, WebStorageType storageType = WebStorageType.Persistent)
        {
            WebStorageModule.AddPersistedObject<DataType>(System.Web.HttpContext.Current, keyName, new RedisPersistedObject<DataType>(m_SessionID, keyName, value));
        }

        private void InitQueues()
        {
            if (this.m_queues == null)
            {
                m_queues = new ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>>(StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public Common.IWebStorageQueue<Web.Util.LongPollMessage> GetLongPollMessageQueue()
        {
            IStorageCell<string> queueNameCell = this.GetStorage<string>("LongPollQueueName");
            string queueName = queueNameCell.Read();
            if (String.IsNullOrEmpty(queueName))
            {
                // The new name has the form "LongPoll-<yyyy-MM-dd>-<new GUID>", so two sessions
                // never produce the same one.
                queueName = "LongPoll-" + DateTime.Now.ToString("yyyy-MM-dd") + "-" + Guid.NewGuid().ToString();
                // Stored only if no other request of the session stored a name first; the stored
                // name is read back, so all of the session's requests use the same queue.
                RedisStorageCell<string>.WriteBytes(m_SessionID, ((RedisStorageCell<string>)queueNameCell).Key, PersistentBase.Serialize(queueName), When.NotExists);
                queueName = queueNameCell.Read();
            }
            Common.IWebStorageQueue<Web.Util.LongPollMessage> queue;
            // The first request for a name creates a RedisMessageQueue on the shared multiplexer,
            // and later requests for that name in this process get the same object back.
            lock (s_activeQueues)
            {
                if (!s_activeQueues.TryGetValue(queueName, out queue))
                {
                    s_activeQueues[queueName] = (queue = new Common.RedisMessageQueue<Web.Util.LongPollMessage>(GetConnectionMultiplexer(), queueName));
                }
            }

            return queue;
        }

        /// <summary>
        /// Turns a queue into a value that SetSerializedMessageQueue can take back: the in-process
        /// queue's long-poll object, the AWS queue URL, or the SQL or Redis queue name. Any other
        /// type throws ArgumentException, and a null queue throws NullReferenceException at
        /// GetType.
        /// </summary>
        public object SerializeMessageQueue(Common.IWebStorageQueue<Web.Util.LongPollMessage> queue)
        {
            Common.InProcMessageQueue<Web.Util.LongPollMessage> inProcQueue = queue as Common.InProcMessageQueue<Web.Util.LongPollMessage>;
            if (inProcQueue != null)
            {
                return inProcQueue.longPoll;
            }

            Common.AwsMessageQueue<Web.Util.LongPollMessage> awsQueue = queue as Common.AwsMessageQueue<Web.Util.LongPollMessage>;
            if (awsQueue != null)
            {
                return awsQueue.queueUrl;
            }

            CloudSqlMessageQueue sqlQueue = queue as CloudSqlMessageQueue;
            if (sqlQueue != null)
            {
                return sqlQueue.QueueName;
            }

            Common.RedisMessageQueue<Web.Util.LongPollMessage> redisQueue = queue as Common.RedisMessageQueue<Web.Util.LongPollMessage>;
            if (redisQueue != null)
            {
                return redisQueue.queueName;
            }

            throw new ArgumentException("unknown queue type: " + queue.GetType().Name);
        }

        /// <summary>
        /// Removes the session's queue from the process cache and, if it is a Redis queue cached in
        /// this process, cleans it up. The LongPollQueueName cell is left in place.
        /// </summary>
        public void CleanupQueues()
        {
            string queueName = this.GetStorage<string>("LongPollQueueName").Read();
            if (!String.IsNullOrEmpty(queueName))
            {
                Common.IWebStorageQueue<Web.Util.LongPollMessage> queue;
                lock (s_activeQueues)
                {
                    if (s_activeQueues.TryGetValue(queueName, out queue))
                    {
                        s_activeQueues.Remove(queueName);
                    }
                }

                Common.RedisMessageQueue<Web.Util.LongPollMessage> redisQueue = queue as Common.RedisMessageQueue<Web.Util.LongPollMessage>;
                if (redisQueue != null)
                {
                    redisQueue.Cleanup();
                }
            }
        }

        /// <summary>
        /// An in-process queue object is kept in m_queues. Any other value is cast to string, so a
        /// non-string throws InvalidCastException, and it is written as the session's queue name
        /// for the next GetLongPollMessageQueue call.
        /// </summary>
        public void SetSerializedMessageQueue(object serializedQueue)
        {
            Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage> longPollMessageQueue = serializedQueue as Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>;
            if (longPollMessageQueue != null)
            {
                InitQueues();
                m_queues["LongPollMessageQueue"] = longPollMessageQueue;

                return;
            }

            string queueName = (string)serializedQueue;
            this.GetStorage<string>("LongPollQueueName").Write(queueName);
        }

        public static ConnectionMultiplexer GetConnectionMultiplexer()
        {
            return redisConnectionMultiplexer;
        }

        /// <summary>
        /// Returns the database opened in the static constructor, shared by every caller in the
        /// process.
        /// </summary>
        public static IDatabase GetClient()
        {
            return redisClient;
        }

        public string SessionID
        {
            get { return m_SessionID; }
        }

        public DataType Deserialize<DataType>(byte[] data)
        {
            return SerializationWrapper.Deserialize<DataType>(data);
        }
    }
}
