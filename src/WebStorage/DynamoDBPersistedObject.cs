/*
 * Keeps one value of type DataType for a session and key as serialized bytes in the DynamoDB
 * storage table. Load reads the item, or its numbered parts joined and checked by checksum, and
 * deserializes it into Value. Persist serializes Value, returns without writing when the bytes
 * match the last ones seen and the expiration is not close, and otherwise splits them into parts
 * of at most MAX_ITEM_SIZE and puts each one. Both methods share m_lastVal for that comparison and
 * report any exception to StorageEvents before rethrowing it.
 */
using Amazon.DynamoDBv2.DocumentModel;
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
    internal class DynamoDBPersistedObject<DataType> : PersistentBase, IPersistedObject<DataType>
    {
        /// <summary>
        /// Session id used for the partition key and passed to AddCommonAttributes on each written
        /// part.
        /// </summary>
        string m_sessionId;
        /// <summary>
        /// Stored lowercased, so keys that differ only in case address the same item.
        /// </summary>
        string m_key;
        /// <summary>
        /// Bytes last read by Load or written by Persist, or an empty array when nothing was found;
        /// null only before either method has finished.
        /// </summary>
        byte[] m_lastVal;
        /// <summary>
        /// Expiration attribute last read by Load; stays 0 if it was never read, which
        /// ItemNearExpiration treats as no expiration.
        /// </summary>
        long m_expiration;

        /// <summary>
        /// Reads the stored value at once, so Value holds the stored object or the default when
        /// there is none.
        /// </summary>
        public DynamoDBPersistedObject(string sessionId, string key)
        {
            m_sessionId = sessionId;
            m_key = key.ToLower();
            this.Load();
        }

        /// <summary>
        /// Does not read the table, so m_lastVal stays null and the first Persist always writes.
        /// </summary>
        public DynamoDBPersistedObject(string sessionId, string key, DataType value)
        {
            m_sessionId = sessionId;
            m_key = key.ToLower();
            this.Value = value;
        }

        public String SessionID { get { return m_sessionId; } }
        public DataType Value { get; set; }

        public void Load()
        {
            try
            {
                using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
                {
                    using (PersistentBase.PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        logger.SetSessionId(SessionID);

                        // Consistent reads, so a Persist that just finished is seen; the same
                        // config, with these attributes, is reused for every part.
                        GetItemOperationConfig config = new GetItemOperationConfig();
                        config.ConsistentRead = true;
                        config.AttributesToGet = new List<string> { "ObjValue", "ValueCount", "Expiration", "Checksum" };
                        int bytesRead = 0;
                        var firstPart = table.GetTable().GetItem(WebStorageUtil.GetObjectKey(m_sessionId), WebStorageUtil.GetObjectSortKey(m_key, 1), config);
                        if (firstPart == null || !firstPart.ContainsKey("ObjValue"))
                        {
                            this.Value = default(DataType);
                        }
                        else
                        {
                            // An item without ValueCount counts as a single part.
                            int valueCount = 1;
                            if (firstPart.TryGetValue("ValueCount", out DynamoDBEntry dd_valueCount))
                            {
                                valueCount = (int)dd_valueCount;
                            }

                            if (firstPart.TryGetValue("Expiration", out DynamoDBEntry dd_expiration))
                            {
                                this.m_expiration = (long)dd_expiration;
                            }

                            byte[] objValue = (byte[])firstPart["ObjValue"];
                            // Only split values carry a Checksum; a single part is used as read.
                            if (valueCount > 1)
                            {
                                uint existingChecksum = 0;
                                bool validateChecksum = false;
                                if (firstPart.TryGetValue("Checksum", out DynamoDBEntry dd_checksum))
                                {
                                    existingChecksum = uint.Parse((string)dd_checksum);
                                    validateChecksum = true;
                                }

                                List<byte[]> itemValues = new List<byte[]>();
                                itemValues.Add(objValue);
                                for (int i = 2; i <= valueCount; i++)
                                {
                                    // A missing part is skipped here; the checksum of the joined
                                    // bytes below then fails.
                                    var partItem = table.GetTable().GetItem(WebStorageUtil.GetObjectKey(m_sessionId), WebStorageUtil.GetObjectSortKey(m_key, i), config);
                                    if (partItem != null && partItem.TryGetValue("ObjValue", out DynamoDBEntry dd_objValue))
                                    {
                                        itemValues.Add((byte[])dd_objValue);
                                    }

                                    // Each part must carry the same checksum as the first part, so
                                    // parts from two different writes are not mixed.
                                    if (partItem != null && partItem.TryGetValue("Checksum", out dd_checksum) && uint.Parse((string)dd_checksum) != existingChecksum)
                                    {
                                        throw new Exception("Checksum mismatch on item " + SanitizeString(SessionID, m_key));
                                    }
                                }

                                // Sums the part lengths to size the joined buffer; for example
                                // parts of 400, 400 and 150 bytes give 950, copied at offsets 0,
                                // 400 and 800.
                                long totalLength = 0;
                                foreach (byte[] itemValue in itemValues)
                                {
                                    totalLength += itemValue.Length;
                                }

                                byte[] bigValue = new byte[totalLength];
                                long offset = 0;
                                foreach (byte[] itemValue in itemValues)
                                {
                                    itemValue.CopyTo(bigValue, offset);
                                    offset += itemValue.Length;
                                }

                                objValue = bigValue;

                                // The CRC of all the joined bytes must equal the one Persist
                                // computed over the whole serialized value.
                                if (validateChecksum && crc.Get<byte>(objValue) != existingChecksum)
                                    throw new Exception("Checksum mismatch on item " + SanitizeString(SessionID, m_key));
                            }
                            m_lastVal = objValue;

                            bytesRead = m_lastVal != null ? m_lastVal.Length : 0;
                            this.Value = SerializationWrapper.Deserialize<DataType>(m_lastVal);
                        }
                        // If no item was found, m_lastVal gets an empty array so Persist sees
                        // something to compare against.
                        if (m_lastVal == null)
                            m_lastVal = new byte[0];
                        logger.AddMessage(logger.GetStorageMessage("Key: {0}, retrieved {1} b", SanitizeString(SessionID, m_key), bytesRead));
                    }
                }
            }
            catch (Exception ex)
            {
                StorageEvents.CriticalExceptionOccurred(ex);
                throw;
            }
        }

        /// <summary>
        /// Lets Persist rewrite unchanged data so that AddCommonAttributes can be applied to the
        /// item again.
        /// </summary>
        private bool ItemNearExpiration()
        {
            if (m_expiration == 0)
            {
                return false;
            }

            // If less than 1 hour away, refresh the expiration
            return (m_expiration - WebStorageUtil.GetCurrentTime()) < 3600L;
        }

        public void Persist()
        {
            try
            {
                // The byte comparison below only skips a write when the same Value serializes to
                // the same bytes.
                byte[] newVal = Serialize(Value);
                int oldBytes = m_lastVal != null ? m_lastVal.Length : 0;
                // With m_lastVal null, as after the constructor that takes a value, the write
                // always goes ahead.
                if (m_lastVal != null && !ArraysDiffer(m_lastVal, newVal) && !ItemNearExpiration())
                {
                    StorageEvents.MessageOccurred(LogLevel.Debug, GetStorageMessage("No change, not saving ({0} b). Key: {1}", oldBytes, SanitizeString(SessionID, m_key)));
                    return;
                }

                List<byte[]> itemValues = new List<byte[]>();
                // A null or shorter value stays one part; a value of exactly MAX_ITEM_SIZE or more
                // is split, e.g. 2.5 × MAX_ITEM_SIZE gives two full parts and one half part.
                if (newVal == null || newVal.Length < MAX_ITEM_SIZE)
                {
                    itemValues.Add(newVal);
                }
                else
                {
                    int copyIndex = 0;
                    while (copyIndex < newVal.Length)
                    {
                        byte[] partialVal = new byte[Math.Min(newVal.Length - copyIndex, MAX_ITEM_SIZE)];
                        System.Array.Copy(newVal, copyIndex, partialVal, 0, partialVal.Length);
                        itemValues.Add(partialVal);
                        copyIndex += partialVal.Length;
                    }
                }

                using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
                {
                    using (PersistentBase.PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        logger.SetSessionId(SessionID);

                        uint checksum = 0;
                        // The checksum covers the whole serialized value rather than each part,
                        // matching the check Load makes after joining the parts.
                        if (itemValues.Count > 1)
                        {
                            checksum = crc.Get<byte>(newVal);
                        }

                        // Part numbers start at 1, as Load reads part 1 first and then 2 through
                        // ValueCount.
                        for (int valueNum = 1; valueNum <= itemValues.Count; valueNum++)
                        {
                            Document item = new Document();
                            item["PK"] = WebStorageUtil.GetObjectKey(m_sessionId);
                            item["SK"] = WebStorageUtil.GetObjectSortKey(m_key, valueNum);
                            // Every part carries the count and the checksum, so Load can get both
                            // from part 1.
                            item["ValueCount"] = itemValues.Count;
                            if (itemValues.Count > 1)
                            {
                                item["Checksum"] = checksum.ToString();
                            }

                            WebStorageUtil.AddCommonAttributes(item, m_sessionId);

                            int newBytes = 0;
                            if (itemValues[valueNum - 1] == null)
                            {
                                // A null value is written as a null ObjValue.
                                item["ObjValue"] = null;
                            }
                            else
                            {
                                item["ObjValue"] = itemValues[valueNum - 1];
                                newBytes = itemValues[valueNum - 1].Length;
                            }

                            logger.AddMessage(logger.GetStorageMessage("Key: {0}, writing {1} b (was {2} b)", SanitizeString(SessionID, m_key), newBytes, oldBytes));

                            // Each part is a separate PutItem.
                            table.GetTable().PutItem(item);
                        }

                        // Set only after all parts are written, so a failed write leaves the old
                        // bytes and the next Persist tries again.
                        m_lastVal = newVal;
                        if (m_lastVal == null)
                            m_lastVal = new byte[0];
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
