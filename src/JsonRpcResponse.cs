using Newtonsoft.Json;

namespace Nokia.Wezen.Connectivity.ProtocolParsers.JsonRpc_20
{
    /// <summary>
    /// JSON-RPC 2.0 response.
    /// </summary>
    public class JsonRpcResponse
    {
        /// <summary>
        /// Result of the call, null when the call failed.
        /// </summary>
        [JsonProperty("result")]
        public object Result { get; set; }

        /// <summary>
        /// Error of the call, null when the call succeeded.
        /// </summary>
        [JsonProperty("error")]
        public JsonRpcError Error { get; set; }

        /// <summary>
        /// Id of the request answered.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }
    }
}
