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
                    var messages = dict.Values.ToList();
                    dict.Clear();
                    tcs.SetResult(messages);
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
                else if (--loops <= 0)
                {
                    tcs.SetResult(new Message[] { });
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(5));

            // Cancellation finishes the task as canceled and stops polling before the wait runs
            // out.
            token.Register(() =>
            {
                tcs.SetCanceled();

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            });

            return tcs.Task;
        }
    }
}
