/*
 * Gives one session a state server whose cells, dictionaries, sets and persisted objects are all
 * DynamoDB-backed, whatever tech or type the caller asks for. It also hands out the session's
 * long-poll message queue: an in-process queue, a cloud SQL queue or an SQS queue, chosen from
 * configuration. The queue name or URL is kept in the session cell "LongPollQueueName" so that
 * later calls reuse it. SQS queues have their last activity recorded in a global dictionary,
 * throttled by a static per-process ping map. SerializeMessageQueue and SetSerializedMessageQueue
 * turn a queue into a storable value and restore it.
 */
using Amazon.SQS;
using Amazon.SQS.Model;
using Obnevio.WebAccess.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

namespace Obnevio.WebAccess.WebStorage
{
  internal class DynamoDBStateServer : IStateServer
  {
    /// <summary>
    /// The literal "&lt;global&gt;" maps to the shared global session id; any other value is used
    /// unchanged.
    /// </summary>
    public DynamoDBStateServer(string sessionID)
    {
      if ("<global>" == sessionID)
        this.m_SessionID = WebStorageUtil.GlobalSessionID;
      else
        this.m_SessionID = sessionID;
    }

    /// <summary>
    /// storageTech and storageType are ignored, and each call builds a new cell object over the
    /// same session and name.
    /// </summary>
    public IStorageCell<DataType> GetStorage<DataType>(
      string cellName,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      return new DynamoDBStorageCell<DataType>(this.m_SessionID, cellName);
    }

    public void SetStorage<DataType>(
      string cellName,
      DataType data,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      new DynamoDBStorageCell<DataType>(this.m_SessionID, cellName).Write(data);
    }

    /// <summary>
    /// Only enforceConsistentRead reaches the dictionary; tech and type are ignored.
    /// </summary>
    public IDictionary<string, DataType> GetDictionary<DataType>(
      string dictName,
      bool enforceConsistentRead = true,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      return new DynamoDBStorageDictionary<DataType>(this.m_SessionID, dictName, enforceConsistentRead);
    }

    public ISet<string> GetSet(
      string setName,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      return new DynamoDBStorageSet(this.m_SessionID, setName);
    }

    public IPersistedObject<DataType> GetPersistedObject<DataType>(
      string keyName,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      // The object is cached per keyName through WebStorageModule on the current HttpContext, so
      // the factory runs only when that key is not yet present.
      return WebStorageModule.GetOrAddPersistedObject<DataType>(HttpContext.Current, keyName, unused => new DynamoDBPersistedObject<DataType>(this.m_SessionID, keyName));
    }

    public void AddPersistedObject<DataType>(
      string keyName,
      DataType value,
      WebStorageTech storageTech = WebStorageTech.Dynamo,
      WebStorageType storageType = WebStorageType.Persistent)
    {
      WebStorageModule.AddPersistedObject<DataType>(HttpContext.Current, keyName, new DynamoDBPersistedObject<DataType>(this.m_SessionID, keyName, value));
    }

