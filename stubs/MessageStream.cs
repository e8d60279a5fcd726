// Stand-in for the device's connectivity layer, which can't be had here: a stream of messages to
// and from the device played by a DtlMessaging.
using System;
using System.Collections.Concurrent;
using Nokia.Connectivity.Messaging.Messages;

namespace Nokia.Connectivity.Messaging
{
    /// <summary>
    /// Sends messages to the device and queues its replies.
    /// </summary>
    public class MessageStream : IDisposable
    {
        private readonly DtlMessaging dtlMessaging;
        private readonly BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();
        private bool objectIdFilterState;

        /// <summary>
        /// Constructor opens the stream over the device messaging.
        /// </summary>
        /// <param name="dtlMessaging">Messaging channel to the device.</param>
        /// <param name="name">Name of the stream.</param>
        public MessageStream(DtlMessaging dtlMessaging, string name)
        {
            this.dtlMessaging = dtlMessaging;
        }

        /// <summary>
        /// Send timeout.
        /// </summary>
        public TimeSpan SendTimeout { get; set; }

        /// <summary>
        /// Time to wait for a reply.
        /// </summary>
        public TimeSpan ReceiveTimeout { get; set; }

        /// <summary>
        /// Sets whether messages are filtered by object id.
        /// </summary>
        /// <param name="state">True to filter.</param>
        public void SetObjectIdFilterState(bool state)
        {
            objectIdFilterState = state;
        }

        /// <summary>
        /// Hands the message to the device and queues its reply.
        /// </summary>
        /// <param name="message">Message to send.</param>
        public void Send(Message message)
        {
            byte[] reply = dtlMessaging.Device(message.Contents);
            if (reply != null)
            {
                replies.Add(reply);
            }
        }

        /// <summary>
        /// Returns the oldest queued reply, waiting at most ReceiveTimeout.
        /// </summary>
        /// <returns>Reply of the device.</returns>
        public Message Receive()
        {
            byte[] reply;
            if (!replies.TryTake(out reply, ReceiveTimeout))
            {
                throw new TimeoutException("No reply from the device within " + ReceiveTimeout + ".");
            }

            return new RawMessage(reply, false);
        }

        /// <summary>
        /// Drops the queued replies.
        /// </summary>
        public void ClearReceiveBuffer()
        {
            byte[] reply;
            while (replies.TryTake(out reply))
            {
            }
        }

        /// <summary>
        /// Frees the reply queue.
        /// </summary>
        public void Dispose()
        {
            replies.Dispose();
        }
    }
}
