/*
 * Tracks session lifetimes in two Redis hashes. "<application>:Sessions" maps a session id to JSON
 * holding an "Expires" timestamp. "<application>:ExpiredSessions" maps it to JSON holding an
 * "Expired" timestamp and an optional base64 "SerializedSessionList". ExpireSessions moves
 * timed-out and abandoned sessions from the first hash to the second, logs them out and drops
 * their queues, then re-runs the end-of-session calls for older expired sessions up to three
 * times, counting the runs in a static map. UpdateSessionTimeouts pushes later ping times into
 * "Expires". CleanupExpiredSessions deletes stored objects of dead sessions and then calls
 * RedisCleanupManager.CleanupExpiredObjects.
 */
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Web.Util.Collections;

namespace Obnevio.WebAccess.WebStorage
{
    class RedisSessionManager : PersistentBase, IStorageSessionManager
    {
        /// <summary>
        /// Session ids that the previous CleanupExpiredSessions run found in ObjectExpirations but
        /// in neither the active nor the expired list; an id is deleted only when it shows up in
        /// two consecutive runs.
        /// </summary>
        private static ConcurrentSet<string> s_unrecognizedSessionIds = new ConcurrentSet<string>();
        /// <summary>
        /// Number of times ExpireSessions has re-run the end-of-session calls for each expired
        /// session, capped at 3. Entries are removed when the session is revived, un-expired or
        /// gone from ExpiredSessions.
        /// </summary>
        private static ConcurrentDictionary<string, SessionEndedInfo> s_sessionEndedCounts = new ConcurrentDictionary<string, SessionEndedInfo>();

        private IWebStorageSessionEvents sessionSerializer;
        private const string ISO8601DateFormat = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";

        class SessionEndedInfo
        {
            public int sessionEndCount = 0;
            public DateTime sessionLastEnded = DateTime.Now;
        }

        internal RedisSessionManager(IWebStorageSessionEvents serializer)
        {
            // The serializer supplies repository connections and receives the logout and
            // session-ended calls, so a null one is rejected at construction.
            if (serializer == null)
            {
                throw new Exception("Invalid IWebStorageSessionEvents");
            }

            this.sessionSerializer = serializer;
        }

        /// <summary>
        /// Returns every field name in the Sessions hash, read in pages of 250. "Expires" is not
        /// checked, so a session that has timed out still counts as active until ExpireSessions
        /// removes its field.
        /// </summary>
        public static List<string> LookupActiveSessions()
        {
            List<string> activeSessionIds = new List<string>();
            foreach (HashEntry entry in RedisStateServer.GetClient().HashScan(WebStorageUtil.GetApplicationName() + ":Sessions", pageSize: 250))
            {
                activeSessionIds.Add((string)entry.Name);
            }

            return activeSessionIds;
        }
        
        public class ExpiredSessionInfo
        {
            public string sessionId;
            public DateTime expired;
            public byte[] serializedSessionObjects;
        }

