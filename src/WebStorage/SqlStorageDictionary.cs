using System;
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// Dictionary stored as rows of the Dictionaries table keyed by SessionId, DictionaryName and
    /// ObjKey. Nothing is cached: every member is a round trip, and Keys, Values and the
    /// enumerator return snapshots.
    /// </summary>
    internal class SqlStorageDictionary<DataType> : SqlBase, IDictionary<string, DataType>
    {
        public string DictionaryName { get; private set; }
        public string SessionId { get; private set; }

        public SqlStorageDictionary(string sessionId, string dictName)
        {
            this.SessionId = sessionId;
            this.DictionaryName = dictName;
        }

        private static string TableName
        {
            get { return WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries); }
        }

        private const string KeyFilter = " WHERE SessionId=@sessionId AND DictionaryName=@dictName AND ObjKey=@objKey";
        private const string DictionaryFilter = " WHERE SessionId=@sessionId AND DictionaryName=@dictName";
        private static readonly string[] KeyParams = new string[] { "sessionId", "dictName", "objKey" };
        private static readonly string[] DictionaryParams = new string[] { "sessionId", "dictName" };

        #region IDictionary members
        public void Add(string key, DataType value)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            try
            {
                byte[] serializedValue = Serialize<DataType>(value);
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);

                    // The locking hints make the existence check and the insert one step, so of
                    // two concurrent Adds of the same key exactly one inserts.
                    string sql = "INSERT INTO " + TableName + " (SessionId, DictionaryName, ObjKey, ObjValue)"
                        + " SELECT @sessionId, @dictName, @objKey, @objValue"
                        + " WHERE NOT EXISTS (SELECT 1 FROM " + TableName + " WITH (UPDLOCK, HOLDLOCK)" + KeyFilter + ")";
                    int inserted = ExecuteNonQuery(sql, new string[] { "sessionId", "dictName", "objKey", "objValue" },
                        SessionId, DictionaryName, key, BinaryValue(serializedValue));
                    if (inserted == 0)
                    {
                        throw new ArgumentException("An element with the same key already exists in the Dictionary<TKey, TValue>");
                    }

                    int serializedValueLength = serializedValue != null ? serializedValue.Length : 0;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", DictionaryName, key, serializedValueLength));
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public bool ContainsKey(string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    string sql = "SELECT COUNT(*) FROM " + TableName + KeyFilter;
                    bool contains = ExecuteSimpleReader<int>(sql, KeyParams, SessionId, DictionaryName, key)[0] > 0;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("{0}. Name: {1}, key: {2}", contains, DictionaryName, key));
                    return contains;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public ICollection<string> Keys
        {
            get
            {
                try
                {
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        string sql = "SELECT ObjKey FROM " + TableName + DictionaryFilter;
                        List<string> keys = ExecuteSimpleReader<string>(sql, DictionaryParams, SessionId, DictionaryName);
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Contains {0} keys, Name: {1}", keys.Count, DictionaryName));
                        return keys;
                    }
                }
                catch (Exception e)
                {
                    // EVENT VH62-RTX - Unhandled Exception in Web Server
                    StorageEvents.CriticalExceptionOccurred(e);
                    throw;
                }
            }
        }

        public bool Remove(string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    string sql = "DELETE FROM " + TableName + KeyFilter;
                    bool removed = ExecuteNonQuery(sql, KeyParams, SessionId, DictionaryName, key) > 0;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("{0}. Name: {1}, key: {2}", removed ? "Deleted" : "False", DictionaryName, key));
                    return removed;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        /// <summary>
        /// A stored null returns true with default(DataType), so true does not imply a non-null
        /// value.
        /// </summary>
        public bool TryGetValue(string key, out DataType value)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    byte[] serializedValue;
                    if (!ReadValue(key, out serializedValue))
                    {
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("False, Name: {0}, Key: {1}", DictionaryName, key));
                        value = default(DataType);
                        return false;
                    }

                    int resultLength = serializedValue != null ? serializedValue.Length : 0;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", DictionaryName, key, resultLength));
                    value = SerializationWrapper.Deserialize<DataType>(serializedValue);
                    return true;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public ICollection<DataType> Values
        {
            get
            {
                try
                {
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        string sql = "SELECT ObjValue FROM " + TableName + DictionaryFilter;
                        List<byte[]> rows = ExecuteSimpleReader<byte[]>(sql, DictionaryParams, SessionId, DictionaryName);
                        var result = new List<DataType>(rows.Count);
                        foreach (byte[] serializedValue in rows)
                        {
                            result.Add(SerializationWrapper.Deserialize<DataType>(serializedValue));
                        }
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Contains {0} values, Name: {1}", result.Count, DictionaryName));
                        return result;
                    }
                }
                catch (Exception e)
                {
                    // EVENT VH62-RTX - Unhandled Exception in Web Server
                    StorageEvents.CriticalExceptionOccurred(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds or overwrites.
        /// </summary>
        public DataType this[string key]
        {
            get
            {
                if (key == null)
                    throw new ArgumentNullException("key");

                try
                {
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        byte[] serializedValue;
                        if (!ReadValue(key, out serializedValue))
                        {
                            profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Key not found. Name: {0}, Key: {1}", DictionaryName, key));
                            throw new KeyNotFoundException(string.Format("Key not found: {0}", key));
                        }

                        int resultLength = serializedValue != null ? serializedValue.Length : 0;
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", DictionaryName, key, resultLength));
                        return SerializationWrapper.Deserialize<DataType>(serializedValue);
                    }
                }
                catch (Exception e)
                {
                    // A missing key is an expected outcome for callers, so it is not reported.
                    if (e is KeyNotFoundException == false)
                    {
                        // EVENT VH62-RTX - Unhandled Exception in Web Server
                        StorageEvents.CriticalExceptionOccurred(e);
                    }
                    throw;
                }
            }
            set
            {
                if (key == null)
                    throw new ArgumentNullException("key");

                try
                {
                    byte[] serializedValue = Serialize<DataType>(value);
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        string sql = "MERGE INTO " + TableName + " WITH (HOLDLOCK) AS target"
                            + " USING (SELECT @sessionId AS SessionId, @dictName AS DictionaryName, @objKey AS ObjKey) AS source"
                            + " ON target.SessionId = source.SessionId AND target.DictionaryName = source.DictionaryName AND target.ObjKey = source.ObjKey"
                            + " WHEN MATCHED THEN UPDATE SET ObjValue = @objValue"
                            + " WHEN NOT MATCHED THEN INSERT (SessionId, DictionaryName, ObjKey, ObjValue)"
                            + " VALUES (source.SessionId, source.DictionaryName, source.ObjKey, @objValue);";
                        ExecuteNonQuery(sql, new string[] { "sessionId", "dictName", "objKey", "objValue" },
                            SessionId, DictionaryName, key, BinaryValue(serializedValue));
                        int serializedValueLength = serializedValue != null ? serializedValue.Length : 0;
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", DictionaryName, key, serializedValueLength));
                    }
                }
                catch (Exception e)
                {
                    // EVENT VH62-RTX - Unhandled Exception in Web Server
                    StorageEvents.CriticalExceptionOccurred(e);
                    throw;
                }
            }
        }
        #endregion

        #region ICollection members
        public void Add(KeyValuePair<string, DataType> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Deletes only this dictionary's rows of this session.
        /// </summary>
        public void Clear()
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    string sql = "DELETE FROM " + TableName + DictionaryFilter;
                    int deleted = ExecuteNonQuery(sql, DictionaryParams, SessionId, DictionaryName);
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, deleted {1}", DictionaryName, deleted));
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public bool Contains(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(KeyValuePair<string, DataType>[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException();

            if (arrayIndex < 0 || arrayIndex > array.Length)
                throw new ArgumentOutOfRangeException();

            var items = GetValues();
            if (array.Length - arrayIndex < items.Count)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < items.Count; i++)
            {
                array[arrayIndex++] = items[i];
            }
        }

        public int Count
        {
            get
            {
                try
                {
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        string sql = "SELECT COUNT(*) FROM " + TableName + DictionaryFilter;
                        int count = ExecuteSimpleReader<int>(sql, DictionaryParams, SessionId, DictionaryName)[0];
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, {1} values", DictionaryName, count));
                        return count;
                    }
                }
                catch (Exception e)
                {
                    // EVENT VH62-RTX - Unhandled Exception in Web Server
                    StorageEvents.CriticalExceptionOccurred(e);
                    throw;
                }
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// False when the key has no row; a row with a NULL value gives true and null bytes.
        /// </summary>
        private bool ReadValue(string key, out byte[] serializedValue)
        {
            string sql = "SELECT ObjValue FROM " + TableName + KeyFilter;
            List<byte[]> rows = ExecuteSimpleReader<byte[]>(sql, KeyParams, SessionId, DictionaryName, key);
            serializedValue = rows.Count > 0 ? rows[0] : null;
            return rows.Count > 0;
        }

        /// <summary>
        /// A key/value snapshot from one query; both the enumerator and CopyTo use it.
        /// </summary>
        private List<KeyValuePair<string, DataType>> GetValues()
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    string sql = "SELECT ObjKey, ObjValue FROM " + TableName + DictionaryFilter;
                    List<object[]> rows = ExecuteReader(sql, DictionaryParams, SessionId, DictionaryName);
                    var result = new List<KeyValuePair<string, DataType>>(rows.Count);
                    foreach (object[] row in rows)
                    {
                        DataType value = SerializationWrapper.Deserialize<DataType>((byte[])row[1]);
                        result.Add(new KeyValuePair<string, DataType>((string)row[0], value));
                    }
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, {1} values", DictionaryName, result.Count));
                    return result;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }
        #endregion

        #region IEnumerable members
        /// <summary>
        /// Enumerates a snapshot, so changing the dictionary while looping is safe.
        /// </summary>
        public IEnumerator<KeyValuePair<string, DataType>> GetEnumerator()
        {
            return GetValues().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
