/*
 * Carries a reply holding a guid string and a private key string, bound by Newtonsoft.Json on top
 * of MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class AzureKeyResponse : MyResponse
    {
        [JsonProperty("guid")]
        public string Guid
        {
            get;
            set;
        }

        [JsonProperty("private_key")]
        public string PrivateKey
        {
            get;
            set;
        }
    }
}
