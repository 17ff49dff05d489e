/*
 * Binds the id and name strings of a JSON object; unlike the reply types, it does not extend
 * MyResponse.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class User
    {
        [JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }
    }
}
