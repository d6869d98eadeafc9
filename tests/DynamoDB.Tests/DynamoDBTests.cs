/*
 * Runs WebStorage in DynamoDB mode against the endpoint at the configured local URL. The queue
 * tests also use SQS, and one test uses a Postgres connection from the WEBSTORAGE_POSTGRES
 * variable. RecordingEvents is named as the SerializerType, and the session-expiry tests assert on
 * the ids it records in static collections. Each test uses fresh session ids under an application
 * name unique to the run. Parallel runs are off because Configure and
 * CloudMessaging.ConnectionString change process-wide settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.SQS.Model;
using Obnevio.WebAccess.Common;
using Obnevio.WebAccess.WebStorage;
using Web.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamoDB.Tests
{
    /// <summary>The host's session events, recorded for the asserts.</summary>
    public class RecordingEvents : IWebStorageSessionEvents
    {
        /// <summary>
        /// These collections are static and never cleared, so tests check Contains for their own
        /// fresh ids rather than counts.
        /// </summary>
        public static readonly ConcurrentBag<string> LoggedOut = new ConcurrentBag<string>(), Ended = new ConcurrentBag<string>(), SerializedLoggedOut = new ConcurrentBag<string>();
        public static readonly ConcurrentQueue<string> Abandoned = new ConcurrentQueue<string>();
        public static readonly ConcurrentBag<string> FailLogout = new ConcurrentBag<string>();
        /// <summary>
        /// Returning the id's own bytes lets LogoutSerializedSessions record which session's
        /// connections it was handed.
        /// </summary>
        public byte[] GetSerializedRepositoryConnections(string sessionId) => Encoding.UTF8.GetBytes(sessionId);
        public void LogoutSerializedSessions(byte[] serialized) { if (serialized != null) SerializedLoggedOut.Add(Encoding.UTF8.GetString(serialized)); }
        public void LogoutExpiredSession(string sessionId)
        {
            // Listing an id in FailLogout makes its logout throw, which the failing-session test
            // relies on.
            if (FailLogout.Contains(sessionId)) throw new InvalidOperationException("logout failed");
            LoggedOut.Add(sessionId);
        }
        public void SessionEnded(string sessionId) => Ended.Add(sessionId);
        public List<string> PopAbandonedSessions()
        {
            // Draining the queue hands each abandoned id over once; a second call returns an empty
            // list.
            var popped = new List<string>();
            while (Abandoned.TryDequeue(out string id)) popped.Add(id);
            return popped;
        }
    }

    public class DynamoDBTests
    {
        // One application name per run, so rows left on the server by earlier runs never count.
        static readonly string App = "DynamoTests" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with UseSQS false, and the SQS
        /// tests call Configure(true) themselves.
        /// </summary>
        public DynamoDBTests() => Configure(false);

        static void Configure(bool useSqs) => WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.DynamoDB, new NameValueCollection
        {
            { "StorageTable", "WebStorage" }, { "Application", App }, { "LocalUrl", "http://127.0.0.1:80" }, { "Region", "us-east-1" },
            { "SerializerType", typeof(RecordingEvents).AssemblyQualifiedName }, { "UseSQS", useSqs ? "true" : "false" },
        });

        static string NewSession() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Opens the same WebStorage table the configuration names, so tests can read and plant
        /// rows directly.
        /// </summary>
        static Table StorageTable() => Table.LoadTable(WebStorageUtil.GetDynamoDBClient(WebStorageUtil.GetDynamoDBConfigSettings()), "WebStorage", DynamoDBEntryConversion.V1);

        // The row the host's session-state provider keeps for a session.
        static void WriteSessionRow(string id, DateTime expires) =>
            StorageTable().PutItem(new Document { ["PK"] = App + ":SESSIONS", ["SK"] = id, ["SessionId"] = id, ["Expires"] = expires });

        [Fact]
        public void CellsKeepValuesAndSplitLargeOnes()
        {
            string id = NewSession();
            // One million random bytes from seed 1 is well past DynamoDB's 400 KB item limit, so
            // the value has to be spread over several chunk rows.
            byte[] large = new byte[1000000];
            new Random(1).NextBytes(large);
            WebStorageUtil.GetWebStorage(id).SetStorage("Small", "text");
            WebStorageUtil.GetWebStorage(id).SetStorage("Large", large);

            IStateServer again = WebStorageUtil.GetWebStorage(id);
            // Reading "small" where "Small" was written expects cell names to match regardless of
            // case. An unknown session then reads null.
            Assert.Equal("text", again.GetStorage<string>("small").Read());
            Assert.Equal(large, again.GetStorage<byte[]>("Large").Read());
            Assert.Null(WebStorageUtil.GetWebStorage(NewSession()).GetStorage<string>("small").Read());

            // A chunk changed behind the cell's back fails the checksum instead of reading wrong bytes.
            Table table = StorageTable();
            // Chunk rows sit under the session's DATA:OBJ partition, with the name in lower case
            // and a chunk index after the underscore as sort key.
            Document chunk = table.GetItem(App + ":DATA:OBJ:" + id, "large_2");
            // Zero bytes of the same length keep the size but change the content, so only the
            // checksum can notice.
            chunk["ObjValue"] = new byte[chunk["ObjValue"].AsByteArray().Length];
            table.PutItem(chunk);
            // Assert.Throws matches the exact type, so the read must throw Exception itself, not a
            // subclass.
            Assert.Throws<Exception>(() => WebStorageUtil.GetWebStorage(id).GetStorage<byte[]>("Large").Read());
        }

        [Fact]
        public void DictionaryKeepsEntries()
        {
            string id = NewSession();
            IDictionary<string, int> dict = WebStorageUtil.GetWebStorage(id).GetDictionary<int>("dict");
            dict.Add("a", 1);
            dict["b"] = 2;
            Assert.Throws<ArgumentException>(() => dict.Add("a", 3));

            IDictionary<string, int> again = WebStorageUtil.GetWebStorage(id).GetDictionary<int>("dict");
            Assert.Equal(1, again["a"]);
            Assert.Equal(new[] { "a", "b" }, again.Keys.OrderBy(k => k));
            Assert.True(again.Remove("a"));
            Assert.False(again.Remove("a"));
            Assert.False(again.TryGetValue("a", out _));
            Assert.Equal(1, again.Count);
            again.Clear();
            // The first handle sees the Clear made through the second, which shows that neither
            // handle caches entries.
            Assert.Empty(dict);
        }

        [Fact]
        public void DictionaryLargerThanOneQueryPageIsReadWhole()
        {
            // Four values of 300 KB pass the 1 MB a single query returns.
            IDictionary<string, byte[]> dict = WebStorageUtil.GetWebStorage(NewSession()).GetDictionary<byte[]>("big");
            foreach (string key in new[] { "a", "b", "c", "d" })
                dict[key] = new byte[300000];

            // Keys, Values, the Count property, LINQ's Count() through the enumerator, and CopyTo
            // each read the whole dictionary, and each must gather every page.
            Assert.Equal(new[] { "a", "b", "c", "d" }, dict.Keys.OrderBy(k => k));
            Assert.Equal(4, dict.Values.Count);
            Assert.Equal(4, dict.Count);
            Assert.Equal(4, dict.Count());
            var copy = new KeyValuePair<string, byte[]>[4];
            dict.CopyTo(copy, 0);
            // The largest key being "d" shows the copy holds the last key written too.
            Assert.Equal("d", copy.Max(p => p.Key));
        }

        [Fact]
        public void SetKeepsMembers()
        {
            string id = NewSession();
            ISet<string> set = WebStorageUtil.GetWebStorage(id).GetSet("set");
            Assert.True(set.Add("a"));
            Assert.False(set.Add("a"));
            set.UnionWith(new[] { "b", "c" });

            ISet<string> again = WebStorageUtil.GetWebStorage(id).GetSet("set");
            Assert.True(again.Contains("b"));
            Assert.True(again.Remove("b"));
            Assert.False(again.Remove("b"));
            // Intersecting with {a, x} keeps only a, the one member both share.
            again.IntersectWith(new[] { "a", "x" });
            Assert.Equal(new[] { "a" }, again.ToArray());
            again.Clear();
            Assert.Equal(0, set.Count);
        }

        [Fact]
        public void SetTakesRepeatedElementsOnce()
        {
            ISet<string> set = WebStorageUtil.GetWebStorage(NewSession()).GetSet("set");
            set.UnionWith(new[] { "a", "b", "a" });
            Assert.Equal(2, set.Count);
            // {a, b} is no proper subset of {a, b, b}, since the repeated b counts once; with c in
            // place of the second b it is one.
            Assert.False(set.IsProperSubsetOf(new[] { "a", "b", "b" }));
            Assert.True(set.IsProperSubsetOf(new[] { "a", "b", "c" }));
            set.ExceptWith(new[] { "a", "a" });
            Assert.Equal(new[] { "b" }, set.ToArray());
        }

        [Fact]
        public void SetLargerThanOneQueryPageIsReadWhole()
        {
            // 1100 members of 1000 characters pass the 1 MB a single query returns.
            ISet<string> set = WebStorageUtil.GetWebStorage(NewSession()).GetSet("big");
            // The four-digit prefix keeps all 1100 members distinct. 4 + 996 characters make each
            // member 1000 long, about 1.1 MB in all.
            set.UnionWith(Enumerable.Range(0, 1100).Select(i => i.ToString("D4") + new string('x', 996)));

            Assert.Equal(1100, set.Count);
            Assert.Equal(1100, set.Count());
            var copy = new string[1100];
            set.CopyTo(copy, 0);
            // No slot stays null, so CopyTo filled all 1100 entries.
            Assert.DoesNotContain(null, copy);
        }

        [Fact]
        public void PersistedObjectIsSavedAtWorkerThreadEnd()
        {
            string id = NewSession();
            WebStorageModule.NoteWorkerThreadInit(id, "test", "1");
            WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("Count").Value = 5;
            // The value set between NoteWorkerThreadInit and NoteWorkerThreadEnd is stored at the
            // end call. Reading it back under "count" again expects case-insensitive names.
            WebStorageModule.NoteWorkerThreadEnd();

            Assert.Equal(5, WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("count").Value);
        }

        [Fact]
        public void ExpireSessionsEndsExpiredAndAbandonedSessions()
        {
            // Four cases: a row that expired a minute ago, a live row reported as abandoned, a
            // live row, and a session marked by ExpireSession that has no row.
            string expired = NewSession(), abandoned = NewSession(), live = NewSession(), marked = NewSession();
            WriteSessionRow(expired, DateTime.UtcNow.AddMinutes(-1));
            WriteSessionRow(abandoned, DateTime.UtcNow.AddMinutes(20));
            WriteSessionRow(live, DateTime.UtcNow.AddMinutes(20));
            RecordingEvents.Abandoned.Enqueue(abandoned);
            WebStorageUtil.ExpireSession(marked);
            // ExpireSession reports SessionEnded at once, before the sweep.
            Assert.Contains(marked, RecordingEvents.Ended);

            WebStorageUtil.ExpireSessions();

            Assert.Contains(expired, RecordingEvents.LoggedOut);
            Assert.Contains(expired, RecordingEvents.Ended);
            Assert.Contains(abandoned, RecordingEvents.LoggedOut);
            Assert.DoesNotContain(live, RecordingEvents.Ended);
            // The marked session's serialized connections, its id's bytes, reach
            // LogoutSerializedSessions during the sweep.
            Assert.Contains(marked, RecordingEvents.SerializedLoggedOut);
            Table table = StorageTable();
            Assert.Null(table.GetItem(App + ":SESSIONS", expired));
            Assert.Null(table.GetItem(App + ":SESSIONS", abandoned));
            Assert.NotNull(table.GetItem(App + ":SESSIONS", live));
            // The expired session's row leaves the SESSIONS partition and appears under
            // EXPIREDSESSIONS.
            Assert.NotNull(table.GetItem(App + ":EXPIREDSESSIONS", expired));
        }

        [Fact]
        public void ExpireSessionsGoesOnAfterOneSessionFails()
        {
            string failing = NewSession(), next = NewSession();
            WriteSessionRow(failing, DateTime.UtcNow.AddMinutes(-1));
            WriteSessionRow(next, DateTime.UtcNow.AddMinutes(20));
            // The expired session's logout throws, and the sweep must still handle the abandoned
            // session.
            RecordingEvents.FailLogout.Add(failing);
            RecordingEvents.Abandoned.Enqueue(next);

            WebStorageUtil.ExpireSessions();

            Assert.Contains(next, RecordingEvents.LoggedOut);
            Assert.Contains(next, RecordingEvents.Ended);
            Assert.NotNull(StorageTable().GetItem(App + ":EXPIREDSESSIONS", next));
        }

        [Fact]
        public void PingOfSessionPastItsStoredExpiryGoesToPings()
        {
            string timedOut = NewSession();
            WriteSessionRow(timedOut, DateTime.UtcNow.AddMinutes(-1));
            WebStorageUtil.PingSession(timedOut);
            // A ping of a session whose stored expiry has already passed does not extend it; the
            // ping stays in SESSIONPINGS.
            WebStorageUtil.UpdateSessionTimeouts();

            Table table = StorageTable();
            Assert.True(table.GetItem(App + ":SESSIONS", timedOut)["Expires"].AsDateTime() < DateTime.UtcNow);
            Assert.NotNull(table.GetItem(App + ":SESSIONPINGS", timedOut));
        }

        [Fact]
        public void UnExpireSessionAndPingsKeepSessionsAlive()
        {
            string marked = NewSession(), live = NewSession(), unknown = NewSession();
            WebStorageUtil.ExpireSession(marked);
            Table table = StorageTable();
            Assert.NotNull(table.GetItem(App + ":EXPIREDSESSIONS", marked));
            WebStorageUtil.UnExpireSession(marked);
            Assert.Null(table.GetItem(App + ":EXPIREDSESSIONS", marked));

            WriteSessionRow(live, DateTime.UtcNow.AddMinutes(1));
            WebStorageUtil.PingSession(live);
            WebStorageUtil.PingSession(unknown);
            WebStorageUtil.UpdateSessionTimeouts();
            // The ping moved the live session's expiry from one minute to more than ten minutes
            // ahead. The unknown session gets no session row, but its ping stays.
            Assert.True(table.GetItem(App + ":SESSIONS", live)["Expires"].AsDateTime() > DateTime.UtcNow.AddMinutes(10));
            Assert.Null(table.GetItem(App + ":SESSIONS", unknown));
            Assert.NotNull(table.GetItem(App + ":SESSIONPINGS", unknown));
        }

        [Fact]
        public void CleanupExpiredSessionsDeletesIdleQueues()
        {
            Configure(true);
            var sqs = WebStorageUtil.GetSqsClient(WebStorageUtil.GetDynamoDBConfigSettings());
            string idle = NewSession(), busy = NewSession();
            string url = sqs.CreateQueue("DynamoTests-" + idle).QueueUrl;
            IDictionary<string, string> dict = WebStorageUtil.GetGlobalWebStorage().GetDictionary<string>("LongPollSQSQueueDict");
            // LastActivity lies GetCurrentTime minus 9 * 3600 back for idle and at the current
            // time for busy, so the sweep removes only idle's entry and its queue.
            dict[idle] = "{\"LastActivity\":\"" + (WebStorageUtil.GetCurrentTime() - 9 * 3600) + "\",\"QueueUrl\":\"" + url + "\"}";
            dict[busy] = "{\"LastActivity\":\"" + WebStorageUtil.GetCurrentTime() + "\",\"QueueUrl\":\"none\"}";

            WebStorageUtil.CleanupExpiredSessions();

            Assert.False(dict.ContainsKey(idle));
            Assert.True(dict.ContainsKey(busy));
            Assert.DoesNotContain(url, sqs.ListQueues("DynamoTests-").QueueUrls);
        }

        [Fact]
        public void CleanupExpiredSessionsReportsAFailedQueueDelete()
        {
            Configure(true);
            var sqs = WebStorageUtil.GetSqsClient(WebStorageUtil.GetDynamoDBConfigSettings());
            string idle = NewSession();
            string url = sqs.CreateQueue("DynamoTests-" + idle).QueueUrl;
            // The queue is deleted beforehand, so the sweep's delete fails. The test expects that
            // failure on OnExceptionOccurred and no exception out of CleanupExpiredSessions.
            sqs.DeleteQueue(url);
            WebStorageUtil.GetGlobalWebStorage().GetDictionary<string>("LongPollSQSQueueDict")[idle] =
                "{\"LastActivity\":\"" + (WebStorageUtil.GetCurrentTime() - 9 * 3600) + "\",\"QueueUrl\":\"" + url + "\"}";
            var reported = new ConcurrentBag<Exception>();
            Action<Exception> record = reported.Add;
            StorageEvents.OnExceptionOccurred += record;
            try
            {
                WebStorageUtil.CleanupExpiredSessions();
            }
            finally
            {
                // Unsubscribing in finally keeps later tests from reporting into this bag.
                StorageEvents.OnExceptionOccurred -= record;
            }
            Assert.Contains(reported, e => e is Amazon.SQS.AmazonSQSException);
        }

        [Fact]
        public void InProcessQueueTravelsToAnotherServer()
        {
            IStateServer server = WebStorageUtil.GetWebStorage(NewSession());
            // With UseSQS false the session gets an in-process queue.
            IWebStorageQueue<LongPollMessage> queue = Assert.IsType<InProcMessageQueue<LongPollMessage>>(server.GetLongPollMessageQueue());
            IStateServer other = WebStorageUtil.GetWebStorage(server.SessionID);
            // The second server takes over the first's serialized queue, so a message it sends
            // arrives in the first's queue object.
            other.SetSerializedMessageQueue(server.SerializeMessageQueue(queue));
            other.GetLongPollMessageQueue().SendMessage(new LongPollMessage());
            Assert.Single(queue.ReceiveMessages(30, CancellationToken.None).Result);
        }

        [Fact]
        public void SqsQueueIsCreatedOnceAndSharedBySession()
        {
            Configure(true);
            string id = NewSession();
            IStateServer first = WebStorageUtil.GetWebStorage(id);
            IWebStorageQueue<LongPollMessage> queue = Assert.IsType<AwsMessageQueue<LongPollMessage>>(first.GetLongPollMessageQueue());
            // With SQS the serialized form is the queue URL, which the global LongPollSQSQueueDict
            // entry for the session also contains.
            string url = (string)first.SerializeMessageQueue(queue);
            Assert.Contains(url, WebStorageUtil.GetGlobalWebStorage().GetDictionary<string>("LongPollSQSQueueDict")[id]);

            IStateServer second = WebStorageUtil.GetWebStorage(id);
            IWebStorageQueue<LongPollMessage> again = second.GetLongPollMessageQueue();
            // A second server for the same session gets the same URL, not a new queue.
            Assert.Equal(url, second.SerializeMessageQueue(again));
            again.SendMessage(new LongPollMessage());
            Assert.Single(queue.ReceiveMessages(5, CancellationToken.None).Result);
        }

        [Fact]
        public void SqlQueueNameIsKeptInSession()
        {
            Configure(true);
            // The static connection string switches the session to a SQL message queue. It is
            // cleared in finally so other tests keep SQS.
            CloudMessaging.ConnectionString = Environment.GetEnvironmentVariable("WEBSTORAGE_POSTGRES");
            try
            {
                string id = NewSession();
                IStateServer server = WebStorageUtil.GetWebStorage(id);
                var queue = Assert.IsType<CloudSqlMessageQueue>(server.GetLongPollMessageQueue());
                Assert.Equal(queue.QueueName, server.SerializeMessageQueue(queue));
                Assert.Equal(queue.QueueName, Assert.IsType<CloudSqlMessageQueue>(WebStorageUtil.GetWebStorage(id).GetLongPollMessageQueue()).QueueName);
            }
            finally
            {
                CloudMessaging.ConnectionString = null;
            }
        }

        [Fact]
        public void ProgressQueueReturnsNewestUpdateAndDropsOlderOnes()
        {
            var sqs = WebStorageUtil.GetSqsClient(WebStorageUtil.GetDynamoDBConfigSettings());
            string id = NewSession();
            Guid task = Guid.NewGuid();
            var sender = new AwsProgressQueue<string>(sqs, id, task);
            foreach (string update in new[] { "10%", "50%", "90%" })
                sender.SendMessage(update);

            // Three updates go out, and a fresh receiver gets only the newest.
            Assert.Equal("90%", new AwsProgressQueue<string>(sqs, id, task).ReceiveLatest(1));
            // The kept newest update is invisible for a while, so the next wait ends with none.
            var again = System.Threading.Tasks.Task.Run(() => new AwsProgressQueue<string>(sqs, id, task).ReceiveLatest(1));
            Assert.True(again.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(again.Result);
            string url = sqs.GetQueueUrl("ProgressQueue-" + id).QueueUrl;
            var names = new List<string> { "ApproximateNumberOfMessages", "ApproximateNumberOfMessagesNotVisible" };
            // Queue counts are approximate and lag, so this polls up to 50 times at 100 ms, five
            // seconds in all, until at most one message is in flight.
            for (int i = 0; i < 50 && sqs.GetQueueAttributes(url, names).ApproximateNumberOfMessagesNotVisible > 1; i++)
                Thread.Sleep(100);
            GetQueueAttributesResponse counts = sqs.GetQueueAttributes(url, names);
            // Exactly one message is left: the older updates were dropped and the newest kept.
            Assert.Equal(1, counts.ApproximateNumberOfMessages + counts.ApproximateNumberOfMessagesNotVisible);
        }
    }
}
