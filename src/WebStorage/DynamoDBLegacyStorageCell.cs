using Amazon.DynamoDBv2.DocumentModel;
using System;

namespace Obnevio.WebAccess.WebStorage
{
  /// <summary> 
  /// DynamoDB Legacy implementation of a database-backed storage cell, for storing values that can be accessed from any web server in an Amazon AWS web server farm.
  ///</summary>
  /// <typeparam name="DataType"> The data type to save in this cell.  This type must be serializable.</typeparam>
  internal class DynamoDBLegacyStorageCell<DataType> : PersistentBase, IStorageCell<DataType>
  {
    /// <summary>
    /// Lower-cased at construction, so cell names differing only in case share one stored item.
    /// </summary>
    protected string m_Name;

    protected string m_SessionID;

    /// <summary>
    /// Serialized bytes from the last Read or Write on this instance; null until then, an empty
    /// array after a null value. Write compares against it to skip saving unchanged data.
    /// </summary>
    protected byte[] m_lastVal;

    /// <summary>
    /// Initialization routine which accepts a name and session ID.  Any cells in scalability storage scenarios which are created for the same sessionID can access a common shared storage space, allowing for scalability in a server farm.
    /// </summary>
    /// <param name="sessionID">Session identify shared across all web servers.</param>
    /// <param name="name">Name of the storage cell to create.</param>
    public DynamoDBLegacyStorageCell(string sessionID, string name)
    {
      m_Name = name.ToLower();
      m_SessionID = sessionID;
    }

    public string Name
    {
      get { return m_Name; }
    }

    /// <summary>
    /// Returns the current stored value of this cell.
    /// </summary>
    public DataType Read()
    {
      try
      {
        // Each key is the session ID plus "application:name"; extra chunks append "_2", "_3" and
        // so on to that name.
        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Objects)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(m_SessionID);
            GetItemOperationConfig getConfig = new GetItemOperationConfig()
            {
              ConsistentRead = true,
              AttributesToGet = new System.Collections.Generic.List<string>() { "ObjKey", "ObjValue", "ValueCount" },
            };

            // Consistent read, so a value just written by another server in the farm is seen here.
            Document readDocument = table.GetTable().GetItem(m_SessionID, WebStorageUtil.GetApplicationName() + ":" + m_Name, getConfig);

            DynamoDBEntry entry;
            if (readDocument == null || !readDocument.TryGetValue("ObjValue", out entry))
            {
              logger.AddMessage(logger.GetStorageMessage("Empty"));
              return default(DataType);
            }

            // handle large values

            int chunkCount = 1;
            DynamoDBEntry chunkCountEntry;
            if (readDocument.TryGetValue("ValueCount", out chunkCountEntry))
            {
              // ValueCount is written on every chunk; when it is absent the value is read as a
              // single item.
              chunkCount = (int)chunkCountEntry;
            }

            // combine the values into a single value for deserialization.

            byte[] valAsByteArray = (byte[])entry;
            if (chunkCount > 1)
            {
              // retrieved first already.

              var valueParts = new System.Collections.Generic.List<byte[]>();
              valueParts.Add(valAsByteArray);

              // Chunks are fetched in order from 2 upward. A missing chunk is skipped rather than
              // failing, so the joined bytes come out shorter.
              for (int i = 2; i <= chunkCount; i++)
              {
                Document doc = table.GetTable().GetItem(m_SessionID, WebStorageUtil.GetApplicationName() + ":" + m_Name + "_" + i.ToString(), getConfig);
                DynamoDBEntry valueEntry;
                if (doc != null && doc.TryGetValue("ObjValue", out valueEntry))
                {
                  valueParts.Add((byte[])valueEntry);
                }

              }

              // Total length is summed first so the joined array is allocated once. For example,
              // chunks of 400, 400 and 123 bytes give 923 bytes.
              long length = 0;
              foreach (var value in valueParts)
              {
                length += value.Length;
              }
              byte[] byteValues = new byte[length];
              long index = 0;
              foreach (var value in valueParts)
              {
                value.CopyTo(byteValues, index);
                index += value.Length;
              }

              valAsByteArray = byteValues;
            }

            logger.AddMessage(logger.GetStorageMessage("Retrieved {0} b", (valAsByteArray == null ? 0 : valAsByteArray.Length)));

            // Stored even when deserialization then throws, so a later Write compares against
            // these bytes.
            m_lastVal = valAsByteArray;
            if (m_lastVal == null)
            {
              m_lastVal = new byte[0];
            }

            return SerializationWrapper.Deserialize<DataType>(valAsByteArray);
          }
        }
      }
      catch (Exception ex)
      {
        StorageEvents.ExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// Write an item to the store.
    /// </summary>
    /// <param name="data">The data item to write.</param>
    public void Write(DataType data)
    {
      try
      {
        byte[] newVal = Serialize(data);

        int oldLength = m_lastVal == null ? 0 : m_lastVal.Length;

        // A fresh instance with no prior Read always writes, because there is nothing to compare
        // against.
        if (m_lastVal != null && !ArraysDiffer(m_lastVal, newVal))
        {
          StorageEvents.MessageOccurred(LogLevel.Debug, GetStorageMessage("No change ({0} b), not saving.", oldLength));
          return;
        }

        System.Collections.Generic.List<byte[]> valueChunks = new System.Collections.Generic.List<byte[]>();
        // A value below MAX_ITEM_SIZE is stored whole; otherwise it is cut into chunks of at most
        // MAX_ITEM_SIZE. For example, with a limit of 400, 1000 bytes split into 400, 400 and 200.
        if (newVal == null || newVal.Length < MAX_ITEM_SIZE)
        {
          valueChunks.Add(newVal);
        }
        else
        {
          int index = 0;
          while (index < newVal.Length)
          {
            byte[] chunk = new byte[Math.Min(newVal.Length - index, MAX_ITEM_SIZE)];
            Array.Copy(newVal, index, chunk, 0, chunk.Length);
            valueChunks.Add(chunk);

            index += chunk.Length;
          }
        }

        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Objects)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(m_SessionID);

            // Chunk 1 keeps the plain key so Read finds it first; every chunk carries the total
            // count.
            for (int i = 1; i <= valueChunks.Count; i++)
            {
              Document item = new Document();
              item["SessionId"] = m_SessionID;
              if (i == 1)
              {
                item["ObjKey"] = WebStorageUtil.GetApplicationName() + ":" + m_Name;
              }
              else
              {
                item["ObjKey"] = WebStorageUtil.GetApplicationName() + ":" + m_Name + "_" + i.ToString();
              }
              item["Application"] = WebStorageUtil.GetApplicationName();
              item["ValueCount"] = valueChunks.Count;
              item["Expiration"] = WebStorageUtil.GetItemExpiration();
              item["Created"] = DateTime.UtcNow;

              int byteCount = 0;
              // A null value writes a null ObjValue, and Read then returns the default value.
              if (data == null)
              {
                item["ObjValue"] = null;
              }
              else
              {
                byteCount = valueChunks[i - 1] == null ? 0 : valueChunks[i - 1].Length;
                item["ObjValue"] = valueChunks[i - 1];
              }
              logger.AddMessage(logger.GetStorageMessage("Writing {0} b (was {1} b)", byteCount, oldLength));

              // Chunks are put one by one, so a failure partway leaves earlier chunks already
              // stored.
              table.GetTable().PutItem(item);
            }

            // Updated only after every chunk has been written, so a failed write is retried in
            // full next time.
            m_lastVal = newVal;
            if (m_lastVal == null)
            {
              m_lastVal = new byte[0];
            }
          }
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }
  }
}
