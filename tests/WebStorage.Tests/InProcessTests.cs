/*
 * Tests web storage without any provider configuration: per-session cells, dictionaries and sets,
 * persisted objects kept across the worker-thread end, and the long-poll queue, including a
 * canceled receive and moving the queue to another server. Every test uses a fresh Guid session
 * id, so no test sees another's state.
 */
using System;
using System.Linq;
using System.Threading;
using Obnevio.WebAccess.WebStorage;
using Web.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebStorage.Tests
{
    /// <summary>
    /// A serializable long-poll message with one text field that the queue test compares.
    /// </summary>
    [Serializable]
    public class TextMessage : LongPollMessage
    {
        public string Text;
    }

    public class InProcessTests
    {
        private static string NewSession() => Guid.NewGuid().ToString();

        [Fact]
        public void CellDictionaryAndSetKeepValuesPerSession()
        {
            string id = NewSession();
            IStateServer server = WebStorageUtil.GetWebStorage(id);
            server.SetStorage("Cell", 42);
            server.GetDictionary<string>("dict")["k"] = "v";
            server.GetSet("set").Add("a");

            IStateServer again = WebStorageUtil.GetWebStorage(id);
            Assert.Equal(42, again.GetStorage<int>("cell").Read());
            Assert.Equal("v", again.GetDictionary<string>("dict")["k"]);
            Assert.Contains("a", again.GetSet("set"));

            IStateServer other = WebStorageUtil.GetWebStorage(NewSession());
            // An unset int cell in another session reads as 0.
            Assert.Equal(0, other.GetStorage<int>("cell").Read());
            Assert.Empty(other.GetDictionary<string>("dict"));
            // The global storage is one shared instance.
            Assert.Same(WebStorageUtil.GetGlobalWebStorage(), WebStorageUtil.GetGlobalWebStorage());
        }

        [Fact]
        public void PersistedObjectIsSavedAtWorkerThreadEnd()
        {
            string id = NewSession();
            WebStorageModule.NoteWorkerThreadInit(id, "test", "1");
            WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("count").Value = 5;
            // The value is already visible inside the thread scope.
            Assert.Equal(5, WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("count").Value);
            WebStorageModule.NoteWorkerThreadEnd();

            Assert.Equal(5, WebStorageUtil.GetWebStorage(id).GetPersistedObject<int>("count").Value);
        }

        [Fact]
        public void LongPollQueueDeliversAndTravelsToAnotherServer()
        {
            IStateServer server = WebStorageUtil.GetWebStorage(NewSession());
            var queue = server.GetLongPollMessageQueue();
            queue.SendMessage(new TextMessage { Text = "one" });
            var received = queue.ReceiveMessages(30, CancellationToken.None).Result.Cast<TextMessage>();
            Assert.Equal(new[] { "one" }, received.Select(m => m.Text));

            // A canceled receive leaves later messages to the next one.
            var cancel = new CancellationTokenSource();
            var canceled = queue.ReceiveMessages(30, cancel.Token);
            cancel.Cancel();
            queue.SendMessage(new TextMessage { Text = "kept" });
            // The canceled receive's task ends as canceled, and "kept", sent after it, goes to the
            // next receive rather than being lost.
            Assert.True(canceled.IsCanceled);
            Assert.Equal(new[] { "kept" }, queue.ReceiveMessages(30, CancellationToken.None).Result.Cast<TextMessage>().Select(m => m.Text));

            IStateServer other = WebStorageUtil.GetWebStorage(NewSession());
            // other adopts the serialized queue, so its sends wake the receive that is pending on
            // the first queue.
            other.SetSerializedMessageQueue(server.SerializeMessageQueue(queue));
            var pending = queue.ReceiveMessages(30, CancellationToken.None);
            other.GetLongPollMessageQueue().SendMessage(new TextMessage { Text = "two" });
            Assert.True(pending.Wait(10000));
            Assert.Equal(new[] { "two" }, pending.Result.Cast<TextMessage>().Select(m => m.Text));
        }
    }
}