    /// <summary>
    /// Creates the per-instance queue map once, keyed case-insensitively under the current culture;
    /// later calls keep the existing map.
    /// </summary>
    private void InitQueues()
    {
      if (this.m_queues != null)
        return;
      this.m_queues = new ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>>(StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Shared by all instances in the process; maps a session id to the UTC time of its last
    /// successful activity write.
    /// </summary>
    private static ConcurrentDictionary<string, DateTime> s_queuePingTimeDict = new ConcurrentDictionary<string, DateTime>();

    /// <summary>
    /// Stores JSON with LastActivity and QueueUrl under the session id in the global
    /// "LongPollSQSQueueDict", read without consistency. Exceptions are reported and swallowed, so
    /// a failed write leaves the old ping time and the next call tries again.
    /// </summary>
    private void UpdateQueueLastActivity(string sessionId, string queueUrl)
    {
      try
      {
        Dictionary<string, string> dictionary = new Dictionary<string, string>()
        {
          {
            "LastActivity",
            WebStorageUtil.GetCurrentTime().ToString()
          },
          {
            "QueueUrl",
            queueUrl
          }
        };
        new DynamoDBStorageDictionary<string>(WebStorageUtil.GlobalSessionID, "LongPollSQSQueueDict", false)[sessionId] = new JavaScriptSerializer().Serialize(dictionary);
        DynamoDBStateServer.s_queuePingTimeDict[sessionId] = DateTime.UtcNow;
      }
      catch (Exception ex)
      {
        StorageEvents.ExceptionOccurred(ex);
      }
    }

    private void PingQueueLastActivity(string sessionId, string queueUrl)
    {
      DateTime lastPing;
      // Throttle: a ping 3 minutes ago returns here, while one 6 minutes ago goes on to write.
      if (DynamoDBStateServer.s_queuePingTimeDict.TryGetValue(sessionId, out lastPing) && DateTime.UtcNow.Subtract(lastPing).TotalMinutes < 5.0)
        return;
      this.UpdateQueueLastActivity(this.m_SessionID, queueUrl);
      // Iterates a snapshot so entries can be removed during the loop; it drops sessions not
      // pinged for over 24 hours.
      foreach (KeyValuePair<string, DateTime> keyValuePair in DynamoDBStateServer.s_queuePingTimeDict.ToArray())
      {
        if (DateTime.UtcNow.Subtract(keyValuePair.Value).TotalHours > 24.0)
        {
          DateTime dateTime;
          DynamoDBStateServer.s_queuePingTimeDict.TryRemove(keyValuePair.Key, out dateTime);
        }
      }
    }

    public IWebStorageQueue<Web.Util.LongPollMessage> GetLongPollMessageQueue()
    {
      WebStorageUtil.DynamoDBConfigOptions settings = WebStorageUtil.GetDynamoDBConfigSettings();
      // Without SQS, the same in-memory queue stored under a fixed key is wrapped anew on each
      // call.
      if (!settings._useSQS)
      {
        this.InitQueues();
        return new Obnevio.WebAccess.Common.InProcMessageQueue<Web.Util.LongPollMessage>(this.m_queues.GetOrAdd("LongPollMessageQueue", unused => new Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>()));
      }
      AmazonSQSClient sqsClient = WebStorageUtil.GetSqsClient(settings);
      IStorageCell<string> storageCell = this.GetStorage<string>("LongPollQueueName");
      string queueUrl = storageCell.Read();
      // Built on every call as "LongPoll-" plus the local date, the safe session id and a GUID,
      // but used only when no name is stored yet.
      string queueName = "LongPoll-" + DateTime.Now.ToString("yyyyMMdd") + "_" + PersistentBase.SafeSessionId(this.m_SessionID) + "_" + Guid.NewGuid().ToString();
      // With cloud SQL configured, the stored value is this generated name rather than an SQS URL,
      // and no SQS queue is created or pinged.
      if (CloudSqlMessageQueue.IsConfigured)
      {
        if (string.IsNullOrEmpty(queueUrl))
        {
          queueUrl = queueName;
          StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: Session {0} gets queue url {1}", PersistentBase.SafeSessionId(this.m_SessionID), queueUrl));
          storageCell.Write(queueUrl);
        }
        return new CloudSqlMessageQueue(queueUrl);
      }
      // The first SQS use creates the queue and stores its URL so that later instances for the
      // session find it.
      if (string.IsNullOrEmpty(queueUrl))
      {
        queueUrl = sqsClient.CreateQueue(new CreateQueueRequest()
        {
          QueueName = queueName
        }).QueueUrl;
        StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: Session {0} gets queue url {1}", PersistentBase.SafeSessionId(this.m_SessionID), queueUrl));
        storageCell.Write(queueUrl);
      }
      // Runs on every call, but writes at most once per five minutes per session.
      this.PingQueueLastActivity(this.m_SessionID, queueUrl);
      return new Obnevio.WebAccess.Common.AwsMessageQueue<Web.Util.LongPollMessage>(sqsClient, queueUrl);
    }

    /// <summary>
    /// Returns the underlying in-process queue object, or a string URL or name; these are the forms
    /// SetSerializedMessageQueue accepts back.
    /// </summary>
    public object SerializeMessageQueue(IWebStorageQueue<Web.Util.LongPollMessage> queue)
    {
      if (queue is Obnevio.WebAccess.Common.InProcMessageQueue<Web.Util.LongPollMessage> inProcMessageQueue)
        return inProcMessageQueue.longPoll;
      if (queue is Obnevio.WebAccess.Common.AwsMessageQueue<Web.Util.LongPollMessage> messageQueue)
        return messageQueue.queueUrl;
      if (queue is CloudSqlMessageQueue cloudSqlMessageQueue)
        return cloudSqlMessageQueue.QueueName;
      throw new ArgumentException("unknown queue type: " + queue.GetType().Name);
    }

    /// <summary>
    /// Does nothing when SQS is off; the client is disposed and any delete failure is only
    /// reported.
    /// </summary>
    internal static void CleanupQueue(string queueUrl)
    {
      WebStorageUtil.DynamoDBConfigOptions settings = WebStorageUtil.GetDynamoDBConfigSettings();
      if (!settings._useSQS)
        return;
      try
      {
        using (AmazonSQSClient sqsClient = WebStorageUtil.GetSqsClient(settings))
        {
          StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: CleanupQueue deleting {0}", queueUrl));
          sqsClient.DeleteQueue(new DeleteQueueRequest()
          {
            QueueUrl = queueUrl
          });
        }
      }
      catch (Exception ex)
      {
        StorageEvents.ExceptionOccurred(ex);
      }
    }

    public void SetSerializedMessageQueue(object serializedQueue)
    {
      // Anything other than an in-process queue is cast to string, so another type throws
      // InvalidCastException; the string becomes the stored queue name.
      if (serializedQueue is Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage> longPollMessageQueue)
      {
        this.InitQueues();
        this.m_queues["LongPollMessageQueue"] = longPollMessageQueue;
      }
      else
        this.GetStorage<string>("LongPollQueueName").Write((string) serializedQueue);
    }

    /// <summary>
    /// Delegates to SerializationWrapper and uses no session state.
    /// </summary>
    public DataType Deserialize<DataType>(byte[] data)
    {
      return SerializationWrapper.Deserialize<DataType>(data);
    }

    public string SessionID => this.m_SessionID;

    private string m_SessionID;

    /// <summary>
    /// Stays null until InitQueues runs.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentDictionary<string, Web.Util.LongPollMessageQueue<Web.Util.LongPollMessage>> m_queues;
  }
}
