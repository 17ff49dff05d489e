using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Status is "running" (CurrentPage of MaxPage done) until "success", when Result holds the text.
    /// </summary>
    [JsonObject]
    public class UploadPdfImageResultResponse : MyResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("current_page")]
        public int CurrentPage { get; set; }

        [JsonProperty("max_page")]
        public int MaxPage { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }
}
