/*
 * Carries the converted text returned under result_text, on top of MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class DictionaryConvertResponse : MyResponse
    {
        [JsonProperty("result_text")]
        public string ResultText
        {
            get;
            set;
        }
    }
}
