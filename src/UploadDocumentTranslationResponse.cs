using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Id of the uploaded document, used by the status and download requests.
    /// </summary>
    [JsonObject]
    public class UploadDocumentTranslationResponse : MyResponse
    {
        [JsonProperty("document_guid")]
        public string documentGuid { get; set; }
    }
}
