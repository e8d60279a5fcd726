using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Nokia.Connectivity.Messaging;
using Nokia.Connectivity.Messaging.Messages;
using Nokia.Wezen.Connectivity.FuseAdaptation;
using Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20;
using Nokia.Wezen.Diagnostics;

namespace Nokia.Wezen.Connectivity.Messaging
{
    /// <summary>
    /// Sends messages to the device and receives its responses. One instance is shared per connection.
    /// </summary>
    public class WezenMessaging : SynchronizeInvoke, IWezenMessaging, IInitializable, IReleasable
    {
        #region Private Members

        /// <summary>
        /// Time in milliseconds to wait for a lock.
        /// </summary>
        private const int LockTimeout = 5000;

        /// <summary>
        /// Shared instances by connection id.
        /// </summary>
        private static readonly Dictionary<string, WezenMessaging> WezenMessagingInstances = new Dictionary<string, WezenMessaging>();

        /// <summary>
        /// Lock for handling the shared instances.
        /// </summary>
        private static readonly object WezenMessagingInstancesFlagLock = new object();

        /// <summary>
        /// Id given to the next sent request.
        /// </summary>
        private static int messageIdCounter = 1;

        private readonly IWezenConnection wezenConnection;
        private readonly object wezenMessagingSendFlagLock = new object();
        private bool resourcesReleased;
        private bool initialized;
        private string connectionId;
        private IWezenFuseConnection wezenFuseConnection;
        private MessageStream messageStream;

        /// <summary>
        /// Number of users of this instance.
        /// </summary>
        private int ReferenceCount { get; set; }

        /// <summary>
        /// Decreases the reference count of the instance and removes it when it is no longer used.
        /// </summary>
        /// <param name="connectionId">Connection id of the instance.</param>
        private static void ReleaseInstance(string connectionId)
        {
            // The shared table is locked with a timeout rather than waited on forever, so a stuck
            // caller surfaces as an exception within 5 seconds.
            if (!Monitor.TryEnter(WezenMessagingInstancesFlagLock, LockTimeout))
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": The method is being called simultaneously, simultaneous resource handling is prohibited.");
                throw new SimultaneousResourceHandlingException("The method is being called simultaneously.");
            }

