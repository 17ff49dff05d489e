using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// TranslatedJson is itself JSON text in the DeepLResponse shape.
    /// </summary>
    [JsonObject]
    public class TranslateResponse : MyResponse
    {
        [JsonProperty("translated_json")]
        public string TranslatedJson { get; set; }
    }
}
