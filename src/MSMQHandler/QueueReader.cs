namespace MSMQHandler
{
    using System;
    using System.Messaging;
    using System.Text;

    public class QueueReader
    {
        public enum MessageFormat
        {
            BINARY
        }

        private string strQueuePath;
        private MessageQueue objQueue;

        /// <summary>
        /// Opens the queue and peeks it once, so that an unreachable queue service fails here, with
        /// MSMQ's message. An empty queue is not an error.
        /// </summary>
        public QueueReader(string strPath, MessageFormat enFormat)
        {
            this.strQueuePath = strPath;
            this.objQueue = new MessageQueue(strPath);
            this.objQueue.Formatter = new BinaryMessageFormatter();
            try
            {
                _ = this.IsDataAvailable;
            }
            catch (Exception ex) when (ex.GetType().Name == "BrokerUnreachableException")
            {
                throw new InvalidOperationException("Message Queue service is not available", ex);
            }
        }

        /// <summary>
        /// Peeks with a short time-out: under Mono, TimeSpan.Zero finds no message even when one
        /// waits, and the time-out comes as a generic MessageQueueException, not IOTimeout.
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                try
                {
                    this.objQueue.Peek(TimeSpan.FromMilliseconds(200));
                    return true;
                }
                catch (MessageQueueException)
                {
                    return false;
                }
            }
        }

        public void SetupQueue()
        {
            if (!MessageQueue.Exists(this.strQueuePath))
            {
                MessageQueue.Create(this.strQueuePath);
            }
        }

        /// <summary>
        /// Receives one message and returns its byte[] body one char a byte.
        /// </summary>
        public string ReadToByteString()
        {
            return Encoding.GetEncoding(28591).GetString((byte[])this.objQueue.Receive().Body);
        }
    }
}
