/*
 * Describes a reply with a start time string, a finished flag, an error message, and results as
 * arrays of Result entries, each pairing a speaker tag with one word.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Public fields rather than properties; Newtonsoft.Json binds them by their field names.
    /// </summary>
    public class Result
    {
        public int speaker_tag;
        public string word;
    }

    [JsonObject]
    public class DownloadDiarizationSoundFileResponse : MyResponse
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
        public Result[][] results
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
}
