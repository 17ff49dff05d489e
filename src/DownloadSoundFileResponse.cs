/*
 * Describes a reply with the same keys as the diarization reply, but with results as a flat string
 * array and no per-word speakers. DiarizationSoundText is a plain speaker and text pair, bound to
 * no JSON key.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Unlike the other replies it lacks JsonObject, yet its JsonProperty attributes still bind
    /// each key.
    /// </summary>
    public class DownloadSoundFileResponse : MyResponse
    {
        [JsonProperty("start_at")]
        public string start_at
        {
            get;
            set;
        }

        [JsonProperty("finished")]
        public int finished
        {
            get;
            set;
        }

        [JsonProperty("results")]
        public string[] results
        {
            get;
            set;
        }

        [JsonProperty("api_error_message")]
        public string api_error_message
        {
            get;
            set;
        }

    }

    public class DiarizationSoundText
    {
        public string speaker { get; set; }
        public string text { get; set; }
    }
}
