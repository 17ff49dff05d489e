using Newtonsoft.Json;
using System.Collections.Generic;

namespace POPCORN
{
    /// <summary>
    /// Server reply listing uploaded videos. Each entry converts through MakeVideo.
    /// </summary>
    [JsonObject]
    public class VideoListResponse : MyResponse
    {
        [JsonProperty("videos")]
        public List<VideoForJson> Videos { get; set; }
    }

    /// <summary>
    /// Wire form of Video.
    /// </summary>
    [JsonObject]
    public class VideoForJson
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Path on the server, joined to ServerAddr by the callers.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        public Video MakeVideo()
        {
            return new Video { Guid = Guid, Name = Name, VideoUrl = Url };
        }
    }

    /// <summary>
    /// videoのID情報等を格納するもの
    /// </summary>
    public class Video
    {
        public string Guid;
        public string Name;
        public string VideoUrl;
    }
}