        /// <summary>
        /// Reads every ExpiredSessions record whose id is not also in Sessions and returns them
        /// newest first. As a side effect it removes records that expired two or more hours ago;
        /// those are still part of this call's result.
        /// </summary>
        public List<ExpiredSessionInfo> LookupExpiredSessions()
        {
            Dictionary<string, ExpiredSessionInfo> expirationMap = new Dictionary<string, ExpiredSessionInfo>();
            List<string> activeSessionIds = LookupActiveSessions();

            List<ExpiredSessionInfo> returnValue;
            using (PerformanceLogger methodRun = new PerformanceLogger(false, GetCurrentMethodName("LookupExpiredSessions")))
            {
                IDatabase redisClient = RedisStateServer.GetClient();
                int totalEntriesCleanedUp = 0;
                int numberOfSerializedSessions = 0;
                List<RedisValue> sessionIdsToDeleteLater = new List<RedisValue>();
                foreach (HashEntry entry in redisClient.HashScan(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", pageSize: 100))
                {
                    string expiredSessionId = (string)entry.Name;
                    // An id present in both hashes belongs to a session that is live again, so its
                    // expired record is ignored.
                    if (activeSessionIds.Contains(expiredSessionId))
                    {
                        continue;
                    }

                    Dictionary<string, object> paramsDict = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)entry.Value);
                    // A record without a parseable "Expired" value is not caught here; the
                    // exception leaves the whole method.
                    DateTime expirationAsDateTime = DateTime.ParseExact((string)paramsDict["Expired"], ISO8601DateFormat, CultureInfo.InvariantCulture);
                    byte[] serializedSessionList = null;
                    // A bad base64 list is reported and leaves serializedSessionList null; the
                    // record is still returned.
                    try
                    {
                        string base64EncodedStringValue;
                        if (CollectionUtil.TryGetValue<string>(paramsDict, "SerializedSessionList", out base64EncodedStringValue))
                        {
                            serializedSessionList = Convert.FromBase64String(base64EncodedStringValue);
                            if (serializedSessionList != null && serializedSessionList.Length > 0)
                            {
                                numberOfSerializedSessions++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        StorageEvents.ExceptionOccurred(ex);
                    }

                    // Age is measured against the local clock, e.g. expired at 10:00 and now 12:30
                    // gives 2.5 hours, which is at least 2, so the record is queued for deletion.
                    if (DateTime.Now.Subtract(expirationAsDateTime).TotalHours >= 2)
                    {
                        sessionIdsToDeleteLater.Add(expiredSessionId);
                        totalEntriesCleanedUp++;
                    }

                    expirationMap[expiredSessionId] = new ExpiredSessionInfo
                    {
                        sessionId = expiredSessionId,
                        expired = expirationAsDateTime,
                        serializedSessionObjects = serializedSessionList
                    };
                }

                // All aged-out records are removed from ExpiredSessions in one call after the
                // scan.
                redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", sessionIdsToDeleteLater.ToArray());

                methodRun.AddMessage(methodRun.GetStorageMessage("Retrieved {0} expired sessions ({1} serialized), removed {2} ancient sessions", expirationMap.Count, numberOfSerializedSessions, totalEntriesCleanedUp));
            }
            List<KeyValuePair<string, ExpiredSessionInfo>> expirationList = expirationMap.ToList();
            // Sorting ascending by expiry time and then reversing gives newest-first order.
            expirationList.Sort((firstPair, nextPair) => firstPair.Value.expired.CompareTo(nextPair.Value.expired));
            expirationList.Reverse();
            returnValue = new List<ExpiredSessionInfo>();
            foreach (KeyValuePair<string, ExpiredSessionInfo> kvp in expirationList)
            {
                returnValue.Add(kvp.Value);
            }

            return returnValue;
        }

        /// <summary>
        /// Applies pending pings: a ping later than the session's stored "Expires" becomes the new
        /// "Expires". Pings are popped first, so one for a session with no Sessions field is
        /// dropped.
        /// </summary>
        public void UpdateSessionTimeouts()
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, "Redis: UpdateSessionTimeouts");

            List<KeyValuePair<string, DateTime>> pings = WebStorageUtil.PopSessionPingRequests();
            IDatabase redisClient = RedisStateServer.GetClient();
            foreach (KeyValuePair<string, DateTime> ping in pings)
            {
                RedisValue sessionDetails = redisClient.HashGet(WebStorageUtil.GetApplicationName() + ":Sessions", ping.Key);
                if (sessionDetails.HasValue)
                {
                    Dictionary<string, object> paramsDict = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)sessionDetails);
                    DateTime sessionTimeoutAsDateTime = RedisSessionStateStore.ParseISO8601Timestamp((string)paramsDict["Expires"]);
                    // Only a later time is written, e.g. stored 10:20 and ping 10:35 becomes
                    // 10:35, while a ping at 10:10 changes nothing.
                    if (ping.Value > sessionTimeoutAsDateTime)
                    {
                        paramsDict["Expires"] = ping.Value.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                        string redisSessionDetails = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(paramsDict);

                        redisClient.HashSet(WebStorageUtil.GetApplicationName() + ":Sessions", ping.Key, redisSessionDetails);
                        // The session is live again, so any expired record and its end-of-session
                        // retry count are dropped.
                        redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", ping.Key);

                        s_sessionEndedCounts.TryRemove(ping.Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes stored objects, found through ObjectExpirations, whose session is expired or has
        /// been unknown for two consecutive runs, then runs the time-based object cleanup.
        /// </summary>
        public void CleanupExpiredSessions()
        {
            StorageEvents.MessageOccurred(LogLevel.Informational, "Redis: Cleaning up expired sessions");

            List<ExpiredSessionInfo> expiredSessions = LookupExpiredSessions();
            HashSet<string> expiredSessionIds = new HashSet<string>();
            foreach (ExpiredSessionInfo expiredSession in expiredSessions)
            {
                expiredSessionIds.Add(expiredSession.sessionId);
            }

            List<string> activeSessionIds = RedisSessionManager.LookupActiveSessions();
            // Adding the global session id means its objects are always treated as active and
            // never deleted here.
            activeSessionIds.Add(WebStorageUtil.GlobalSessionID);

            ConcurrentSet<string> newUnrecognizedSessionIds = new ConcurrentSet<string>();

            StorageEvents.MessageOccurred(LogLevel.Debug, "Redis: {0} expired sessions", expiredSessions.Count);

            using (PerformanceLogger methodRun = new PerformanceLogger(false, GetCurrentMethodName("CleanupExpiredSessions")))
            {
                int rowsDeleted = 0;

                IDatabase redisClient = RedisStateServer.GetClient();
                List<RedisKey> entriesToDelete = new List<RedisKey>();
                foreach (HashEntry entry in redisClient.HashScan(WebStorageUtil.GetApplicationName() + ":ObjectExpirations", pageSize: 250))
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

                    string sessionId = ((string)entry.Name).Substring(firstColonPosition + 1, secondColonPosition - firstColonPosition - 1);
                    bool shouldDeleteEntry = false;

                    // Active sessions keep their objects. Objects of listed expired sessions are
                    // deleted. An unknown session is only recorded on its first sighting and is
                    // deleted when the previous run recorded it too.
                    if (!activeSessionIds.Contains(sessionId))
                    {
                        if (expiredSessionIds.Contains(sessionId))
                        {
                            shouldDeleteEntry = true;
                        }
                        else
                        {
                            if (!s_unrecognizedSessionIds.Contains(sessionId))
                            {
                                newUnrecognizedSessionIds.Add(sessionId);
                            }
                            else
                            {
                                shouldDeleteEntry = true;
                            }
                        }

                        if (shouldDeleteEntry)
                        {
                            entriesToDelete.Add((string)entry.Name);
                            rowsDeleted++;
                        }
                    }
                }

                if (entriesToDelete.Count > 0)
                {
                    // Only the object keys are deleted here; their ObjectExpirations fields stay
                    // until CleanupExpiredObjects finds their own times have passed.
                    redisClient.KeyDelete(entriesToDelete.ToArray());
                }

                methodRun.AddMessage(methodRun.GetStorageMessage("Deleted {0} rows from objects table", rowsDeleted));
            }

            // The set is replaced, not merged, so an unknown id must appear in back-to-back runs;
            // ids deleted in this run are not carried forward.
            s_unrecognizedSessionIds = newUnrecognizedSessionIds;

            // Reuses this run's active list, including the global session, so both passes agree on
            // which sessions are live.
            RedisCleanupManager.CleanupExpiredObjects(activeSessionIds);
        }

        /// <summary>
        ///  Expired session schema:
        ///   RedisKey: ApplicationName:ExpiredSessions
        ///     Key: SessionID
        ///     Value (Encoded as JSON): Serialized DateTime in ISO 8601 format
        ///                              Optional member of Serialized byte-array if a call to sessionSerializer.GetSerializedRepositoryConnections() returned a non-null value
        /// </summary>
        public void ExpireSession(string sessionId)
        {
            // Writes an ExpiredSessions record stamped with the current time. The session's field
            // in Sessions is left in place, and while it remains LookupExpiredSessions skips this
            // record.
            StorageEvents.MessageOccurred(LogLevel.Debug, $"Redis: Expiring session {SafeSessionId(sessionId)}");

            try
            {
                byte[] sessionState = this.sessionSerializer.GetSerializedRepositoryConnections(sessionId);

                IDatabase redisClient = RedisStateServer.GetClient();
                Dictionary<string, object> paramsDict = new Dictionary<string, object>();
                paramsDict["Expired"] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                if (sessionState != null)
                {
                    paramsDict["SerializedSessionList"] = Convert.ToBase64String(sessionState);
                }

                string redisValues = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(paramsDict);
                redisClient.HashSet(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", sessionId, redisValues);
            }
            catch (Exception ex)
            {
                StorageEvents.ExceptionOccurred(ex);
            }
            // SessionEnded runs in its own try, so it is still called when building or writing the
            // record fails.
            try
            {
                this.sessionSerializer.SessionEnded(sessionId);
            }
            catch (Exception ex)
            {
                StorageEvents.ExceptionOccurred(ex);
            }
        }

        /// <summary>
        /// Drops the expired record and the retry count; the Sessions hash is not changed here.
        /// </summary>
        public void UnExpireSession(string sessionId)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, $"Redis: Unexpiring session {SafeSessionId(sessionId)}");

            IDatabase redisClient = RedisStateServer.GetClient();
            redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", sessionId);

            SessionEndedInfo info;
            s_sessionEndedCounts.TryRemove(sessionId, out info);
        }

        /// <summary>
        /// Expires every session whose "Expires" time has passed, plus those the serializer reports
        /// as abandoned. It first removes them from Sessions, then writes their ExpiredSessions
        /// records. Finally it retries the end-of-session calls for older expired sessions.
        /// </summary>
        public void ExpireSessions()
        {
            StorageEvents.MessageOccurred(LogLevel.Informational, "Redis: Expiring sessions");

            List<string> sessionsToExpire = this.sessionSerializer.PopAbandonedSessions();

            IDatabase redisClient = RedisStateServer.GetClient();
            List<RedisValue> sessionsToRemove = new List<RedisValue>();
            foreach (HashEntry entry in redisClient.HashScan(WebStorageUtil.GetApplicationName() + ":Sessions", pageSize: 100))
            {
                string sessionId = (string)entry.Name;
                Dictionary<string, object> paramsDict = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)entry.Value);
                DateTime sessionTimeoutAsDateTime = RedisSessionStateStore.ParseISO8601Timestamp((string)paramsDict["Expires"]);

                if (sessionTimeoutAsDateTime <= DateTime.Now)
                {
                    StorageEvents.MessageOccurred(LogLevel.Informational, $"Redis: Expiring session {SafeSessionId(sessionId)}");
                    sessionsToRemove.Add(sessionId);
                }
            }

