using System;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// One named value of a session, stored as a row of the Objects table keyed by SessionId and
    /// the lowercased name; SqlPersistedObject uses the same row for the same name. Every Write
    /// goes to the database at once.
    /// </summary>
    internal class SqlStorageCell<DataType> : SqlBase, IStorageCell<DataType>
    {
        private string m_SessionID;
        private string m_Name;

        public SqlStorageCell(string sessionID, string name)
        {
            m_SessionID = sessionID;
            m_Name = name.ToLower();
        }

        public string Name { get { return m_Name; } }

        public DataType Read()
        {
            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(m_SessionID);

                    byte[] bytes;
                    if (!ReadObjectRow(m_SessionID, m_Name, out bytes))
                    {
                        logger.AddMessage(logger.GetStorageMessage("Key: {0}, empty", m_Name));
                        return default(DataType);
                    }

                    logger.AddMessage(logger.GetStorageMessage("Key: {0}, retrieved {1} b", m_Name, bytes != null ? bytes.Length : 0));
                    return SerializationWrapper.Deserialize<DataType>(bytes);
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public void Write(DataType data)
        {
            try
            {
                byte[] bytes = Serialize<DataType>(data);
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(m_SessionID);
                    WriteObjectRow(m_SessionID, m_Name, bytes);
                    logger.AddMessage(logger.GetStorageMessage("Key: {0}, writing {1} b", m_Name, bytes != null ? bytes.Length : 0));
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
