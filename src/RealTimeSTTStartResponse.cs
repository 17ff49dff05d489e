using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Id of a realtime speech to text run.
    /// </summary>
    [JsonObject]
    public class RealTimeSTTStartResponse : MyResponse
    {
        [JsonProperty("stt_guid")]
        public string sttGuid { get; set; }
    }
}
