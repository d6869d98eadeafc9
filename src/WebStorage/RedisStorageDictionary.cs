/*
 * Presents one Redis hash as an IDictionary<string, DataType> scoped to a session and application,
 * with each entry stored as a hash field whose value is the BinaryFormatter bytes of the item.
 * Every member goes straight to Redis through RedisStateServer.GetClient() and caches nothing, so
 * Keys, Values and enumeration return snapshot lists. Each call is timed by a PerformanceLogger,
 * and most members report failures through StorageEvents.CriticalExceptionOccurred before
 * rethrowing. A null value is written as the literal string "null" and read back as
 * default(DataType).
 */
using System;
using System.Collections.Generic;
using StackExchange.Redis;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// Derives from PersistentBase for serialization, the logging helpers and session ID masking.
    /// </summary>
    internal class RedisStorageDictionary<DataType> : PersistentBase, IDictionary<string, DataType>
    {
        /// <summary>
        /// Holds the full Redis key, not the short name passed to the constructor.
        /// </summary>
        public string DictionaryName { get; private set; }
        public string SessionId { get; private set; }
        public bool EnforceConsistentRead { get; private set; }

        public RedisStorageDictionary(string sessionId, string dictName, bool enforceConsistentRead)
        {
            this.SessionId = sessionId;
            // The key layout is "<application>:<sessionId>:Dictionary:<dictName>", so application
            // "App", session "s1" and name "Prefs" give "App:s1:Dictionary:Prefs", separating
            // sessions and applications.
            this.DictionaryName = WebStorageUtil.GetApplicationName() + ":" + this.SessionId + ":Dictionary:" + dictName;
            this.EnforceConsistentRead = enforceConsistentRead;
        }

        #region IDictionary members
        /// <summary>
        /// Follows Dictionary semantics: adding a key that already exists throws ArgumentException
        /// instead of overwriting it.
        /// </summary>
        public void Add(string key, DataType value)
        {
            try
            {
                // Serialization runs inside the try but before the logger starts, so its failures
                // are reported as critical but fall outside the timed span.
                byte[] serializedValue = Serialize<DataType>(value);
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    var client = RedisStateServer.GetClient();
                    // The hash is registered with RedisCleanupManager on every Add, including one
                    // that then fails on a duplicate key.
                    RedisCleanupManager.AddObjectExpiration(DictionaryName);

                    // With When.NotExists the existence test and the write are a single Redis
                    // command, and HashSet returns false if the field is already there.
                    if (client.HashSet(this.DictionaryName, key, serializedValue != null ? (RedisValue)serializedValue : (RedisValue)"null", When.NotExists) == false)
                    {
                        throw new ArgumentException("An element with the same key already exists in the Dictionary<TKey, TValue>");
                    }

                    // The logged size is 0 for a null value, not the length of the "null" marker.
                    int serializedValueLength = serializedValue != null ? serializedValue.Length : 0;
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(this.SessionId, this.DictionaryName), key, serializedValueLength));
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
        /// Uses HashExists, so the stored value is never fetched or deserialized.
        /// </summary>
        public bool ContainsKey(string key)
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    bool contains = RedisStateServer.GetClient().HashExists(this.DictionaryName, key);
                    if (contains == true)
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("True. Name: {0}, key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key));
                    else
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key));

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

        /// <summary>
        /// Returns a new list copied from HashKeys, so later changes to the hash do not appear in
        /// it; this getter has no catch block, so Redis errors propagate without a critical event.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    RedisValue[] keys = RedisStateServer.GetClient().HashKeys(this.DictionaryName);
                    var result = new List<string>(keys.Length);
                    foreach (var key in keys)
                    {
                        result.Add((string)key);
                    }
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Contains {0} keys, Name: {1}", result.Count, SanitizeString(this.SessionId, this.DictionaryName)));
                    return result;
                }
            }
        }

        /// <summary>
        /// HashDelete returns true only if the field existed; like Clear, Keys and Values, this
        /// member has no catch block and does not report failures as critical.
        /// </summary>
        public bool Remove(string key)
        {
            using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
            {
                profilingLogger.SetSessionId(SessionId);
                bool result = RedisStateServer.GetClient().HashDelete(this.DictionaryName, key);
                if (result == true)
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Deleted. Name: {0}, key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key));
                else
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key));

                return result;
            }
        }

        /// <summary>
        /// A missing field returns false with value set to default; a field holding the "null"
        /// marker returns true, also with default, since Deserialize maps a null array to
        /// default(DataType).
        /// </summary>
        public bool TryGetValue(string key, out DataType value)
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    var serializedValue = RedisStateServer.GetClient().HashGet(this.DictionaryName, key);
                    if (serializedValue.HasValue == false)
                    {
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("False, Name: {0}, Key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key));
                        value = default(DataType);
                        return false;
                    }
                    else
                    {
                        byte[] result = null;
                        // If the value stored was null, we store "null" in place of an empty string, because empty strings are not supported by redis
                        if (serializedValue != (RedisValue)"null")
                            result = ((byte[])serializedValue);
                        int resultLength = result != null ? result.Length : 0;
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(this.SessionId, this.DictionaryName), key, resultLength));
                        // Deserialization goes through SerializationWrapper's binder, and its
                        // failures land in the catch below and are reported.
                        value = SerializationWrapper.Deserialize<DataType>(result);
                        return true;
                    }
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
        /// Deserializes every field in HashGetAll order; a "null" marker adds default(DataType) at
        /// that position, so the list has one element per field.
        /// </summary>
        public ICollection<DataType> Values
        {
            get
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    HashEntry[] values = RedisStateServer.GetClient().HashGetAll(this.DictionaryName);
                    var result = new List<DataType>(values.Length);
                    foreach (var item in values)
                    {
                        if (item.Value.HasValue && item.Value != (RedisValue)"null")
                        {
                            var value = SerializationWrapper.Deserialize<DataType>((byte[])item.Value);
                            result.Add(value);
                        }
                        else
                        {
                            result.Add(default(DataType));
                        }
                    }
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Contains {0} values, Name: {1}", result.Count, SanitizeString(this.SessionId, this.DictionaryName)));
                    return result;
                }
            }
        }

        public DataType this[string key]
        {
            // A missing field throws KeyNotFoundException as Dictionary does, and a null key is
            // shown as an empty string in the log text and the exception message.
            get
            {
                try
                {
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        var serializedValue = RedisStateServer.GetClient().HashGet(this.DictionaryName, key);
                        if (serializedValue.HasValue == false)
                        {
                            profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Key not found. Name: {0}, Key: {1}", SanitizeString(this.SessionId, this.DictionaryName), key == null ? "" : key));
                            throw new KeyNotFoundException(string.Format("Key not found: {0}", key == null ? "" : key));
                        }
                        else
                        {
                            byte[] result = null;
                            // If the value stored was null, we store "null" in place of an empty string, because empty strings are not supported by redis
                            if (serializedValue.HasValue && serializedValue != (RedisValue)"null")
                                result = ((byte[])serializedValue);
                            int resultLength = result != null ? result.Length : 0;
                            profilingLogger.AddMessage(profilingLogger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(this.SessionId, this.DictionaryName), key, resultLength));
                            return SerializationWrapper.Deserialize<DataType>(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    // KeyNotFoundException is kept out of critical reporting; every exception,
                    // including that one, is still rethrown.
                    if (e is KeyNotFoundException == false)
                    {
                        // EVENT VH62-RTX - Unhandled Exception in Web Server
                        StorageEvents.CriticalExceptionOccurred(e);
                    }
                    throw;
                }
            }
            // The setter overwrites any existing field, unlike Add, and also writes the "null"
            // marker for a null value.
            set
            {
                try
                {
                    byte[] serializedValue = Serialize<DataType>(value);
                    using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        profilingLogger.SetSessionId(SessionId);
                        var client = RedisStateServer.GetClient();
                        RedisCleanupManager.AddObjectExpiration(DictionaryName);
                        // If the value stored is null, we store "null" in place of an empty string, because empty strings are not supported by redis
                        client.HashSet(this.DictionaryName, key, serializedValue != null ? (RedisValue)serializedValue : (RedisValue)"null");
                        int serializedValueLength = serializedValue != null ? serializedValue.Length : 0;
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(this.SessionId, this.DictionaryName), key == null ? "" : key, serializedValueLength));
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
        /// <summary>
        /// Delegates to Add(key, value), so a duplicate key still throws ArgumentException.
        /// </summary>
        public void Add(KeyValuePair<string, DataType> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// KeyDelete removes the whole Redis hash in one command; a later write creates it again.
        /// </summary>
        public void Clear()
        {
            using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
            {
                profilingLogger.SetSessionId(SessionId);
                profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}", SanitizeString(this.SessionId, this.DictionaryName)));
                RedisStateServer.GetClient().KeyDelete(this.DictionaryName);
            }
        }

        public bool Contains(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Checks the arguments before touching Redis, then copies from a single GetValues
        /// snapshot: with array length 5, arrayIndex 3 and 3 entries only 2 slots remain, so
        /// ArgumentOutOfRangeException is thrown and nothing is copied.
        /// </summary>
        public void CopyTo(KeyValuePair<string, DataType>[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException();

            // An arrayIndex equal to array.Length passes this check, and then succeeds only if the
            // dictionary is empty.
            if (arrayIndex < 0 || arrayIndex > array.Length)
                throw new ArgumentOutOfRangeException();

            var items = GetValues();
            if (array.Length - arrayIndex < items.Count)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < items.Count; i++)
            {
                array[arrayIndex++] = new KeyValuePair<string, DataType>(items[i].Key, items[i].Value);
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
                        // HashLength returns a long, which is cast to int for the ICollection
                        // Count contract.
                        int count = (int)(RedisStateServer.GetClient().HashLength(this.DictionaryName));
                        profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(this.SessionId, this.DictionaryName), count));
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
                // Redis is not read only, so always return false
                return false;
            }
        }

        public bool Remove(KeyValuePair<string, DataType> item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the snapshot used by CopyTo and enumeration: keys come from the hash field names,
        /// and the "null" marker or a zero-length value becomes default(DataType).
        /// </summary>
        private List<KeyValuePair<string, DataType>> GetValues()
        {
            try
            {
                using (PerformanceLogger profilingLogger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    profilingLogger.SetSessionId(SessionId);
                    HashEntry[] values = RedisStateServer.GetClient().HashGetAll(this.DictionaryName);
                    var result = new List<KeyValuePair<string, DataType>>();
                    foreach (var item in values)
                    {
                        byte[] serializedValue = null;
                        if (item.Value.HasValue && item.Value != (RedisValue)"null")
                            serializedValue = ((byte[])item.Value);
                        DataType value;
                        if ((serializedValue != null ? serializedValue.Length : 0) > 0)
                        {
                            value = SerializationWrapper.Deserialize<DataType>(serializedValue);
                        }
                        else
                        {
                            value = default(DataType);
                        }
                        result.Add(new KeyValuePair<string, DataType>(item.Name, value));
                    }
                    profilingLogger.AddMessage(profilingLogger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(this.SessionId, this.DictionaryName), result.Count));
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
        /// Enumerates a list fetched once at the start, so writes to the hash during enumeration
        /// are not seen.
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
