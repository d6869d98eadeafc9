using System;
using System.Linq;
using System.Threading;
using Npgsql;
using Obnevio.WebAccess.WebStorage;
using Web.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudMessagingTests
{
    public class PostgresQueueTests
    {
        static readonly string ConnectionString = Environment.GetEnvironmentVariable("WEBSTORAGE_POSTGRES");

        // Deletes the rows left for a queue and tells how many there were.
        static int DeleteRows(string queueName)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand("delete from \"Messages\" where \"QueueName\" = @q", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("q", queueName);
                return cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void MessagesReachOnlyTheQueueOfTheSameName()
        {
            CloudMessaging.ConnectionString = ConnectionString; // before the static CloudMessaging first polls
            string name = "pgqueue-" + Guid.NewGuid(), otherName = "pgqueue-" + Guid.NewGuid();
            var sender = new CloudSqlMessageQueue(name);
            var pending = new CloudSqlMessageQueue(name).ReceiveMessages(50, CancellationToken.None);
            sender.SendMessage(new LongPollMessage());
            sender.SendMessage(new LongPollMessage());
            new CloudSqlMessageQueue(otherName).SendMessage(new LongPollMessage());

            Assert.True(pending.Wait(TimeSpan.FromSeconds(60))); // first poll 30 s after start
            // Bodies travel as JSON and come back as the base LongPollMessage.
            Assert.Equal(new[] { typeof(LongPollMessage), typeof(LongPollMessage) }, pending.Result.Select(m => m.GetType()));
            Assert.Equal(0, DeleteRows(name));      // read rows are deleted
            Assert.Equal(1, DeleteRows(otherName)); // inserted, but not handed to this queue

            // With no receiver waiting, the next poll still inserts what was sent.
            new CloudSqlMessageQueue(otherName).SendMessage(new LongPollMessage());
            int inserted = 0;
            for (int i = 0; i < 30 && inserted == 0; i++, Thread.Sleep(500))
                inserted = DeleteRows(otherName);
            Assert.Equal(1, inserted);
        }

        [Fact]
        public void ReceiveEndsAfterTheWaitOrWhenCanceled()
        {
            CloudMessaging.ConnectionString = ConnectionString;
            var queue = new CloudSqlMessageQueue("pgqueue-" + Guid.NewGuid());
            var empty = queue.ReceiveMessages(1, CancellationToken.None);
            Assert.True(empty.Wait(TimeSpan.FromSeconds(10)));
            Assert.Empty(empty.Result);

            var cancel = new CancellationTokenSource();
            var canceled = queue.ReceiveMessages(60, cancel.Token);
            cancel.Cancel();
            Assert.True(canceled.ContinueWith(t => t.IsCanceled).Wait(TimeSpan.FromSeconds(10)));
            Assert.True(canceled.IsCanceled);
        }
    }
}
