/*
 * Tests WezenMessaging over TestConnection, which records every byte array handed to the device
 * and answers with a function of its ASCII text. The tests also use PlainConnection, which offers
 * no DtlMessaging. Instances are shared per connection id, so each test uses its own id and
 * releases what it opened. A leftover reference would otherwise hand a later test a used instance.
 * The tests cover sharing and reference counting, a single stream build, the JSON wire format with
 * consecutive ids, tracing, raw bytes, marshalling to one thread, and the error paths for bad
 * connections, error replies, unusable replies and silence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nokia.Connectivity.Messaging;
using Nokia.Connectivity.Messaging.Messages;
using Nokia.Wezen.Connectivity.FuseAdaptation;
using Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20;
using Xunit;

namespace Nokia.Wezen.Connectivity.Messaging.Tests
{
    /// <summary>
    /// A fuse connection whose device is played by the test's function; it keeps what the device received.
    /// </summary>
    internal class TestConnection : IWezenFuseConnection
    {
        private readonly string connectionId;
        private readonly Func<string, string> device;

        public TestConnection(string connectionId, Func<string, string> device)
        {
            this.connectionId = connectionId;
            this.device = device;
        }

        /// <summary>
        /// Bytes of every message sent, in order, recorded before decoding so raw bytes stay exact.
        /// </summary>
        public List<byte[]> Received { get; } = new List<byte[]>();

        /// <summary>
        /// Lets tests see how many times Initialize fetched the device messaging.
        /// </summary>
        public int DtlMessagingCount { get; private set; }

        public string GetConnectionId()
        {
            return connectionId;
        }

        public DtlMessaging GetDtlMessaging()
        {
            DtlMessagingCount++;
            return new DtlMessaging(bytes =>
            {
                Received.Add(bytes);
                string reply = device(Encoding.ASCII.GetString(bytes));
                // A null reply from the test function stays null, so no reply is queued and a
                // receive must time out.
                return reply == null ? null : Encoding.ASCII.GetBytes(reply);
            });
        }

        /// <summary>
        /// Creates the shared instance over this connection and initializes it.
        /// </summary>
        public IWezenMessaging Open()
        {
            // Callers must Release the returned instance, which holds one reference.
            IWezenMessaging messaging = WezenMessaging.CreateInstance(this);
            messaging.Initialize();
            return messaging;
        }
    }

    internal class PlainConnection : IWezenConnection
    {
        public string GetConnectionId()
        {
            return "plain";
        }
    }

    public class WezenMessagingTests
    {
        /// <summary>
        /// Short, so the timeout test finishes quickly.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(300);

        private static JsonRpcRequest Sum(params int[] numbers)
        {
            return new JsonRpcRequest { Method = "sum", Params = numbers };
        }

        /// <summary>
        /// Three creates are balanced by three releases: after the first release the instance still
        /// has a reference, so the third create returns the same object.
        /// </summary>
        [Fact]
        public void CreateInstance_SameId_GivesOneInstanceCountingEachCall()
        {
            IWezenMessaging first = WezenMessaging.CreateInstance(new TestConnection("shared", _ => null));
            IWezenMessaging second = WezenMessaging.CreateInstance(new TestConnection("shared", _ => null));
            Assert.Same(first, second);

            first.Release();
            Assert.Same(first, WezenMessaging.CreateInstance(new TestConnection("shared", _ => null)));
            first.Release();
            first.Release();
        }

        [Fact]
        public void Initialize_BuildsTheStreamOnce()
        {
            TestConnection connection = new TestConnection("open", _ => null);
            IWezenMessaging messaging = connection.Open();
            // A second Initialize must not fetch a new DtlMessaging, and the one Send reaches the
            // device once.
            messaging.Initialize();

            Assert.Equal(1, connection.DtlMessagingCount);
            messaging.Send(Sum(1), Timeout);
            Assert.Single(connection.Received);
            messaging.Release();
        }

        [Fact]
        public void SendAndReceive_SendsJsonRpcWithNextIdAndReturnsResultAndTraces()
        {
            // The reply always carries id 1 and "done" whatever the request; only Result is
            // checked against it.
            TestConnection connection = new TestConnection("ask", text => "{\"jsonrpc\":\"2.0\",\"result\":\"done\",\"id\":1}");
            IWezenMessaging messaging = connection.Open();
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                JsonRpcRequest first = Sum(1, 2);
                JsonRpcResponse response = messaging.SendAndReceive(first, Timeout);
                // This request has no Params, so its JSON must leave out "params" entirely.
                messaging.SendAndReceive(new JsonRpcRequest { Method = "stop" }, Timeout);

                Assert.Equal("done", response.Result);
                string sent = Encoding.ASCII.GetString(connection.Received[0]);
                // Field order follows JsonRpcRequest's property order. Ids are checked only as
                // consecutive, with no start value assumed.
                Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"sum\",\"params\":[1,2],\"id\":" + first.Id + "}", sent);
                Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"stop\",\"id\":" + (first.Id + 1) + "}", Encoding.ASCII.GetString(connection.Received[1]));
                // Flushes the listener so the StringWriter holds the trace text before it is read.
                listener.Flush();
                // "WezenMessaging: " is the type-name prefix that Tracer<T> puts in front of each
                // message.
                Assert.Contains("WezenMessaging: SendAndReceive: Wezen: Message to send: " + sent, trace.ToString());
                Assert.Contains("Wezen: Message received: {\"jsonrpc\":\"2.0\",\"result\":\"done\"", trace.ToString());
            }
            finally
            {
                // Trace.Listeners is global, so the listener is removed even when an assertion
                // fails.
                Trace.Listeners.Remove(listener);
                messaging.Release();
            }
        }

        [Fact]
        public void SendRequest_SendsWithIdAndReadsNothing()
        {
            TestConnection connection = new TestConnection("send", _ => null);
            IWezenMessaging messaging = connection.Open();
            JsonRpcRequest request = Sum(4);

            messaging.Send(request, Timeout);

            // Send must have set request.Id, since the expected JSON is built from it after the
            // call.
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"sum\",\"params\":[4],\"id\":" + request.Id + "}", Encoding.ASCII.GetString(connection.Received[0]));
            messaging.Release();
        }

        [Fact]
        public void SendRawMessage_HandsTheBytesUnchanged()
        {
            TestConnection connection = new TestConnection("raw", _ => null);
            IWezenMessaging messaging = connection.Open();
            // Values above 127 would not survive ASCII decoding, so equality proves the bytes went
            // through untouched.
            byte[] bytes = { 0, 1, 200, 255 };

            messaging.Send(new RawMessage(bytes, true), Timeout);

            Assert.Equal(bytes, connection.Received[0]);
            messaging.Release();
        }

        [Fact]
        public void Release_LastReferenceDropsTheInstance()
        {
            IWezenMessaging messaging = new TestConnection("release", _ => null).Open();
            // This single release drops the last reference, so the next create with the same id
            // builds a new instance and the old one throws ObjectDisposedException.
            messaging.Release();

            IWezenMessaging fresh = WezenMessaging.CreateInstance(new TestConnection("release", _ => null));
            Assert.NotSame(messaging, fresh);
            Assert.Throws<ObjectDisposedException>(() => messaging.Initialize());
            fresh.Release();
        }

        [Fact]
        public async Task CallsFromAnyThread_RunOnTheInstanceThreadAndThrowUnwrapped()
        {
            List<int> deviceThreads = new List<int>();
            // Every reply is an error, so both calls throw. Assert.Throws needs the exact type, so
            // a wrapped exception would fail the test.
            TestConnection connection = new TestConnection("threads", text =>
            {
                deviceThreads.Add(Thread.CurrentThread.ManagedThreadId);
                return "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32000,\"message\":\"Busy\"},\"id\":1}";
            });
            IWezenMessaging messaging = connection.Open();
            int otherThread = 0;

            Assert.Throws<InvalidResponseParametersException>(() => messaging.SendAndReceive(Sum(1), Timeout));
            await Task.Run(() =>
            {
                otherThread = Thread.CurrentThread.ManagedThreadId;
                Assert.Throws<InvalidResponseParametersException>(() => messaging.SendAndReceive(Sum(2), Timeout));
            });

            // Both device calls ran on one thread, which is neither the test thread nor the
            // Task.Run thread.
            Assert.Equal(deviceThreads[0], deviceThreads[1]);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, deviceThreads[0]);
            Assert.NotEqual(otherThread, deviceThreads[0]);
            messaging.Release();
        }

        [Fact]
        public void CreateInstance_NullConnection_Throws()
        {
            Assert.Throws<ArgumentNullException>(() => WezenMessaging.CreateInstance(null));
        }

        [Fact]
        public void Initialize_ConnectionThatIsNoFuseConnection_Throws()
        {
            // CreateInstance accepts a plain connection, and only Initialize rejects it. The
            // release in finally frees the shared "plain" instance either way.
            IWezenMessaging messaging = WezenMessaging.CreateInstance(new PlainConnection());
            try
            {
                Assert.Throws<WrongConnectionTypeException>(() => messaging.Initialize());
            }
            finally
            {
                messaging.Release();
            }
        }

        [Fact]
        public void SendAndReceive_ErrorReply_ThrowsNamingMessageAndCode()
        {
            IWezenMessaging messaging = new TestConnection("error", _ => "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32601,\"message\":\"Method not found\"},\"id\":1}").Open();

            InvalidResponseParametersException e = Assert.Throws<InvalidResponseParametersException>(() => messaging.SendAndReceive(Sum(1), Timeout));
            Assert.Contains("Method not found", e.Message);
            Assert.Contains("-32601", e.Message);
            messaging.Release();
        }

        /// <summary>
        /// The cases are an empty reply, a JSON null, and an object with neither result nor error.
        /// An empty string is not null, so the device does reply, with zero bytes.
        /// </summary>
        [Theory]
        [InlineData("empty", "")]
        [InlineData("null", "null")]
        [InlineData("neither", "{\"jsonrpc\":\"2.0\",\"id\":1}")]
        public void SendAndReceive_UnusableReply_ThrowsInvalidResponse(string connectionId, string reply)
        {
            IWezenMessaging messaging = new TestConnection("unusable-" + connectionId, _ => reply).Open();

            Assert.Throws<InvalidResponseException>(() => messaging.SendAndReceive(Sum(1), Timeout));
            messaging.Release();
        }

        [Fact]
        public void SendAndReceive_NoReplyWithinTimeout_Throws()
        {
            // Nothing is ever queued, so the wait for a reply ends in TimeoutException.
            IWezenMessaging messaging = new TestConnection("silent", _ => null).Open();

            Assert.Throws<TimeoutException>(() => messaging.SendAndReceive(Sum(1), Timeout));
            messaging.Release();
        }
    }
}
