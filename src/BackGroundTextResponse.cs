using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// status is "running" while the job works, "success" when done; others are failures (see ErrorMessage).
    /// </summary>
    [JsonObject]
    public class BackGroundTextResponse : MyResponse
    {
        [JsonProperty("status")]
        public string status { get; set; }
    }
}
