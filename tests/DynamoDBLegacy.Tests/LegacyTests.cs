/*
 * Exercises the DynamoDB-backed web storage against a local DynamoDB endpoint: per-session cells,
 * dictionaries and sets, persisted objects saved at worker-thread end, session expiry and cleanup,
 * and the long-poll queue. A static constructor hands WebStorageUtil five table names, an
 * application name that is new on every run, and RecordingEvents' type under SerializerType, so
 * the library's session callbacks land in RecordingEvents' static collections. Tests seed session
 * rows straight into the sessions table and read the expired-sessions table through the SDK to
 * check what the library wrote. Parallel runs are disabled because that configuration and the
 * recording collections are shared process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Obnevio.WebAccess.WebStorage;
using Web.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamoDBLegacy.Tests
{
    /// <summary>
    /// A serializable long-poll message with one text field, which the queue test compares after
    /// delivery.
    /// </summary>
    [Serializable]
    public class TextMessage : LongPollMessage
    {
        public string Text;
    }

    /// <summary>The host's session events, recording each call.</summary>
    public class RecordingEvents : IWebStorageSessionEvents
    {
        /// <summary>
        /// Gets "logout id" or "ended id" for every callback; it is static and never cleared, so
        /// tests assert with Contains on their own fresh ids rather than on counts or order.
        /// </summary>
        public static readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        /// <summary>
        /// Session ids a test marks as abandoned, handed to the library through
        /// PopAbandonedSessions.
        /// </summary>
        public static readonly List<string> Abandoned = new List<string>();
        /// <summary>
        /// Ids whose logout throws, so a test can check that ExpireSessions carries on after one
        /// session fails.
        /// </summary>
        public static readonly ConcurrentBag<string> FailLogout = new ConcurrentBag<string>();
        /// <summary>
        /// Always the same one-byte array, which the expiry test then finds in the
        /// SerializedSessionList attribute of the expired row.
        /// </summary>
        public byte[] GetSerializedRepositoryConnections(string sessionId) => new byte[] { 7 };
        public void LogoutSerializedSessions(byte[] serializedSessionObjects) { }
        public void LogoutExpiredSession(string sessionId)
        {
            // Throws before recording, so a failing id never gets a "logout" entry.
            if (FailLogout.Contains(sessionId)) throw new InvalidOperationException("logout failed");
            Calls.Enqueue("logout " + sessionId);
        }
        public void SessionEnded(string sessionId) => Calls.Enqueue("ended " + sessionId);
        /// <summary>
        /// Copies, then clears, so each abandoned id is handed over by one ExpireSessions run only.
        /// </summary>
        public List<string> PopAbandonedSessions() { var popped = Abandoned.ToList(); Abandoned.Clear(); return popped; }
    }

    public class LegacyTests
    {
        /// <summary>
        /// Application is the range key of the sessions table (GetItem(id, App)), so a new name per
        /// run keeps this run's rows apart from rows left by earlier runs in the same tables.
        /// </summary>
        static readonly string App = "Legacy" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// SDK client for the same local endpoint given to the library as LocalUrl; the tests use
        /// it only to seed and inspect tables directly.
        /// </summary>
        static readonly IAmazonDynamoDB Client = new AmazonDynamoDBClient("testing", "testing", new AmazonDynamoDBConfig { ServiceURL = "http://127.0.0.1:80" });

        static LegacyTests()
        {
            // Runs once before any test; these table names must match the ones Sessions and
            // Expired load.
            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.DynamoDB, new NameValueCollection
            {
                { "SessionsTable", "WebStorageLegacySessions" },
                { "ExpiredSessionsTable", "WebStorageLegacyExpiredSessions" },
                { "ObjectsTable", "WebStorageLegacyObjects" },
                { "DictionariesTable", "WebStorageLegacyDictionaries" },
                { "SetsTable", "WebStorageLegacySets" },
                { "Application", App },
                { "LocalUrl", "http://127.0.0.1:80" },
                { "Region", "us-east-1" },
                { "SerializerType", typeof(RecordingEvents).AssemblyQualifiedName },
            });
        }

        /// <summary>
        /// 32 hex digits with no hyphens, new each call, so no test sees another test's data.
        /// </summary>
        static string NewSession() => Guid.NewGuid().ToString("N");
        static IStateServer Server(string id) => WebStorageUtil.GetWebStorage(id);
        static Table Sessions => Table.LoadTable(Client, "WebStorageLegacySessions", DynamoDBEntryConversion.V1);
        /// <summary>
        /// Null when no expired-session row exists for id, which is how the tests tell
        /// ExpireSession from UnExpireSession.
        /// </summary>
        static Document Expired(string id) => Table.LoadTable(Client, "WebStorageLegacyExpiredSessions", DynamoDBEntryConversion.V1).GetItem(id);

        /// <summary>Writes the row the host's session-state provider keeps for a session.</summary>
        static void WriteSession(string id, DateTime expires) =>
            Sessions.PutItem(new Document { ["SessionId"] = id, ["Application"] = App, ["Expires"] = expires });

        [Fact]
        public void CellKeepsValuesLargerThanOneItem()
        {
            string id = NewSession();
            // 500,000 bytes is over DynamoDB's 400 KB item limit, so the value cannot sit in a
            // single item; setting the last byte makes a lost trailing piece show up as a
            // mismatch.
            byte[] big = new byte[500000];
            big[499999] = 9;
            Server(id).SetStorage("Cell", big);
            // Written as "Cell" and read as "cell", so names match regardless of case.
            Assert.Equal(big, Server(id).GetStorage<byte[]>("cell").Read());
            // A different session's cell of the same name reads as null.
            Assert.Null(Server(NewSession()).GetStorage<byte[]>("cell").Read());
        }

        [Fact]
        public void DictionaryKeepsEntriesAndRefusesDuplicateAdd()
        {
            string id = NewSession();
            IDictionary<string, string> dict = Server(id).GetDictionary<string>("dict");
            dict["a"] = "1";
            dict.Add("b", "2");
            // A second Add of an existing key throws ArgumentException, and the stored "b" stays
            // "2", as the next assertion shows.
            Assert.Throws<ArgumentException>(() => dict.Add("b", "3"));

            // A new server for the same session sees both entries.
            IDictionary<string, string> again = Server(id).GetDictionary<string>("dict");
            Assert.Equal(new[] { "a=1", "b=2" }, again.Select(p => p.Key + "=" + p.Value).OrderBy(s => s));
            Assert.True(again.Remove("a"));
            // Once the key is gone, Remove reports false.
            Assert.False(again.Remove("a"));
            Assert.Equal(1, again.Count);
        }

        [Fact]
        public void DictionaryLargerThanOneQueryPageIsReadWhole()
        {
            // Four values of 300 KB pass the 1 MB a single query returns.
            IDictionary<string, byte[]> dict = Server(NewSession()).GetDictionary<byte[]>("big");
            // 4 × 300,000 = 1,200,000 bytes, so Keys, Values and Count give 4 only if reading goes
            // on to the second page.
            foreach (string key in new[] { "a", "b", "c", "d" })
                dict[key] = new byte[300000];

            Assert.Equal(new[] { "a", "b", "c", "d" }, dict.Keys.OrderBy(k => k));
            Assert.Equal(4, dict.Values.Count);
            Assert.Equal(4, dict.Count);
            Assert.Equal(4, dict.Count());
            // Clear must also reach the entries beyond the first page for Count to fall to 0.
            dict.Clear();
            Assert.Equal(0, dict.Count);
        }

        [Fact]
        public void SetTakesRepeatedElementsOnce()
        {
            ISet<string> set = Server(NewSession()).GetSet("set");
            // The repeated "a" is stored once, giving 2.
            set.UnionWith(new[] { "a", "b", "a" });
            Assert.Equal(2, set.Count);
            // {a, b, b} is the set {a, b}, equal to this set and so not a proper superset;
            // duplicates in the argument must not count.
            Assert.False(set.IsProperSubsetOf(new[] { "a", "b", "b" }));
            Assert.True(set.IsProperSubsetOf(new[] { "a", "b", "c" }));
            // Removing "a" twice leaves only "b".
            set.ExceptWith(new[] { "a", "a" });
            Assert.Equal(new[] { "b" }, set.ToArray());
        }

        [Fact]
        public void SetLargerThanOneQueryPageIsReadWhole()
        {
            // 1100 members of 1000 characters pass the 1 MB a single query returns.
            ISet<string> set = Server(NewSession()).GetSet("big");
            // Each member is its index as four digits plus 996 x's, 1000 characters in all, so the
            // 1100 are distinct and total 1,100,000 characters.
            set.UnionWith(Enumerable.Range(0, 1100).Select(i => i.ToString("D4") + new string('x', 996)));

            Assert.Equal(1100, set.Count);
            Assert.Equal(1100, set.Count());
            var copy = new string[1100];
            // CopyTo must fill every slot; a null left behind would mean members on a later page
            // were missed.
            set.CopyTo(copy, 0);
            Assert.DoesNotContain(null, copy);
        }

        [Fact]
        public void SetKeepsEachMemberOnce()
        {
            string id = NewSession();
            ISet<string> set = Server(id).GetSet("set");
            // Add returns true only for a member not yet present.
            Assert.True(set.Add("a"));
            Assert.False(set.Add("a"));
            set.UnionWith(new[] { "b", "c" });

            ISet<string> again = Server(id).GetSet("set");
            // Keeps a and b and drops c.
            again.IntersectWith(new[] { "a", "b" });
            Assert.Equal(new[] { "a", "b" }, again.OrderBy(s => s));
            Assert.True(again.Remove("a"));
            Assert.False(again.Contains("a"));
            Assert.Equal(1, again.Count);
        }

        [Fact]
        public void PersistedObjectsAreSavedAtWorkerThreadEnd()
        {
            string id = NewSession();
            byte[] big = new byte[500000];
            big[0] = 3;
            // Opens a worker-thread scope for the session; the values set before
            // NoteWorkerThreadEnd are saved when the scope ends.
            WebStorageModule.NoteWorkerThreadInit(id, "test", "1");
            Server(id).GetPersistedObject<int>("Count").Value = 5;
            // This 500,000-byte object is also larger than one DynamoDB item.
            Server(id).AddPersistedObject("big", big);
            WebStorageModule.NoteWorkerThreadEnd();

            // Read after the scope has ended and under "count" rather than "Count", so the value
            // comes back from storage and names ignore case.
            Assert.Equal(5, Server(id).GetPersistedObject<int>("count").Value);
            Assert.Equal(big, Server(id).GetPersistedObject<byte[]>("big").Value);
        }

        [Fact]
        public void ExpireSessionsEndsTimedOutAndAbandonedSessionsAndCleanupRemovesTheirData()
        {
            // timedOut is past its Expires; abandoned and live are still in time, but abandoned is
            // also queued in RecordingEvents.Abandoned.
            string timedOut = NewSession(), abandoned = NewSession(), live = NewSession();
            WriteSession(timedOut, DateTime.UtcNow.AddMinutes(-1));
            WriteSession(abandoned, DateTime.UtcNow.AddMinutes(20));
            WriteSession(live, DateTime.UtcNow.AddMinutes(20));
            RecordingEvents.Abandoned.Add(abandoned);
            // Only timedOut and live get data, so cleanup can be shown to delete the first and
            // keep the second.
            foreach (string id in new[] { timedOut, live })
            {
                Server(id).SetStorage("cell", 1);
                Server(id).GetDictionary<int>("dict")["k"] = 1;
                Server(id).GetSet("set").Add("a");
            }

            WebStorageUtil.ExpireSessions();
            // The timed-out session gets a logout call, the abandoned one an ended call, and live
            // gets no ended call.
            Assert.Contains("logout " + timedOut, RecordingEvents.Calls);
            Assert.Contains("ended " + abandoned, RecordingEvents.Calls);
            Assert.DoesNotContain("ended " + live, RecordingEvents.Calls);
            // Expiry moves the timed-out row out of the sessions table and into the
            // expired-sessions table.
            Assert.Null(Sessions.GetItem(timedOut, App));
            Assert.NotNull(Expired(timedOut));

            WebStorageUtil.CleanupExpiredSessions();
            // After cleanup the cell reads as default(int), 0, and the dictionary and set are
            // empty, while live keeps its data.
            Assert.Equal(0, Server(timedOut).GetStorage<int>("cell").Read());
            Assert.Empty(Server(timedOut).GetDictionary<int>("dict"));
            Assert.Empty(Server(timedOut).GetSet("set"));
            Assert.Equal(1, Server(live).GetStorage<int>("cell").Read());
            Assert.Single(Server(live).GetSet("set"));
        }

        [Fact]
        public void ExpireSessionsGoesOnAfterOneSessionFails()
        {
            // failing has timed out and its logout throws; next is still in time but abandoned.
            string failing = NewSession(), next = NewSession();
            WriteSession(failing, DateTime.UtcNow.AddMinutes(-1));
            WriteSession(next, DateTime.UtcNow.AddMinutes(20));
            RecordingEvents.FailLogout.Add(failing);
            RecordingEvents.Abandoned.Add(next);

            WebStorageUtil.ExpireSessions();

            // next still gets its logout and ended calls and an expired row, so one throwing
            // logout does not stop the run.
            Assert.Contains("logout " + next, RecordingEvents.Calls);
            Assert.Contains("ended " + next, RecordingEvents.Calls);
            Assert.NotNull(Expired(next));
        }

        [Fact]
        public void ExpireSessionRecordsItAndUnExpireSessionTakesItBack()
        {
            string id = NewSession();
            // No session row is written first, yet the session is still ended and recorded.
            WebStorageUtil.ExpireSession(id);
            Assert.Contains("ended " + id, RecordingEvents.Calls);
            // The expired row holds what GetSerializedRepositoryConnections returned for the
            // session.
            Assert.Equal(new byte[] { 7 }, Expired(id)["SerializedSessionList"].AsByteArray());

            WebStorageUtil.UnExpireSession(id);
            Assert.Null(Expired(id));
        }

        [Fact]
        public void PingSessionThenUpdateSessionTimeoutsExtendsTheSession()
        {
            string id = NewSession();
            // Expires one minute ahead, and the session is already marked expired.
            DateTime soon = DateTime.UtcNow.AddMinutes(1);
            WriteSession(id, soon);
            WebStorageUtil.ExpireSession(id);

            // After the ping and UpdateSessionTimeouts, Expires lies more than 10 minutes past
            // soon and the expired row is gone.
            WebStorageUtil.PingSession(id);
            WebStorageUtil.UpdateSessionTimeouts();
            // ToUniversalTime compares the stored stamp on the same UTC footing as soon.
            Assert.True(Sessions.GetItem(id, App)["Expires"].AsDateTime().ToUniversalTime() > soon.AddMinutes(10));
            Assert.Null(Expired(id));
        }

        [Fact]
        public void LongPollQueueWithoutSqsDeliversAndTravelsToAnotherServer()
        {
            IStateServer server = Server(NewSession());
            var queue = server.GetLongPollMessageQueue();
            queue.SendMessage(new TextMessage { Text = "one" });
            // Started after the send, the receive returns the message that is already waiting.
            var received = queue.ReceiveMessages(30, CancellationToken.None).Result.Cast<TextMessage>();
            Assert.Equal(new[] { "one" }, received.Select(m => m.Text));

            IStateServer other = Server(NewSession());
            // other adopts the first queue's serialized form, so what it sends reaches receivers
            // on the first queue.
            other.SetSerializedMessageQueue(server.SerializeMessageQueue(queue));
            // Started before the send, this receive has to wait for the message; the 10-second
            // Wait bounds that.
            var pending = queue.ReceiveMessages(30, CancellationToken.None);
            other.GetLongPollMessageQueue().SendMessage(new TextMessage { Text = "two" });
            Assert.True(pending.Wait(10000));
            Assert.Equal(new[] { "two" }, pending.Result.Cast<TextMessage>().Select(m => m.Text));
        }
    }
}
