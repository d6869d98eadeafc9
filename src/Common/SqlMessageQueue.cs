using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Obnevio.WebAccess.WebStorage;
using Web.Util;

namespace Obnevio.WebAccess.Common
{
    /// <summary>
    /// Long-poll queue over a storage dictionary; each message is stored under a fresh GUID key so
    /// repeated sends never overwrite each other.
    /// </summary>
    internal class SqlMessageQueue<Message> : IWebStorageQueue<Message>
    {
        SqlStorageDictionary<Message> dict;
        internal SqlMessageQueue(SqlStorageDictionary<Message> dict)
        {
            this.dict = dict;
        }

        public void SendMessage(Message msg)
        {
            dict.Add(Guid.NewGuid().ToString(), msg);
        }

        public Task<IEnumerable<Message>> ReceiveMessages(int waitTime, CancellationToken token)
        {
            TaskCompletionSource<IEnumerable<Message>> tcs = new TaskCompletionSource<IEnumerable<Message>>();
            Timer timer = null;
            // The timer fires every 5 seconds, so waitTime is in seconds; 12 gives 2 checks, and
            // anything under 10 still gets one check.
            int loops = Math.Max(waitTime / 5, 1);
            timer = new Timer((unused) =>
            {
                // Every tick drains the whole dictionary at once, so one receiver takes the
                // messages of every sender using it.
                if (dict.Count > 0)
                {
                    // Only the entries read are removed, so a message sent meanwhile waits for
                    // the next receive.
                    var entries = dict.ToList();
                    entries.ForEach(entry => dict.Remove(entry.Key));
                    tcs.TrySetResult(entries.Select(entry => entry.Value).ToList());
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
            }, null, Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(5));
            // Started only once stored, so the tick that completes the task can dispose it.
            timer.Change(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(5));

            // Cancellation finishes the task as canceled and stops polling before the wait runs
            // out.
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
    }
}
