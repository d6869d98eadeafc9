/*
 * Carries messages over a Redis pub/sub channel named by queueName. The constructor subscribes
 * once, and its handler deserializes each JSON message into a locked in-memory buffer. SendMessage
 * publishes JSON fire-and-forget, so only subscribers connected at that moment get it.
 * ReceiveMessages checks that buffer every two seconds and returns and clears everything buffered,
 * or an empty list when the ticks run out. A cancel stops the timer, and Cleanup unsubscribes the
 * channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks; 
using System.Web.Script.Serialization;
using StackExchange.Redis;
using Obnevio.WebAccess.WebStorage;

namespace Obnevio.WebAccess.Common
{
    public class RedisMessageQueue<Message> : IWebStorageQueue<Message>
    {
        ConnectionMultiplexer redis;
        internal string queueName;
        internal ChannelMessageQueue queue;
        /// <summary>
        /// Shared between the subscription handler and every pending receive, and always accessed
        /// under a lock on this queue.
        /// </summary>
        internal Queue<Message> receivedMessages = new Queue<Message>();

        public RedisMessageQueue(ConnectionMultiplexer redis, string queueName)
        {
            this.queueName = queueName;
            this.redis = redis;
            queue = redis.GetSubscriber(null).Subscribe(queueName);
            queue.OnMessage(channelMsg =>
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                var msg = ser.Deserialize<Message>(channelMsg.Message);
                lock (receivedMessages)
                {
                    // Once more than 10000 messages are buffered, new arrivals are dropped instead
                    // of queued.
                    if (receivedMessages.Count > 10000)
                        return;
                    receivedMessages.Enqueue(msg);
                }
            });
        }

        public void SendMessage(Message msg)
        {
            redis.GetSubscriber(null).Publish(queueName, new JavaScriptSerializer().Serialize(msg), CommandFlags.FireAndForget);
        }

        public Task<IEnumerable<Message>> ReceiveMessages(int waitTime, CancellationToken token)
        {
            waitTime = Math.Min(20, Math.Max(0, waitTime));
            TaskCompletionSource<IEnumerable<Message>> tcs = new TaskCompletionSource<IEnumerable<Message>>();
            int callbackSeconds = 2; // how often to check if we received any messages
            Timer timer = null;
            // Ticks start at once and repeat every two seconds. A waitTime of 20 gives 10 empty
            // ticks, the last at about 18 s. A waitTime of 0 or 1 still gives one tick, which
            // returns at once if nothing is buffered.
            int loops = Math.Max(waitTime / callbackSeconds, 1);
            timer = new Timer((unused) =>
            {
                lock (receivedMessages)
                {
                    if (receivedMessages.Count > 0)
                    {
                        // The buffer is copied before it is cleared, so the task result keeps the
                        // messages.
                        var messages = receivedMessages.ToList();
                        // Kept for the next receive when this one was already canceled.
                        if (tcs.TrySetResult(messages))
                            receivedMessages.Clear();
                        if (timer != null)
                        {
                            timer?.Dispose(); // a cancel may clear it since the check
                            timer = null;
                        }
                    }
                    else if (--loops <= 0)
                    {
                        tcs.TrySetResult(new Message[] { });
                        if (timer != null)
                        {
                            timer?.Dispose(); // a cancel may clear it since the check
                            timer = null;
                        }
                    }
                }
            }, null, Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(callbackSeconds));
            // Started only once stored, so the tick that completes the task can dispose it.
            timer.Change(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(callbackSeconds));

            token.Register(() =>
            {
                tcs.TrySetCanceled();

                if (timer != null)
                {
                    timer?.Dispose(); // a tick may clear it since the check
                    timer = null;
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Afterwards the handler no longer fills receivedMessages, so later receives only end
        /// empty.
        /// </summary>
        public void Cleanup()
        {
            if (queue == null) return;
            queue.Unsubscribe();
        }
    }
}
