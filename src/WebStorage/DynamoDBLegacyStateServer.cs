/*
 * Serves one session's storage by handing out DynamoDB-backed cells, dictionaries, sets and
 * persisted objects keyed by the session ID fixed at construction, and supplies that session's
 * long-poll message queue. The queue chosen depends on the DynamoDB config. Without SQS, an
 * in-process queue lives in a per-instance dictionary. With SQS, the queue name is kept in the
 * "LongPollQueueName" storage cell and backs either a CloudSql queue or an SQS queue.
 * SerializeMessageQueue and SetSerializedMessageQueue are paired: the first yields either the
 * in-process queue object or a name/URL string, and the second puts it back into the dictionary or
 * the cell.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;

using Web.Util;
using Obnevio.WebAccess.Common;
using Amazon.SQS;
using Amazon;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// This class supplies the legacy state server backed by DynamoDB to use with LongPolling.
    /// </summary>
    internal class DynamoDBLegacyStateServer : IStateServer
    {
        /// <summary>
        /// Holds either the caller's ID or, for "&lt;global&gt;", the shared global ID; every
        /// storage object created here is scoped to it.
        /// </summary>
        private string m_SessionID;
        /// <summary>
        /// Created lazily by InitQueues; it only ever holds the "LongPollMessageQueue" entry,
        /// matched case-insensitively.
        /// </summary>
        private ConcurrentDictionary<string, LongPollMessageQueue<LongPollMessage>> m_queues;

        public DynamoDBLegacyStateServer(string sessionID)
        {
            // The literal "<global>" maps to WebStorageUtil.GlobalSessionID, so all callers asking
            // for global state share one key space.
            if (sessionID == "<global>")
            {
                m_SessionID = WebStorageUtil.GlobalSessionID;
            }
            else
            {
                m_SessionID = sessionID;
            }
        }

        /// <summary>
        /// storageTech and storageType are not consulted; each call builds a fresh cell for this
        /// session and name.
        /// </summary>
        public IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new DynamoDBLegacyStorageCell<DataType>(m_SessionID, cellName);
        }

        public void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            new DynamoDBLegacyStorageCell<DataType>(m_SessionID, cellName).Write(data);
        }

        public IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new DynamoDBLegacyStorageDictionary<DataType>(m_SessionID, dictName, enforceConsistentRead);
        }

        public ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            return new DynamoDBLegacyStorageSet(m_SessionID, setName);
        }

        public IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            // Goes through WebStorageModule with the current HttpContext, passing a factory that
            // builds the DynamoDB-backed object for keyName when one is needed.
            return WebStorageModule.GetOrAddPersistedObject(HttpContext.Current, keyName, (unused) => new DynamoDBLegacyPersistedObject<DataType>(m_SessionID, keyName));
        }

        public void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Dynamo, WebStorageType storageType = WebStorageType.Persistent)
        {
            WebStorageModule.AddPersistedObject(HttpContext.Current, keyName, new DynamoDBLegacyPersistedObject<DataType>(m_SessionID, keyName, value));
        }

        private void InitQueues()
        {
            // Created on demand, so instances that take the SQS or CloudSql path never allocate
            // the dictionary.
            if (m_queues == null)
            {
                m_queues = new ConcurrentDictionary<string, LongPollMessageQueue<LongPollMessage>>(StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public IWebStorageQueue<LongPollMessage> GetLongPollMessageQueue()
        {
            WebStorageUtil.DynamoDBConfigOptions options = WebStorageUtil.GetDynamoDBConfigSettings();
            if (!options._useSQS)
            {
                InitQueues();
                // GetOrAdd keeps one LongPollMessageQueue per instance, so repeated calls wrap the
                // same underlying queue in new InProcMessageQueue wrappers.
                return new InProcMessageQueue<LongPollMessage>(m_queues.GetOrAdd("LongPollMessageQueue", _ => new LongPollMessageQueue<LongPollMessage>()));
            }

            AmazonSQSClient client = WebStorageUtil.GetSqsClient(options);
            IStorageCell<string> queueNameStorage = GetStorage<string>("LongPollQueueName");
            // A null or empty value means this session has no queue yet.
            string queueName = queueNameStorage.Read();
            if (CloudSqlMessageQueue.IsConfigured)
            {
                if (string.IsNullOrEmpty(queueName))
                {
                    // For CloudSql the stored value is a bare generated name of the form LongPoll-
                    // plus a GUID, persisted so later requests in the session find the same queue.
                    queueName = "LongPoll-" + Guid.NewGuid().ToString();
                    queueNameStorage.Write(queueName);
                }
                return new CloudSqlMessageQueue(queueName);
            }
            else
            {
                if (string.IsNullOrEmpty(queueName))
                {
                    // For SQS the queue is created now, and its returned URL, not the name, is
                    // what gets stored and later passed to AwsMessageQueue.
                    queueName = client.CreateQueue(new Amazon.SQS.Model.CreateQueueRequest { QueueName = "LongPoll-" + Guid.NewGuid().ToString() }).QueueUrl;
                    queueNameStorage.Write(queueName);
                }
                return new AwsMessageQueue<LongPollMessage>(client, queueName);
            }
        }

        public object SerializeMessageQueue(IWebStorageQueue<LongPollMessage> queue)
        {
            // The returned value is what SetSerializedMessageQueue expects: the
            // LongPollMessageQueue itself for in-process, otherwise a string.
            if (queue is InProcMessageQueue<LongPollMessage> inprocqueue)
            {
                return inprocqueue.longPoll;
            }
            else if (queue is AwsMessageQueue<LongPollMessage> sqsqueue)
            {
                return sqsqueue.queueUrl;
            }
            else if (queue is CloudSqlMessageQueue dbqueue)
            {
                return dbqueue.QueueName;
            }
            else
            {
                throw new ArgumentException("unknown queue type: " + queue.GetType().Name);
            }
        }

        public void CleanupQueues()
        {
            //don't need to do anything in this Cloud/DynamoDB implementation
        }

        public void SetSerializedMessageQueue(object serializedQueue)
        {
            // An in-process queue goes back under the same key that GetLongPollMessageQueue reads,
            // so its next call wraps this queue.
            if(serializedQueue is LongPollMessageQueue<LongPollMessage> inprocqueue)
            {
                InitQueues();
                m_queues["LongPollMessageQueue"] = inprocqueue;
                return;
            }

            // Anything else is cast to string (a queue URL or CloudSql name); a value of another
            // type throws InvalidCastException here.
            string queueName = (string)serializedQueue;

            IStorageCell<string> queueNameStorage = GetStorage<string>("LongPollQueueName");
            // Writing the cell means the next GetLongPollMessageQueue reuses this name instead of
            // creating a new queue.
            queueNameStorage.Write(queueName);
        }

        /// <summary>
        /// Deserializes object
        /// </summary>
        /// <typeparam name="DataType">Type of serialized object</typeparam>
        /// <param name="data">The blob that was stored</param>
        /// <returns>Returns the deserialized object</returns>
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
