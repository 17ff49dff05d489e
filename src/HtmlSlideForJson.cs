/*
 * JSON form of an HTML slide, converted both ways with HtmlSlide. MakeSlide turns the 0/1
 * suspended flag into a bool and parses the date strings. The constructor taking an HtmlSlide does
 * the reverse, moving the start to the beginning of its day and the end to the last second of its
 * day. An open end is the literal text "NULL" here and null in HtmlSlide.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

// How to Parse JSON Data in C# https://www.delftstack.com/howto/csharp/how-to-parse-json-in-csharp/

namespace POPCORN
{
    [JsonObject]
    [DataContract]
    public class HtmlSlideForJson
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// 1 means suspended; any other value reads back as not suspended.
        /// </summary>
        [JsonProperty("suspended")]
        public int Suspended { get; set; }
        [JsonProperty("thumb_url")]
        public string ThumbUrl { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
        /// <summary>
        /// Start and end are kept as text, and EndAt may hold "NULL".
        /// </summary>
        [JsonProperty("start_at")]
        public string StartAt { get; set; }
        [JsonProperty("end_at")]
        public string EndAt { get; set; }
        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }
        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }
        [JsonProperty("creator_login_name")]
        public string CreatorLoginName { get; set; }
        [JsonProperty("creator_name")]
        public string CreatorName { get; set; }
        [JsonProperty("updater_login_name")]
        public string UpdaterLoginName { get; set; }
        [JsonProperty("updater_name")]
        public string UpdaterName { get; set; }
        [JsonProperty("tags")]
        public string[] Tags { get; set; }

        public HtmlSlide MakeSlide()
        {
            HtmlSlide htmlSlide = new HtmlSlide();
            htmlSlide.Guid = Guid;
            htmlSlide.Name = Name;
            htmlSlide.Description = Description;
            htmlSlide.ThumbUrl = ThumbUrl;
            htmlSlide.Url = Url;
            htmlSlide.CreatedAt = CreatedAt;
            htmlSlide.UpdatedAt = UpdatedAt;
            htmlSlide.CreatorLoginName = CreatorLoginName;
            htmlSlide.UpdaterName = UpdaterName;
            htmlSlide.UpdaterLoginName = UpdaterLoginName;
            htmlSlide.CreatorName = CreatorName;
            htmlSlide.Tags = Tags;
            // Only exactly 1 maps to true.
            htmlSlide.Suspended = this.Suspended == 1 ? true : false;
            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read.
            htmlSlide.StartAt = DateTime.Parse(this.StartAt);
            // The string "NULL", not a JSON null, marks an open end; a JSON null would reach
            // DateTime.Parse and throw ArgumentNullException.
            if(this.EndAt == "NULL")
            {
                htmlSlide.EndAt = null;
            }
            else {
                htmlSlide.EndAt = DateTime.Parse(this.EndAt);
            }
            return htmlSlide;
        }

        /// <summary>
        /// Json.NET uses this public parameterless constructor when it deserializes.
        /// </summary>
        public HtmlSlideForJson()
        {

        }


        public HtmlSlideForJson(HtmlSlide slide)
        {
            this.Guid = slide.Guid;
            this.Name = slide.Name;
            this.Description = slide.Description;
            this.Suspended = slide.Suspended ? 1 : 0;
            this.ThumbUrl = slide.ThumbUrl;
            this.Url = slide.Url;
            this.CreatedAt = slide.CreatedAt;
            this.UpdatedAt = slide.UpdatedAt;
            this.CreatorName = slide.CreatorName;
            this.CreatorLoginName = slide.CreatorLoginName;
            this.UpdaterName = slide.UpdaterName;
            this.UpdaterLoginName = slide.UpdaterLoginName;
            this.Tags = slide.Tags;
            // Time of day is dropped: the start becomes midnight and the end 23:59:59 of its date,
            // so both whole days are covered. "/" in the pattern is the current culture's date
            // separator.
            this.StartAt = slide.StartAt.ToString("yyyy/MM/dd 00:00:00");
            if(slide.EndAt == null)
            {
                this.EndAt = "NULL";
            }
            else
            {
                this.EndAt = ((DateTime)slide.EndAt).ToString("yyyy/MM/dd 23:59:59");
            }
        }

        /// <summary>
        /// Uses the JsonProperty names such as thumb_url and writes unset members as null.
        /// </summary>
        public string GetJson()
        {
            return JsonConvert.SerializeObject(this);
        }

    }
}
