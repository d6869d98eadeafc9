/*
 * Hands out DynamoDB access built on one process-wide client, created on first use, and a per-name
 * cache of loaded Table objects. GetConnection wraps the shared client in a new DynamoDBConnection
 * on each call. GetTable pairs the cached Table with such a wrapper in a DynamoDBTable, and
 * disposing that DynamoDBTable disposes the wrapper.
 */
using System;
using System.Collections.Concurrent;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// Pairs a cached Table, which other callers share, with the connection wrapper made for this
    /// one request.
    /// </summary>
    class DynamoDBTable : IDisposable
    {
        internal Table m_table;
        internal DynamoDBConnection m_conn;

        internal DynamoDBTable(Table table, DynamoDBConnection conn)
        {
            m_table = table;
            m_conn = conn;
        }

        public Table GetTable()
        {
            return m_table;
        }

        public IAmazonDynamoDB GetConnection()
        {
            return m_conn.GetConnection();
        }

        /// <summary>
        /// Disposes only the wrapper passed in at construction and then clears both fields. After
        /// this, GetTable returns null and GetConnection throws a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            if (m_conn != null)
            {
                m_conn.Dispose();
            }
            m_table = null;
            m_conn = null;
        }
    }

    class DynamoDBConnectionPool
    {
        static IAmazonDynamoDB dynamoConnection = null;
        static ConcurrentDictionary<string, Table> dynamoTables = new ConcurrentDictionary<string, Table>();
        static object cacheLock = new object();

        /// <summary>
        /// Double-checked locking. The unlocked null test skips the lock once the client exists.
        /// The second test inside the lock stops two early callers from each building a client.
        /// </summary>
        public static DynamoDBConnection GetConnection()
        {
            if (dynamoConnection == null)
            {
                lock (cacheLock)
                {
                    if (dynamoConnection == null)
                    {
                        dynamoConnection = WebStorageUtil.GetDynamoDBClient(WebStorageUtil.GetDynamoDBConfigSettings());
                    }
                }
            }
            return new DynamoDBConnection(dynamoConnection);
        }


        /// <summary>
        /// If LoadTable throws, nothing is cached, so the next call for that name tries again. The
        /// one cacheLock serializes the first load of every table name.
        /// </summary>
        public static DynamoDBTable GetTable(string tableName)
        {
            DynamoDBConnection conn = GetConnection();
            if (!dynamoTables.TryGetValue(tableName, out Table table))
            {
                lock (cacheLock)
                {
                    if (!dynamoTables.TryGetValue(tableName, out table))
                    {
                        table = Table.LoadTable(conn.GetConnection(), tableName, DynamoDBEntryConversion.V1);
                        dynamoTables[tableName] = table;
                    }
                }
            }
            return new DynamoDBTable(table, conn);
        }
    }

}
