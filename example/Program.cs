/*
 * Runs a short demonstration against a device played in-process. ExampleConnection hands out a
 * DtlMessaging whose function parses each incoming ASCII message as JSON-RPC and answers "sum"
 * with the total of its params, or with a method-not-found error. Main creates and initializes the
 * messaging instance before any send. It asks for two sums and prints each result with its id,
 * then shows an error reply surfacing as an exception. Finally it sends a request and raw bytes
 * without reading replies, and releases the instance.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nokia.Connectivity.Messaging;
using Nokia.Connectivity.Messaging.Messages;
using Nokia.Wezen.Connectivity.FuseAdaptation;
using Nokia.Wezen.Connectivity.Messaging;
using Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20;

namespace Example
{
    /// <summary>
    /// Connection to a device that knows one method, "sum" of its params.
    /// </summary>
    public class ExampleConnection : IWezenFuseConnection
    {
        /// <summary>
        /// Instances created over connections with the same id are shared, as the tests check.
        /// </summary>
        public string GetConnectionId()
        {
            return "example";
        }

        public DtlMessaging GetDtlMessaging()
        {
            return new DtlMessaging(Device);
        }

        /// <summary>
        /// Plays the device: answers a JSON-RPC request, and nothing else.
        /// </summary>
        /// <param name="received">Bytes the device received.</param>
        /// <returns>Reply bytes, or null for no reply.</returns>
        private static byte[] Device(byte[] received)
        {
            string text = Encoding.ASCII.GetString(received);
            Console.WriteLine("Device received: " + text);
            // Input that is not a JSON object, such as the raw "raw bytes" message, gets no reply;
            // null means nothing is queued.
            if (!text.StartsWith("{"))
            {
                return null;
            }

            JObject request = JObject.Parse(text);
            // The request's id is echoed so the reply answers that request.
            JObject reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"] };
            if ((string)request["method"] == "sum")
            {
                // Each param is cast to long and summed: [1, 2, 3] gives 6, [40, 2] gives 42.
                reply["result"] = request["params"].Sum(number => (long)number);
            }
            else
            {
                // -32601 is the JSON-RPC 2.0 code for an unknown method; "product" ends here.
                reply["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found" };
            }

            return Encoding.ASCII.GetBytes(reply.ToString(Formatting.None));
        }
    }

    public static class Program
    {
        public static void Main()
        {
            TimeSpan timeout = TimeSpan.FromSeconds(1);
            IWezenMessaging messaging = WezenMessaging.CreateInstance(new ExampleConnection());
            messaging.Initialize();

            // Prints "sum of 1, 2, 3 = 6" and then "sum of 40, 2 = 42".
            foreach (int[] numbers in new[] { new[] { 1, 2, 3 }, new[] { 40, 2 } })
            {
                JsonRpcResponse response = messaging.SendAndReceive(new JsonRpcRequest { Method = "sum", Params = numbers }, timeout);
                Console.WriteLine("sum of " + string.Join(", ", numbers) + " = " + response.Result + " (id " + response.Id + ")");
            }

            try
            {
                // The device's error reply makes SendAndReceive throw; the caught message carries
                // the error text and code.
                messaging.SendAndReceive(new JsonRpcRequest { Method = "product", Params = new[] { 6, 7 } }, timeout);
            }
            catch (InvalidResponseParametersException e)
            {
                Console.WriteLine(e.Message);
            }

            // Send does not read a reply, so the device's answer to this sum is not printed.
            messaging.Send(new JsonRpcRequest { Method = "sum", Params = new[] { 5, 5 } }, timeout);
            messaging.Send(new RawMessage(Encoding.ASCII.GetBytes("raw bytes"), false), timeout);
            messaging.Release();
        }
    }
}
