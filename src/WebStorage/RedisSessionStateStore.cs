/*
 * Stores ASP.NET session state in Redis under SessionStateStoreProviderBase. Each session is one
 * JSON record, kept as a field named by the session id in a hash named "<application
 * name>:Sessions". A record holds lock fields, expiry, action flags and the Base64 BinaryWriter
 * form of the session items. There are two locks. The ASP.NET request lock lives in the record's
 * Locked, LockId and LockDate fields. A short Redis lock on the session-id key guards each
 * read-modify-write of the record. Writes that release or replace an existing record check the
 * caller's lockId against the stored one. Records found expired on read are deleted.
 */
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Web.Util;

namespace Obnevio.WebAccess.WebStorage
{
    public class RedisSessionStateStore : SessionStateStoreProviderBase
    {
        //Session attributes
		/// <summary>
		/// Session creation DateTime as a string. ISO 8601 round-trip format.
		/// </summary>
        public const string ATTRIBUTE_CREATE_DATE = "CreateDate";
		/// <summary>
		/// Locked attribute. True if locked, otherwise false.
		/// </summary>
        public const string ATTRIBUTE_LOCKED = "Locked";
		/// <summary>
		/// Session lock date timestamp as a string. ISO 8601 round-trip format.
		/// </summary>
        public const string ATTRIBUTE_LOCK_DATE = "LockDate";
		/// <summary>
		/// Session lock id
		/// </summary>
        public const string ATTRIBUTE_LOCK_ID = "LockId";
		/// <summary>
		/// Session expiration DateTime as a string. ISO 8601 round-trip format.
		/// </summary>
        public const string ATTRIBUTE_EXPIRES = "Expires";
        /// <summary>
        /// Serialized session items.
        /// </summary>
        public const string ATTRIBUTE_SESSION_ITEMS = "SessionItems";
		/// <summary>
		/// Session action flags.
		/// </summary>
        public const string ATTRIBUTE_FLAGS = "Flags";

		/// <summary>
		/// Date Format
		/// </summary>
        private const string ISO8601DateFormat = @"yyyy-MM-dd\THH:mm:ss.fff\Z";
        /// <summary>
        /// Session lifetime. It stays at 20 minutes unless Initialize finds a sessionState section.
        /// Every new Expires value and the timeout of returned store data come from it.
        /// </summary>
        TimeSpan _timeout = new TimeSpan(0, 20, 0);
        /// <summary>
        /// Read in Initialize. Only ItemExpirationHours is used in this class, and _config stays
        /// null when the IDatabase constructor is used.
        /// </summary>
        WebStorageUtil.RedisConfigOptions _config;

        /// <summary>
        /// Every record and lock operation goes through this handle. It is set only by Initialize
        /// or by the IDatabase constructor, so any other call before one of these fails with a null
        /// reference.
        /// </summary>
        IDatabase _redisClient;

        /// <summary>
        /// Used by the provider framework, which calls Initialize afterwards. Until then
        /// _redisClient is null.
        /// </summary>
        public RedisSessionStateStore()
            : base()
        {

        }

        /// <summary>
        /// Skips Initialize. _config stays null, _timeout keeps its 20-minute default, and
        /// WebStorageUtil receives no timeout or item expiration from this instance.
        /// </summary>
        public RedisSessionStateStore(IDatabase redisClient)
            : base()
        {
            this._redisClient = redisClient;
        }

