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
            return LoggedCall(m_SessionID, GetCurrentMethodName(), "Key: " + m_Name,
                () => SerializationWrapper.Deserialize<DataType>(ReadObjectRow(m_SessionID, m_Name)));
        }

        public void Write(DataType data)
        {
            LoggedCall(m_SessionID, GetCurrentMethodName(), "Key: " + m_Name,
                () => WriteObjectRow(m_SessionID, m_Name, Serialize<DataType>(data)));
        }
    }
}
