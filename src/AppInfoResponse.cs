using Newtonsoft.Json;
using System.Collections.Generic;

namespace POPCORN
{
    /// <summary>
    /// Usage and limits of the signed-in account. Times are in hours, so the used time is fractional.
    /// </summary>
    [JsonObject]
    public class AppInfoResponse : MyResponse
    {
        [JsonProperty("speech_to_text_max_time")]
        public int SpeechToTextMaxTime { get; set; }

        [JsonProperty("speech_to_text_used_time")]
        public float SpeechToTextUsedTime { get; set; }

        [JsonProperty("ai_text_char_max")]
        public long AiTextCharMax { get; set; }

        [JsonProperty("ai_text_char_used")]
        public long AiTextCharUsed { get; set; }

        [JsonProperty("document_translation_monthly_max")]
        public int DocumentTranslationMonthlyMax { get; set; }

        [JsonProperty("document_translation_used_cnt")]
        public int DocumentTranslationUsedCnt { get; set; }

        [JsonProperty("document_translation_monthly_char_max")]
        public long DocumentTranslationMonthlyCharMax { get; set; }

        [JsonProperty("document_translation_used_char_cnt")]
        public long DocumentTranslationUsedCharCnt { get; set; }

        /// <summary>
        /// Server switches by name, such as TEXTTO_REALTIME_AUDIO_API_DISABLE ("true"/"false").
        /// </summary>
        [JsonProperty("env")]
        public Dictionary<string, string> Env { get; set; } = new Dictionary<string, string>();
    }
}
