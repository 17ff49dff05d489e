using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Id of the uploaded sound, used to poll for the recognized text.
    /// </summary>
    [JsonObject]
    public class UploadSoundFileResponse : MyResponse
    {
        [JsonProperty("sound_guid")]
        public string soundGuid { get; set; }
    }
}
