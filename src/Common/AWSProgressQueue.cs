using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using System.Web.Script.Serialization;
using Amazon.SQS;
using Amazon.SQS.Model;
using Obnevio.WebAccess.WebStorage;


namespace Obnevio.WebAccess.Common
{
    /// <summary>
    /// Progress updates for one task sent over a per-session SQS queue; the receiver keeps only the
    /// newest update of its task.
    /// </summary>
    public class AwsProgressQueue<Message>
    {
        private AmazonSQSClient client;
        internal string queueUrl;
        private byte[] lastMessage;
        private Guid taskGuid;
        /// <summary>
        /// Static so message numbers keep rising across every instance made for the same task in
        /// this process.
        /// </summary>
        private static ConcurrentDictionary<Guid, long> s_taskMessageNumbers = new ConcurrentDictionary<Guid, long>();

        public AwsProgressQueue(AmazonSQSClient client, string sessionId, Guid taskGuid)
        {
            // Create the queue
            CreateQueueRequest create_request = new CreateQueueRequest()
            {
                QueueName = "ProgressQueue-" + sessionId,                
            };
            create_request.Attributes = new Dictionary<string, string>();
            create_request.Attributes["MessageRetentionPeriod"] = (60 * 60).ToString(); // the retention period on the queue should match the max session expiration, which is one hour in the cloud

            // Creating a queue whose name already exists returns that queue's URL, so every server
            // of one session shares it.
            queueUrl = client.CreateQueue(create_request).QueueUrl;

            this.client = client;
            this.taskGuid = taskGuid; // each server has a unique guid, multiple messages to the same SQS queue might conflict
        }

        public void SendMessage(Message msg)
        {
            // Don't re-send the same messages
            byte[] buf = PersistentBase.Serialize(msg);
            // Skips sending when the serialized bytes equal the last update sent from this
            // instance.
            if (!PersistentBase.ArraysDiffer(buf, lastMessage))
            {
                return;
            }

            // Queue up some increasing task message numbers, to try to sort them out when they come back
            long taskMessageNumber = 0;
            if (!s_taskMessageNumbers.TryGetValue(taskGuid, out taskMessageNumber))
            {
                taskMessageNumber = 0;
            }
            // The first message of a task gets number 1, so the receiver's starting highest number
            // of 0 is always beaten.
            long myNumber = taskMessageNumber + 1;
            s_taskMessageNumbers[taskGuid] = myNumber; // this could break if we have more than one thread sending messages on the same task, but they send them sequentially anyway

            // Base64 is used because SQS message bodies must be text.
            SendMessageRequest req = new SendMessageRequest(queueUrl, Convert.ToBase64String(buf));
            req.MessageAttributes["TaskGuid"] = new MessageAttributeValue() { DataType = "String", StringValue = taskGuid.ToString() };
            req.MessageAttributes["MessageNumber"] = new MessageAttributeValue() { DataType = "String", StringValue = myNumber.ToString() };
            client.SendMessage(req);

            lastMessage = buf;
        }

        public Message ReceiveLatest(int waitTime)
        {
            waitTime = Math.Min(20, Math.Max(0, waitTime));
            ReceiveMessageRequest req = new ReceiveMessageRequest(queueUrl) { WaitTimeSeconds = waitTime, MaxNumberOfMessages = 10 };
            req.MessageAttributeNames = new List<string>();
            req.MessageAttributeNames.Add("TaskGuid");
            req.MessageAttributeNames.Add("MessageNumber");

            // first, pull all messages from the queue and store the latest one to have the correct task guid
            // a long poll can return before it hits the wait time, if it successfully retrieves some messages
            // throw all of them away until we find the latest one with the right task guid

            // Put all the other messages into this dictionary, so we can delete them later
            Dictionary<long, DeleteMessageBatchRequestEntry> entriesToDelete = new Dictionary<long, DeleteMessageBatchRequestEntry>();
            string latestMessageBuf = null;
            long highestMessageNumber = 0;
            JavaScriptSerializer serializer = new JavaScriptSerializer();            
            List<Amazon.SQS.Model.Message> received;
            do
            {
                received = client.ReceiveMessage(req).Messages;
                received.ForEach(msg =>
                {
                    // Messages of other tasks are neither kept nor deleted here, so they go back
                    // to the queue for their own receiver.
                    if (msg.MessageAttributes["TaskGuid"].StringValue == taskGuid.ToString())
                    {
                        long messageNumber = Int64.Parse(msg.MessageAttributes["MessageNumber"].StringValue);
                        if (messageNumber > highestMessageNumber)
                        {
                            latestMessageBuf = msg.Body;
                            highestMessageNumber = messageNumber;
                        }

                        // delete the old messages after we receive the latest one, too
                        entriesToDelete[messageNumber] = new DeleteMessageBatchRequestEntry(msg.MessageId, msg.ReceiptHandle);
                    }
                });
                // The newest message is kept and not deleted, so it stays available to be read
                // later.
                entriesToDelete.Remove(highestMessageNumber);

                // Delete the messages we're no longer interested in
                if (entriesToDelete.Count > 0)
                {
                    client.DeleteMessageBatchAsync(new DeleteMessageBatchRequest(queueUrl, entriesToDelete.Values.ToList()));
                }

            } while (latestMessageBuf == null && received.Count > 0); // got other tasks' messages, so try it over again
            // A wait that sees no update of this task gives the default value.
            if (latestMessageBuf == null)
                return default(Message);
            return SerializationWrapper.Deserialize<Message>(Convert.FromBase64String(latestMessageBuf)); 
        }
    }
}
