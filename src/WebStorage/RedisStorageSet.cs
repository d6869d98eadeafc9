/*
 * Keeps a set of strings in one Redis set whose key joins the application name, session id and set
 * name, for example "App:s1:Set:cart" for application App, session s1 and set cart. Every member
 * sends its command through Run, which logs it via LoggedCall and takes a client from
 * RedisStateServer. Only Add and UnionWith register the key with RedisCleanupManager; Remove,
 * ExceptWith and Clear do not. Set algebra beyond union and difference throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// A set of strings backed by one Redis set; every member is a round trip to the server.
    /// </summary>
    internal class RedisStorageSet : PersistentBase, ISet<string>
    {
        public string SetName { get; private set; }
        public string SessionId { get; private set; }

        public RedisStorageSet(string sessionId, string setName)
        {
            this.SessionId = sessionId;
            // The session id stands between the first two colons, where the cleanup looks for it.
            this.SetName = WebStorageUtil.GetApplicationName() + ":" + sessionId + ":Set:" + setName;
        }

        /// <summary>
        /// The expiration is registered before the command runs, so a command that then fails still
        /// leaves the key registered.
        /// </summary>
        private T Run<T>(Func<IDatabase, T> action, string methodName, bool write = false)
        {
            return LoggedCall(SessionId, GetCurrentMethodName(methodName), "Name: " + SetName, () =>
            {
                if (write)
                    RedisCleanupManager.AddObjectExpiration(SetName);
                return action(RedisStateServer.GetClient());
            });
        }

        private List<string> Members()
        {
            // Fetches every member in one SMEMBERS call. CopyTo and the enumerator both work on
            // this list, so each of them costs a fresh round trip.
            return Run(client => client.SetMembers(SetName).Select(v => (string)v).ToList(), nameof(Members));
        }

        public int Count => Run(client => (int)client.SetLength(SetName), nameof(Count));

        public bool IsReadOnly => false;

        /// <summary>
        /// SetAdd returns true only when the item was not yet a member, which is the result
        /// ISet.Add expects.
        /// </summary>
        public bool Add(string item) => Run(client => client.SetAdd(SetName, item), nameof(Add), true);

        void ICollection<string>.Add(string item) => Add(item);

        /// <summary>
        /// Deletes the whole key; a later Add recreates it and registers the expiration again.
        /// </summary>
        public void Clear() => Run(client => client.KeyDelete(SetName), nameof(Clear));

        public bool Contains(string item) => Run(client => client.SetContains(SetName, item), nameof(Contains));

        public void CopyTo(string[] array, int arrayIndex) => Members().CopyTo(array, arrayIndex);

        public bool Remove(string item) => Run(client => client.SetRemove(SetName, item), nameof(Remove));

        public void UnionWith(IEnumerable<string> other)
        {
            // The input is read once into an array, and an empty input sends no command at all.
            RedisValue[] values = other.Select(v => (RedisValue)v).ToArray();
            if (values.Length > 0)
                Run(client => client.SetAdd(SetName, values), nameof(UnionWith), true);
        }

        public void ExceptWith(IEnumerable<string> other)
        {
            RedisValue[] values = other.Select(v => (RedisValue)v).ToArray();
            if (values.Length > 0)
                Run(client => client.SetRemove(SetName, values), nameof(ExceptWith));
        }

        public void IntersectWith(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsProperSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsProperSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool Overlaps(IEnumerable<string> other) => throw new NotSupportedException();

        public bool SetEquals(IEnumerable<string> other) => throw new NotSupportedException();

        public void SymmetricExceptWith(IEnumerable<string> other) => throw new NotSupportedException();

        /// <summary>
        /// Enumerates a snapshot of the members taken when enumeration starts.
        /// </summary>
        public IEnumerator<string> GetEnumerator() => Members().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
