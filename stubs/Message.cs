// Stand-in for the device's connectivity layer, which can't be had here: a message's contents.
namespace Nokia.Connectivity.Messaging.Messages
{
    /// <summary>
    /// A message sent to or received from the device.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// Constructor stores the contents.
        /// </summary>
        /// <param name="contents">Bytes of the message.</param>
        protected Message(byte[] contents)
        {
            Contents = contents;
        }

        /// <summary>
        /// Bytes of the message.
        /// </summary>
        public byte[] Contents { get; private set; }

        /// <summary>
        /// Number of bytes in the message.
        /// </summary>
        public int ContentsLength
        {
            get { return Contents.Length; }
        }
    }
}
