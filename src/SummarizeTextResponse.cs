using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Id of a background text job (background_texts).
    /// </summary>
    [JsonObject]
    public class SummarizeTextResponse : MyResponse
    {
        [JsonProperty("guid")]
        public string guid { get; set; }
    }
}
