/*
 * Reply that adds a status string and a message to MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class iSpringGetResponse : MyResponse
    {
        /// <summary>
        /// "completed", "processing", "error"
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
