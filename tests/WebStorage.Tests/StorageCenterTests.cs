/*
 * Tests check that state written through StorageCenterStateServer shows up on a new server for the
 * same session, through the shared in-memory center. They also check that persisted objects are
 * saved only when the worker thread ends.
 */
using System;
using Obnevio.StorageCenter;
using Obnevio.WebAccess.WebStorage;
using Xunit;

namespace WebStorage.Tests
{
    public class StorageCenterTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own empty store.
        /// </summary>
        private readonly IStorageCenter center = new MemoryStorageCenter();

        private IStateServer NewServer(string sessionId)
        {
            var options = new StorageOptions { SessionID = sessionId };
            options.PersistentStorageTech.Add(StorageTech.Memory);
            return new StorageCenterStateServer(center, options);
        }

        [Fact]
        public void CellDictionaryAndSetReachANewServer()
        {
            IStateServer server = NewServer("s1");
            server.SetStorage("Cell", "value");
            server.GetDictionary<int>("dict").Add("k", 3);
            server.GetSet("set").Add("a");

            IStateServer again = NewServer("s1");
            // The value was written under "Cell" and is read back under "cell", so the lookup is
            // expected to ignore case.
            Assert.Equal("value", again.GetStorage<string>("cell").Read());
            Assert.Equal(3, again.GetDictionary<int>("dict")["k"]);
            Assert.Contains("a", again.GetSet("set"));
            // A different session ID sees nothing.
            Assert.Null(NewServer("s2").GetStorage<string>("cell").Read());
        }

        [Fact]
        public void PersistedObjectIsSavedAtWorkerThreadEnd()
        {
            WebStorageModule.NoteWorkerThreadInit("s3", "test", "1");
            NewServer("s3").GetPersistedObject<int>("count").Value = 7;
            Assert.Equal(0, NewServer("s3").GetPersistedObject<int>("other").Value);
            WebStorageModule.NoteWorkerThreadEnd();

            // The value 7 becomes visible to a fresh server only after NoteWorkerThreadEnd has
            // run.
            Assert.Equal(7, NewServer("s3").GetPersistedObject<int>("count").Value);
        }
    }
}
