/*
 * Response body that adds a single url field to MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class FileGetResponse : MyResponse
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
