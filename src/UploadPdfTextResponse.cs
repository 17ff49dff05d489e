using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// passwordResult 0 means text holds the PDF text; 1 no password given; other values a wrong password.
    /// </summary>
    [JsonObject]
    public class UploadPdfTextResponse : MyResponse
    {
        [JsonProperty("password_result")]
        public int passwordResult { get; set; }

        [JsonProperty("text")]
        public string text { get; set; }
    }
}
