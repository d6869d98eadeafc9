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
            this.SetName = setName;
        }

        private static string TableName
        {
            get { return WebStorageUtil.GetRawTableName(WebStorageTable.Sets); }
        }

        private const string ItemFilter = " WHERE SessionId=@sessionId AND SetName=@setName AND [Value]=@value";
        private const string SetFilter = " WHERE SessionId=@sessionId AND SetName=@setName";
        private static readonly string[] ItemParams = new string[] { "sessionId", "setName", "value" };
        private static readonly string[] SetParams = new string[] { "sessionId", "setName" };

        /// <summary>
        /// Returns false when the item is already a member.
        /// </summary>
        public bool Add(string item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(SessionId);
                    // The locking hints make the check and the insert one step, so concurrent Adds
                    // of the same item do not collide on the primary key.
                    string sql = "INSERT INTO " + TableName + " (SessionId, SetName, [Value])"
                        + " SELECT @sessionId, @setName, @value"
                        + " WHERE NOT EXISTS (SELECT 1 FROM " + TableName + " WITH (UPDLOCK, HOLDLOCK)" + ItemFilter + ")";
                    bool added = ExecuteNonQuery(sql, ItemParams, SessionId, SetName, item) > 0;
                    logger.AddMessage(logger.GetStorageMessage("SetName: {0}, added: {1}", SetName, added));
                    return added;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        void ICollection<string>.Add(string item)
        {
            Add(item);
        }

        public void Clear()
        {
            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(SessionId);
                    int deleted = ExecuteNonQuery("DELETE FROM " + TableName + SetFilter, SetParams, SessionId, SetName);
                    logger.AddMessage(logger.GetStorageMessage("SetName: {0}, deleted {1}", SetName, deleted));
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public bool Contains(string item)
        {
            if (item == null)
                return false;

            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(SessionId);
                    string sql = "SELECT COUNT(*) FROM " + TableName + ItemFilter;
                    bool contains = ExecuteSimpleReader<int>(sql, ItemParams, SessionId, SetName, item)[0] > 0;
                    logger.AddMessage(logger.GetStorageMessage("SetName: {0}, {1}", SetName, contains));
                    return contains;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException();

            if (arrayIndex < 0 || arrayIndex > array.Length)
                throw new ArgumentOutOfRangeException();

            List<string> values = GetValues();
            if (array.Length - arrayIndex < values.Count)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < values.Count; i++)
            {
                array[arrayIndex++] = values[i];
            }
        }

        public int Count
        {
            get
            {
                try
                {
                    using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                    {
                        logger.SetSessionId(SessionId);
                        int count = ExecuteSimpleReader<int>("SELECT COUNT(*) FROM " + TableName + SetFilter, SetParams, SessionId, SetName)[0];
                        logger.AddMessage(logger.GetStorageMessage("SetName: {0}, {1} values", SetName, count));
                        return count;
                    }
                }
                catch (Exception e)
                {
                    // EVENT VH62-RTX - Unhandled Exception in Web Server
                    StorageEvents.CriticalExceptionOccurred(e);
                    throw;
                }
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(string item)
        {
            if (item == null)
                return false;

            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(SessionId);
                    bool removed = ExecuteNonQuery("DELETE FROM " + TableName + ItemFilter, ItemParams, SessionId, SetName, item) > 0;
                    logger.AddMessage(logger.GetStorageMessage("SetName: {0}, removed: {1}", SetName, removed));
                    return removed;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        private List<string> GetValues()
        {
            try
            {
                using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
                {
                    logger.SetSessionId(SessionId);
                    List<string> values = ExecuteSimpleReader<string>("SELECT [Value] FROM " + TableName + SetFilter, SetParams, SessionId, SetName);
                    logger.AddMessage(logger.GetStorageMessage("SetName: {0}, {1} values", SetName, values.Count));
                    return values;
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                throw;
            }
        }

        /// <summary>
        /// Enumerates a snapshot, so changing the set while looping is safe.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            return GetValues().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// One Remove per element of other, each its own statement.
        /// </summary>
        public void ExceptWith(IEnumerable<string> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            foreach (string item in other)
            {
                Remove(item);
            }
        }

        /// <summary>
        /// One Add per element of other, each its own statement.
        /// </summary>
        public void UnionWith(IEnumerable<string> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            foreach (string item in other)
            {
                Add(item);
            }
        }

        public void IntersectWith(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool IsProperSubsetOf(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool IsProperSupersetOf(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool IsSubsetOf(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool IsSupersetOf(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool Overlaps(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public bool SetEquals(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }

        public void SymmetricExceptWith(IEnumerable<string> other)
        {
            throw new NotSupportedException();
        }
    }
}
