/*
 * Plain field holder for an HTML slide's identity, schedule, authorship and tags, converted to and
 * from HtmlSlideForJson.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// html_slideのID情報等を格納するもの
    /// </summary>
    public class HtmlSlide
    {
        public string Guid;
        public string Name;
        public string Description;
        public bool Suspended;
        public string ThumbUrl;
        public string Url;
        /// <summary>
        /// StartAt always has a value, while a null EndAt means the slide has no end.
        /// </summary>
        public DateTime StartAt;
        public DateTime? EndAt;
        public DateTime? CreatedAt;
        public DateTime? UpdatedAt;
        public string CreatorLoginName;
        public string CreatorName;
        public string UpdaterLoginName;
        public string UpdaterName;
        public string[] Tags;
    }
}
