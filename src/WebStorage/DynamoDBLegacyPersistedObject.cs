/*
 * Stores one serialized value per session and key in the Objects table, splitting values too large
 * for one item into numbered chunk items and joining them again on read. Load reads the first
 * item, takes the chunk count from its ValueCount and fetches the remaining chunks. Persist
 * serializes Value, skips the write when the bytes equal those last loaded or saved, and otherwise
 * writes every chunk. Both keep m_lastVal as the baseline for that comparison, and both report
 * failures through StorageEvents before rethrowing.
 */
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccess.WebStorage
{
    internal class DynamoDBLegacyPersistedObject<DataType>: PersistentBase, IPersistedObject<DataType>
    {
        private string m_sessionId;
        /// <summary>
        /// Application name, a colon, then the lowercased key, so "Cart" and "cart" name the same
        /// item; together with the session ID it forms the item key.
        /// </summary>
        private string m_key;

        /// <summary>
        /// Bytes last read or written, null until the first Load or Persist; Persist compares
        /// against it to avoid rewriting an unchanged value.
        /// </summary>
        private byte[] m_lastVal;

        /// <summary>
        /// Reads from the table at once, so constructing this object makes a request and can throw.
        /// </summary>
        public DynamoDBLegacyPersistedObject(string sessionId, string key)
        {
            m_sessionId = sessionId;
            m_key = WebStorageUtil.GetApplicationName() + ":" + key.ToLower();
            this.Load();
        }

        /// <summary>
        /// Sets Value without reading or writing; m_lastVal stays null, so the first Persist always
        /// writes.
        /// </summary>
        public DynamoDBLegacyPersistedObject(string sessionId, string key, DataType value)
        {
            m_sessionId = sessionId;
            m_key = WebStorageUtil.GetApplicationName() + ":" + key.ToLower();
            this.Value = value;
        }

        #region Public Properties and methods
        public string SessionID
        {
            get { return m_sessionId; }
        }

        /// <summary>
        /// The value of the object. Can be any type that it serializable.
        /// </summary>
        public DataType Value { get; set; }
        #endregion

        public void Load()
        {
            try
            {
                using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Objects)))
                {
                    using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        logger.SetSessionId(this.SessionID);

                        GetItemOperationConfig config = new GetItemOperationConfig();
                        // A consistent read returns the latest stored item, including chunks just
                        // written by Persist.
                        config.ConsistentRead = true;
                        config.AttributesToGet = new List<string>() { "ObjKey", "ObjValue", "ValueCount" };

                        int totalResultSize = 0;

                        // The session ID is the hash key and m_key the range key, matching the
                        // SessionId and ObjKey attributes Persist writes.
                        Document dbDoc = conn.GetTable().GetItem(m_sessionId, m_key, config);
                        // A missing item, or one without ObjValue, yields the default value;
                        // m_lastVal is not set from it in this branch.
                        if (dbDoc == null || !dbDoc.ContainsKey("ObjValue"))
                        {
                            Value = default(DataType);
                        }
                        else
                        {
                            // An item without ValueCount is read as a single chunk.
                            int numItems = 1;
                            if (dbDoc.TryGetValue("ValueCount", out var numItemsObj)) numItems = (int)numItemsObj;
                            byte[] binaryRet = (byte[])dbDoc["ObjValue"];

                            if (numItems > 1)
                            {
                                List<byte[]> resultList = new List<byte[]>();
                                resultList.Add(binaryRet);

                                // Chunks 2 to n sit under the key plus "_" and the index; with
                                // ValueCount 3 the reads are m_key, m_key_2 and m_key_3. A chunk
                                // whose item is absent or lacks ObjValue is left out of the join.
                                for (int i = 2; i <= numItems; i++)
                                {
                                    // GetItem returns null for a missing chunk item.
                                    Document chunkDoc = conn.GetTable().GetItem(m_sessionId, m_key + "_" + i.ToString(), config);
                                    if (chunkDoc != null && chunkDoc.TryGetValue("ObjValue", out var val))
                                    {
                                        resultList.Add((byte[])val);
                                    }
                                }

                                // The total length is summed first so the whole value fits in one
                                // array.
                                long size = 0;
                                foreach (byte[] item in resultList)
                                {
                                    size += item.Length;
                                }

                                var allData = new byte[size];

                                long workingOffset = 0;
                                // Chunks are copied in index order; lengths 10, 10 and 5 land at
                                // offsets 0, 10 and 20 of a 25-byte array.
                                foreach (byte[] item in resultList)
                                {
                                    item.CopyTo(allData, workingOffset);
                                    workingOffset += item.Length;
                                }

                                binaryRet = allData;
                            }

                            m_lastVal = binaryRet;
                            // Used only for the log line below.
                            totalResultSize = m_lastVal != null ? m_lastVal.Length : 0;

                            Value = SerializationWrapper.Deserialize<DataType>(m_lastVal);
                        }


                        // we can't leave this null else we get NREs when passing to serializer.
                        if (m_lastVal == null)
                        {
                            m_lastVal = new byte[] { };
                        }

                        logger.AddMessage(logger.GetStorageMessage("Key: {0}, retrieved {1} b", SanitizeString(this.SessionID, m_key), totalResultSize));
                    }
                }
            }
            catch (Exception ex)
            {
                StorageEvents.CriticalExceptionOccurred(ex);
                throw;
            }
        }

        public void Persist()
        {
            try
            {
                // Serialized first so the change check and the chunking both work on the same
                // bytes.
                byte[] thisVal = Serialize<DataType>(Value);
                int oldValSize = (m_lastVal != null) ? m_lastVal.Length : 0;
                // The comparison runs only once a baseline exists, so an object built with a value
                // is always written the first time.
                if (m_lastVal != null && !ArraysDiffer(m_lastVal, thisVal))
                {
                    StorageEvents.MessageOccurred(LogLevel.Debug, GetStorageMessage("No change, not saving ({0} b). Key: {1}", new object[] { oldValSize, SanitizeString(this.SessionID, m_key) }));
                    return;
                }

                var chunkedByteArray = new List<byte[]>();
                // Null and values shorter than MAX_ITEM_SIZE go as one item; a value of exactly
                // MAX_ITEM_SIZE bytes goes through the loop below but still yields one chunk.
                if (thisVal == null || thisVal.Length < MAX_ITEM_SIZE)
                {
                    chunkedByteArray.Add(thisVal);
                }
                else
                {
                    // A value 2.5 times MAX_ITEM_SIZE splits into chunks of MAX_ITEM_SIZE,
                    // MAX_ITEM_SIZE and half of it.
                    int from = 0;
                    while (from < thisVal.Length)
                    {
                        var chunk = new byte[Math.Min(thisVal.Length - from, MAX_ITEM_SIZE)];
                        Array.Copy(thisVal, from, chunk, 0, chunk.Length);
                        chunkedByteArray.Add(chunk);
                        from += chunk.Length;
                    }
                }

                using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Objects)))
                {
                    using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        logger.SetSessionId(this.SessionID);

                        // Chunk 1 uses the plain key so Load finds it directly; every chunk
                        // carries ValueCount so Load knows how many to fetch. Chunk items left
                        // from an earlier, larger value stay in the table, but the first item's
                        // ValueCount bounds what Load reads.
                        for (int i = 1; i <= chunkedByteArray.Count; i++)
                        {
                            Document doc = new Document();
                            doc["SessionId"] = m_sessionId;
                            if (i == 1)
                                doc["ObjKey"] = m_key;
                            else
                                doc["ObjKey"] = (m_key + "_" + i.ToString());

                            doc["Application"] = WebStorageUtil.GetApplicationName();
                            doc["ValueCount"] = chunkedByteArray.Count;
                            doc["Expiration"] = WebStorageUtil.GetItemExpiration();
                            doc["Created"] = System.DateTime.UtcNow;
                            int valueLength = 0;
                            if (chunkedByteArray[i - 1] == null)
                            {
                                doc["ObjValue"] = null;
                            }
                            else
                            {
                                doc["ObjValue"] = chunkedByteArray[i - 1];
                                valueLength = chunkedByteArray[i - 1].Length;
                            }

                            logger.AddMessage(logger.GetStorageMessage("Key: {0}, writing {1} b (was {2} b)", new object[] { SanitizeString(this.SessionID, m_key), valueLength, oldValSize }));
                            // Each chunk is a separate put; if one fails, earlier chunks are
                            // already written and m_lastVal keeps its old value, so the next
                            // Persist writes again.
                            conn.GetTable().PutItem(doc);
                        }
                        // The baseline moves only after every chunk was written.
                        m_lastVal = thisVal;

                        // we can't leave this null else we get NREs when passing to serializer.
                        if (m_lastVal == null)
                        {
                            m_lastVal = new byte[] { };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is reported, then rethrown with its original stack.
                StorageEvents.CriticalExceptionOccurred(ex);
                throw;
            }
        }
    }
}
