/*
 * Drives the Redis-backed web storage and RedisSessionStateStore against a local Redis server:
 * per-session cells, dictionaries and sets, persisted objects, the long-poll queue, session expiry
 * and cleanup, stamps written under a non-Gregorian culture, and the ASP.NET session-store calls
 * with their locking. A static constructor initializes one shared store with the host, the
 * application name and RecordingEvents as the events type; as ItemExpirationDaysCountsDays shows,
 * Initialize also sets what WebStorageUtil uses. Helpers read and rewrite the JSON session records
 * in the App:Sessions and App:ExpiredSessions hashes directly, to stage states such as an Expires
 * in the past. Parallel runs are off because the store, configuration and lists are shared.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.WebAccess.WebStorage;
using StackExchange.Redis;
using Web.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Redis.Tests
{
    /// <summary>The host application's session events; records the calls it gets.</summary>
    public class RecordingEvents : IWebStorageSessionEvents
    {
        /// <summary>
        /// Calls gets "Logout id" and "Ended id" entries; it is static and never cleared, so tests
        /// check it with Contains on fresh ids. Abandoned holds ids for PopAbandonedSessions.
        /// </summary>
        public static readonly List<string> Calls = new List<string>(), Abandoned = new List<string>();
        /// <summary>
        /// Null, so there are no repository connections to keep with an expired session.
        /// </summary>
        public byte[] GetSerializedRepositoryConnections(string sessionId) => null;
        public void LogoutSerializedSessions(byte[] serializedSessionObjects) { }
        public void LogoutExpiredSession(string sessionId)
        {
            // Ids starting with "fail" throw before they are recorded; NewSession ids are Guid
            // strings of hex digits and hyphens, so they never start that way by chance.
            if (sessionId.StartsWith("fail")) throw new InvalidOperationException("logout failed");
            Calls.Add("Logout " + sessionId);
        }
        public void SessionEnded(string sessionId) => Calls.Add("Ended " + sessionId);
        public List<string> PopAbandonedSessions()
        {
            // Copies, then clears, so each abandoned id is handed over once.
            var popped = new List<string>(Abandoned);
            Abandoned.Clear();
            return popped;
        }
    }

    public class RedisTests
    {
        const string Host = "127.0.0.1:6379", App = "RedisTests";
        static readonly IDatabase Db = ConnectionMultiplexer.Connect(Host).GetDatabase();
        /// <summary>
        /// One store for all tests, set up once by the static constructor.
        /// </summary>
        static readonly RedisSessionStateStore Store = new RedisSessionStateStore();

        static RedisTests()
        {
            Store.Initialize("RedisSessionStateStore", new NameValueCollection
            {
                { "RedisHost", Host }, { "Application", App }, { "SerializerType", typeof(RecordingEvents).AssemblyQualifiedName },
            });
        }

        /// <summary>
        /// Guid string with hyphens, new each call.
        /// </summary>
        static string NewSession() => Guid.NewGuid().ToString();

        /// <summary>Gives the session record the Expires another server would leave, creating it if absent.</summary>
        static void SetExpires(string id, DateTime expires)
        {
            var json = new JavaScriptSerializer();
            // The record is a JSON object stored in field id of hash App:Sessions; a missing field
            // reads as null, so "{}" starts a new record that holds only Expires.
            var props = json.Deserialize<Dictionary<string, object>>((string)Db.HashGet(App + ":Sessions", id) ?? "{}");
            // Written with the store's own ISO 8601 formatter so the library parses it as it
            // parses its own stamps.
            props["Expires"] = RedisSessionStateStore.ToISO8601Time(expires);
            Db.HashSet(App + ":Sessions", id, json.Serialize(props));
        }

        /// <summary>Reads a stamp field of a session record as the library parses it.</summary>
        static DateTime Stamp(string hash, string id, string field) => RedisSessionStateStore.ParseISO8601Timestamp(
            (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)Db.HashGet(App + hash, id))[field]);

        /// <summary>
        /// Passes a null context and discards the lock-age and actions outputs; the exclusive
        /// branch takes the lock, while the other only reads.
        /// </summary>
        static SessionStateStoreData Get(string id, bool exclusive, out bool locked, out object lockId) => exclusive
            ? Store.GetItemExclusive(null, id, out locked, out _, out lockId, out _)
            : Store.GetItem(null, id, out locked, out _, out lockId, out _);

        [Fact]
        public void CellDictionaryAndSetReachANewServerOfTheSameSessionOnly()
        {
            string id = NewSession();
            IStateServer server = WebStorageUtil.GetWebStorage(id);
            server.SetStorage("Cell", "value");
            server.GetDictionary<int>("dict").Add("k", 3);
            server.GetSet("set").Add("a");

            // A second server for the same id sees the cell (written "Cell", read "cell"), the
            // dictionary entry and the set member.
            IStateServer again = WebStorageUtil.GetWebStorage(id);
            Assert.Equal("value", again.GetStorage<string>("cell").Read());
            Assert.Equal(3, again.GetDictionary<int>("dict")["k"]);
            // Add of an existing key throws even through a newly fetched dictionary.
            Assert.Throws<ArgumentException>(() => again.GetDictionary<int>("dict").Add("k", 4));
            Assert.Contains("a", again.GetSet("set"));

            // A different session sees none of it: a null cell and an empty dictionary and set.
            IStateServer other = WebStorageUtil.GetWebStorage(NewSession());
            Assert.Null(other.GetStorage<string>("cell").Read());
            Assert.Empty(other.GetDictionary<int>("dict"));
            Assert.Empty(other.GetSet("set"));
        }

        [Fact]
        public void PersistedObjectIsSavedAtWorkerThreadEnd()
        {
            string id = NewSession();
            WebStorageModule.NoteWorkerThreadInit(id, "test", "1");
            WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("Count").Value = 5;
            WebStorageModule.NoteWorkerThreadEnd();

            // Read after the thread scope ends and under "count", so the 5 comes from what was
            // saved.
            Assert.Equal(5, WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("count").Value);
        }

        [Fact]
        public void LongPollQueueDeliversAcrossServersAndItsNameTravels()
        {
            string id = NewSession();
            IStateServer server = WebStorageUtil.GetWebStorage(id);
            var request = new CancellationTokenSource();
            // The receive runs on a second server of the same session and starts before the send,
            // so delivery crosses server objects.
            var pending = WebStorageUtil.GetWebStorage(id).GetLongPollMessageQueue().ReceiveMessages(10, request.Token);
            server.GetLongPollMessageQueue().SendMessage(new LongPollMessage());
            Assert.True(pending.Wait(10000));
            Assert.Single(pending.Result);
            request.Cancel(); // the request ends after its receive completed

            // The serialized queue is the name another server adopts; serializing it again on that
            // server gives an equal value.
            object name = server.SerializeMessageQueue(server.GetLongPollMessageQueue());
            IStateServer other = WebStorageUtil.GetWebStorage(NewSession());
            other.SetSerializedMessageQueue(name);
            Assert.Equal(name, other.SerializeMessageQueue(other.GetLongPollMessageQueue()));
        }

        [Fact]
        public void ExpireSessionsEndsTimedOutSessionAndCleanupDeletesOnlyItsObjects()
        {
            string id = NewSession();
            WebStorageUtil.GetWebStorage(id).SetStorage("cell", 1);
            // A global cell of the same name, to show that cleanup deletes only the session's
            // objects.
            WebStorageUtil.GetGlobalWebStorage().SetStorage("cell", 2);
            // A past Expires marks the session as timed out.
            SetExpires(id, DateTime.Now.AddMinutes(-1));
            Thread.Sleep(500); // object expirations are flushed every 200 ms

            WebStorageUtil.ExpireSessions();
            Assert.Contains("Logout " + id, RecordingEvents.Calls);
            Assert.Contains("Ended " + id, RecordingEvents.Calls);
            Assert.False(Db.HashExists(App + ":Sessions", id));
            Assert.True(Db.HashExists(App + ":ExpiredSessions", id));

            WebStorageUtil.CleanupExpiredSessions();
            // 0 is default(int): the session's cell is gone, while the global cell keeps its 2.
            Assert.Equal(0, WebStorageUtil.GetWebStorage(id).GetStorage<int>("cell").Read());
            Assert.Equal(2, WebStorageUtil.GetGlobalWebStorage().GetStorage<int>("cell").Read());
        }

        [Fact]
        public void ExpireSessionsEndsTheOthersWhenOneLogoutThrows()
        {
            string id = NewSession();
            // The "fail" id comes first and throws on logout; id, after it, must still be ended
            // and recorded as expired.
            RecordingEvents.Abandoned.AddRange(new[] { "fail-" + NewSession(), id });
            WebStorageUtil.ExpireSessions();
            Assert.Contains("Ended " + id, RecordingEvents.Calls);
            Assert.True(Db.HashExists(App + ":ExpiredSessions", id));
        }

        [Fact]
        public void StampsAreWrittenInvariantUnderAnotherCalendar()
        {
            CultureInfo serverCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // Buddhist calendar, 543 years ahead
            try
            {
                string id = NewSession();
                // A 20-minute timeout, so the new record's Expires should fall within the next
                // hour.
                Store.CreateUninitializedItem(null, id, 20);
                // Stamp parses with the library's own parser; a stamp written in the Thai calendar
                // would land centuries off and fail the range.
                Assert.InRange(Stamp(":Sessions", id, "Expires"), DateTime.Now, DateTime.Now.AddHours(1));
                SetExpires(id, DateTime.Now.AddMinutes(-1));
                WebStorageUtil.ExpireSessions();
                // The Expired stamp that ExpireSessions writes must fall within the last hour.
                Assert.InRange(Stamp(":ExpiredSessions", id, "Expired"), DateTime.Now.AddHours(-1), DateTime.Now);
            }
            finally
            {
                // Restores the culture so later tests run under the usual one.
                CultureInfo.CurrentCulture = serverCulture;
            }
        }

        [Fact]
        public void ExpireSessionAndUnExpireSession()
        {
            string id = NewSession();
            WebStorageUtil.ExpireSession(id);
            Assert.Contains("Ended " + id, RecordingEvents.Calls);
            Assert.True(Db.HashExists(App + ":ExpiredSessions", id));
            WebStorageUtil.UnExpireSession(id);
            Assert.False(Db.HashExists(App + ":ExpiredSessions", id));
        }

        [Fact]
        public void PingThenUpdateSessionTimeoutsMovesExpiresLater()
        {
            string id = NewSession();
            // Expires one second in the past; after the ping and UpdateSessionTimeouts the item is
            // still returned, so Expires was moved later.
            SetExpires(id, DateTime.Now.AddSeconds(-1));
            WebStorageUtil.PingSession(id);
            WebStorageUtil.UpdateSessionTimeouts();
            Assert.NotNull(Get(id, false, out _, out _));
        }

        [Fact]
        public void ItemExpirationDaysCountsDays()
        {
            // A separate store instance initialized with ItemExpirationDays 2 changes what
            // WebStorageUtil reports, so the setting is not held per instance.
            new RedisSessionStateStore().Initialize("RedisSessionStateStore", new NameValueCollection { { "ItemExpirationDays", "2" } });
            Assert.Equal(TimeSpan.FromDays(2), WebStorageUtil.GetTimeExpireTimeSpan());
        }

        [Fact]
        public void SessionStateStoreAsAspNetDrivesIt()
        {
            string id = NewSession();
            Store.CreateUninitializedItem(null, id, 20);
            // The first exclusive get returns data, unlocked, with a lock id; while that lock is
            // held, a second exclusive get returns null with locked set.
            SessionStateStoreData data = Get(id, true, out bool locked, out object lockId);
            Assert.False(locked);
            Assert.Null(Get(id, true, out locked, out _));
            Assert.True(locked);
            data.Items["k"] = "v";
            // Saving with the lock id (not a new item) stores the data and releases the lock, so
            // the plain read sees k.
            Store.SetAndReleaseItemExclusive(null, id, data, lockId, false);
            Assert.Equal("v", Get(id, false, out locked, out _).Items["k"]);

            Get(id, true, out _, out lockId);
            // Releasing with the lock id frees the record without saving, so the next exclusive
            // get succeeds.
            Store.ReleaseItemExclusive(null, id, lockId);
            Assert.NotNull(Get(id, true, out locked, out lockId));

            SetExpires(id, DateTime.Now.AddSeconds(-1));
            // ResetItemTimeout moves the past Expires forward, so the item comes back with its
            // data.
            Store.ResetItemTimeout(null, id);
            Assert.Equal("v", Get(id, true, out _, out lockId).Items["k"]);

            // Removing the item deletes the record, so the read returns null, and reports the
            // session through SessionEnded.
            Store.RemoveItem(null, id, lockId, data);
            Assert.Null(Get(id, false, out _, out _));
            Assert.Contains("Ended " + id, RecordingEvents.Calls);
        }

        [Fact]
        public void RedisLockHeldElsewhereReportsLockedAndDelaysTheSave()
        {
            string id = NewSession();
            Store.CreateUninitializedItem(null, id, 20);
            // A Redis lock under the session id, held by another owner for one second, makes the
            // exclusive get return null and report locked.
            Db.LockTake(id, "other", TimeSpan.FromSeconds(1));
            Assert.Null(Get(id, true, out bool locked, out _));
            Assert.True(locked);
            Db.LockRelease(id, "other");

            SessionStateStoreData data = Get(id, true, out locked, out object lockId);
            data.Items["k"] = "v";
            // The other owner's one-second lock is never released here; the save still lands, as
            // the read after it shows.
            Db.LockTake(id, "other", TimeSpan.FromSeconds(1));
            Store.SetAndReleaseItemExclusive(null, id, data, lockId, false);
            Assert.Equal("v", Get(id, false, out locked, out _).Items["k"]);
        }
    }
}
