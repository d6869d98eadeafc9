using System;
using StackExchange.Redis;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// A cell stored as one Redis string; Read and Write go to the server each time. Cells and
    /// persisted objects of the same name share one key.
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
            return WebStorageUtil.GetApplicationName() + ":" + sessionId + ":Object:" + name;
        }

        /// <summary>
        /// Returns the stored bytes, or null for a missing key or the "null" marker.
        /// </summary>
        internal static byte[] ReadBytes(string sessionId, string key)
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, "RedisStorageCell.ReadBytes"))
                {
                    profilingLogger.SetSessionId(sessionId);
                    RedisValue serializedValue = RedisStateServer.GetClient().StringGet(key);
                    byte[] result = null;
                    if (serializedValue.HasValue && serializedValue != (RedisValue)"null")
                        result = (byte[])serializedValue;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Key: {0}, retrieved {1} b", SanitizeString(sessionId, key), result != null ? result.Length : 0));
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

        /// <summary>
        /// Null is stored as the marker "null", because Redis does not keep empty values.
        /// </summary>
        internal static void WriteBytes(string sessionId, string key, byte[] serializedValue)
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, "RedisStorageCell.WriteBytes"))
                {
                    profilingLogger.SetSessionId(sessionId);
                    RedisCleanupManager.AddObjectExpiration(key);
                    RedisStateServer.GetClient().StringSet(key, serializedValue != null ? (RedisValue)serializedValue : (RedisValue)"null");
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Key: {0}, writing {1} b", SanitizeString(sessionId, key), serializedValue != null ? serializedValue.Length : 0));
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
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
