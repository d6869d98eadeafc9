/*
 * Implements message queues on a PostgreSQL "Messages" table shared across servers. Sends are only
 * buffered in MessageInserter. A CloudMessaging timer, first after 30 s and then every 10 s,
 * inserts that buffer; if any receiver is registered, it then reads every row for the registered
 * queue names, deletes those rows and hands each queue's messages to its one registered handler.
 * CloudSqlMessageQueue.ReceiveMessages registers such a handler and races it against a delay, and
 * MessageDeleter purges rows older than an hour. Errors from the polls and the purge go to OnError
 * events, not to callers.
 */
using System;
using System.Web;

using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Npgsql;
using Web.Util;
using System.Web.Script.Serialization;

namespace Obnevio.WebAccess.WebStorage
{
    internal class CloudMessage
    {
        public int MessageId { get; set; }
        public string QueueName { get; set; }
        public string Body { get; set; }
        public DateTime MessageTime { get; set; }
        /// <summary>
        /// Round-trips through Body as JSON. The setter serializes at once, and each get
        /// deserializes anew, so a malformed Body throws on every read.
        /// </summary>
        public LongPollMessage MessageObject
        {
            get
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Deserialize<LongPollMessage>(Body);
            }
            set
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Body = ser.Serialize(value);
            }
        }
    }

    /// <summary>
    /// Purges rows older than one hour from the table, first one minute after construction and then
    /// hourly, using a new connection from the factory on each run.
    /// </summary>
    internal class MessageDeleter : IDisposable
    {
        Timer cleanupTimer;
        Func<IDbConnection> connectionFactory;
        string tablePrefix = ""; 

        public MessageDeleter(Func<IDbConnection> connectionFactory, string tablePrefix = "")
        {
            this.connectionFactory = connectionFactory;
            this.tablePrefix = tablePrefix;
            TimeSpan cleanupInterval = TimeSpan.FromHours(1);
            cleanupTimer = new Timer(DeleteOldMessages, null /*state*/, TimeSpan.FromMinutes(1), cleanupInterval);
        }

        public event Action<Exception> OnError;
        public void Dispose()
        {
            cleanupTimer.Dispose();
        }

        /// <summary>
        /// Any failure, including an unset connection string, is caught and passed to OnError. With
        /// no subscriber the error is dropped, and the next hourly run tries again.
        /// </summary>
        private void DeleteOldMessages(object unused)
        {
            try
            {
                using (var conn = connectionFactory())
                {
                    string sql = "delete from \"" + tablePrefix + "Messages\" where \"DateTime\" < @dt";

                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new NpgsqlParameter("dt", DateTime.Now.AddHours(-1))); // the long poll retrieve timeout is like 2 mins
                        int rowsDeleted = cmd.ExecuteNonQuery();
                        UpdateTimerFrequency(rowsDeleted); // if you delete a lot of messages at once, you probably want to delete them more
                    }
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                    OnError(e);
            }
        }

        private void UpdateTimerFrequency(int rowsDeleted)
        {
        }

    }

    /// <summary>
    /// Buffers outgoing messages in memory between polls. EnqueueMessage can run on any thread
    /// while RunInsertJob runs on the timer thread, so both touch queuedInserts only under _lock.
    /// </summary>
    internal class MessageInserter
    {
        List<CloudMessage> queuedInserts = new List<CloudMessage>();
        readonly object _lock = new object();

        public void EnqueueMessage(string queueName, LongPollMessage msg)
        {
            // The MessageObject setter serializes msg into Body here, so the row holds msg as it
            // was at send time.
            CloudMessage cmsg = new CloudMessage()
            {
                QueueName = queueName,
                MessageObject = msg,
                MessageTime = DateTime.Now
            };
            lock (_lock)
            {
                queuedInserts.Add(cmsg);
            }
        }

        // take the messages out of the queue one at a time, inserting all the ones we can,
        // and once we're done putting any messages that we couldn't insert back into the queue
        internal void RunInsertJob(IDbConnection conn, string tablePrefix)
        {
            List<CloudMessage> toInsert;
            lock (_lock)
            {
                // Swapping in a fresh list lets senders keep enqueuing while the database work
                // runs outside the lock.
                toInsert = queuedInserts;
                if (toInsert.Count == 0)
                {
                    return;
                }
                queuedInserts = new List<CloudMessage>();
            }
            try
            {
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "insert into \"" + tablePrefix + "Messages\" "
                        + "(\"QueueName\", \"MessageBody\", \"DateTime\") "
                        + "values (@queueName, @body, @messageTime)";

                    // i advances only past failed rows. With three rows where the second fails,
                    // the loop inserts row 0, keeps row 1 at i=1, then inserts the former row 2,
                    // leaving one row.
                    for (int i = 0; i < toInsert.Count; )
                    {
                        var msg = toInsert[i];
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(new NpgsqlParameter("queueName", msg.QueueName));
                        cmd.Parameters.Add(new NpgsqlParameter("body", msg.Body));
                        cmd.Parameters.Add(new NpgsqlParameter("messageTime", msg.MessageTime));
                        // An exception other than DbException leaves the loop, and finally still
                        // requeues every row not yet inserted.
                        try
                        {
                            cmd.ExecuteNonQuery();
                            toInsert.RemoveAt(i);
                            // don't increment i because we removed an item
                        }
                        catch (DbException)
                        {
                            ++i; // don't remove it from the queue, otherwise it won't get retried
                        }
                    }
                }
            }
            finally
            {
                if (toInsert.Count > 0)
                {
                    lock (_lock)
                    {
                        // Failed rows are kept while they are younger than five minutes and are
                        // appended after anything enqueued meanwhile. A row that keeps failing is
                        // dropped once it is five minutes old.
                        DateTime cutoff = DateTime.Now.AddMinutes(-5);
                        queuedInserts.AddRange(toInsert.Where(msg => msg.MessageTime > cutoff));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exposes one named queue of the shared CloudMessaging table as an IWebStorageQueue of
    /// LongPollMessage.
    /// </summary>
    public class CloudSqlMessageQueue : Common.IWebStorageQueue<LongPollMessage>
    {
        public CloudSqlMessageQueue(string queueName)
        {
            this.QueueName = queueName;
        }

        public string QueueName { get; private set; }


        public Task<IEnumerable<LongPollMessage>> ReceiveMessages(int waitTime, CancellationToken token)
        {
            TaskCompletionSource<IEnumerable<LongPollMessage>> tcs = new TaskCompletionSource<IEnumerable<LongPollMessage>>();
            // The handler runs once, on the first poll that finds rows for this queue. After waitTime
            // seconds, or once the token is canceled, it is unregistered and the task ends empty or
            // canceled.
            Action<LongPollMessage[]> handler = messages =>
            {
                if (token.IsCancellationRequested)
                {
                    tcs.TrySetCanceled();
                }
                else tcs.TrySetResult(messages);
            };
            // Registration replaces any handler already waiting on the same queue name, so the
            // earlier receive can then only end through its own delay.
            cloudMessaging.RetrieveMessagesAsync(this.QueueName, handler);
            // The continuation runs whether the delay finishes or is canceled. TrySet* does
            // nothing if the handler already completed the task, and StopRetrieving leaves a newer
            // receiver's handler in place.
            Task.Delay(TimeSpan.FromSeconds(waitTime), token).ContinueWith(delay =>
            {
                cloudMessaging.StopRetrieving(this.QueueName, handler);
                if (delay.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else tcs.TrySetResult(new LongPollMessage[] { });
            });
            return tcs.Task;
        }

        public void SendMessage(LongPollMessage msg)
        {
            cloudMessaging.SendMessage(QueueName, msg);
        }

        /// <summary>
        /// True once the static ConnectionString is non-empty; if CheckMessages finds it empty, it
        /// stops polling for good.
        /// </summary>
        public static bool IsConfigured
        {
            get
            {
                return !string.IsNullOrEmpty(CloudMessaging.ConnectionString);
            }
        }

        /// <summary>
        /// One instance serves every queue of this type, so all receivers share its timers and its
        /// registry keyed by queue name.
        /// </summary>
        static CloudMessaging cloudMessaging = new CloudMessaging();
    }

    public class CloudMessaging : IDisposable
    {
        static readonly TimeSpan callbackPeriod = TimeSpan.FromSeconds(10);
        static readonly TimeSpan callbackStart = TimeSpan.FromSeconds(30);

        MessageDeleter deleter;
        MessageInserter inserter;
        Timer msgCheckTimer;
        public CloudMessaging()
        {
            // The deleter copies TablePrefix now, while inserts and reads fetch it on each poll,
            // so a prefix set later changes inserts and reads but not the purge.
            deleter = new MessageDeleter(MakeConnection, TablePrefix);
            deleter.OnError += (err) =>
            {
                if (OnError != null)
                    OnError(err);
            };

            inserter = new MessageInserter();
            // Polling starts 30 s after construction and repeats every 10 s, so a send reaches the
            // table on the next tick.
            msgCheckTimer = new Timer(CheckMessages, null /*state*/, callbackStart, callbackPeriod);
        }
        public static string ConnectionString { get; set; }
        public static string TablePrefix { get; set; } // this will let admin specify a prefix for table names

        public event Action<Exception> OnError;

        /// <summary>
        /// TryRemove makes each handler fire at most once. For rows in queues A, A and B with only
        /// A registered, A's handler gets one array of two messages and A is unregistered. B's rows
        /// are dropped here, after ReadMessages has already deleted them. Rows whose body fails to
        /// deserialize are skipped, so the array can be empty.
        /// </summary>
        private void DispatchMessages(List<CloudMessage> messages)
        {
            foreach (var msgGroup in messages.GroupBy(msg => msg.QueueName))
            {
                MessageRegistry reg;
                if (registries.TryRemove(msgGroup.Key, out reg))
                {
                    reg.ReceiveBodies(msgGroup.Select(msg =>
                    {
                        try
                        {
                            return msg.MessageObject;
                        }
                        catch
                        {
                            return null;
                        }
                    }).Where(msg => msg != null).ToArray()); // notify of all message bodies that deserialize
                }
                // if we can't find the queue, we don't know who to send the messages to, so ignore them
            }
        }

        /// <summary>
        /// Returns an open connection that the caller disposes. It throws ArgumentException while
        /// ConnectionString is unset.
        /// </summary>
        private IDbConnection MakeConnection()
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new ArgumentException("ConnectionString has not been set for CloudMessaging");
            }
            var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// One waiting handler per queue name, as stored in registries.
        /// </summary>
        class MessageRegistry
        {
            public string QueueName;
            public Action<LongPollMessage[]> ReceiveBodies;
        }
        ConcurrentDictionary<string, MessageRegistry> registries = new ConcurrentDictionary<string, MessageRegistry>();
        /// <summary>
        /// The stored handler is read by the next poll and removed when it fires.
        /// </summary>
        public void RetrieveMessagesAsync(string queueName, Action<LongPollMessage[]> handler)
        {
            registries[queueName] = new MessageRegistry()
            {
                ReceiveBodies = handler,
                QueueName = queueName,
            };
        }

        /// <summary>
        /// Unregisters the handler if it is still the one waiting for the queue, so no later poll
        /// reads rows for it.
        /// </summary>
        public void StopRetrieving(string queueName, Action<LongPollMessage[]> handler)
        {
            MessageRegistry reg;
            // The ICollection Remove of the pair compares key and value in one call, so a
            // registration that replaced reg between the lookup and the remove is left in place.
            if (registries.TryGetValue(queueName, out reg) && reg.ReceiveBodies == handler)
                ((ICollection<KeyValuePair<string, MessageRegistry>>)registries).Remove(new KeyValuePair<string, MessageRegistry>(queueName, reg));
        }

        /// <summary>
        /// Only buffers the message. It is written by the next CheckMessages tick, and never
        /// written if this instance is disposed first.
        /// </summary>
        public void SendMessage(string queueName, LongPollMessage msg)
        {
            inserter.EnqueueMessage(queueName, msg);
        }


        /// <summary>
        /// Makes a tick that fires while the previous one still runs return at once, so polls don't
        /// overlap on the same buffer and registry.
        /// </summary>
        bool callbackRunning = false;
        public void Dispose()
        {
            deleter.Dispose();
            msgCheckTimer.Dispose();
        }

        private void CheckMessages(object unused)
        {
            // Checked outside the try, so a callback that returns here leaves the flag to the run
            // that set it.
            if (callbackRunning)
                return;
            try
            {

                // Stopping the timer here is permanent: nothing in this class restarts it if
                // ConnectionString is set later.
                if (string.IsNullOrEmpty(ConnectionString))
                {
                    msgCheckTimer.Change(Timeout.Infinite, Timeout.Infinite); // if the connection string wasn't configured, solves a problem with the singleton being initialized on the default session with no connection string
                    return;
                }
                callbackRunning = true;
                using (IDbConnection conn = MakeConnection())
                {
                    // Inserting before reading lets a message sent on this server reach a receiver
                    // waiting here in the same tick.
                    inserter.RunInsertJob(conn, TablePrefix);
                    // Nothing is read while no receiver waits; buffered sends are inserted all the
                    // same, for receivers on other servers.
                    if (registries.IsEmpty)
                        return;
                    var messages = ReadMessages(conn);
                    DispatchMessages(messages);
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                    OnError(e);
            }
            finally
            {
                callbackRunning = false;
            }
        }
        
        private List<CloudMessage> ReadMessages(IDbConnection conn)
        {
            // The IN list gets one numbered parameter per registered queue; queues a and b give in
            // (@queueName1, @queueName2). CheckMessages makes sure at least one queue is
            // registered.
            string sql = "select \"MessageId\", \"QueueName\", \"MessageBody\", \"DateTime\" from \"" + TablePrefix + "Messages\" where \"QueueName\" in ";
            string inClause = "";
            // A snapshot of the registered names; a queue registered after this line waits for the
            // next tick.
            string[] queues = registries.Keys.ToArray();
            using (IDbCommand cmd = conn.CreateCommand())
            {
                int i = 1;
                foreach (string q in queues)
                {
                    cmd.Parameters.Add(new NpgsqlParameter("queueName" + i, q));
                    if (inClause.Length > 0)
                        inClause += ", ";
                    inClause += "@queueName" + i;
                    ++i;
                }
                inClause = "(" + inClause + ")";
                cmd.CommandText = sql + inClause;

                List<CloudMessage> result = new List<CloudMessage>();
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The casts expect an integer id, text name and body, and a timestamp
                        // column. Any other column type throws InvalidCastException, which reaches
                        // OnError.
                        int messageId = (int)reader[0];
                        string queueName = (string)reader[1];
                        string msgBody = (string)reader[2];
                        DateTime messageTime = (DateTime)reader[3];
                        CloudMessage msg = new CloudMessage()
                        {
                            MessageId = messageId,
                            QueueName = queueName,
                            Body = msgBody,
                            MessageTime = messageTime
                        };

                        result.Add(msg);
                    }
                }

                // Every row read is deleted once the reader is closed, including rows whose queue
                // has no handler, since those are dropped when dispatching.
                DeleteMessages(result.Select(msg => msg.MessageId).ToArray(), conn);
                return result;
            }
        }

        /// <summary>
        /// Issues a single delete for all ids, using the same numbered-parameter scheme as
        /// ReadMessages. A null or empty list sends nothing.
        /// </summary>
        private void DeleteMessages(int[] messageIds, IDbConnection conn)
        {
            if (messageIds == null || messageIds.Length == 0)
            {
                return;
            }

            string sql = "delete from \"" + TablePrefix + "Messages\" where \"MessageId\" in ";
            string inClause = "";

            using (IDbCommand cmd = conn.CreateCommand())
            {
                int i = 1;
                foreach (int id in messageIds)
                {
                    cmd.Parameters.Add(new NpgsqlParameter("messageId" + i, id));
                    if (inClause.Length > 0)
                        inClause += ", ";
                    inClause += "@messageId" + i;
                    ++i;
                }
                
                cmd.CommandText = sql + "(" + inClause + ")";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
