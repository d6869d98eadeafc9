/*
 * Keeps this application's web sessions in DynamoDB tables and removes the data rows of sessions
 * that have ended. Sessions holds live sessions, ExpiredSessions holds ended ones, and Objects,
 * Dictionaries and Sets hold per-session data. UpdateSessionTimeouts pushes expiry times forward
 * from pings. ExpireSessions moves overdue and abandoned sessions from Sessions to ExpiredSessions
 * and notifies the session-events object. CleanupExpiredSessions deletes data rows of expired
 * sessions and of unknown ids seen on two passes in a row. Two static collections carry state
 * between calls, and every scan filters on the application name and pages 100 items at a time.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Web.Util.Collections;

namespace Obnevio.WebAccess.WebStorage
{
  /// <summary>
  /// Session management for the legacy DynamoDB storage provider, using IWebStorageSessionEvents.
  /// </summary>
  internal class DynamoDBLegacySessionManager : PersistentBase, IStorageSessionManager
  {
    /// <summary>
    /// Session-event hooks supplied at construction. They fetch serialized repository connections,
    /// report ended sessions, log out expired sessions and pop abandoned session ids.
    /// </summary>
    private IWebStorageSessionEvents sessionSerializer;

    // Unrecognized sessions are ones we find in Objects, Dictionaries, Sets tables for sessionId's that are neither active nor expired.
    // Be sure sessions are not in one table long enough to expire!  If an unrecognized session is observed twice then it is cleaned up.
    // We keep a record of sessionId's that have called SessionEnded, and stop calling it after three calls.
    private static ConcurrentSet<string> s_unrecognizedSessionIds = new ConcurrentSet<string>();
    /// <summary>
    /// Keyed by session id. The value counts how many times ExpireSessions has called SessionEnded
    /// for a session it found already in ExpiredSessions. Entries are dropped when
    /// UpdateSessionTimeouts or UnExpireSession revive a session, or when ExpireSessions no longer
    /// finds the id among expired sessions. Being static, the counts are per process and shared by
    /// every instance.
    /// </summary>
    private static ConcurrentDictionary<string, SessionEndedInfo> s_sessionEndedCounts = new ConcurrentDictionary<string, SessionEndedInfo>();

    // ISO 8601 date format including UTC timezone ("Z" suffix).
    private const string ISO8601DateFormat = @"yyyy-MM-dd\THH:mm:ss.fff\Z";

    internal DynamoDBLegacySessionManager(IWebStorageSessionEvents serializer)
    {
      // A null serializer is rejected here because every expire path calls into it without
      // checking it again.
      if (serializer == null) { throw new Exception("Invalid IWebStorageSessionEvents"); }
      sessionSerializer = serializer;
    }

    /// <summary>
    /// Returns the SessionId of every Sessions row for this application across all scan pages, in
    /// scan order; the list can be empty. LookupExpiredSessions and CleanupExpiredSessions use it
    /// to tell live sessions from dead ones.
    /// </summary>
    public List<string> LookupActiveSessions()
    {
      List<string> activeSessions = new List<string>();

      WebStorageUtil.DynamoDBConfigOptions config = WebStorageUtil.GetDynamoDBConfigSettings();
      using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sessions)))
      {
        using (var perfLogger = new PerformanceLogger(false, GetCurrentMethodName()))
        {
          var scanReq = new ScanRequest(table.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          // DynamoDB applies the filter after reading, so rows of other applications are read but
          // not returned.
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          scanReq.AttributesToGet = new List<string> { "SessionId", "Application" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          // Limit counts items read before the filter. A page may therefore hold fewer than 100
          // sessions, or none, while LastEvaluatedKey still points to more.
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;

          bool moreResults;
          do
          {
            // The first pass sends null and starts at the beginning; each later pass resumes after
            // the previous page's last key.
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = table.GetConnection().Scan(scanReq);

            foreach (var item in scanRes.Items)
            {
              string parsedSessionId = item["SessionId"].S;
              activeSessions.Add(parsedSessionId);
            }

            lastKey = scanRes.LastEvaluatedKey;
            // An absent or empty LastEvaluatedKey marks the last page; the loop always runs at
            // least once.
            moreResults = lastKey != null && lastKey.Count > 0;
            // The pause comes only between pages, not after the last one.
            if (moreResults) { Thread.Sleep(config._scanThrottleTime); }
          } while (moreResults);
          perfLogger.AddMessage(perfLogger.GetStorageMessage("Retrieved {0} active sessions", activeSessions.Count));
        }
      }

      return activeSessions;
    }

    /// <summary>
    /// Reads this application's ExpiredSessions rows, skips any id that is also in Sessions, and
    /// returns the rest with the newest expiry first. It also queues deletion of rows expired two
    /// hours or more and runs that batch before returning. Those rows are still part of this call's
    /// result. CleanupExpiredSessions and ExpireSessions both call it.
    /// </summary>
    public List<ExpiredSessionInfo> LookupExpiredSessions()
    {
      // Keyed by session id, so a repeated id keeps only its last row.
      Dictionary<string, ExpiredSessionInfo> sessionList = new Dictionary<string, ExpiredSessionInfo>();
      // A session present in both tables counts as active, so ids in this list are left out below.
      List<string> activeSessions = LookupActiveSessions();

      using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.ExpiredSessions)))
      {
        using (var perfLogger = new PerformanceLogger(false, GetCurrentMethodName()))
        {
          var scanReq = new ScanRequest(table.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          scanReq.AttributesToGet = new List<string> { "SessionId", "Application", "Expired", "SerializedSessionList" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;

          // We do some cleaning here to remove "ancient" sessions.  If sessions have been expired for more than 2 hours,
          // they should have already been cleaned up for the current build, so this is cleaning up sessions
          // that were put into the table on an older WA release.
          DocumentBatchWrite deleteBatch = table.GetTable().CreateBatchWrite();
          int deleteCount = 0;
          int serializedSessionCount = 0;

          bool moreResults;
          do
          {
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = table.GetConnection().Scan(scanReq);
            
            foreach (var item in scanRes.Items)
            {
              string parsedSessionId = item["SessionId"].S;

              // Make sure this session isn't also listed in active sessions
              if (!activeSessions.Contains(parsedSessionId))
              { 
                // Expired is parsed in invariant culture with the fixed ISO 8601 layout declared
                // above. A stored value in any other layout makes ParseExact throw, which ends the
                // lookup before the delete batch runs.
                DateTime expirationDate = DateTime.ParseExact(item["Expired"].S, ISO8601DateFormat, CultureInfo.InvariantCulture);

                byte[] serializedSessionObjects = null;
                try
                {
                  // Rows written without serialized connections lack this attribute and keep a
                  // null payload.
                  if (item.TryGetValue("SerializedSessionList", out AttributeValue serializedSessionListAttr))
                  {
                    // If the attribute is present but B is null, this throws. The catch logs it,
                    // and the session is still returned with a null payload.
                    serializedSessionObjects = serializedSessionListAttr.B.ToArray();
                    if (serializedSessionObjects != null && serializedSessionObjects.Length > 0)
                    {
                      // This count is used only in the log line below.
                      serializedSessionCount++;
                    }
                  }
                }
                catch (Exception ex)
                {
                  StorageEvents.ExceptionOccurred(ex);
                }

                // Example: a row that expired at 10:00 and is read at 12:05 is 2.08 hours old and
                // is queued for deletion; read at 11:59 it stays. Either way it is added to the
                // result below.
                if (DateTime.UtcNow.Subtract(expirationDate).TotalHours >= 2)
                {
                  // The delete key is SessionId plus Application, the same key pair used for every
                  // ExpiredSessions delete in this class.
                  Document deleteDoc = new Document();
                  deleteDoc["SessionId"] = parsedSessionId;
                  deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
                  deleteBatch.AddItemToDelete(deleteDoc);

                  deleteCount++;
                }

                sessionList[parsedSessionId] = new ExpiredSessionInfo { sessionId = parsedSessionId, expired = expirationDate, serializedSessionObjects = serializedSessionObjects };
              }
            }
            
            lastKey = scanRes.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
          } while (moreResults);

          // All queued ancient rows are sent in one Execute after paging ends and before the
          // result is sorted.
          deleteBatch.Execute();
          perfLogger.AddMessage(perfLogger.GetStorageMessage("Retrieved {0} expired sessions ({1} serialized), removed {2} ancient sessions", sessionList.Count, serializedSessionCount, deleteCount));
        }
      }

      // This is to sort by expired date (recent expirations first)
      List<KeyValuePair<string, ExpiredSessionInfo>> sortedSessions = sessionList.ToList();
      // The ascending sort by expiry followed by Reverse gives newest first. Expiries 09:00, 11:00
      // and 10:00 come out as 11:00, 10:00, 09:00. List.Sort is unstable, so ties have no fixed
      // order.
      sortedSessions.Sort(delegate (KeyValuePair<string, ExpiredSessionInfo> firstPair, KeyValuePair<string, ExpiredSessionInfo> nextPair) { return firstPair.Value.expired.CompareTo(nextPair.Value.expired); });
      sortedSessions.Reverse();

      // Build a new list that's easy enough to use in logout processing
      List<ExpiredSessionInfo> expiredSessions = new List<ExpiredSessionInfo>();
      foreach (var item in sortedSessions)
      {
        expiredSessions.Add(item.Value);
      }

      return expiredSessions;
    }

    /// <summary>
    /// Applies the pending ping requests, each a session id and a new expiry, to Sessions. The
    /// conditional update succeeds only when the stored Expires is earlier than the new value, so
    /// expiry never moves backward. When no row exists the condition also fails, because a
    /// comparison with a missing attribute is false, so a session that is gone is not recreated.
    /// </summary>
    public void UpdateSessionTimeouts()
    {
      StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: UpdateSessionTimeouts");

      WebStorageUtil.DynamoDBConfigOptions config = WebStorageUtil.GetDynamoDBConfigSettings();
      List<KeyValuePair<string, DateTime>> pingRequests = WebStorageUtil.PopSessionPingRequests();

      using (var sessionsTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sessions)))
      using (var expiredTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.ExpiredSessions)))
      {
        foreach (var item in pingRequests)
        {
          Document updateDoc = new Document();
          updateDoc["SessionId"] = item.Key;
          updateDoc["Application"] = WebStorageUtil.GetApplicationName();
          updateDoc["Expires"] = item.Value;

          // Only updates the record if item.value > existing value
          Expression expiresCondition = new Expression();
          // Example: with a stored Expires of 10:30, a ping for 10:45 passes and writes 10:45,
          // while a ping for 10:20 fails the condition and leaves 10:30.
          expiresCondition.ExpressionStatement = "Expires < :val";
          expiresCondition.ExpressionAttributeValues[":val"] = item.Value;
          UpdateItemOperationConfig updateConfig = new UpdateItemOperationConfig
          {
            ConditionalExpression = expiresCondition,
            ReturnValues = ReturnValues.None
          };

          // TryUpdateItem reports a failed condition as false instead of throwing; other service
          // errors still propagate and end the method.
          bool updateSuccess = sessionsTable.GetTable().TryUpdateItem(updateDoc, updateConfig);

          // A successful update means the session is live. Its ExpiredSessions row is removed and
          // its SessionEnded count reset, so a later expiry starts counting from zero.
          if (updateSuccess)
          {
            Document deleteDoc = new Document();
            deleteDoc["SessionId"] = item.Key;
            deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
            expiredTable.GetTable().DeleteItem(deleteDoc);

            // No longer need this session
            SessionEndedInfo info;
            s_sessionEndedCounts.TryRemove(item.Key, out info);
          }

          // Throttle requests
          Thread.Sleep(50);
        }
      }
    }

    /// <summary>
    /// Deletes rows in Objects, Dictionaries and Sets whose session id is not active and is either
    /// expired or was unrecognized in the previous call. An unknown id seen for the first time is
    /// recorded instead of deleted. At the end, the recorded set replaces the previous one, so an
    /// id is deleted only on its second sighting in a row and forgotten if a pass misses it.
    /// Example: an orphan id first seen in call 1 is recorded; if it is still there in call 2, its
    /// rows in all three tables are deleted.
    /// </summary>
    public void CleanupExpiredSessions()
    {
      StorageEvents.MessageOccurred(LogLevel.Informational, "DynamoDB: Cleaning up expired sessions");

      WebStorageUtil.DynamoDBConfigOptions config = WebStorageUtil.GetDynamoDBConfigSettings();
      // The expired lookup runs first; it reads Sessions itself and prunes ancient ExpiredSessions
      // rows.
      List<ExpiredSessionInfo> expiredSessions = LookupExpiredSessions();

      // The HashSet gives constant-time membership checks for every scanned row below.
      HashSet<string> expiredList = new HashSet<string>();
      foreach (ExpiredSessionInfo sessionInfo in expiredSessions)
      {
        expiredList.Add(sessionInfo.sessionId);
      }

      // Lookup again the active session list to further eliminate unrecognized session ids
      List<string> activeSessions = LookupActiveSessions();
      // The global session id is treated as active, so its rows are never deleted or recorded as
      // unrecognized.
      activeSessions.Add(WebStorageUtil.GlobalSessionID);

      // This set is built during the pass. The static set stays unchanged until the end, so all
      // three tables are judged against the same previous sightings.
      ConcurrentSet<string> foundUnrecognizedSessions = new ConcurrentSet<string>();
      StorageEvents.MessageOccurred(LogLevel.Debug, "DynamoDB: {0} expired sessions", expiredSessions.Count);

      using (var objectsTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Objects)))
      {
        using (var perfLogger = new PerformanceLogger(false, GetCurrentMethodName()))
        {
          var scanReq = new ScanRequest(objectsTable.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          // Only key attributes are fetched; SessionId and ObjKey, with Application, form the
          // delete key below.
          scanReq.AttributesToGet = new List<string> { "SessionId", "ObjKey" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;
          DocumentBatchWrite deleteBatch = objectsTable.GetTable().CreateBatchWrite();
          int recordsDeleted = 0;

          bool moreResults;
          do
          {
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = objectsTable.GetConnection().Scan(scanReq);

            foreach (var item in scanRes.Items)
            {
              string parsedSessionId = item["SessionId"].S;
              bool shouldDelete = false;

              // The rule for each row: active ids are skipped, expired ids are deleted, an unknown
              // id not seen last call is recorded, and an unknown id seen last call is deleted.
              if (!activeSessions.Contains(parsedSessionId))
              {
                if (expiredList.Contains(parsedSessionId))
                {
                  shouldDelete = true;
                }
                else if (!s_unrecognizedSessionIds.Contains(parsedSessionId))
                {
                  foundUnrecognizedSessions.Add(parsedSessionId);
                }
                else
                {
                  shouldDelete = true;
                }

                if (shouldDelete)
                {
                  Document deleteDoc = new Document();
                  deleteDoc["SessionId"] = parsedSessionId;
                  deleteDoc["ObjKey"] = item["ObjKey"].S;
                  deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
                  deleteBatch.AddItemToDelete(deleteDoc);

                  recordsDeleted++;
                  // Deletes are sent every 10 queued items, each followed by a write pause. For
                  // example, 25 deletions go as batches of 10 and 10, then a final 5 after paging.
                  if (recordsDeleted % 10 == 0)
                  {
                    deleteBatch.Execute();
                    deleteBatch = objectsTable.GetTable().CreateBatchWrite();
                    Thread.Sleep(config._writeThrottleTime);
                  }
                }
              }
            }

            lastKey = scanRes.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
            if (moreResults) { Thread.Sleep(config._scanThrottleTime); }
          } while (moreResults);

          // Sends the remainder that did not fill a group of 10.
          deleteBatch.Execute();
          perfLogger.AddMessage(perfLogger.GetStorageMessage("Deleted {0} rows from objects table", recordsDeleted));
        }
      }

      using (var dictTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
      {
        using (var perfLogger = new PerformanceLogger(false, GetCurrentMethodName()))
        {
          var scanReq = new ScanRequest(dictTable.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          scanReq.AttributesToGet = new List<string> { "DictionaryName", "ObjKey" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;
          DocumentBatchWrite deleteBatch = dictTable.GetTable().CreateBatchWrite();
          int recordsDeleted = 0;

          bool moreResults;
          do
          {
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = dictTable.GetConnection().Scan(scanReq);

            foreach (var item in scanRes.Items)
            {
              string dictName = item["DictionaryName"].S;
              // Dictionary names are laid out as application, ':', session id, '-', rest. For
              // example, "App:abc-cart" gives application "App" and session "abc".
              int appseparator = dictName.IndexOf(":");
              int sessionIdSeparator = dictName.IndexOf("-");
              // The name is skipped when it has no ':', has no '-' at all (IndexOf returns -1), or
              // its first '-' comes before the ':'.
              if (appseparator < 0 || appseparator >= sessionIdSeparator) { StorageEvents.MessageOccurred(LogLevel.Important, "CleanupExpiredSessions: Invalid dictionary name " + dictName); continue; }

              string appName = dictName.Substring(0, appseparator);
              // The scan filter already matches the Application attribute, so this catches rows
              // whose name prefix disagrees with that attribute.
              if (appName != WebStorageUtil.GetApplicationName()) // ignore dictionaries from other applications
              {
                StorageEvents.MessageOccurred(LogLevel.Important, $"CleanupExpiredSessions: Found dictionary row {dictName} from another application!");
                continue;
              }

              string dictTemp = dictName.Substring(appseparator + 1);

              // The index is recomputed within the remainder. A value of 0 means an empty session
              // id, as in "App:-cart", and that name is skipped.
              sessionIdSeparator = dictTemp.IndexOf("-");
              if (sessionIdSeparator <= 0) { StorageEvents.MessageOccurred(LogLevel.Important, "CleanupExpiredSessions: Invalid dictionary name " + dictName); continue; }

              string parsedSessionId = dictTemp.Substring(0, sessionIdSeparator);
              bool shouldDelete = false;

              if (!activeSessions.Contains(parsedSessionId))
              {
                if (expiredList.Contains(parsedSessionId))
                {
                  shouldDelete = true;
                }
                else if (!s_unrecognizedSessionIds.Contains(parsedSessionId))
                {
                  foundUnrecognizedSessions.Add(parsedSessionId);
                }
                else
                {
                  shouldDelete = true;
                }

                // The delete rule is the same as for Objects; here the key is DictionaryName plus
                // ObjKey.
                if (shouldDelete)
                {
                  Document deleteDoc = new Document();
                  deleteDoc["DictionaryName"] = dictName;
                  deleteDoc["ObjKey"] = item["ObjKey"].S;
                  deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
                  deleteBatch.AddItemToDelete(deleteDoc);

                  recordsDeleted++;
                  if (recordsDeleted % 10 == 0)
                  {
                    deleteBatch.Execute();
                    deleteBatch = dictTable.GetTable().CreateBatchWrite();
                    Thread.Sleep(config._writeThrottleTime);
                  }
                }
              }
            }

            lastKey = scanRes.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
            if (moreResults) { Thread.Sleep(config._scanThrottleTime); }
          } while (moreResults);

          deleteBatch.Execute();
          perfLogger.AddMessage(perfLogger.GetStorageMessage("Deleted {0} rows from dictionaries table", recordsDeleted));
        }
      }

      using (var setsTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
      {
        using (var perfLogger = new PerformanceLogger(false, GetCurrentMethodName()))
        {
          var scanReq = new ScanRequest(setsTable.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          scanReq.AttributesToGet = new List<string> { "SetName", "Value" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;
          DocumentBatchWrite deleteBatch = setsTable.GetTable().CreateBatchWrite();
          int recordsDeleted = 0;

          bool moreResults;
          do
          {
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = setsTable.GetConnection().Scan(scanReq);

            foreach (var item in scanRes.Items)
            {
              // Set names use the same application ':' session '-' rest layout and are parsed like
              // dictionary names.
              string setName = item["SetName"].S;
              int appseparator = setName.IndexOf(":");
              int sessionIdSeparator = setName.IndexOf("-");
              if (appseparator < 0 || appseparator >= sessionIdSeparator) { StorageEvents.MessageOccurred(LogLevel.Important, "CleanupExpiredSessions: Invalid set name " + setName); continue; }

              string appName = setName.Substring(0, appseparator);
              if (appName != WebStorageUtil.GetApplicationName()) // ignore sets from other applications
              {
                StorageEvents.MessageOccurred(LogLevel.Important, $"CleanupExpiredSessions: Found set row {setName} from another application!");
                continue;
              }

              string setTemp = setName.Substring(appseparator + 1);

              sessionIdSeparator = setTemp.IndexOf("-");
              if (sessionIdSeparator <= 0) { StorageEvents.MessageOccurred(LogLevel.Important, "CleanupExpiredSessions: Invalid set name " + setName); continue; }

              string parsedSessionId = setTemp.Substring(0, sessionIdSeparator);
              bool shouldDelete = false;

              if (!activeSessions.Contains(parsedSessionId))
              {
                if (expiredList.Contains(parsedSessionId))
                {
                  shouldDelete = true;
                }
                else if (!s_unrecognizedSessionIds.Contains(parsedSessionId))
                {
                  foundUnrecognizedSessions.Add(parsedSessionId);
                }
                else
                {
                  shouldDelete = true;
                }

                if (shouldDelete)
                {
                  Document deleteDoc = new Document();
                  deleteDoc["SetName"] = setName;
                  // Value is read as a string attribute; the delete key is SetName plus Value.
                  deleteDoc["Value"] = item["Value"].S;
                  deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
                  deleteBatch.AddItemToDelete(deleteDoc);

                  recordsDeleted++;
                  if (recordsDeleted % 10 == 0)
                  {
                    deleteBatch.Execute();
                    deleteBatch = setsTable.GetTable().CreateBatchWrite();
                    Thread.Sleep(config._writeThrottleTime);
                  }
                }
              }
            }

            lastKey = scanRes.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
            if (moreResults) { Thread.Sleep(config._scanThrottleTime); }
          } while (moreResults);

          deleteBatch.Execute();
          perfLogger.AddMessage(perfLogger.GetStorageMessage("Deleted {0} rows from sets table", recordsDeleted));
        }
      }

      // This pass's sightings replace the previous set. Ids deleted in this pass were never added,
      // so they are forgotten. The field is static, so the next call from any instance compares
      // against these ids.
      s_unrecognizedSessionIds = foundUnrecognizedSessions;
    }

    /// <summary>
    /// Records one session as expired in ExpiredSessions, with its serialized repository
    /// connections, and then reports the end through SessionEnded. The two steps have separate try
    /// blocks, so a failed write still leads to SessionEnded, and errors from either step are
    /// logged rather than thrown. The Sessions row is not touched here.
    /// </summary>
    public void ExpireSession(string sessionId)
    {
      StorageEvents.MessageOccurred(LogLevel.Debug, $"DynamoDB: Expiring session {SafeSessionId(sessionId)}");
      try
      {
        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.ExpiredSessions)))
        {
          // The connections are captured first so they can be stored in the same record; a null
          // result leaves the attribute out.
          byte[] serializedSessionObject = sessionSerializer.GetSerializedRepositoryConnections(sessionId);

          Document putDoc = new Document();

          putDoc["SessionId"] = sessionId;
          // LookupExpiredSessions uses Expired for sorting and for the two-hour cleanup.
          // Expiration and Created are filled the same way as in ExpireSessions.
          putDoc["Expired"] = DateTime.UtcNow;
          putDoc["Application"] = WebStorageUtil.GetApplicationName();
          putDoc["Expiration"] = WebStorageUtil.GetItemExpiration();
          putDoc["Created"] = DateTime.UtcNow;

          if (serializedSessionObject != null)
          {
            putDoc["SerializedSessionList"] = serializedSessionObject;
          }

          // PutItem replaces any existing row with the same key, so expiring a session twice
          // resets Expired to now.
          table.GetTable().PutItem(putDoc);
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

    /// <summary>
    /// Undoes ExpireSession for one id by deleting its ExpiredSessions row and clearing its
    /// SessionEnded count. It adds no Sessions row, and its exceptions propagate to the caller.
    /// </summary>
    public void UnExpireSession(string sessionId)
    {
      StorageEvents.MessageOccurred(LogLevel.Debug, $"DynamoDB: Unexpiring session {SafeSessionId(sessionId)}");

      using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.ExpiredSessions)))
      {
        Document deleteDoc = new Document();
        deleteDoc["SessionId"] = sessionId;
        deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
        table.GetTable().DeleteItem(deleteDoc);

        SessionEndedInfo info;
        s_sessionEndedCounts.TryRemove(sessionId, out info);
      }
    }

    /// <summary>
    /// Runs the periodic expiry pass. It scans Sessions for rows whose Expires is before now, adds
    /// the abandoned sessions, and deletes all of them from Sessions in one batch. Each of these is
    /// then logged out, written to ExpiredSessions and cleaned from the queues. Sessions already in
    /// ExpiredSessions from earlier runs get SessionEnded and LogoutSerializedSessions, at most
    /// three times per session per process.
    /// </summary>
    public void ExpireSessions()
    {
      StorageEvents.MessageOccurred(LogLevel.Informational, "DynamoDB: Expiring sessions");

      WebStorageUtil.DynamoDBConfigOptions config = WebStorageUtil.GetDynamoDBConfigSettings();

      // Abandoned ids are taken before the scan; they are expired even when their Expires is still
      // in the future.
      List<string> abandonedSessions = sessionSerializer.PopAbandonedSessions();

      using (var sessionsTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sessions)))
      {
        using (var expiredTable = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.ExpiredSessions)))
        {
          var scanReq = new ScanRequest(sessionsTable.GetTable().TableName);

          ScanFilter scanFilter = new ScanFilter();
          // Both conditions are checked by DynamoDB and must both hold for a row to be returned.
          scanFilter.AddCondition("Expires", ScanOperator.LessThan, DateTime.Now);
          scanFilter.AddCondition("Application", ScanOperator.Equal, new List<AttributeValue> { new AttributeValue(WebStorageUtil.GetApplicationName()) });

          scanReq.AttributesToGet = new List<string> { "SessionId", "Application" };
          scanReq.Select = Select.SPECIFIC_ATTRIBUTES;
          scanReq.ScanFilter = scanFilter.ToConditions();
          scanReq.Limit = 100;

          Dictionary<string, AttributeValue> lastKey = null;
          DocumentBatchWrite sessionsBatch = sessionsTable.GetTable().CreateBatchWrite();
          List<string> expiredTimeoutSessions = new List<string>();

          bool moreResults;
          do
          {
            scanReq.ExclusiveStartKey = lastKey;
            var scanRes = sessionsTable.GetConnection().Scan(scanReq);

            foreach (var item in scanRes.Items)
            {
              string parsedSessionId = item["SessionId"].S;

              Document deleteDoc = new Document();
              deleteDoc["SessionId"] = parsedSessionId;
              deleteDoc["Application"] = WebStorageUtil.GetApplicationName();
              // This only queues the delete; nothing leaves Sessions until Execute runs after the
              // scan and the abandoned list are both handled.
              sessionsBatch.AddItemToDelete(deleteDoc);

              // Yield time so other readers (e.g. LookupActiveSessions) get access to the table
              Thread.Sleep(config._writeThrottleTime);

              StorageEvents.MessageOccurred(LogLevel.Informational, $"DynamoDB: Expiring session {SafeSessionId(parsedSessionId)}");
              // The list keeps scan order, with timed-out sessions first and abandoned ones after
              // them.
              expiredTimeoutSessions.Add(parsedSessionId);
            }

            lastKey = scanRes.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
            if (moreResults) { Thread.Sleep(config._scanThrottleTime); } // Yield time to give updates a lock on the table
          } while (moreResults);

          // Include any legitimately abandoned sessions
          foreach (string sessionId in abandonedSessions)
          {
            // Abandoned ids that the scan already found, or that repeat in the abandoned list, are
            // skipped, so none is queued or processed twice.
            if (!expiredTimeoutSessions.Contains(sessionId))
            {
              // AddKeyToDelete takes SessionId as hash key and Application as range key, matching
              // the Document keys used for scanned rows.
              sessionsBatch.AddKeyToDelete(sessionId, WebStorageUtil.GetApplicationName());
              expiredTimeoutSessions.Add(sessionId);
            }
          }

          // A single Execute sends every queued delete; if it throws, none of the sessions below
          // are logged out or recorded.
          sessionsBatch.Execute();

          foreach (string expiredSessionId in expiredTimeoutSessions)
          {
            // A failure for one session is reported and the loop goes on, since the remaining
            // sessions are already gone from Sessions and would otherwise be lost.
            try
            {
              // This is read before LogoutExpiredSession, so the stored copy reflects the session
              // as it was before logout.
              byte[] serializedSessionObject = sessionSerializer.GetSerializedRepositoryConnections(expiredSessionId);

              // It's ok if this gets called more than once
              sessionSerializer.LogoutExpiredSession(expiredSessionId);

              // Record the expiration (and any serialized objects)
              Document putDoc = new Document();

              putDoc["SessionId"] = expiredSessionId;
              putDoc["Expired"] = DateTime.UtcNow;
              putDoc["Application"] = WebStorageUtil.GetApplicationName();
              putDoc["Expiration"] = WebStorageUtil.GetItemExpiration();
              putDoc["Created"] = DateTime.UtcNow;


              if (serializedSessionObject != null)
              {
                putDoc["SerializedSessionList"] = serializedSessionObject;
              }

              // The record has the same shape as in ExpireSession, so LookupExpiredSessions
              // returns these sessions as well.
              expiredTable.GetTable().PutItem(putDoc);
              Thread.Sleep(config._writeThrottleTime);

              sessionSerializer.SessionEnded(expiredSessionId);

              // Also remove from queue tables
              DynamoDBLegacyStateServer stateServer = new DynamoDBLegacyStateServer(expiredSessionId);
              // A new state server is built for each session id, and CleanupQueues clears that
              // session's queue rows.
              stateServer.CleanupQueues();
            }
            catch (Exception e)
            {
              StorageEvents.ExceptionOccurred(e);
            }
          }

          // For other expired sessions, call SessionEnded/LogoutSerializedSessions (at most three times each)
          List<ExpiredSessionInfo> expiredSessions = LookupExpiredSessions();
          // These are the ids found in ExpiredSessions on this pass; counters for any other ids
          // are dropped below.
          HashSet<string> sessionsSeen = new HashSet<string>();
          foreach (ExpiredSessionInfo item in expiredSessions)
          {
            sessionsSeen.Add(item.sessionId);
            // Sessions expired in this call already got SessionEnded above and are skipped. In
            // later calls they are no longer in expiredTimeoutSessions, so they fall into this
            // capped branch.
            if (!expiredTimeoutSessions.Contains(item.sessionId))
            {
              SessionEndedInfo sessionEndInfo;
              // A missing entry starts at zero, and the new object is stored only after a call is
              // made.
              if (!s_sessionEndedCounts.TryGetValue(item.sessionId, out sessionEndInfo)) { sessionEndInfo = new SessionEndedInfo(); }

              // Example: an id expired in an earlier run gets calls on this pass and the next two
              // (count 1, 2, 3) and none after that, unless its counter is cleared.
              if (sessionEndInfo.sessionEndCount < 3)
              {
                sessionSerializer.SessionEnded(item.sessionId);
                // serializedSessionObjects is null when the row had no serialized list or it could
                // not be read.
                sessionSerializer.LogoutSerializedSessions(item.serializedSessionObjects);

                // Track that we've called SessionEnded now
                sessionEndInfo.sessionEndCount++;
                sessionEndInfo.sessionLastEnded = DateTime.Now;
                // Assigning the entry is what stores new counters; for existing ones it writes
                // back the same object.
                s_sessionEndedCounts[item.sessionId] = sessionEndInfo;
              }
            }
          }

          // Track down sessions that we haven't seen in the list of expired sessions
          foreach (string sessionId in s_sessionEndedCounts.Keys.ToArray())
          {
            // Keys are copied before the loop, so removing entries while iterating is allowed. A
            // counter whose id is gone from ExpiredSessions, for example after the two-hour
            // cleanup, is removed.
            if (!sessionsSeen.Contains(sessionId))
            {
              SessionEndedInfo removed;
              s_sessionEndedCounts.TryRemove(sessionId, out removed);
            }
          }
        }
      }
    }

    /// <summary>
    /// Holds the SessionEnded calls made for one session by the capped loop in ExpireSessions, plus
    /// the time of the last call; a new instance starts at zero.
    /// </summary>
    private class SessionEndedInfo
    {
      public int sessionEndCount;
      public DateTime sessionLastEnded;

      public SessionEndedInfo()
      {
        sessionEndCount = 0;
        sessionLastEnded = DateTime.Now;
      }
    }

    /// <summary>
    /// One item of the LookupExpiredSessions result: the session id, the Expired time parsed from
    /// its ISO 8601 string, and the serialized connections, or null.
    /// </summary>
    public class ExpiredSessionInfo
    {
      public string sessionId;
      public DateTime expired;
      public byte[] serializedSessionObjects;
    }
  }
}
