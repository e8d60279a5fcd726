using System;
using Nokia.Connectivity.Messaging.Messages;
using Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20;

namespace Nokia.Wezen.Connectivity.Messaging
{
    /// <summary>
    /// Messaging services for sending requests to the device and receiving its responses.
    /// </summary>
    public interface IWezenMessaging : IInitializable, IReleasable
    {
        /// <summary>
        /// Sends a request to the device and waits for its response.
        /// </summary>
        /// <param name="request">Request to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        /// <returns>Response received from the device.</returns>
        JsonRpcResponse SendAndReceive(JsonRpcRequest request, TimeSpan timeSpan);

        /// <summary>
        /// Sends a request to the device without waiting for a response.
        /// </summary>
        /// <param name="request">Request to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        void Send(JsonRpcRequest request, TimeSpan timeSpan);

        /// <summary>
        /// Sends a raw message to the device without waiting for a response.
        /// </summary>
        /// <param name="request">Message to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        void Send(RawMessage request, TimeSpan timeSpan);
    }
}