            // Abandoned sessions are merged in without duplicates, so each id is processed once.
            foreach (string sessionId in sessionsToExpire)
            {
                if (!sessionsToRemove.Contains(sessionId))
                {
                    sessionsToRemove.Add(sessionId);
                }
            }

            // Removing the ids from Sessions first lets the LookupExpiredSessions call below
            // include them, since it skips ids that are still active.
            redisClient.HashDelete(WebStorageUtil.GetApplicationName() + ":Sessions", sessionsToRemove.ToArray());
            foreach (RedisValue value in sessionsToRemove)
            {
                string sessionId = (string)value;
                // A failure for one session is reported and the others are still expired.
                try
                {
                    // The connections are read before LogoutExpiredSession runs, and the record
                    // stores them as base64 when present.
                    byte[] serializedRepositoryConnections = this.sessionSerializer.GetSerializedRepositoryConnections(sessionId);
                    this.sessionSerializer.LogoutExpiredSession(sessionId);

                    Dictionary<string, object> paramsDict = new Dictionary<string, object>();
                    paramsDict["Expired"] = DateTime.Now.ToString(ISO8601DateFormat, CultureInfo.InvariantCulture);
                    if (serializedRepositoryConnections != null)
                    {
                        paramsDict["SerializedSessionList"] = Convert.ToBase64String(serializedRepositoryConnections);
                    }

                    string redisValues = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(paramsDict);
                    redisClient.HashSet(WebStorageUtil.GetApplicationName() + ":ExpiredSessions", sessionId, redisValues);

                    this.sessionSerializer.SessionEnded(sessionId);
                    // Drops this session's long-poll queue from the process cache and cleans it up
                    // in Redis.
                    RedisStateServer redisStateServer = new RedisStateServer(sessionId);
                    redisStateServer.CleanupQueues();
                }
                catch (Exception ex)
                {
                    StorageEvents.ExceptionOccurred(ex);
                }
            }

