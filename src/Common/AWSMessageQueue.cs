/*
 * Wraps an Amazon SQS queue as an IWebStorageQueue. SendMessage posts each message as a JSON body
 * to the queue URL given at construction. ReceiveMessages long-polls the same URL, turns every
 * returned body back into a Message and asks SQS to delete the batch it read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Amazon.SQS;
using Amazon.SQS.Model;


namespace Obnevio.WebAccess.Common
{
    public class AwsMessageQueue<Message> : IWebStorageQueue<Message>
    {
        private AmazonSQSClient client;
        internal string queueUrl;
        public AwsMessageQueue(AmazonSQSClient client, string queueUrl)
        {
            this.queueUrl = queueUrl;
            this.client = client;
        }

        public void SendMessage(Message msg)
        {
            client.SendMessage(queueUrl, new JavaScriptSerializer().Serialize(msg));
        }

        public Task<IEnumerable<Message>> ReceiveMessages(int waitTime, CancellationToken token)
        {
            // SQS long polls accept 0 to 20 seconds, so 45 becomes 20 and -3 becomes 0.
            waitTime = Math.Min(20, Math.Max(0, waitTime));

            return client.ReceiveMessageAsync(new Amazon.SQS.Model.ReceiveMessageRequest(queueUrl) { WaitTimeSeconds = waitTime }, token)
                .ContinueWith<IEnumerable<Message>>((Task<ReceiveMessageResponse> responseTask) =>
                {
                    ReceiveMessageResponse response = responseTask.Result;

                    var ser = new JavaScriptSerializer();
                    List<Message> results = new List<Message>();
                    List<DeleteMessageBatchRequestEntry> receivedEntries = new List<DeleteMessageBatchRequestEntry>();

                    response.Messages.ForEach(msg =>
                    {
                        results.Add(ser.Deserialize<Message>(msg.Body));
                        receivedEntries.Add(new DeleteMessageBatchRequestEntry(msg.MessageId, msg.ReceiptHandle));
                    });

                    // Deletion is requested only after every body has deserialized, before the
                    // caller sees the messages. If one body throws, nothing is deleted and the
                    // task faults. Because of OnlyOnRanToCompletion, a failed or canceled receive
                    // ends the task as canceled.
                    client.DeleteMessageBatchAsync(new DeleteMessageBatchRequest(queueUrl, receivedEntries));
                    return results.AsEnumerable();
                },
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }
}