            try
            {
                // An unknown id is ignored, so releasing twice or after removal does not throw.
                if (WezenMessagingInstances.ContainsKey(connectionId))
                {
                    WezenMessaging instance = WezenMessagingInstances[connectionId];
                    instance.ReferenceCount -= 1;
                    // Removal happens at zero or below, so the next CreateInstance for this id
                    // builds a fresh instance.
                    if (instance.ReferenceCount <= 0)
                    {
                        WezenMessagingInstances.Remove(connectionId);
                    }
                }
            }
            finally
            {
                Monitor.Exit(WezenMessagingInstancesFlagLock);
            }
        }

        /// <summary>
        /// Serializes the request and sends it to the device.
        /// </summary>
        /// <param name="req">Request to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        /// <param name="encoding">Encoding used for the message.</param>
        /// <returns>Sent message text.</returns>
        private string SendMessage(JsonRpcRequest req, TimeSpan timeSpan, out ASCIIEncoding encoding)
        {
            Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": ");
            // Clearing first keeps a stale reply from an earlier send from being read as the
            // answer to this request.
            messageStream.ClearReceiveBuffer();

            // The counter is static, so ids are unique across all connections, not per connection;
            // instances send on their own threads, so it is taken and advanced in one atomic step.
            req.Id = Interlocked.Increment(ref messageIdCounter) - 1;

            // The request is serialized after the id is set so the sent JSON carries that id; it
            // is then encoded as ASCII, so characters outside ASCII are sent as '?'.
            string message = JsonConvert.SerializeObject(req);
            encoding = new ASCIIEncoding();
            byte[] messageBytes = encoding.GetBytes(message);
            Message rawMessage = new RawMessage(messageBytes, false);

            // The same timeout is applied to both directions, so SendAndReceive's receive uses it
            // too.
            messageStream.SendTimeout = timeSpan;
            messageStream.ReceiveTimeout = timeSpan;
            messageStream.Send(rawMessage);

            return message;
        }

        private delegate object SendAndReceiveDelegate(JsonRpcRequest req, TimeSpan timeSpan);
        private delegate void SendDelegate(JsonRpcRequest req, TimeSpan timeSpan);
        private delegate void SendRawMessageDelegate(RawMessage request, TimeSpan timeSpan);

        #endregion

        #region Protected Members

        /// <summary>
        /// Constructor stores the connection used for messaging.
        /// </summary>
        /// <param name="wezenConnection">Connection to the device.</param>
        protected WezenMessaging(IWezenConnection wezenConnection)
        {
            // The id is read once and kept so the instance can still find its table entry at
            // release time.
            connectionId = wezenConnection.GetConnectionId();
            this.wezenConnection = wezenConnection;
        }

        /// <summary>
        /// Releases the instance and its resources when it is no longer used.
        /// </summary>
        /// <param name="releasingResources">True to release the message stream.</param>
        protected virtual void Release(bool releasingResources)
        {
            if (resourcesReleased)
            {
                return;
            }

            // Every call gives up one reference; resources are only freed once the last user
            // releases.
            ReleaseInstance(connectionId);

            // The count is read without the table lock, so it reflects the value just after this
            // instance's own decrement.
            if (ReferenceCount > 0)
            {
                return;
            }

            // Passing false still marks the instance released without disposing the stream.
            if (releasingResources && messageStream != null)
            {
                messageStream.Dispose();
                messageStream = null;
            }

            resourcesReleased = true;
            // Clearing the id means a later call could not match this instance's table entry even
            // if the released flag were bypassed.
            connectionId = string.Empty;
        }

        #endregion

        #region Public Members

        public delegate void Action();

        /// <summary>
        /// Returns the shared instance for the connection and increases its reference count.
        /// </summary>
        /// <param name="wezenConnection">Connection to the device.</param>
        /// <returns>Messaging instance for the connection.</returns>
        public static IWezenMessaging CreateInstance(IWezenConnection wezenConnection)
        {
            // Checked before taking the lock because GetConnectionId is called on it inside.
            if (wezenConnection == null)
            {
                throw new ArgumentNullException("wezenConnection");
            }

            if (!Monitor.TryEnter(WezenMessagingInstancesFlagLock, LockTimeout))
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": The method is being called simultaneously, simultaneous resource handling is prohibited.");
                throw new SimultaneousResourceHandlingException("The method is being called simultaneously.");
            }

            try
            {
                if (!WezenMessagingInstances.ContainsKey(wezenConnection.GetConnectionId()))
                {
                    // One instance per connection id: later callers with the same id get this same
                    // object, even with a different connection object.
                    WezenMessagingInstances[wezenConnection.GetConnectionId()] = new WezenMessaging(wezenConnection);
                }

                // Each call adds one reference, so every CreateInstance must be matched by one
                // Release.
                WezenMessagingInstances[wezenConnection.GetConnectionId()].ReferenceCount += 1;
                return WezenMessagingInstances[wezenConnection.GetConnectionId()];
            }
            finally
            {
                Monitor.Exit(WezenMessagingInstancesFlagLock);
            }
        }

        /// <summary>
        /// Sends a request to the device and waits for its response.
        /// </summary>
        /// <param name="req">Request to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        /// <returns>Response received from the device.</returns>
        public JsonRpcResponse SendAndReceive(JsonRpcRequest req, TimeSpan timeSpan)
        {
            // Calls are marshalled to the owning thread first, so the send lock is taken on that
            // thread.
            if (InvokeRequired)
            {
                return (JsonRpcResponse)Invoke(new SendAndReceiveDelegate(SendAndReceive), new object[] { req, timeSpan });
            }

            // A busy lock throws after 5 seconds instead of queueing, so callers must handle
            // TransactionOngoingException.
            if (!Monitor.TryEnter(wezenMessagingSendFlagLock, LockTimeout))
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": Another transaction already ongoing, simultaneous message sending prohibited.");
                throw new TransactionOngoingException("Transaction already ongoing.");
            }

            try
            {
                ASCIIEncoding encoding;
                string sentMessage = SendMessage(req, timeSpan, out encoding);
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": " + "Wezen: Message to send: " + sentMessage);

                Message received = messageStream.Receive();
                // A zero-length reply is treated as a failure, not as an empty result.
                if (received.ContentsLength <= 0)
                {
                    Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": Invalid message from device, response length: " + received.ContentsLength);
                    throw new InvalidResponseException("Invalid response from device, incorrect message length.");
                }

                // The same ASCII encoding used to send is used to decode the reply.
                string receivedMessage = encoding.GetString(received.Contents);
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": " + "Wezen: Message received: " + receivedMessage);

                JsonRpcResponse response = JsonConvert.DeserializeObject<JsonRpcResponse>(receivedMessage);
                if (response == null)
                {
                    Tracer<WezenMessaging>.WriteError(MethodBase.GetCurrentMethod().Name + ": Invalid response from device, response object is null.");
                    throw new InvalidResponseException("Invalid response from device, response contains no data.");
                }

                // A non-null result is returned as is, even if an error is also present.
                if (response.Result != null)
                {
                    return response;
                }

                if (response.Error == null)
                {
                    Tracer<WezenMessaging>.WriteError(MethodBase.GetCurrentMethod().Name + ": Invalid response from device: " + JsonConvert.SerializeObject(response));
                    throw new InvalidResponseException("Invalid response from device, no error message received from phone.");
                }

                // Error is expected in the form {code: x, message: y}.
                string[] errorParts = response.Error.ToString().Split(',', 2);
                // For an error such as {code: -32601, message: Method not found} the split on the
                // first ',' and then the first ':' gives code "-32601" and message
                // " Method not found"; a ',' or ':' inside the message stays part of it.
                string errorCode = errorParts[0].Split(':', 2)[1].Trim();
                string errorMessage = errorParts[1].Split(':', 2)[1].Trim('}');

                Tracer<WezenMessaging>.WriteError(MethodBase.GetCurrentMethod().Name + ": Invalid response from device: " + JsonConvert.SerializeObject(response) + " " + errorMessage + " " + errorCode);
                throw new InvalidResponseParametersException("Invalid response from device: " + errorMessage + "error code: " + errorCode);
            }
            finally
            {
                // Released in finally so a thrown parse or I/O error does not leave later sends
                // locked out.
                Monitor.Exit(wezenMessagingSendFlagLock);
            }
        }

        /// <summary>
        /// Sends a request to the device without waiting for a response.
        /// </summary>
        /// <param name="req">Request to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        public void Send(JsonRpcRequest req, TimeSpan timeSpan)
        {
            if (InvokeRequired)
            {
                // Returns right after the marshalled call so the body runs only once, on the
                // owning thread.
                Invoke(new SendDelegate(Send), new object[] { req, timeSpan });
                return;
            }

            if (!Monitor.TryEnter(wezenMessagingSendFlagLock, LockTimeout))
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": Another transaction already ongoing, simultaneous message sending prohibited.");
                throw new TransactionOngoingException("Transaction already ongoing.");
            }

            try
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": ");
                string sentMessage = SendMessage(req, timeSpan, out _);
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": " + "Wezen: Mode change message to send: " + sentMessage);
            }
            finally
            {
                Monitor.Exit(wezenMessagingSendFlagLock);
            }
        }

        /// <summary>
        /// Sends a raw message to the device without waiting for a response.
        /// </summary>
        /// <param name="request">Message to send.</param>
        /// <param name="timeSpan">Send and receive timeout.</param>
        public void Send(RawMessage request, TimeSpan timeSpan)
        {
            if (InvokeRequired)
            {
                Invoke(new SendRawMessageDelegate(Send), new object[] { request, timeSpan });
                return;
            }

            if (!Monitor.TryEnter(wezenMessagingSendFlagLock, LockTimeout))
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": Another transaction already ongoing, simultaneous message sending prohibited.");
                throw new TransactionOngoingException("Transaction already ongoing.");
            }

            try
            {
                Tracer<WezenMessaging>.WriteInformation(MethodBase.GetCurrentMethod().Name + ": ");
                // The receive buffer is cleared here too, so a reply pending from an earlier
                // request is dropped.
                messageStream.ClearReceiveBuffer();
                messageStream.SendTimeout = timeSpan;
                messageStream.ReceiveTimeout = timeSpan;
                messageStream.Send(request);
                Tracer<WezenMessaging>.WriteInformation("Wezen: RawMessage to to send: " + request);
            }
            finally
            {
                Monitor.Exit(wezenMessagingSendFlagLock);
            }
        }

        /// <summary>
        /// Opens the message stream over the device connection.
        /// </summary>
        public void Initialize()
        {
            // Initialization runs on the owning thread, like sending, so the stream is created
            // there.
            if (InvokeRequired)
            {
                Invoke(new Action(Initialize), new object[0]);
                return;
            }

            // A released instance cannot be reinitialized; callers need a new instance from
            // CreateInstance.
            if (resourcesReleased)
            {
                throw new ObjectDisposedException(ToString());
            }

            // Repeat calls by other users of the shared instance are no-ops.
            if (initialized)
            {
                return;
            }

            // Only fuse connections can supply the device messaging the stream needs.
            wezenFuseConnection = wezenConnection as IWezenFuseConnection;
            if (wezenFuseConnection == null)
            {
                throw new WrongConnectionTypeException(typeof(IWezenFuseConnection).ToString());
            }

            messageStream = new MessageStream(wezenFuseConnection.GetDtlMessaging(), "Wezen");
            messageStream.SetObjectIdFilterState(false);
            initialized = true;
        }

        /// <summary>
        /// Releases this user's reference and the resources when no longer used.
        /// </summary>
        public void Release()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(Release), new object[0]);
                return;
            }

            // The stream is disposed only when the last reference goes, because Release(true)
            // returns early while references remain.
            Release(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
