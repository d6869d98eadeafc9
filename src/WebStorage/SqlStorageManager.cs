/*
 * Expires web storage sessions held in SQL. ExpireSessions finds sessions past their expiry time,
 * tells the session event handler about each one and deletes its rows from the object, dictionary,
 * set and session tables. It then sweeps object, dictionary and set rows whose session row no
 * longer exists.
 */
using System.Collections.Generic;
using System.Web;

namespace Obnevio.WebAccess.WebStorage
{
    internal class SqlStorageManager : SqlBase, IStorageSessionManager
    {
        private IWebStorageSessionEvents sessionSerializer;
        public SqlStorageManager(IWebStorageSessionEvents sessionSerializer)
            : base()
        {
            this.sessionSerializer = sessionSerializer;
        }

        public void ExpireSessions()
        {
            // Figure out which ones haven't been accessed recently enough and trash them
            var deleteTableList = new List<WebStorageTable> {
                    WebStorageTable.Objects, WebStorageTable.Dictionaries, WebStorageTable.Sets, WebStorageTable.Sessions
                };

            // Expires is compared with GETUTCDATE(), the database server's UTC clock.
            string expirationQueryString = "SELECT SessionId FROM WebStorageSessions WHERE Expires < GETUTCDATE()";
            List<string> expiredSessionIds = ExecuteSimpleReader<string>(expirationQueryString, new string[0]);

            // For each session, LogoutExpiredSession runs before any of its rows are deleted and
            // SessionEnded runs after all four deletes.
            foreach (var expiredSessionId in expiredSessionIds)
            {
                // Notify the UI that we're trashing this session
                sessionSerializer.LogoutExpiredSession(expiredSessionId);
                foreach (var storageTable in deleteTableList)
                {
                    // The Sessions table is last in the list, so a session's row goes only after
                    // its data; the session ID is passed as a parameter, while the table name is
                    // concatenated from GetRawTableName.
                    string delCmd = "DELETE FROM " + WebStorageUtil.GetRawTableName(storageTable) + " WHERE SessionId=@sessionIdParam";
                    ExecuteNonQuery(delCmd, new string[] { "sessionIdParam" }, expiredSessionId);
                }
                sessionSerializer.SessionEnded(expiredSessionId);
            }

            // Cleanup any objects that were previously left behind by the code when a session was deleted
            deleteTableList = new List<WebStorageTable> {
                    WebStorageTable.Objects, WebStorageTable.Dictionaries, WebStorageTable.Sets
                };

            foreach (WebStorageTable storageTable in deleteTableList)
            {
                // Removes rows whose session has no WebStorageSessions row, but keeps rows stored
                // under the '<global>' session ID.
                string delCmd = "DELETE FROM " + WebStorageUtil.GetRawTableName(storageTable) + " WHERE SessionId <> '<global>' AND SessionId not in (select SessionId from WebStorageSessions)";
                ExecuteNonQuery(delCmd, new string[0], new object[0]);
            }
        }

        public void CleanupExpiredSecurityTokens()
        {
            return;
        }

        public void CleanupExpiredSessions()
        {
            return;
        }

        public void ExpireSession(string sessionId)
        {
            return;
        }

        public void UnExpireSession(string sessionId)
        {
            return;
        }

        public void UpdateSessionTimeouts()
        {
            return;
        }
    }
}