        /// <summary>
        /// Runs Initialize at once. Failures are reported through StorageEvents and then rethrown
        /// to the caller.
        /// </summary>
        public RedisSessionStateStore(string name, NameValueCollection config)
            : base()
        {
            try
            {
                Initialize(name, config);
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// The order matters: the provider config is stored for Redis mode before the Redis
        /// settings are read back, and the client is fetched only after that.
        /// </summary>
        public override void Initialize(string providerName, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            // The null check comes before base.Initialize, so a missing config always fails with
            // ArgumentNullException for "config".
            base.Initialize(providerName, config);

            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.Redis, config);
            _config = WebStorageUtil.GetRedisConfigSettings();
            _redisClient = RedisStateServer.GetClient();

            // ApplicationVirtualPath is null outside a hosted web application, and the 20-minute
            // default then stays in force.
            string vroot = HostingEnvironment.ApplicationVirtualPath;
            if (vroot != null)
            {
                System.Configuration.Configuration cfg = WebConfigurationManager.OpenWebConfiguration(vroot);
                if (cfg != null)
                {
                    SessionStateSection ssSection = cfg.GetSection("system.web/sessionState") as SessionStateSection;
                    if (ssSection != null)
                    {
                        // Overrides the default with the configured sessionState timeout. For
                        // example, a web.config timeout of 30 gives 30-minute Expires values and a
                        // store data timeout of 30.
                        _timeout = ssSection.Timeout;
                    }
                }
            }
            // Hands the final timeout to WebStorageUtil, whether it came from configuration or the
            // default.
            WebStorageUtil.SetSessionTimeout(_timeout);

            //Use configuration -> 14 Day default.
            var expireTime = TimeSpan.FromDays(14);
            // A zero or negative setting keeps the 14-day default. ItemExpirationDays is read as
            // hours (days x 24), so ItemExpirationDays=2 gives a 2-day expiration.
            if (_config.ItemExpirationHours > 0)
            {
                expireTime = TimeSpan.FromHours(_config.ItemExpirationHours);
            }
            WebStorageUtil.SetItemExpiration(expireTime);
        }

        /// <summary>
        /// Returning false tells ASP.NET that this store raises no expiry callbacks. Expired
        /// records are removed only when GetSessionStoreItem reads them.
        /// </summary>
        public override bool SetItemExpireCallback(SessionStateItemExpireCallback expireCallback)
        {
            return false;
        }

        /// <summary>
        /// Non-exclusive read: no request lock is claimed. Any exception is reported and rethrown,
        /// so the request fails.
        /// </summary>
        public override SessionStateStoreData GetItem(
          HttpContext context, string sessionId, out bool locked, out TimeSpan lockAge,
          out object lockId, out SessionStateActions actionFlags)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, context);
            try
            {
                using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
                {
                    logger.SetSessionId(sessionId);
                    logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                    return GetSessionStoreItem(false, context, sessionId, out locked, out lockAge, out lockId, out actionFlags);
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// Exclusive read: it claims the request lock on an unlocked, unexpired record. Otherwise
        /// it reports the session as locked so ASP.NET can retry.
        /// </summary>
        public override SessionStateStoreData GetItemExclusive(
          HttpContext context, string sessionId,
          out bool locked, out TimeSpan lockAge, out object lockId,
          out SessionStateActions actionFlags)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, context);
            try
            {
                using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
                {
                    logger.SetSessionId(sessionId);
                    logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                    return GetSessionStoreItem(true, context, sessionId, out locked, out lockAge, out lockId, out actionFlags);
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// Takes the short Redis lock on the session id. It expires after 10 seconds, so a crashed
        /// holder cannot block a session forever. Returns false when another holder has the lock,
        /// unless wait is set: writers then wait for the holder's short read-modify-write to end.
        /// </summary>
        private bool LockTake(string sessionId, string lockId, bool wait = false)
        {
            // Each debug message is built only when debug logging is on, which avoids string
            // concatenation on every lock call.
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::LockTake begin (sessionId=" + SafeSessionId(sessionId) + " lockId=" + lockId + ")");
            }
            // The Redis key is the session id, and every holder uses the same value, sessionId +
            // "_lock".
            TimeSpan DEFAULT_LOCK_TIMEOUT = TimeSpan.FromSeconds(10);
            bool lockTaken = _redisClient.LockTake(sessionId, lockId, DEFAULT_LOCK_TIMEOUT);
            // With wait set, the loop polls every 10 ms with no limit of its own. A holder that
            // never releases is outlasted when the 10-second expiry lapses, after roughly 1,000
            // polls.
            while (wait && !lockTaken)
            {
                System.Threading.Thread.Sleep(10);
                lockTaken = _redisClient.LockTake(sessionId, lockId, DEFAULT_LOCK_TIMEOUT);
            }
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::LockTake end (sessionId=" + SafeSessionId(sessionId) + " lockId=" + lockId + " retval=" + lockTaken.ToString() + ")");
            }
            return lockTaken;
        }

        /// <summary>
        /// StackExchange.Redis LockRelease deletes the key only if it still holds the given value.
        /// It returns false if the lock already expired or is held under another value.
        /// </summary>
        private bool LockRelease(string sessionId, string lockId)
        {
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::LockRelease begin (sessionId=" + SafeSessionId(sessionId) + " " + lockId + ")");
            }
            bool lockRelease = _redisClient.LockRelease(sessionId, lockId);
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::LockRelease end (sessionId=" + SafeSessionId(sessionId) + " lockId=" + lockId + " retval=" + lockRelease.ToString() + ")");
            }
            return lockRelease;
        }

