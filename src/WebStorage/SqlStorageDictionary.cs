/*
 * Keeps a dictionary of serialized values in one SQL table, one row per key, scoped by session id
 * and dictionary name. Each member builds its SQL from the shared filter strings and
 * parameter-name arrays, passes the values positionally in the same order, and runs it through
 * Run, which wraps it in LoggedCall. Values are written through Serialize and BinaryValue and read
 * back with SerializationWrapper.Deserialize. Add refuses a key that already exists, while the
 * indexer setter inserts or updates with MERGE.
 */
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

        /// <summary>
        /// The table name is concatenated into the SQL text rather than passed as a parameter,
        /// since SQL parameters cannot name a table.
        /// </summary>
        private static string TableName
        {
            get { return WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries); }
        }

        /// <summary>
        /// Each placeholder list lines up with a name array below. The values passed to the query
        /// calls follow that array's order, so ValueParams takes session id, dictionary name, key,
        /// then the serialized value.
        /// </summary>
        private const string KeyFilter = " WHERE SessionId=@sessionId AND DictionaryName=@dictName AND ObjKey=@objKey";
        private const string DictionaryFilter = " WHERE SessionId=@sessionId AND DictionaryName=@dictName";
        private static readonly string[] KeyParams = new string[] { "sessionId", "dictName", "objKey" };
        private static readonly string[] DictionaryParams = new string[] { "sessionId", "dictName" };
        private static readonly string[] ValueParams = new string[] { "sessionId", "dictName", "objKey", "objValue" };

        /// <summary>
        /// Whole-dictionary calls pass a null key, which the concatenation logs as an empty key.
        /// </summary>
        private T Run<T>(string methodName, string key, Func<T> call)
        {
            return LoggedCall(SessionId, GetCurrentMethodName(methodName), "Name: " + DictionaryName + ", Key: " + key, call);
        }

        #region IDictionary members
        public void Add(string key, DataType value)
        {
            // The locking hints make the existence check and the insert one step, so of two
            // concurrent Adds of the same key exactly one inserts.
            string sql = "INSERT INTO " + TableName + " (SessionId, DictionaryName, ObjKey, ObjValue)"
                + " SELECT @sessionId, @dictName, @objKey, @objValue"
                + " WHERE NOT EXISTS (SELECT 1 FROM " + TableName + " WITH (UPDLOCK, HOLDLOCK)" + KeyFilter + ")";
            // A count of zero means the NOT EXISTS guard found a row. That becomes the same
            // ArgumentException type a Dictionary throws for a duplicate key.
            int inserted = Run(nameof(Add), key, () => ExecuteNonQuery(sql, ValueParams, SessionId, DictionaryName, key, BinaryValue(Serialize<DataType>(value))));
            if (inserted == 0)
                throw new ArgumentException("An element with the same key already exists in the Dictionary<TKey, TValue>");
        }

        public bool ContainsKey(string key)
        {
            // COUNT(*) always yields one row, so element 0 can be read.
            return Run(nameof(ContainsKey), key, () => ExecuteSimpleReader<int>("SELECT COUNT(*) FROM " + TableName + KeyFilter, KeyParams, SessionId, DictionaryName, key)[0] > 0);
        }

        public ICollection<string> Keys
        {
            // Runs a fresh query on every access. There is no ORDER BY, so key order is whatever
            // the server returns and need not match Values.
            get { return Run(nameof(Keys), null, () => ExecuteSimpleReader<string>("SELECT ObjKey FROM " + TableName + DictionaryFilter, DictionaryParams, SessionId, DictionaryName)); }
        }

        public bool Remove(string key)
        {
            return Run(nameof(Remove), key, () => ExecuteNonQuery("DELETE FROM " + TableName + KeyFilter, KeyParams, SessionId, DictionaryName, key) > 0);
        }

        /// <summary>
        /// A stored null returns true with default(DataType), so true does not imply a non-null
        /// value.
        /// </summary>
        public bool TryGetValue(string key, out DataType value)
        {
            List<byte[]> rows = Run(nameof(TryGetValue), key, () => ExecuteSimpleReader<byte[]>("SELECT ObjValue FROM " + TableName + KeyFilter, KeyParams, SessionId, DictionaryName, key));
            // With no row the out value is default(DataType), for example 0 for int.
            value = rows.Count > 0 ? SerializationWrapper.Deserialize<DataType>(rows[0]) : default(DataType);
            return rows.Count > 0;
        }

        public ICollection<DataType> Values
        {
            get
            {
                List<byte[]> rows = Run(nameof(Values), null, () => ExecuteSimpleReader<byte[]>("SELECT ObjValue FROM " + TableName + DictionaryFilter, DictionaryParams, SessionId, DictionaryName));
                // Reads the values in a query of its own, so a write between this and Keys can
                // leave the two out of step; GetValues gives matching pairs.
                return rows.ConvertAll(SerializationWrapper.Deserialize<DataType>);
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds or overwrites.
        /// </summary>
        public DataType this[string key]
        {
            get
            {
                DataType value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(string.Format("Key not found: {0}", key));
                return value;
            }
            set
            {
                // HOLDLOCK keeps the matched key range locked until the statement ends. Two
                // first-time sets of the same key therefore cannot both take the insert branch;
                // the later one updates.
                string sql = "MERGE INTO " + TableName + " WITH (HOLDLOCK) AS target"
                    + " USING (SELECT @sessionId AS SessionId, @dictName AS DictionaryName, @objKey AS ObjKey) AS source"
                    + " ON target.SessionId = source.SessionId AND target.DictionaryName = source.DictionaryName AND target.ObjKey = source.ObjKey"
                    + " WHEN MATCHED THEN UPDATE SET ObjValue = @objValue"
                    + " WHEN NOT MATCHED THEN INSERT (SessionId, DictionaryName, ObjKey, ObjValue)"
                    + " VALUES (source.SessionId, source.DictionaryName, source.ObjKey, @objValue);";
                // set_Item is the CLR name of an indexer setter, which nameof cannot produce.
                Run("set_Item", key, () => ExecuteNonQuery(sql, ValueParams, SessionId, DictionaryName, key, BinaryValue(Serialize<DataType>(value))));
            }
        }
        #endregion

        #region ICollection members
        public void Add(KeyValuePair<string, DataType> item)
        {
            // Goes through the keyed Add, so a duplicate key throws ArgumentException here too.
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Deletes only this dictionary's rows of this session.
        /// </summary>
        public void Clear()
        {
            Run(nameof(Clear), null, () => ExecuteNonQuery("DELETE FROM " + TableName + DictionaryFilter, DictionaryParams, SessionId, DictionaryName));
        }

        public bool Contains(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(KeyValuePair<string, DataType>[] array, int arrayIndex)
        {
            // Copies one snapshot; an array too short from arrayIndex makes List.CopyTo throw
            // before anything is copied.
            GetValues().CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return Run(nameof(Count), null, () => ExecuteSimpleReader<int>("SELECT COUNT(*) FROM " + TableName + DictionaryFilter, DictionaryParams, SessionId, DictionaryName)[0]); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A key/value snapshot from one query; both the enumerator and CopyTo use it.
        /// </summary>
        private List<KeyValuePair<string, DataType>> GetValues()
        {
            List<object[]> rows = Run(nameof(GetValues), null, () => ExecuteReader("SELECT ObjKey, ObjValue FROM " + TableName + DictionaryFilter, DictionaryParams, SessionId, DictionaryName));
            // Columns arrive as ObjKey then ObjValue, the SELECT order that the casts rely on.
            return rows.ConvertAll(row => new KeyValuePair<string, DataType>((string)row[0], SerializationWrapper.Deserialize<DataType>((byte[])row[1])));
        }
        #endregion

        #region IEnumerable members
        public IEnumerator<KeyValuePair<string, DataType>> GetEnumerator()
        {
            // The enumerator walks a list read once, so the dictionary can be changed during the
            // loop without invalidating it.
            return GetValues().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
