using StackExchange.Redis;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// A cell stored as one Redis string; Read and Write go to the server each time. Cells and
    /// persisted objects of the same name share one key; names are taken without regard to case.
    /// </summary>
    internal class RedisStorageCell<DataType> : PersistentBase, IStorageCell<DataType>
    {
        public string Name { get; private set; }
        public string SessionId { get; private set; }
        internal string Key { get; private set; }

        public RedisStorageCell(string sessionId, string name)
        {
            this.SessionId = sessionId;
            this.Name = name;
            this.Key = GetKey(sessionId, name);
        }

        /// <summary>
        /// The session id stands between the first two colons, where RedisCleanupManager and
        /// RedisSessionManager look for it.
        /// </summary>
        internal static string GetKey(string sessionId, string name)
        {
            return WebStorageUtil.GetApplicationName() + ":" + sessionId + ":Object:" + name.ToLower();
        }

        /// <summary>
        /// Returns the stored bytes, or null for a missing key or the "null" marker.
        /// </summary>
        internal static byte[] ReadBytes(string sessionId, string key)
        {
            return LoggedCall(sessionId, "RedisStorageCell.ReadBytes", "Key: " + key, () =>
            {
                RedisValue serializedValue = RedisStateServer.GetClient().StringGet(key);
                return serializedValue.HasValue && serializedValue != (RedisValue)"null" ? (byte[])serializedValue : null;
            });
        }

        /// <summary>
        /// Null is stored as the marker "null", because Redis does not keep empty values. With
        /// When.NotExists an existing value is kept.
        /// </summary>
        internal static void WriteBytes(string sessionId, string key, byte[] serializedValue, When when = When.Always)
        {
            LoggedCall(sessionId, "RedisStorageCell.WriteBytes", "Key: " + key, () =>
            {
                RedisCleanupManager.AddObjectExpiration(key);
                RedisStateServer.GetClient().StringSet(key, serializedValue != null ? (RedisValue)serializedValue : (RedisValue)"null", when: when);
            });
        }

        public DataType Read()
        {
            return SerializationWrapper.Deserialize<DataType>(ReadBytes(this.SessionId, this.Key));
        }

        public void Write(DataType data)
        {
            WriteBytes(this.SessionId, this.Key, Serialize<DataType>(data));
        }
    }
}
