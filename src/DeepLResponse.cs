/*
 * Maps the translations array of a reply, each entry a string-to-string dictionary, on top of
 * MyResponse.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace POPCORN
{
    [JsonObject]
    public class DeepLResponse : MyResponse
    {
        [JsonProperty("translations")]
        public List<Dictionary<string, string>> Translations
        {
            get;
            set;
        }
    }
}
