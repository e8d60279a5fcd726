using Newtonsoft.Json;

namespace Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20
{
    /// <summary>
    /// JSON-RPC 2.0 error object.
    /// </summary>
    public class JsonRpcError
    {
        /// <summary>
        /// Error code.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Gives the error in the form {code: x, message: y}.
        /// </summary>
        /// <returns>Error text.</returns>
        public override string ToString()
        {
            return "{code: " + Code + ", message: " + Message + "}";
        }
    }
}
