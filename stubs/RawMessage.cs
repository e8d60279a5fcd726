// Stand-in for the device's connectivity layer, which can't be had here: a message of plain bytes.
namespace Nokia.Connectivity.Messaging.Messages
{
    /// <summary>
    /// A message of plain bytes.
    /// </summary>
    public class RawMessage : Message
    {
        /// <summary>
        /// Constructor stores the bytes, or a copy of them.
        /// </summary>
        /// <param name="contents">Bytes of the message.</param>
        /// <param name="copy">True to store a copy, false to keep the array as given.</param>
        public RawMessage(byte[] contents, bool copy) : base(copy ? (byte[])contents.Clone() : contents)
        {
        }
    }
}
