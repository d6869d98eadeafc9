namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// A persisted object stored as one Redis string, under the same key as a cell of that name.
    /// Persist writes only when the serialized value differs from the one last loaded or written.
    /// </summary>
    internal class RedisPersistedObject<DataType> : PersistentBase, IPersistedObject<DataType>
    {
        private string m_key;
        private byte[] m_lastVal;

        public RedisPersistedObject(string sessionId, string key)
        {
            this.SessionID = sessionId;
            m_key = RedisStorageCell<DataType>.GetKey(sessionId, key);
            this.Load();
        }

        public RedisPersistedObject(string sessionId, string key, DataType value)
        {
            this.SessionID = sessionId;
            m_key = RedisStorageCell<DataType>.GetKey(sessionId, key);
            this.Value = value;
        }

        public string SessionID { get; private set; }
        public DataType Value { get; set; }

        public void Load()
        {
            m_lastVal = RedisStorageCell<DataType>.ReadBytes(this.SessionID, m_key) ?? new byte[0];
            this.Value = SerializationWrapper.Deserialize<DataType>(m_lastVal);
        }

        public void Persist()
        {
            byte[] serializedValue = Serialize<DataType>(this.Value);
            // An object made with a value has no m_lastVal, so its first Persist always writes.
            if (m_lastVal != null && !ArraysDiffer(m_lastVal, serializedValue))
                return;

            RedisStorageCell<DataType>.WriteBytes(this.SessionID, m_key, serializedValue);
            m_lastVal = serializedValue ?? new byte[0];
        }
    }
}
