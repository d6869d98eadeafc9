using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Obnevio.WebAccess.WebStorage
{
    /// <summary>
    /// ADO.NET helpers shared by the SQL Server classes. Every call opens its own pooled connection
    /// and closes it before returning. Parameter names are given without the leading '@'.
    /// </summary>
    internal class SqlBase : PersistentBase
    {
        protected static SqlConnection OpenConnection()
        {
            var connection = new SqlConnection(WebStorageUtil.GetSqlConnectionString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Wraps serialized bytes for a varbinary parameter. A null array becomes a typed SQL NULL,
        /// since an untyped DBNull is sent as nvarchar, which SQL Server will not convert to
        /// varbinary(max).
        /// </summary>
        protected static object BinaryValue(byte[] bytes)
        {
            return bytes != null ? (object)bytes : SqlBinary.Null;
        }

        /// <summary>
        /// Returns column 0 of every row, with SQL NULL as default(T).
        /// </summary>
        internal List<T> ExecuteSimpleReader<T>(string sql, string[] paramNames, params object[] values)
        {
            return ExecuteReader(sql, paramNames, values).ConvertAll(row => row[0] == null ? default(T) : (T)row[0]);
        }

        /// <summary>
        /// Returns every row as an array of its column values, with SQL NULL as null.
        /// </summary>
        internal List<object[]> ExecuteReader(string sql, string[] paramNames, params object[] values)
        {
            var result = new List<object[]>();
            using (SqlConnection connection = OpenConnection())
            using (SqlCommand command = CreateCommand(connection, sql, paramNames, values))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] is DBNull)
                            row[i] = null;
                    }
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        internal int ExecuteNonQuery(string sql, string[] paramNames, params object[] values)
        {
            using (SqlConnection connection = OpenConnection())
            using (SqlCommand command = CreateCommand(connection, sql, paramNames, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the Objects row that SqlStorageCell and SqlPersistedObject share for a key; null
        /// when there is no row or it holds a null value.
        /// </summary>
        protected byte[] ReadObjectRow(string sessionId, string objKey)
        {
            string sql = "SELECT ObjValue FROM " + WebStorageUtil.GetRawTableName(WebStorageTable.Objects)
                + " WHERE SessionId=@sessionId AND ObjKey=@objKey";
            var rows = ExecuteSimpleReader<byte[]>(sql, new string[] { "sessionId", "objKey" }, sessionId, objKey);
            return rows.Count > 0 ? rows[0] : null;
        }

        protected void WriteObjectRow(string sessionId, string objKey, byte[] bytes)
        {
            // HOLDLOCK keeps two concurrent first writes of the same key from both inserting.
            string sql = "MERGE INTO " + WebStorageUtil.GetRawTableName(WebStorageTable.Objects) + " WITH (HOLDLOCK) AS target"
                + " USING (SELECT @sessionId AS SessionId, @objKey AS ObjKey) AS source"
                + " ON target.SessionId = source.SessionId AND target.ObjKey = source.ObjKey"
                + " WHEN MATCHED THEN UPDATE SET ObjValue = @objValue"
                + " WHEN NOT MATCHED THEN INSERT (SessionId, ObjKey, ObjValue) VALUES (source.SessionId, source.ObjKey, @objValue);";
            ExecuteNonQuery(sql, new string[] { "sessionId", "objKey", "objValue" }, sessionId, objKey, BinaryValue(bytes));
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string sql, string[] paramNames, object[] values)
        {
            var command = new SqlCommand(sql, connection);
            for (int i = 0; i < paramNames.Length; i++)
            {
                command.Parameters.Add(new SqlParameter("@" + paramNames[i], values[i] ?? DBNull.Value));
            }
            return command;
        }
    }
}
