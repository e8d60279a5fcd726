using Newtonsoft.Json;

namespace Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20
{
    /// <summary>
    /// JSON-RPC 2.0 request.
    /// </summary>
    public class JsonRpcRequest
    {
        /// <summary>
        /// Protocol version.
        /// </summary>
        [JsonProperty("jsonrpc")]
        public string JsonRpc
        {
            get { return "2.0"; }
        }

        /// <summary>
        /// Name of the method to call.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Parameters of the method, left out when null.
        /// </summary>
        [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
        public object Params { get; set; }

        /// <summary>
        /// Id of the request, set when it is sent.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
