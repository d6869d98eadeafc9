using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using System.Globalization;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2;
using Amazon;
using Amazon.SQS;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// Session lifecycle over one DynamoDB table in which PK separates the logical tables
    /// (sessions, pings, expired) and SK holds the session id. All writes go through pooled table
    /// handles that are disposed after each use.
    /// </summary>
    internal class DynamoDBSessionManager : PersistentBase, IStorageSessionManager
    {
        private IWebStorageSessionEvents sessionSerializer;
        /// <summary>
        /// Matches the ISO 8601 UTC layout, such as 2020-01-02T03:04:05.678Z, with literal T and Z.
        /// LookupExpiredSessions parses "Expired" with it, so anything stored there must keep this
        /// layout.
        /// </summary>
        private const string ISO8601DateFormat = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";

        // Track how many times a session has been denoted as ended
        private sealed class SessionEndedInfo
        {
            /// <summary>
            /// Number of SessionEnded attempts so far. ExpireSessions stops calling once this
            /// reaches 3.
            /// </summary>
            public int sessionEndCount = 0;
            public DateTime sessionLastEnded = DateTime.Now;
        }
        /// <summary>
        /// Static, so retry counts are shared by every instance in the process and survive between
        /// ExpireSessions runs. Entries are dropped when a session is pinged, unexpired, or no
        /// longer appears in the expired list.
        /// </summary>
        private static ConcurrentDictionary<string, SessionEndedInfo> s_sessionEndedCounts = new ConcurrentDictionary<string, SessionEndedInfo>();

        public class ExpiredSessionInfo
        {
            public string sessionId;
            public DateTime expired;
            public byte[] serializedSessionObjects;
        }

        /**********************************************************************
		 * Constructor
		 * 
		 */
        internal DynamoDBSessionManager(IWebStorageSessionEvents serializer)
        {
            // Every lookup, expiry and logout path calls into the serializer, so a null serializer
            // is rejected here.
            if (serializer == null)
            {
                throw new Exception("Invalid IWebStorageSessionEvents");
            }


            this.sessionSerializer = serializer;
        }


        // This method queries the DynamoDB table for sessions that haven’t 
        // timed out. It doesn’t consider queue data when determining which sessions are active.
        public List<string> LookupActiveSessions()
        {
            List<string> actives = new List<string>();

			// Loads the static DynamoDB settings before the first table handle is requested.
			WebStorageUtil.GetDynamoDBConfigSettings();

			// We'll grab the sessions that haven't timed out yet
			using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
			{
				using (PerformanceLogger logger = new PerformanceLogger(false, GetCurrentMethodName()))
                {
                    // Get/Query sessions that are not expired i.e. current
                    var queryConfig = new QueryOperationConfig()
                    {
                        AttributesToGet = new List<string> { "PK", "SK", "SessionId" },
                        ConsistentRead = false,
                        Select = SelectValues.SpecificAttributes,
                        Filter = new QueryFilter("PK", QueryOperator.Equal, WebStorageUtil.GetSessionsTableKey())
                    };
                    Search response = storageTable.GetTable().Query(queryConfig);

                    // Go through this very list
                    do
                    {
                        List<Document> sessionDocs = response.GetNextSet();
                        foreach (Document sessionDoc in sessionDocs)
                        {
                            string sessionId = sessionDoc["SessionId"].AsString();
                            actives.Add(sessionId);
                        }

                    } while (!response.IsDone);
                    // At this point the count covers only the sessions partition.
                    logger.AddMessage(logger.GetStorageMessage("Retrieved {0} active sessions", actives.Count));
                }
            }

            using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
            {
                using (PerformanceLogger logger = new PerformanceLogger(false, GetCurrentMethodName()))
                {
                    // Also get sessions from the SessionPings table
                    QueryFilter pingsFilter = new QueryFilter("PK", QueryOperator.Equal, WebStorageUtil.GetSessionPingsTableKey());
                    // Pings whose Expires has already passed are left out, so an expired ping does
                    // not keep a session listed as active.
                    pingsFilter.AddCondition("Expires", QueryOperator.GreaterThan, DateTime.Now);
                    var queryConfig = new QueryOperationConfig()
                    {
                        AttributesToGet = new List<string> { "PK", "SK", "SessionId" },
                        ConsistentRead = false,
                        Select = SelectValues.SpecificAttributes,
                        Filter = pingsFilter
                    };
                    Search response = storageTable.GetTable().Query(queryConfig);

                    // Go through this very list
                    do
                    {
                        List<Document> sessionDocs = response.GetNextSet();
                        foreach (Document sessionDoc in sessionDocs)
                        {
                            string sessionId = sessionDoc["SessionId"].AsString();
                            // The same id can be added twice if it is present in both partitions.
                            // Callers only test membership, so the duplicates do no harm.
                            actives.Add(sessionId);
                        }

                    } while (!response.IsDone);
                    // actives already holds the sessions from the first query, so this count is
                    // cumulative and does not count pings alone.
                    logger.AddMessage(logger.GetStorageMessage("Retrieved {0} pinged sessions", actives.Count));
                }
            }
            return actives;
        }


        /*
         * This method is only used when attempting to clean up the /Storage/Sessions 
         * and /Storage/Sessions/Pings tables without an active repository watcher service.
         * However, if there is an active repository watcher, it will do this faster.
         * 
         * This method queries the DynamoDB table, looks at the "Expiry" attribute, 
         * and returns a list of expired sessions in sorted order. 
         * 
         * It also removes any expired sessions older than 30 minutes.
         * 
         * Note: This method does not remove the active sessions (i.e. the return value) 
         * because each session needs a grace period to send its list of queues to 
         * InformServerOfSessionEnd().
         * 
         */
        public List<ExpiredSessionInfo> LookupExpiredSessions()
        {
            Dictionary<string, ExpiredSessionInfo> expireds = new Dictionary<string, ExpiredSessionInfo>();

            // Get active sessions - we don't want these in our results
            List<string> actives = LookupActiveSessions();

            // Get all expired sessions
            using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
            {
                using (PerformanceLogger logger = new PerformanceLogger(false, GetCurrentMethodName()))
                {
                    var queryConfig = new QueryOperationConfig()
                    {
                        AttributesToGet = new List<string> { "PK", "SK", "SessionId", "Expired", "SerializedSessionList" },
                        ConsistentRead = false,
                        Select = SelectValues.SpecificAttributes,
                        Filter = new QueryFilter("PK", QueryOperator.Equal, WebStorageUtil.GetExpiredSessionsTableKey())
                    };
                    Search response = storageTable.GetTable().Query(queryConfig);

                    // Deletes are queued during paging and sent in a single Execute after all
                    // pages are read, so the query is never disturbed by its own deletes.
                    DocumentBatchWrite batchWrite = storageTable.GetTable().CreateBatchWrite();
                    int deletedCount = 0;
                    int haveSerializedSessionsCount = 0;

                    // Go through this very list
                    do
                    {
                        List<Document> expiredSessions = response.GetNextSet();
                        foreach (Document expiredSession in expiredSessions)
                        {
                            string sessionId = expiredSession["SessionId"].AsString();
                            if (!actives.Contains(sessionId))
                            {
                                // The stored value must match ISO8601DateFormat exactly. Otherwise
                                // ParseExact throws and the whole lookup fails.
                                DateTime expired = DateTime.ParseExact(expiredSession["Expired"].AsString(), ISO8601DateFormat, CultureInfo.InvariantCulture);

                                byte[] serializedSessionObjects = null;
                                try
                                {
                                    // The attribute is optional, because ExpireSession only writes
                                    // it when the serializer returned bytes. When it is absent the
                                    // result entry carries null.
                                    if (expiredSession.TryGetValue("SerializedSessionList", out var sessionObj))
                                    {
                                        serializedSessionObjects = (byte[])sessionObj;
                                        if (serializedSessionObjects != null && serializedSessionObjects.Length > 0)
                                        {
                                            haveSerializedSessionsCount++;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Ignore typecast errors, etc
                                    StorageEvents.ExceptionOccurred(e);
                                }

                                // Delete any sessions more than 30 minutes old
                                if (DateTime.UtcNow.Subtract(expired).TotalMinutes >= 30)
                                {
                                    batchWrite.AddItemToDelete(expiredSession);
                                    deletedCount++;
                                }
                                // Indexed by session id, so when the same id appears more than
                                // once the last record read wins.
                                expireds[sessionId] = new ExpiredSessionInfo() { sessionId = sessionId, expired = expired, serializedSessionObjects = serializedSessionObjects };
                            }
                        }

                    } while (!response.IsDone);
                    batchWrite.Execute();

                    logger.AddMessage(logger.GetStorageMessage("Retrieved {0} expired sessions ({1} serialized), removed {2} ancient sessions", expireds.Count, haveSerializedSessionsCount, deletedCount));
                }
            }

            // We want to return this in sorted order - most recent expiry first
            List<KeyValuePair<string, ExpiredSessionInfo>> pairs = expireds.ToList();
            // Sorting ascending and then reversing gives the most recent expiry first. For
            // example, 10:05, 10:01, 09:50.
            pairs.Sort((KeyValuePair<string, ExpiredSessionInfo> firstPair,
                            KeyValuePair<string, ExpiredSessionInfo> nextPair) => { return firstPair.Value.expired.CompareTo(nextPair.Value.expired); });
            pairs.Reverse();

            List<ExpiredSessionInfo> sortedExpireds = new List<ExpiredSessionInfo>();
            foreach (var pair in pairs)
            {
                sortedExpireds.Add(pair.Value);
            }
			
            return sortedExpireds;
        }


        // This methods removes the session from the /Storage/Sessions/Expired table
        private bool RemoveSessionFromExpiredList(DynamoDBTable storageTable, string sessionId)
        {
            //get and delete the expired session item
            Document removeDoc = new Document();
            removeDoc["PK"] = WebStorageUtil.GetExpiredSessionsTableKey();
            removeDoc["SK"] = sessionId;

            // Deletes without a condition. The returned flag only decides which debug message is
            // logged.
            bool deleted = storageTable.GetTable().TryDeleteItem(removeDoc, null);
            if (!deleted)
            {
                StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: RemoveSessionFromExpiredList {0} not found in expired session list", PersistentBase.SafeSessionId(sessionId));
            }
            else
            {
                StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: RemoveSessionFromExpiredList removed {0} from expired session list", PersistentBase.SafeSessionId(sessionId));
            }

            // Return true if the session doc was found and deleted

            return deleted;
        }


        /*
         * Pinging changes when sessions timeout, but DynamoDB doesn't support updates 
         * based on conditions. So we can't make PutItem() on a conditional expression.
         * But we also don't want to waste time with the repositorywatcher quering 
         * large tables for sessions. We have to use two tables, one for pinging, and 
         * one to query the sessions "Expires" attribute.
         */
        public void UpdateSessionTimeouts()
        {
            StorageEvents.MessageOccurred(LogLevel.Informational, "DynamoDB: UpdateSessionTimeouts");

            // Load DynamoDB config, if needed
            WebStorageUtil.GetDynamoDBConfigSettings();

            // Get the "inbox" that the writer process has accumulated as it 
            // processes client requests.
            List<KeyValuePair<string, DateTime>> updates = WebStorageUtil.PopSessionPingRequests();

            using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
            {
                //take items from the slqueue and ping the session timeout table with ttl
                foreach (KeyValuePair<string, DateTime> ping in updates)
                {
                    StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: UpdateSessionTimeouts pinging {0}", PersistentBase.SafeSessionId(ping.Key));

                    Document pingSession = new Document();
                    pingSession["PK"] = WebStorageUtil.GetSessionsTableKey();
                    pingSession["SK"] = ping.Key;
                    // The ping writes the session's new expiry time, which the caller computed
                    // earlier.
                    pingSession["Expires"] = ping.Value;
                    WebStorageUtil.AddCommonAttributes(pingSession, ping.Key);

                    // Optimization: Use ConditionalExpression so that only a session 
                    // that hasn't expired can be pinged. In a scenario where several 
                    // clients have requests queued up for the same session, and the 
                    // session timed out, we don't want to write redundant session 
                    // objects to the Expired table. 
                    // 
                    // Note: Without ConditionalExpression, we would keep creating new 
                    // session records in Expired table.
                    //
                    // https://aws.amazon.com/blogs/database/how-to-use-the-amazon-dynamodb-document-model-in-net-for-simpler-code/
                    var conditionExpression = new Expression();
                    // The update succeeds only if the stored Expires has not passed yet and is
                    // earlier than the new value, so a ping that arrives late can never shorten
                    // a later expiry.
                    conditionExpression.ExpressionStatement = "Expires > :now AND Expires < :val";
                    conditionExpression.ExpressionAttributeValues[":now"] = DateTime.UtcNow;
                    conditionExpression.ExpressionAttributeValues[":val"] = ping.Value;
                    var updateConfig = new UpdateItemOperationConfig()
                    {
                        ConditionalExpression = conditionExpression,
                        ReturnValues = ReturnValues.None
                    };

                    // Attempt a conditional update to /Sessions/Sessions
                    if (storageTable.GetTable().TryUpdateItem(pingSession, updateConfig))
                    {
                        StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: UpdateSessionTimeouts pinged {0}", PersistentBase.SafeSessionId(ping.Key));

                        // Optimization: If we successfully pinged /Storage/Sessions, then we 
                        // know it was still active, so we want to make sure the session is not 
                        // still marked as expired in /Storage/Sessions/Expired.
                        RemoveSessionFromExpiredList(storageTable, ping.Key);

                        // Reset SessionEnded count since the session is valid
                        SessionEndedInfo seInfo;
                        // A session that has been pinged successfully is alive, so its count of
                        // end attempts starts over.
                        s_sessionEndedCounts.TryRemove(ping.Key, out seInfo);
                    }
                    else
                    {
                        StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: UpdateSessionTimeouts adding {0} to pings table", PersistentBase.SafeSessionId(ping.Key));

                        // The ConditionalExpression failed, which means we tried to ping 
                        // a session that had already expired. This likely means the client 
                        // tried to re-use a old session id against a different WAW 
                        // instance (not that the session id matters). We'll write it to the 
                        // Pings table, which the storage dictionary will look at when it 
                        // is asked if a session is valid.
                        pingSession = new Document();
                        // The same record is written to the pings partition without any condition.
                        // LookupActiveSessions counts it as active until its Expires passes.
                        pingSession["PK"] = WebStorageUtil.GetSessionPingsTableKey();
                        pingSession["SK"] = ping.Key;
                        pingSession["Expires"] = ping.Value;
                        WebStorageUtil.AddCommonAttributes(pingSession, ping.Key);
                        storageTable.GetTable().PutItem(pingSession, null);
                    }

                    // NV-50608: The MaxBurstOperations cause the response to 
                    // comsume more and more CPU time, eventually maxing out the CPU. 
                    // But when DyanmoDB is throttling, we get an AmazonDynamoDBException back.
                    System.Threading.Thread.Sleep(20);
                }
            }

            StorageEvents.MessageOccurred(LogLevel.Informational, "DynamoDB: UpdateSessionTimeouts pinged {0} sessions", updates.Count);
        }


        public void CleanupExpiredSessions()
        {
            //load the dictionary
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            int count = 0;
            TimeSpan maxAge = TimeSpan.Zero;
            // Each value is a JSON object that holds at least "LastActivity", in Unix time, and
            // "QueueUrl".
            DynamoDBStorageDictionary<string> dict = new DynamoDBStorageDictionary<string>(WebStorageUtil.GlobalSessionID, "LongPollSQSQueueDict", false);
            foreach (KeyValuePair<string, string> kv in dict)
            {
                count++;
                string key = kv.Key;
                try
                {
                    //get the last activity
                    Dictionary<string, string> sessionItems = serializer.Deserialize<Dictionary<string, string>>(kv.Value);
                    DateTime lastActivity = WebStorageUtil.ConvertUnixTime(long.Parse(sessionItems["LastActivity"]));
                    TimeSpan age = (DateTime.UtcNow - lastActivity);
                    if (age > maxAge)
                    {
                        maxAge = age;
                    }

                    string queueUrl = sessionItems["QueueUrl"];

                    //if the last activity is out of date delete queue and datajson from the database
                    if (age.TotalHours > 8)
                    {
                        DynamoDBStateServer.CleanupQueue(queueUrl);

                        //this assumes that having the queue name in the session object is enough to clock up the 
                        //listners on the server side to stop as well as remove the state item from the data json structure
                        dict.Remove(key);
                    }
                }
                catch (Exception e)
                {
                    StorageEvents.ExceptionOccurred(e);

                    // An entry that cannot be parsed, or that lacks one of the keys, is removed so
                    // it does not fail on every pass.
                    try
                    {
                        dict.Remove(key);
                    }
                    catch (Exception e1)
                    {
                        //Ignore
                        StorageEvents.ExceptionOccurred(e1);
                    }
                }
            }

            if (count > 0)
            {
                StorageEvents.MessageOccurred(LogLevel.Informational, "CleanupExpiredSessions: Found {0} queues, max age {1}s", count, (int)maxAge.TotalSeconds);
            }
        }


        /**********************************************************************
         * ExpireSession
         * 
         * Marks a session as expired
         * 
         * In:         session id
         * 
         */
        public void ExpireSession(string sessionId)
        {
            StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: Expiring session {0}", PersistentBase.SafeSessionId(sessionId)));

            // Failing to write the expired record must not stop SessionEnded from running, so the
            // two steps are guarded separately.
            try
            {
                using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
                {
                    // Captured before SessionEnded runs, so the stored record still holds the
                    // connections that later cleanup needs in order to log them out.
                    byte[] serializedSessionObjects = sessionSerializer.GetSerializedRepositoryConnections(sessionId);

                    Document expire = new Document();
                    expire["PK"] = WebStorageUtil.GetExpiredSessionsTableKey();
                    expire["SK"] = sessionId;
                    expire["Expired"] = DateTime.UtcNow;
                    WebStorageUtil.AddCommonAttributes(expire, sessionId);
                    if (serializedSessionObjects != null)
                    {
                        expire["SerializedSessionList"] = serializedSessionObjects;
                    }

                    storageTable.GetTable().PutItem(expire, null);
                }
            }
            catch (Exception e)
            {
                StorageEvents.ExceptionOccurred(e);
            }

            try
            {
                sessionSerializer.SessionEnded(sessionId);
            }
            catch (Exception e)
            {
                StorageEvents.ExceptionOccurred(e);
            }
        }


        /**********************************************************************
         * UnExpireSession
         * 
         * Removes a session that has been marked as expired
         * 
         * In:         session id
         * 
         */
        public void UnExpireSession(string sessionId)
        {
			StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: UnExpireSession {0}", PersistentBase.SafeSessionId(sessionId)));

			using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
            {
				Document removeDoc = new Document();
				removeDoc["PK"] = WebStorageUtil.GetExpiredSessionsTableKey();
				removeDoc["SK"] = sessionId;

				var deleteConfig = new DeleteItemOperationConfig();
				// Only delete record if PK and SK pair exists in sorted key schema
				deleteConfig.ConditionalExpression = new Expression();
				// Use alias for #v instead of hardcoding "SK" since "key Feature
				// flag is enabled for Amazon DynamoDB.
				deleteConfig.ConditionalExpression.ExpressionStatement = "attribute_exists(#v)";
				deleteConfig.ConditionalExpression.ExpressionAttributeNames.Add("#v", "SK");
				deleteConfig.ReturnValues = ReturnValues.None;

				// This delete only happens if an expired record exists, and the flag is used just
				// for logging. The unconditional DeleteItem that follows removes the record either
				// way.
				bool deleted = storageTable.GetTable().TryDeleteItem(removeDoc, deleteConfig);

				StorageEvents.MessageOccurred(LogLevel.Debug, string.Format("DynamoDB: UnExpireSession {0} (deleted: {1})", PersistentBase.SafeSessionId(sessionId), deleted?"true":"false"));

				storageTable.GetTable().DeleteItem(removeDoc);

                SessionEndedInfo seInfo;
                // Clears the retry count so the session starts fresh if it expires again.
                s_sessionEndedCounts.TryRemove(sessionId, out seInfo);
			}
		}

        /*
         * This method scans sessions for expired state, and logs out the expired sessions.
         * 
         */
        public void ExpireSessions()
        {
            StorageEvents.MessageOccurred(LogLevel.Informational, "DynamoDB: Expiring sessions");

            // Put this here since the repositorywatcher runs in its own environment, so it's static 
            // config has been set up to be ready for the AccessKey and Secret Key
            WebStorageUtil.DynamoDBConfigOptions config = WebStorageUtil.GetDynamoDBConfigSettings();

            // Check if the sessionObserver has any sessions to clean up
            List<string> abandonedSessions = sessionSerializer.PopAbandonedSessions();

            using (DynamoDBTable storageTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
            {
                //clear the session timeout table of items that have expired
                QueryFilter expiresFilter = new QueryFilter("PK", QueryOperator.Equal, WebStorageUtil.GetSessionsTableKey());
                // Finds session records whose Expires has passed. They are deleted together with
                // the abandoned sessions in one batch write.
                expiresFilter.AddCondition("Expires", ScanOperator.LessThan, DateTime.Now);
                var queryConfig = new QueryOperationConfig()
                {
                    AttributesToGet = new List<string> { "PK", "SK", "SessionId" },
                    ConsistentRead = false,
                    Select = SelectValues.SpecificAttributes,
                    Filter = expiresFilter
                };
                Search response = storageTable.GetTable().Query(queryConfig);
                DocumentBatchWrite batchWrite = storageTable.GetTable().CreateBatchWrite();

                List<string> expiredSessions = new List<string>();

                // Go through this very list
                do
                {
                    List<Document> sessionDocs = response.GetNextSet();
                    foreach (Document sessionDoc in sessionDocs)
                    {
                        string sessionId = sessionDoc["SessionId"].AsString();
                        batchWrite.AddItemToDelete(sessionDoc);
                        StorageEvents.MessageOccurred(LogLevel.Informational, string.Format("DynamoDB: Expiring session {0}", PersistentBase.SafeSessionId(sessionId)));
                        expiredSessions.Add(sessionId);
                    }

                } while (!response.IsDone);

                // From the sessionObserver
                foreach (string abandonedSession in abandonedSessions)
                {
                    // Skip ones that were already cleaned up above
                    if (!expiredSessions.Contains(abandonedSession)) 
                    {
                        // Deleted by key because no document has been loaded for an abandoned
                        // session. The Contains check keeps the same key out of the batch twice.
                        batchWrite.AddKeyToDelete(WebStorageUtil.GetSessionsTableKey(), abandonedSession);
                        expiredSessions.Add(abandonedSession);
                    }
                }

                batchWrite.Execute();

                foreach (string expiredSession in expiredSessions)
                {
                    // A failure for one session is reported and the loop goes on, since the
                    // remaining sessions are already deleted from /Storage/Sessions.
                    try
                    {
                        // this is closer to when the SessionEnded method will be called
                        byte[] serializedSessionObjects = sessionSerializer.GetSerializedRepositoryConnections(expiredSession);

                        //log out expired (abandoned) session
                        sessionSerializer.LogoutExpiredSession(expiredSession);

                        //mark this session as expired in the database
                        Document expire = new Document();
                        expire["PK"] = WebStorageUtil.GetExpiredSessionsTableKey();
                        expire["SK"] = expiredSession;
                        expire["Expired"] = DateTime.UtcNow;
                        WebStorageUtil.AddCommonAttributes(expire, expiredSession);
                        if (serializedSessionObjects != null)
                        {
                            expire["SerializedSessionList"] = serializedSessionObjects;
                        }
                        // The expired record is written after logout and before SessionEnded, so
                        // LookupExpiredSessions can pick the session up if the SessionEnded call below
                        // fails.
                        storageTable.GetTable().PutItem(expire, null);

                        // NV-50608: The MaxBurstOperations cause the response to 
                        // comsume more and more CPU time, eventually maxing out the CPU. 
                        // But when DyanmoDB is throttling, we get an AmazonDynamoDBException back.
                        System.Threading.Thread.Sleep(config._writeThrottleTime);

                        sessionSerializer.SessionEnded(expiredSession);
                    }
                    catch (Exception e)
                    {
                        StorageEvents.ExceptionOccurred(e);
                    }
                }


                // Let's go over the Expired session list as well

                List<ExpiredSessionInfo> expiredSessionInfos = LookupExpiredSessions();
                HashSet<string> expiredIds = new HashSet<string>();
                foreach (var sessInfo in expiredSessionInfos)
                {
                    expiredIds.Add(sessInfo.sessionId);
                    if (!expiredSessions.Contains(sessInfo.sessionId))
                    {
                        SessionEndedInfo seInfo;
                        if (!s_sessionEndedCounts.TryGetValue(sessInfo.sessionId, out seInfo))
                        {
                            seInfo = new SessionEndedInfo();
                        }

                        // Atempt SessionEnded at most 3 times
                        if (seInfo.sessionEndCount < 3)
                        {
                            sessionSerializer.SessionEnded(sessInfo.sessionId);
                            // serializedSessionObjects can be null when the record had no
                            // serialized list.
                            sessionSerializer.LogoutSerializedSessions(sessInfo.serializedSessionObjects);
                            seInfo.sessionEndCount++;
                            seInfo.sessionLastEnded = DateTime.Now;
                            s_sessionEndedCounts[sessInfo.sessionId] = seInfo;
                        }
                    }
                }

                // Remove stale entries for expired sessions that are not in the "Expired" tables. 
                // This keeps the cache small.
                // Using "ToArray() to avoid collection is modified while iterating
                foreach (string expiredId in s_sessionEndedCounts.Keys.ToArray())
                {
                    if (!expiredIds.Contains(expiredId))
                    {
                        SessionEndedInfo seInfo;
                        s_sessionEndedCounts.TryRemove(expiredId, out seInfo);
                    }
                }
            }

        }
    }
}
