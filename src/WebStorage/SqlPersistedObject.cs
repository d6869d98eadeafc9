namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// A session value held in memory and written back by Persist. It uses the same Objects row as
    /// SqlStorageCell for the same (lowercased) name.
    /// </summary>
    internal class SqlPersistedObject<DataType> : SqlBase, IPersistedObject<DataType>
    {
        string m_sessionId;
        string m_key;
        byte[] m_lastVal;

        public SqlPersistedObject(string sessionId, string key)
        {
            m_sessionId = sessionId;
            m_key = key.ToLower();
            this.Load();
        }

        /// <summary>
        /// Nothing is read, so the first Persist always writes.
        /// </summary>
        public SqlPersistedObject(string sessionId, string key, DataType value)
        {
            m_sessionId = sessionId;
            m_key = key.ToLower();
            this.Value = value;
        }

        public string SessionID { get { return m_sessionId; } }
        public DataType Value { get; set; }

        public void Load()
        {
            // Never null after a load, so a missing row compares as empty bytes in Persist.
            m_lastVal = LoggedCall(m_sessionId, GetCurrentMethodName(), "Key: " + m_key, () => ReadObjectRow(m_sessionId, m_key)) ?? new byte[0];
            this.Value = SerializationWrapper.Deserialize<DataType>(m_lastVal);
        }

        /// <summary>
        /// Writes only when the serialized value differs from the one last loaded or written.
        /// </summary>
        public void Persist()
        {
            byte[] newVal = Serialize(Value);
            if (m_lastVal != null && !ArraysDiffer(m_lastVal, newVal))
                return;

            LoggedCall(m_sessionId, GetCurrentMethodName(), "Key: " + m_key, () => WriteObjectRow(m_sessionId, m_key, newVal));
            m_lastVal = newVal ?? new byte[0];
        }
    }
}
