namespace Obnevio.WebAccess.WebStorage
{
    using Obnevio.StorageCenter;

    /// <summary>
    /// A persisted object over one StorageCenter item: the item holds the value read when it was
    /// fetched, and Persist writes the current value back.
    /// </summary>
    internal class StorageCenterPersistedObject<DataType> : IPersistedObject<DataType>
    {
        private readonly IPersistedItem<DataType> item;

        public StorageCenterPersistedObject(string sessionId, IPersistedItem<DataType> item)
        {
            this.SessionID = sessionId;
            this.item = item;
        }

        public StorageCenterPersistedObject(string sessionId, DataType value, IPersistedItem<DataType> item)
            : this(sessionId, item)
        {
            this.item.Value = value;
        }

        public string SessionID { get; private set; }

        public DataType Value
        {
            get { return this.item.Value; }
            set { this.item.Value = value; }
        }

        /// <summary>
        /// The item was read from storage when it was fetched, so there is nothing more to load.
        /// </summary>
        public void Load()
        {
        }

        public void Persist()
        {
            this.item.Persist(GetOptions(this.SessionID));
        }

        internal static PersistentStorageOptions GetOptions(string sessionId)
        {
            return new PersistentStorageOptions()
            {
                ApplicationName = WebStorageUtil.GetApplicationName(),
                SessionID = sessionId,
                TimeoutSpan = WebStorageUtil.GetTimeExpireTimeSpan(),
            };
        }
    }

    /// <summary>
    /// A cell over one StorageCenter item; Write stores the value at once.
    /// </summary>
    internal class StorageCenterStorageCell<DataType> : IStorageCell<DataType>
    {
        private readonly string sessionId;
        private readonly IPersistedItem<DataType> item;

        public StorageCenterStorageCell(string sessionId, string name, IPersistedItem<DataType> item)
        {
            this.sessionId = sessionId;
            this.Name = name;
            this.item = item;
        }

        public string Name { get; private set; }

        public DataType Read()
        {
            return this.item.Value;
        }

        public void Write(DataType data)
        {
            this.item.Value = data;
            this.item.Persist(StorageCenterPersistedObject<DataType>.GetOptions(this.sessionId));
        }
    }
}