        /// <summary>
        /// Returns null when the hash has no field for this session id. Otherwise it returns the
        /// record as a dictionary; the code casts its values to bool, int or string.
        /// </summary>
        private Dictionary<string, object> InternalLoadItem(string sessionId)
        {
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::InternalLoadItem begin (sessionId=" + SafeSessionId(sessionId) + ")");
            }
            // All sessions of one application share a single hash, and each session id is a field
            // in it.
            RedisValue redisValue = _redisClient.HashGet(WebStorageUtil.GetApplicationName() + ":Sessions", sessionId);
            if (!redisValue.HasValue)
            {
                if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
                {
                    LogInfo("RedisSessionStateStore::InternalLoadItem end (sessionId=" + SafeSessionId(sessionId) + ", jsonObject=<empty>)");
                }
                return null;
            }
            var serializer = new JavaScriptSerializer();
            // JavaScriptSerializer maps JSON true/false to bool, strings to string and small
            // numbers to int. The (bool), (string) and (int) casts in GetSessionStoreItem depend
            // on this.
            Dictionary<string, object> item = serializer.Deserialize<Dictionary<string, object>>((string)redisValue);

            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                // Create a copy and replace the base64 session items when logging debug data
                Dictionary<string, object> copy = new Dictionary<string, object>(item);
                if (copy.ContainsKey(ATTRIBUTE_SESSION_ITEMS))
                {
                    copy[ATTRIBUTE_SESSION_ITEMS] = "(removed)";
                }
                var serializerCopy = new JavaScriptSerializer();
                string jsonObject = serializerCopy.Serialize(copy);
                // The logged length is that of the full stored JSON, session items included,
                // though the items are masked in the logged text.
                int jsonObjectLength = (int)redisValue.Length();
                LogInfo(string.Format("RedisSessionStateStore::InternalLoadItem end (sessionId={0} len={1} jsonObject={2})", SafeSessionId(sessionId), jsonObjectLength, jsonObject));
            }
            return item;
        }

        /// <summary>
        /// Serializes the whole record and overwrites the hash field unconditionally (When.Always).
        /// The caller must hold the Redis lock if it needs the read-modify-write to be atomic.
        /// </summary>
        private void InternalSaveItem(string sessionId, Dictionary<string, object> sessionProps)
        {
            var serializer = new JavaScriptSerializer();
            string jsonObject = serializer.Serialize(sessionProps);

            // Stays empty when debug logging is off, so the masked copy is built only for debug
            // output.
            string jsonObjectWithoutSessionItems = "";
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                // Create a copy and replace the base64 session items when logging debug data
                Dictionary<string, object> copy = new Dictionary<string, object>(sessionProps);
                if (copy.ContainsKey(ATTRIBUTE_SESSION_ITEMS))
                {
                    copy[ATTRIBUTE_SESSION_ITEMS] = "(removed)";
                }
                var serializerCopy = new JavaScriptSerializer();
                jsonObjectWithoutSessionItems = serializerCopy.Serialize(copy);
            }

            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo(string.Format("RedisSessionStateStore::InternalSaveItem begin (sessionId={0} len={1} jsonObject={2})", SafeSessionId(sessionId), jsonObject.Length, jsonObjectWithoutSessionItems));
            }
            // The hash field gets no Redis expiry of its own. Expiry is decided by the Expires
            // attribute when the record is read.
            _redisClient.HashSet(WebStorageUtil.GetApplicationName() + ":Sessions", sessionId, jsonObject, When.Always);

            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo(string.Format("RedisSessionStateStore::InternalSaveItem end (sessionId={0} len={1} jsonObject={2})", SafeSessionId(sessionId), jsonObject.Length, jsonObjectWithoutSessionItems));
            }
        }

        /// <summary>
        /// Returns true only if the hash field existed and was removed.
        /// </summary>
        private bool InternalDeleteItem(string sessionId)
        {
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::InternalDeleteItem begin (sessionId=" + SafeSessionId(sessionId) + ")");
            }
            var deleteHashEntry = _redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":Sessions", sessionId);
            if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
            {
                LogInfo("RedisSessionStateStore::InternalDeleteItem end (sessionId=" + SafeSessionId(sessionId) + " retval=" + deleteHashEntry.ToString() + ")");
            }
            return deleteHashEntry;
        }

        /// <summary>
        /// ParseExact demands the exact layout, including milliseconds and the literal T and Z. A
        /// value without the ".fff" part throws FormatException. Values are written from
        /// DateTime.Now and compared with DateTime.Now, so both sides are on the local clock.
        /// </summary>
        public static DateTime ParseISO8601Timestamp(string timestamp)
        {
            return DateTime.ParseExact(timestamp, ISO8601DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a DateTime exactly as the stored date attributes are written. The methods below
        /// inline the same ToString call.
        /// </summary>
        public static string ToISO8601Time(DateTime timestamp)
        {
            return timestamp.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Common function for GetItem and GetItemExclusive
        /// </summary>
        private SessionStateStoreData GetSessionStoreItem(bool lockRecord, HttpContext context, string sessionId, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            // Called with lockRecord false from GetItem and true from GetItemExclusive. Every out
            // parameter is assigned before any return, as C# requires.
            LogInfo(GetCurrentMethodName(), sessionId, lockRecord, context);

            // Initial values for return value and out parameters
            SessionStateStoreData item = null;
            lockAge = TimeSpan.Zero;
            // A fresh GUID string serves as the request lock id if this call claims the lock. It
            // is replaced by the stored LockId whenever an unexpired record is read.
            lockId = Guid.NewGuid().ToString();
            locked = false;
            actionFlags = SessionStateActions.None;

            // Mono's session module asks for the store before it has made an id for a new
            // session; no record means it creates one.
            if (sessionId == null)
                return null;

            // Set only when an unexpired record is read. It decides both the null-record reset and
            // whether store data is returned.
            bool foundRecord = false;
            bool deleteData = false;

			// Keep Dictionary instead of strongly typed object due to need for generic serialization by Json serializer
			Dictionary<string, object> sessionProps = null;
			// Non-exclusive reads never take the Redis lock. If the exclusive lock attempt fails,
			// sessionProps stays null and the load below reports the session as locked.
			if (lockRecord && LockTake(sessionId, sessionId + "_lock"))
            {
                // The try/finally releases the Redis lock even when loading or date parsing
                // throws.
                try
                {
                    sessionProps = InternalLoadItem(sessionId);

                    if (sessionProps != null)
                    {
                        // Announce session is expired
                        if (ParseISO8601Timestamp((string)sessionProps[ATTRIBUTE_EXPIRES]) < DateTime.Now)
                        {
                            // The record is expired. It is marked for deletion, and no lock is
                            // claimed on it.
                            deleteData = true;
                            locked = false;
                        }
                        else if (
                          sessionProps.ContainsKey(ATTRIBUTE_LOCKED)
                          && (bool)sessionProps[ATTRIBUTE_LOCKED])
                        {
                            // Another request holds the request lock, so the record is left
                            // untouched. Its LockId and LockDate are reported to the caller below.
                            locked = true;
                        }
                        else
                        {
                            // Claims the request lock by writing the new GUID, Locked=true and the
                            // current time. This happens while the Redis lock is held, so no other
                            // request can claim the lock between the read and the save.
                            sessionProps[ATTRIBUTE_LOCK_ID] = lockId.ToString();
                            sessionProps[ATTRIBUTE_LOCKED] = true;
                            sessionProps[ATTRIBUTE_LOCK_DATE] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                            InternalSaveItem(sessionId, sessionProps);
                        }
                    }
                }
                finally
                {
                    // The Redis lock covers only the claim, not the request. The request lock now
                    // lives in the record itself.
                    LockRelease(sessionId, sessionId + "_lock");
                }
            }

			// Reached by non-exclusive reads, by a failed lock attempt, or when the record is
			// missing. An exclusive read gets locked set to true here, so ASP.NET asks again while
			// another request holds the Redis lock; with no record it is reset below because
			// foundRecord stays false.
			if (sessionProps == null)
			{
				sessionProps = InternalLoadItem(sessionId);
				if (lockRecord)
				{
					locked = true;
				}
			}

            // Stays null when the record has no SessionItems key, for example after
            // CreateUninitializedItem. deserialize then yields an empty collection.
            string sessionItems = null;
            if (sessionProps != null)
            {
                // Announce session is expired
                if (ParseISO8601Timestamp((string)sessionProps[ATTRIBUTE_EXPIRES]) < DateTime.Now)
                {
                    // The second expiry test also covers non-exclusive reads and the reload path,
                    // which skip the first block.
                    deleteData = true;
                    locked = false;
                }
                else
                {
                    // Non-exclusive reads reach here with locked still false, even if the record's
                    // Locked attribute is true.
                    foundRecord = true;
                    object obj;
                    if (sessionProps.TryGetValue(ATTRIBUTE_SESSION_ITEMS, out obj))
                    {
                        sessionItems = (string)obj;
                    }

                    if (sessionProps.ContainsKey(ATTRIBUTE_LOCK_ID))
                    {
                        // For a record held by another request, this returns that holder's lock
                        // id, and lockAge below gives the age of its lock. After
                        // SetAndReleaseItemExclusive, LockId is "", so a later non-exclusive read
                        // returns lockId "".
                        lockId = (string)sessionProps[ATTRIBUTE_LOCK_ID];
                    }

                    if (sessionProps.ContainsKey(ATTRIBUTE_FLAGS))
                    {
                        // Flags is stored as an int. CreateUninitializedItem writes
                        // InitializeItem, and every save path below writes 0.
                        actionFlags = (SessionStateActions)(int)sessionProps[ATTRIBUTE_FLAGS];
                    }

                    if (
                      sessionProps.ContainsKey(ATTRIBUTE_LOCK_DATE)
                      && sessionProps[ATTRIBUTE_LOCK_DATE] != null)
                    {
                        // SetAndReleaseItemExclusive writes LockDate even on unlocked records, so
                        // lockAge can also measure time since the last save. For example, a
                        // LockDate 3 seconds old gives a lockAge of about 3 seconds.
                        DateTime lockDate = ParseISO8601Timestamp((string)sessionProps[ATTRIBUTE_LOCK_DATE]);
                        lockAge = DateTime.Now.Subtract(lockDate);
                    }
                }
            }

            if (deleteData)
            {
                // Removes the record and calls WebStorageUtil.ExpireSession. Any exception
                // propagates out of GetItem or GetItemExclusive.
                deleteItem(sessionId);
            }

            if (!foundRecord)
            {
                // With no usable record, the result is null with locked false and lockId null. By
                // the provider contract, ASP.NET then treats the session as missing and can create
                // a new one.
                locked = false;
                lockId = null;
            }

            if (foundRecord && !locked)
            {
                // An uninitialized record gets its flag cleared and saved, so the next read
                // deserializes normally. This call returns fresh empty store data.
                if (actionFlags == SessionStateActions.InitializeItem)
                {
                    sessionProps[ATTRIBUTE_FLAGS] = 0;
                    InternalSaveItem(sessionId, sessionProps);
                    // TotalMinutes is truncated by the int cast. A 90-second timeout gives 1, and
                    // the default gives 20.
                    item = CreateNewStoreData(context, (int)_timeout.TotalMinutes);
                }
                else
                {
                    item = deserialize(context, sessionItems, (int)_timeout.TotalMinutes);
                }
            }
            // Null when the record is missing, expired, or locked by another request (locked
            // true). Otherwise it holds the deserialized session items.
            return item;
        }

        /// <summary>
        /// No try/catch here, because InternalSetAndReleaseItemExclusive reports and rethrows its
        /// own exceptions.
        /// </summary>
        public override void SetAndReleaseItemExclusive(
         HttpContext context, string sessionId, SessionStateStoreData item, object lockId,
         bool newItem)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, lockId, newItem, context);
            using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
            {
                logger.SetSessionId(sessionId);
                logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                InternalSetAndReleaseItemExclusive(context, sessionId, item, lockId, newItem);
            }
        }

        private void InternalSetAndReleaseItemExclusive(HttpContext context, string sessionId, SessionStateStoreData item, object lockId, bool newItem)
        {
            try
            {
                // The as-cast turns any other ISessionStateItemCollection into null, and serialize
                // then stores an empty Base64 string.
                string serializedItems = serialize(item.Items as SessionStateItemCollection);

                // The record is rebuilt from scratch, not merged, so only the keys set here
                // survive the write. The request lock is cleared, Flags is reset to 0, and Expires
                // moves to now plus _timeout.
                Dictionary<string, object> sessionProps = new Dictionary<string, object>();
                sessionProps[ATTRIBUTE_LOCKED] = false;
                sessionProps[ATTRIBUTE_LOCK_ID] = "";
                sessionProps[ATTRIBUTE_LOCK_DATE] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                sessionProps[ATTRIBUTE_EXPIRES] = DateTime.Now.Add(_timeout).ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                sessionProps[ATTRIBUTE_FLAGS] = 0;
                sessionProps[ATTRIBUTE_SESSION_ITEMS] = serializedItems;

                // A new item is written without the Redis lock or a lockId check. UnExpireSession
                // then tells WebStorageUtil that the id is live again.
                if (newItem)
                {
                    sessionProps[ATTRIBUTE_CREATE_DATE] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                    InternalSaveItem(sessionId, sessionProps);
                    WebStorageUtil.UnExpireSession(sessionId);
                }
                else
                {
                    // wait is true, so this blocks until the Redis lock is taken and then always
                    // enters the branch.
                    if (LockTake(sessionId, sessionId + "_lock", true))
                    {
                        try
                        {
                            var currentSessionProps = InternalLoadItem(sessionId);
                            // The save happens only if the caller still owns the request lock, or
                            // if the record has vanished. A missing LockId key throws.
                            if (currentSessionProps == null || currentSessionProps[ATTRIBUTE_LOCK_ID].ToString() == lockId.ToString())
                            {
                                InternalSaveItem(sessionId, sessionProps);
                            }
                            else
                            {
                                // On a lockId mismatch nothing is saved, and the record keeps the
                                // current holder's lock and data.
                                LogInfo("RedisSessionStateStore::SetAndReleaseItemExclusive Conditional check failed for update.", sessionId, context);
                            }
                        }
                        finally
                        {
                            LockRelease(sessionId, sessionId + "_lock");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// ASP.NET calls this to drop a request lock without saving items, for example when a lock
        /// has been held too long. Unlike the other public methods, it writes no LogInfo entry
        /// before starting.
        /// </summary>
        public override void ReleaseItemExclusive(
          HttpContext context, string sessionId, object lockId)
        {
            var methodName = GetCurrentMethodName();
            using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
            {
                logger.SetSessionId(sessionId);
                logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                InternalReleaseItemExclusive(context, sessionId, lockId);
            }
        }

        /// <summary>
        /// The record is loaded and saved under the Redis lock, waiting for it if needed, so a
        /// concurrent claim cannot interleave.
        /// </summary>
        private void InternalReleaseItemExclusive(HttpContext context, string sessionId, object lockId)
        {
            try
            {
                if (LockTake(sessionId, sessionId + "_lock", true))
                {
                    try
                    {
                        Dictionary<string, object> sessionProps = InternalLoadItem(sessionId);
                        if (sessionProps == null)
                        {
                            // A missing record is reported as an error and nothing is written. The
                            // finally block still releases the Redis lock.
                            LogError("RedisSessionStateStore::ReleaseItemExclusive Failed to retrieve state for session id: " + sessionId, sessionId, lockId, context);
                            return;
                        }

						//Ensure lock has been correctly cleared
						sessionProps[ATTRIBUTE_LOCKED] = false;
						// These changes reach Redis only when the lockId matches below. On a
						// mismatch the edited dictionary is discarded.
						sessionProps[ATTRIBUTE_EXPIRES] = DateTime.Now.Add(_timeout).ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);

						// Lock ids are compared as strings. A caller that passes the GUID string
						// from GetItemExclusive matches the stored LockId exactly.
						if (sessionProps[ATTRIBUTE_LOCK_ID].ToString() == lockId.ToString())
                        {
							sessionProps[ATTRIBUTE_LOCK_ID] = "";
							InternalSaveItem(sessionId, sessionProps);
                        }
                        else
                        {
                            LogInfo("RedisSessionStateStore::ReleaseItemExclusive Conditional check failed for update.", sessionId, context);
                        }
                    }
                    finally
                    {
                        LockRelease(sessionId, sessionId + "_lock");
                    }
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// Logs and times the call, then delegates. Error handling lives in InternalRemoveItem.
        /// </summary>
        public override void RemoveItem(
          HttpContext context, string sessionId, object lockId,
          SessionStateStoreData item)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, lockId, context);
            using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
            {
                logger.SetSessionId(sessionId);
                logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                InternalRemoveItem(context, sessionId, lockId, item);
            }
        }

        /// <summary>
        /// Runs without the Redis lock. Exceptions are reported but not rethrown, so a failed
        /// removal does not fail the request.
        /// </summary>
        private void InternalRemoveItem(HttpContext context, string sessionId, object lockId, SessionStateStoreData item)
        {
            try
            {
                if (lockId == null)
                {
                    // A null lockId deletes the record unconditionally.
                    deleteItem(sessionId);
                }
                else
                {
                    Dictionary<string, object> sessionProps = InternalLoadItem(sessionId);
                    // With a lockId, the record is deleted only if it still exists and its stored
                    // LockId matches.
                    if (sessionProps != null && sessionProps[ATTRIBUTE_LOCK_ID].ToString() == lockId.ToString())
                    {
                        deleteItem(sessionId);
                    }
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
            }
        }

        /// <summary>
        /// Logs and times the call, then delegates to InternalCreateUninitializedItem.
        /// </summary>
        public override void CreateUninitializedItem(
          HttpContext context, string sessionId, int timeout)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, timeout, context);
            using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
            {
                logger.SetSessionId(sessionId);
                logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                InternalCreateUninitializedItem(context, sessionId, timeout);
            }
        }

        /// <summary>
        /// Writes a record with no SessionItems key and Flags set to InitializeItem, overwriting
        /// any record under that id without the Redis lock. The timeout argument is not used;
        /// Expires comes from _timeout.
        /// </summary>
        private void InternalCreateUninitializedItem(HttpContext context, string sessionId, int timeout)
        {
            try
            {
                Dictionary<string, object> sessionProps = new Dictionary<string, object>();
                sessionProps[ATTRIBUTE_LOCKED] = false;
                sessionProps[ATTRIBUTE_LOCK_ID] = "";
                sessionProps[ATTRIBUTE_CREATE_DATE] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                sessionProps[ATTRIBUTE_EXPIRES] = DateTime.Now.Add(_timeout).ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                sessionProps[ATTRIBUTE_FLAGS] = (int)SessionStateActions.InitializeItem;

                InternalSaveItem(sessionId, sessionProps);

            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// Returns an empty item collection. Static objects are attached only when a context is
        /// given.
        /// </summary>
        public override SessionStateStoreData CreateNewStoreData(
          HttpContext context, int timeout)
        {
            LogInfo(GetCurrentMethodName(), timeout, context);
            HttpStaticObjectsCollection staticObjCollection = null;

            if (context != null)
            {
                staticObjCollection = SessionStateUtility.GetSessionStaticObjects(context);
            }
            return new SessionStateStoreData(
              new SessionStateItemCollection(), staticObjCollection, timeout);
        }

        /// <summary>
        /// Logs and times the call, then delegates to InternalResetItemTimeout.
        /// </summary>
        public override void ResetItemTimeout(
          HttpContext context, string sessionId)
        {
            var methodName = GetCurrentMethodName();
            LogInfo(methodName, sessionId, context);
            using (var logger = new PersistentBase.PerformanceLogger(true, methodName))
            {
                logger.SetSessionId(sessionId);
                logger.AddMessage(GetSessionLogMessage(methodName, sessionId, context));
                InternalResetItemTimeout(context, sessionId);
            }
        }

        /// <summary>
        /// Under the Redis lock this pushes Expires to now plus _timeout and also clears Locked and
        /// LockId. Session items are kept, and a missing record is left absent.
        /// </summary>
        private void InternalResetItemTimeout(HttpContext context, string sessionId)
        {
            try
            {
                if (LockTake(sessionId, sessionId + "_lock", true))
                {
                    try
                    {
                        Dictionary<string, object> sessionProps = InternalLoadItem(sessionId);
                        if (sessionProps != null)
                        {
                            sessionProps[ATTRIBUTE_LOCKED] = false;
                            sessionProps[ATTRIBUTE_LOCK_ID] = "";
                            sessionProps[ATTRIBUTE_EXPIRES] = DateTime.Now.Add(_timeout).ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);

                            InternalSaveItem(sessionId, sessionProps);
                        }
                    }
                    finally
                    {
                        LockRelease(sessionId, sessionId + "_lock");
                    }
                }
            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        /// <summary>
        /// No cleanup: the provider keeps no resources of its own beyond the _redisClient
        /// reference.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// No per-request setup is needed, since every operation reads and writes Redis directly.
        /// </summary>
        public override void InitializeRequest(HttpContext context)
        {
        }

        /// <summary>
        /// No per-request teardown either. Lock release happens in ReleaseItemExclusive and
        /// SetAndReleaseItemExclusive.
        /// </summary>
        public override void EndRequest(HttpContext context)
        {
        }

        /// <summary>
        /// The record is deleted first, then ExpireSession is called. If the delete throws,
        /// ExpireSession is skipped, and the exception is reported and rethrown.
        /// </summary>
        void deleteItem(string sessionId)
        {
            try
            {
                InternalDeleteItem(sessionId);
                WebStorageUtil.ExpireSession(sessionId);

            }
            catch (Exception exception)
            {
                StorageEvents.ExceptionOccurred(exception);
                throw;
            }
        }

        // serialize is called by the SetAndReleaseItemExclusive method to 
        // convert the SessionStateItemCollection into a Base64 string to    
        // be stored in an Redis Session Table
        string serialize(SessionStateItemCollection items)
        {
            // SessionStateItemCollection.Serialize writes through the BinaryWriter into the
            // MemoryStream, and the bytes are then Base64-encoded into one JSON string value.
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                if (items != null)
                {
                    items.Serialize(writer);
                }
                // Close flushes the writer before the bytes are read. MemoryStream.ToArray still
                // returns the content after the stream is closed.
                writer.Close();
                // A null collection leaves the stream empty, which encodes to an empty string.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // DeSerialize is called by the GetSessionStoreItem method to   
        // convert the Base64 string stored in the Redis Session Table  
        // into a SessionStateItemCollection.                 
        private SessionStateStoreData deserialize(HttpContext context, string serializedItems, int timeout)
        {
            // Stays an empty collection when serializedItems is null or decodes to zero bytes.
            SessionStateItemCollection sessionItems = new SessionStateItemCollection();

            if (serializedItems != null)
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(serializedItems)))
                {
                    // An empty Base64 string decodes to zero bytes. Deserialize is skipped then,
                    // so an item saved from a null collection reads back as empty.
                    if (ms.Length > 0)
                    {
                        using (BinaryReader reader = new BinaryReader(ms))
                        {
                            sessionItems = SessionStateItemCollection.Deserialize(reader);
                        }
                    }
                }
            }
            HttpStaticObjectsCollection staticObjects = null;

            if (context != null)
            {
                staticObjects = SessionStateUtility.GetSessionStaticObjects(context);
            }
            return new SessionStateStoreData(sessionItems,
              staticObjects,
              timeout);
        }

        #region Logging

        /// <summary>
        /// Only the first 8 characters of the session id go into logs. The context is shown only as
        /// "NULL" or "HttpContext".
        /// </summary>
        private static string GetSessionLogMessage(string methodName, string sessionId, HttpContext context)
        {
            return string.Format("{0}: SessionId {1}, Context {2}", methodName, SafeSessionId(sessionId) ?? "NULL", context == null ? "NULL" : "HttpContext");
        }

        private static void LogInfo(string message)
        {
            // The message is passed as an argument to "{0}", so braces in it are not read as
            // format placeholders.
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0}", message);
        }

        private static void LogInfo(string methodName, string sessionId, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, GetSessionLogMessage(methodName, sessionId, context));
        }

        private static void LogInfo(string methodName, string sessionId, bool lockRecord, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0} : SessionId {1}, LockRecord {2}, Context {3} ", methodName, SafeSessionId(sessionId) ?? "NULL", lockRecord, context == null ? "NULL" : "HttpContext");
        }

        private static void LogInfo(string methodName, string sessionId, object lockId, bool newItem, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0} : SessionId {1}, LockId {2}, NewItem {3}, Context {4} ", methodName, SafeSessionId(sessionId) ?? "NULL", lockId == null ? "NULL" : lockId.ToString(), newItem, context == null ? "NULL" : "HttpContext");
        }

        private static void LogInfo(string methodName, string sessionId, object lockId, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0} : SessionId {1}, LockId {2}, Context {3} ", methodName, SafeSessionId(sessionId) ?? "NULL", lockId == null ? "NULL" : lockId.ToString(), context == null ? "NULL" : "HttpContext");
        }

        private static void LogInfo(string methodName, string sessionId, int timeout, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0} : SessionId {1}, Timeout {2}, Context {3} ", methodName, SafeSessionId(sessionId) ?? "NULL", timeout, context == null ? "NULL" : "HttpContext");
        }

        private static void LogInfo(string methodName, int timeout, HttpContext context)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0} : Timeout {1}, Context {2} ", methodName, timeout, context == null ? "NULL" : "HttpContext");
        }

        /// <summary>
        /// Wraps the text in a new Exception so it goes through the same StorageEvents channel as
        /// real failures.
        /// </summary>
        private static void LogError(string methodName, string sessionId, object lockId, HttpContext context)
        {
            StorageEvents.ExceptionOccurred(new Exception(string.Format("{0} : SessionId {1}, LockId {2}, Context {3} ", methodName, SafeSessionId(sessionId) ?? "NULL", lockId == null ? "NULL" : lockId.ToString(), context == null ? "NULL" : "HttpContext")));
        }

        /// <summary>
        /// Forwards only the exception to StorageEvents.
        /// </summary>
        private static void LogError(string methodName, Exception exception)
        {
            StorageEvents.ExceptionOccurred(exception);
        }

        /// <summary>
        /// Shortens ids for logging. For example, "abcdefghijkl" becomes "abcdefgh", a 5-character
        /// id is returned whole, and null or "" becomes "NULL".
        /// </summary>
        private static string SafeSessionId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return "NULL";
            }

            if (sessionId.Length < 8)
            {
                return sessionId;
            }

            return sessionId.Substring(0, 8);
        }

        /// <summary>
        /// CallerMemberName fills in the calling member. A call from GetItem yields the type's
        /// friendly name followed by ".GetItem".
        /// </summary>
        private string GetCurrentMethodName([CallerMemberName] string methodName = "")
        {
            return string.Format("{0}.{1}", GetType().GetFriendlyName(), methodName);
        }

        #endregion
    }
}
