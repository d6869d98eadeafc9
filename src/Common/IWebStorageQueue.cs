/*
 * Queue contract with synchronous send and batched asynchronous receive, bounded by a wait time
 * and cancellation token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Obnevio.WebAccess.Common
{
    public interface IWebStorageQueue<Message>
    {
        void SendMessage(Message msg);
        Task<IEnumerable<Message>> ReceiveMessages(int waitTime, CancellationToken token);
    }
}
