using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Same passwordResult rule as UploadPdfTextResponse; guid is polled through image_status.
    /// </summary>
    [JsonObject]
    public class UploadPdfImageTextResponse : MyResponse
    {
        [JsonProperty("password_result")]
        public int passwordResult { get; set; }

        [JsonProperty("guid")]
        public string guid { get; set; }
    }
}
