/*
 * Keeps a per-process map of object names to expiration times and has a background thread copy it
 * every 200 ms into the Redis hash "<application>:ObjectExpirations", where each value is a
 * timestamp string. Callers only add entries; the static constructor starts the flush loop the
 * first time the class is used. CleanupExpiredObjects later scans the same hash and takes a
 * session id from each object name, the text between its first and second colon. When the stored
 * time has passed and that session is not active, it deletes both the object's key and its hash
 * field.
 */
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Web.Util.Collections;

namespace Obnevio.WebAccess.WebStorage
{
    class RedisCleanupManager
    {
        /// <summary>
        /// Guards the snapshot-and-clear in the flush loop together with writes from
        /// AddObjectExpiration, so no entry is added between the copy and the Clear and then lost.
        /// </summary>
        private static object objectExpirationLock = new object();
        private static ConcurrentDictionary<string, DateTime> pendingObjectExpirationTasks = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// The same pattern formats values here and parses them in CleanupExpiredObjects with
        /// ParseExact, so changing it makes existing hash values unreadable.
        /// </summary>
        private const string ISO8601DateFormat = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";

        static RedisCleanupManager()
        {
            // Runs the endless flush loop on a thread-pool thread for the life of the process; it
            // starts once, when the type is first touched.
            ThreadPool.QueueUserWorkItem(_ => UpdateObjectExpirations());
        }

        public static void AddObjectExpiration(string objectName)
        {
            // Repeated calls for the same object before a flush keep only the latest expiration.
            // The flush loop's lock keeps this write out of the gap between its snapshot and clear.
            lock (objectExpirationLock)
            {
                pendingObjectExpirationTasks[objectName] = WebStorageUtil.GetItemExpirationAsDateTime();
            }
        }

        private static void UpdateObjectExpirations()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        Dictionary<string, DateTime> pendingExpirationTasks;
                        lock (objectExpirationLock)
                        {
                            // Copies under the lock and clears only when there was something to
                            // copy; the Redis write below runs outside the lock, so
                            // AddObjectExpiration never waits on network I/O.
                            pendingExpirationTasks = new Dictionary<string, DateTime>(pendingObjectExpirationTasks);
                            if (pendingExpirationTasks.Count > 0)
                            {
                                pendingObjectExpirationTasks.Clear();
                            }
                        }

                        if (pendingExpirationTasks.Count > 0)
                        {
                            List<HashEntry> hashEntries = new List<HashEntry>();
                            foreach (KeyValuePair<string, DateTime> pair in pendingExpirationTasks)
                            {
                                hashEntries.Add(new HashEntry(new RedisValue(pair.Key), new RedisValue(pair.Value.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture))));
                            }

                            // HashSet overwrites existing fields, so a later expiration for the
                            // same object replaces the earlier one in Redis.
                            RedisStateServer.GetClient().HashSet(WebStorageUtil.GetApplicationName() + ":ObjectExpirations", hashEntries.ToArray());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one flush is reported and the loop keeps running.
                        StorageEvents.ExceptionOccurred(ex);
                    }

                    Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside the inner try throws; the loop then ends and
                // no further flushes happen in this process.
                StorageEvents.ExceptionOccurred(ex);
            }
        }

        public static void CleanupExpiredObjects(List<string> activeSessionIds)
        {
            IDatabase redisClient = RedisStateServer.GetClient();

            // A null list means the caller has no current snapshot, so the active sessions are
            // read from the Sessions hash.
            if (activeSessionIds == null)
            {
                activeSessionIds = RedisSessionManager.LookupActiveSessions();
            }

            List<RedisKey> objectsToDelete = new List<RedisKey>();
            foreach (HashEntry entry in redisClient.HashScan(WebStorageUtil.GetApplicationName() + ":ObjectExpirations", pageSize: 100))
            {
                DateTime expirationAsDateTime = DateTime.ParseExact((string)entry.Value, ISO8601DateFormat, CultureInfo.InvariantCulture);
                // An entry counts as expired when its stored time is at or before the local
                // clock's current time.
                if (expirationAsDateTime == DateTime.MinValue || expirationAsDateTime <= DateTime.Now)
                {
                    int firstColonPosition = ((string)entry.Name).IndexOf(':');
                    if (firstColonPosition == -1)
                    {
                        StorageEvents.MessageOccurred(LogLevel.Important, $"CleanupExpiredSessions: Found ObjectExpirations item without a colon delimiter!");
                        continue;
                    }
                    int secondColonPosition = ((string)entry.Name).IndexOf(':', firstColonPosition + 1);
                    if (secondColonPosition == -1)
                    {
                        StorageEvents.MessageOccurred(LogLevel.Important, $"CleanupExpiredSessions: Found ObjectExpirations item without a second colon delimiter!");
                        continue;
                    }

                    // The session id lies between the first two colons, e.g. "obj:sess42:cell" has
                    // colons at 3 and 10, so Substring(4, 6) gives "sess42".
                    string sessionId = ((string)entry.Name).Substring(firstColonPosition + 1, secondColonPosition - firstColonPosition - 1);

                    if (!activeSessionIds.Contains(sessionId))
                    {
                        objectsToDelete.Add((string)entry.Name);
                        // Deletes in batches of 500: KeyDelete removes the objects, and HashDelete
                        // removes their fields from ObjectExpirations, so neither is found again.
                        if (objectsToDelete.Count == 500)
                        {
                            redisClient.KeyDelete(objectsToDelete.ToArray());
                            redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":ObjectExpirations", objectsToDelete.Select(key => new RedisValue((string)key)).ToArray());
                            objectsToDelete.Clear();
                        }
                    }
                }
            }
            // Flushes the last partial batch, which holds fewer than 500 keys.
            if (objectsToDelete.Count > 0)
            {
                redisClient.KeyDelete(objectsToDelete.ToArray());
                redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":ObjectExpirations", objectsToDelete.Select(key => new RedisValue((string)key)).ToArray());
            }
        }
    }
}
