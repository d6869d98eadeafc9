using System;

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
            try
            {
                using (PerformanceLogger pl = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    pl.SetSessionId(SessionID);

                    byte[] bytes;
                    ReadObjectRow(m_sessionId, m_key, out bytes);
                    this.Value = SerializationWrapper.Deserialize<DataType>(bytes);

                    // Never null after a load, so a missing row compares as empty bytes in Persist.
                    m_lastVal = bytes != null ? bytes : new byte[0];
                    pl.AddMessage(pl.GetStorageMessage("Key: {0}, retrieved {1} b", m_key, m_lastVal.Length));
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public void Persist()
        {
            try
            {
                byte[] newVal = Serialize(Value);
                int oldBytes = m_lastVal != null ? m_lastVal.Length : 0;
                if (m_lastVal != null && !ArraysDiffer(m_lastVal, newVal))
                {
                    StorageEvents.MessageOccurred(LogLevel.Debug, "{0}", GetStorageMessage("No change, not saving ({0} b). Key: {1}", oldBytes, m_key));
                    return;
                }

                using (PerformanceLogger pl = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    pl.SetSessionId(SessionID);
                    WriteObjectRow(m_sessionId, m_key, newVal);
                    pl.AddMessage(pl.GetStorageMessage("Key: {0}, writing {1} b (was {2} b)", m_key, newVal != null ? newVal.Length : 0, oldBytes));

                    // Updated only after a successful write, so a failed write is retried by the
                    // next Persist.
                    m_lastVal = newVal != null ? newVal : new byte[0];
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
}
