/*
 * Defines the JSON shapes of a command request and its reply, which share req_id; ControllerUid
 * stays out of JSON.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Agent.Core.Data {

    [JsonObject(MemberSerialization.OptIn)]
    public class CommandReply {

        [JsonProperty("req_id")]
        public int RequestId { get; set; }

        [JsonProperty("err_code")]
        public int ErrorCode { get; set; }

        [JsonIgnore]
        public string ControllerUid { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class CommandRequest {

        [JsonProperty("req_id")]
        public int RequestId { get; set; }

        [JsonProperty("cmd")]
        public int Command { get; set; }

        [JsonProperty("obj_types")]
        public int ObjType { get; set; }

        [JsonProperty("numbers")]
        public int[] Numbers { get; set; }

        /// <summary>
        /// Written under "params" as a byte array, which Json.NET encodes as a base64 string.
        /// </summary>
        [JsonProperty("params")]
        public byte[] DevSubType { get; set; }

        /// <summary>
        /// Omitted only when it equals the empty string; a null User is still written as null.
        /// </summary>
        [JsonProperty("user", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue("")]
        public string User { get; set; }

        [JsonIgnore]
        public string ControllerUid { get; set; }
    }
}
