/*
 * Reply whose html_slides array is read into HtmlSlideForJson items, each convertible with
 * MakeSlide.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace POPCORN
{
    [JsonObject]
    public class HtmlSlideListResponse : MyResponse
    {
        [JsonProperty("html_slides")]
        public List<HtmlSlideForJson> HtmlSlides { get; set; }
    }
}
