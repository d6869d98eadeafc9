/*
 * Keeps a set of strings in one SQL table, one row per member, scoped by session id and set name;
 * each statement runs through Run and so is wrapped in LoggedCall. Nothing is batched: UnionWith
 * and ExceptWith call Add or Remove once per element, each a separate round trip and statement. A
 * failure partway therefore leaves the earlier elements applied. The other set algebra throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// Set of strings stored as rows of the Sets table keyed by SessionId, SetName and Value.
    /// Nothing is cached; the enumerator and CopyTo work on a snapshot.
    /// </summary>
    internal class SqlStorageSet : SqlBase, ISet<string>
    {
        public string SetName { get; private set; }
        public string SessionId { get; private set; }

        public SqlStorageSet(string sessionId, string setName)
        {
            this.SessionId = sessionId;
            // The set name is stored as given in the SetName column, and the session id keeps the
            // sets of different sessions apart.
            this.SetName = setName;
        }

        private static string TableName
        {
            get { return WebStorageUtil.GetRawTableName(WebStorageTable.Sets); }
        }

        private const string ItemFilter = " WHERE SessionId=@sessionId AND SetName=@setName AND [Value]=@value";
        private const string SetFilter = " WHERE SessionId=@sessionId AND SetName=@setName";
        /// <summary>
        /// Values are passed positionally in the order of these names, so callers pass session id,
        /// set name, then the item.
        /// </summary>
        private static readonly string[] ItemParams = new string[] { "sessionId", "setName", "value" };
        private static readonly string[] SetParams = new string[] { "sessionId", "setName" };

        private T Run<T>(string methodName, Func<T> call)
        {
            return LoggedCall(SessionId, GetCurrentMethodName(methodName), "SetName: " + SetName, call);
        }

        /// <summary>
        /// Returns false when the item is already a member.
        /// </summary>
        public bool Add(string item)
        {
            // The locking hints make the check and the insert one step, so concurrent Adds of the
            // same item do not collide on the primary key.
            string sql = "INSERT INTO " + TableName + " (SessionId, SetName, [Value])"
                + " SELECT @sessionId, @setName, @value"
                + " WHERE NOT EXISTS (SELECT 1 FROM " + TableName + " WITH (UPDLOCK, HOLDLOCK)" + ItemFilter + ")";
            // The affected count is 1 for a new item and 0 when the guard found the item already
            // present, giving true and false.
            return Run(nameof(Add), () => ExecuteNonQuery(sql, ItemParams, SessionId, SetName, item) > 0);
        }

        void ICollection<string>.Add(string item)
        {
            Add(item);
        }

        public void Clear()
        {
            Run(nameof(Clear), () => ExecuteNonQuery("DELETE FROM " + TableName + SetFilter, SetParams, SessionId, SetName));
        }

        public bool Contains(string item)
        {
            // COUNT(*) returns one row, so element 0 always exists.
            return Run(nameof(Contains), () => ExecuteSimpleReader<int>("SELECT COUNT(*) FROM " + TableName + ItemFilter, ItemParams, SessionId, SetName, item)[0] > 0);
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            // Copies one snapshot read from the table; an array too short from arrayIndex throws
            // before anything is copied.
            GetValues().CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return Run(nameof(Count), () => ExecuteSimpleReader<int>("SELECT COUNT(*) FROM " + TableName + SetFilter, SetParams, SessionId, SetName)[0]); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(string item)
        {
            // Returns true when at least one row was deleted and false for an item that was not a
            // member.
            return Run(nameof(Remove), () => ExecuteNonQuery("DELETE FROM " + TableName + ItemFilter, ItemParams, SessionId, SetName, item) > 0);
        }

        private List<string> GetValues()
        {
            // There is no ORDER BY, so member order is whatever the server returns.
            return Run(nameof(GetValues), () => ExecuteSimpleReader<string>("SELECT [Value] FROM " + TableName + SetFilter, SetParams, SessionId, SetName));
        }

        public IEnumerator<string> GetEnumerator()
        {
            return GetValues().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void ExceptWith(IEnumerable<string> other)
        {
            // A repeated element is removed on its first pass and returns false afterwards,
            // without error.
            foreach (string item in other)
                Remove(item);
        }

        public void UnionWith(IEnumerable<string> other)
        {
            // A repeated element is inserted once; its later Adds find the row and return false.
            foreach (string item in other)
                Add(item);
        }

        public void IntersectWith(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsProperSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsProperSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool IsSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();

        public bool Overlaps(IEnumerable<string> other) => throw new NotSupportedException();

        public bool SetEquals(IEnumerable<string> other) => throw new NotSupportedException();

        public void SymmetricExceptWith(IEnumerable<string> other) => throw new NotSupportedException();
    }
}
