using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Whether the account already has an open session (Exists 1) and when it was last used.
    /// </summary>
    [JsonObject]
    public class SessionResponse : MyResponse
    {
        [JsonProperty("exists")]
        public int Exists { get; set; }

        [JsonProperty("last_activity_at")]
        public string LastActivityAt { get; set; }
    }
}
