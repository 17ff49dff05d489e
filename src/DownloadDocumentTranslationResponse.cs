/*
 * Carries a single url string from the reply, on top of MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class DownloadDocumentTranslationResponse : MyResponse
    {
        [JsonProperty("url")]
        public string url
        {
            get;
            set;
        }
    }
}
