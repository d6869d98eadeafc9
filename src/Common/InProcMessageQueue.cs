using System;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;
using Web.Util;
using Obnevio.WebAccess.WebStorage;

namespace Obnevio.WebAccess.Common
{
    public class InProcMessageQueue<Message> : IWebStorageQueue<Message>
    {
        internal LongPollMessageQueue<Message> longPoll;

        public InProcMessageQueue(LongPollMessageQueue<Message> longPoll)
        {
            this.longPoll = longPoll;
        }

        public void SendMessage(Message msg)
        {
            longPoll.SendMessage(msg); 
        }

        /// <summary>
        /// The wait is forced into 30..300 seconds, so 5 becomes 30 and 600 becomes 300.
        /// </summary>
        public Task<IEnumerable<Message>> ReceiveMessages(int waitTime, CancellationToken token)
        {

            var tcs = new TaskCompletionSource<IEnumerable<Message>>();
            waitTime = Math.Max(waitTime, 30);
            waitTime = Math.Min(waitTime, 300);

            // 1.The message listener is called with _lock, and it sets the task completion source and disposes the timer.
            // 2.The timer is called with _lock, it cancels the listener, but if the listener had already been called, it would try to dispose a null timer
            object _lock = new object();
            Timer timer = null;
            Action listener = null;

            // only lets one of the timer callback and the message listener continue; cleans up both, unregisters listener if successful
            Func<bool> cleanupOnce = () =>
            {
                lock (_lock)
                {
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                        longPoll.UnregisterListener(listener);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            };

            timer = new Timer((unused) =>
            {
                try
                {
                    if (cleanupOnce())
                    {
                        tcs.SetResult(new Message[] { });
                    }
                }
                catch (Exception e)
                {
                    StorageEvents.ExceptionOccurred(e);
                }
            }, null, waitTime * 1000, -1);

            listener = () =>
            {
                if (!cleanupOnce())
                {
                    return;
                }

                var msgs = longPoll.GetMessages();
                tcs.SetResult(msgs);
            };
            // Registered after the timer exists, so a message arriving at once still finds a timer
            // for cleanupOnce to dispose.
            longPoll.RegisterListener(listener);

            token.Register(() =>
            {
                // Skips completing the task if the timer or the listener already did; otherwise
                // stops both, so messages sent later wait for the next receive.
                if (cleanupOnce())
                {
                    tcs.SetCanceled();
                }
            });

            return tcs.Task;
        }
    }
}
