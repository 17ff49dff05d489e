using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Same route as BackGroundTextResponse, also reading the finished text.
    /// </summary>
    [JsonObject]
    public class BackGroundTextResultResponse : MyResponse
    {
        [JsonProperty("status")]
        public string status { get; set; }

        [JsonProperty("result")]
        public string result { get; set; }
    }
}