            List<ExpiredSessionInfo> expiredSessionInfo = LookupExpiredSessions();
            HashSet<string> currentExpiredSessions = new HashSet<string>();
            foreach (ExpiredSessionInfo info in expiredSessionInfo)
            {
                currentExpiredSessions.Add(info.sessionId);
                // Sessions expired in this run already got their calls above, so only older
                // expired sessions are retried.
                if (!sessionsToRemove.Contains(info.sessionId))
                {
                    SessionEndedInfo endedInfo;
                    if (!s_sessionEndedCounts.TryGetValue(info.sessionId, out endedInfo))
                    {
                        endedInfo = new SessionEndedInfo();
                    }
                    // The count rises even if the calls throw, so each session gets at most three
                    // tries: counts 0, 1 and 2 run, and 3 stops. The count is kept per process.
                    if (endedInfo.sessionEndCount < 3)
                    {
                        try
                        {
                            this.sessionSerializer.SessionEnded(info.sessionId);
                            this.sessionSerializer.LogoutSerializedSessions(info.serializedSessionObjects);
                        }
                        catch (Exception ex)
                        {
                            StorageEvents.ExceptionOccurred(ex);
                        }
                        endedInfo.sessionEndCount++;
                        endedInfo.sessionLastEnded = DateTime.Now;
                        s_sessionEndedCounts[info.sessionId] = endedInfo;
                    }
                }
            }

            // Drops counts for sessions no longer in ExpiredSessions, such as aged-out or
            // un-expired ones, so the map stays bounded and a session expired again later starts
            // from zero.
            foreach (string expiredSession in s_sessionEndedCounts.Keys.ToArray())
            {
                if (!currentExpiredSessions.Contains(expiredSession))
                {
                    s_sessionEndedCounts.TryRemove(expiredSession, out _);
                }
            }
        }

        public void CleanupExpiredSecurityTokens()
        {
            // No-op. Redis doesn't have a concept of a table, so no cleanup is necessary here.
        }
    }
}
