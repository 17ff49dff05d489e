/*
 * Maps a JSON response's result_code and error_message keys; ErrorMessage is empty unless set.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class MyResponse
    {
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; } = "";

    }
}
