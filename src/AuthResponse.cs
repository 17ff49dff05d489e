/*
 * Holds the reply to an authentication request, which Newtonsoft.Json fills from the keys named in
 * each JsonProperty attribute on top of MyResponse. Besides an API key, a user name and a size
 * limit, most members are integer switches and quota markers. A key missing from the JSON leaves
 * its property at its initial value, which is 0 for every int here except
 * PopcornVideoCreationAvailable.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class AuthResponse : MyResponse
    {
        /// <summary>
        /// Binding follows the attribute string, not the property name, so renaming a property is
        /// harmless but editing the string stops that field from being filled.
        /// </summary>
        [JsonProperty("api_key")]
        public string ApiKey
        {
            get;
            set;
        }

        /// <summary>
        /// Stored exactly as sent, with no unit conversion or range check here.
        /// </summary>
        [JsonProperty("movie_limit_mb")]
        public int MovieLimitMB
        {
            get;
            set;
        }

        [JsonProperty("usage_spec")]
        public string UsageSpec
        {
            get;
            set;
        }

        [JsonProperty("user_name")]
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// This class only carries these numbers; nothing in it interprets or validates them.
        /// </summary>
        [JsonProperty("use_translation")]
        public int UseTranslation
        {
            get;
            set;
        }

        [JsonProperty("adobe_available")]
        public int AdobeAvailable
        {
            get;
            set;
        }

        [JsonProperty("azure_available")]
        public int AzureAvailable
        {
            get;
            set;
        }

        [JsonProperty("document_translation_available")]
        public int DocumentTranslationAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// The C# name drops the 5 that the JSON key carries; only the key matters for binding.
        /// </summary>
        [JsonProperty("popcorn_html5_available")]
        public int PopcornHtmlAvailable
        {
            get;
            set;
        }
        
        [JsonProperty("speech_to_text_available")]
        public int SpeechToTextAvailable
        {
            get;
            set;
        }

        [JsonProperty("read_speaker_available")]
        public int ReadSpeakerAvailable
        {
            get;
            set;
        }

        [JsonProperty("popcorn2_available")]
        public int Popcorn2Available
        {
            get;
            set;
        }

        [JsonProperty("google_json")]
        public string GoogleJson
        {
            get;
            set;
        }

        /// <summary>
        /// The property name shortens its key; binding still depends only on the attribute string.
        /// </summary>
        [JsonProperty("realtime_speech_to_text_available")]
        public int RealtimeSTTAvailable
        {
            get;
            set;
        }

        [JsonProperty("popcorn_video_available")]
        public int PopcornVideoAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// The initializer of 1 survives when the reply omits this key, because the deserializer
        /// assigns only properties present in the JSON; an explicit 0 in the reply still overwrites
        /// it.
        /// </summary>
        [JsonProperty("popcorn_video_creation_available")]
        public int PopcornVideoCreationAvailable
        {
            get;
            set;
        } = 1;

        [JsonProperty("pay_as_you_go_popcorn_video")]
        public int PayAsYouGoPopcornVideo
        {
            get;
            set;
        }

        /// <summary>
        /// From here, several keys mark a quota as unlimited rather than a feature as available,
        /// yet they are stored the same way as plain ints.
        /// </summary>
        [JsonProperty("speech_to_text_max_time_unlimited")]
        public int SpeechToTextMaxTimeUnlimited
        {
            get;
            set;
        }

        [JsonProperty("document_translation_monthly_unlimited")]
        public int DocumentTranslationMonthlyUnlimited
        {
            get;
            set;
        }

        [JsonProperty("document_translation_monthly_char_unlimited")]
        public int DocumentTranslationMonthlyCharUnlimited
        {
            get;
            set;
        }

        [JsonProperty("pc_popcorn_available")]
        public int PcPopcornAvailable
        {
            get;
            set;
        }

        [JsonProperty("text_summarize_available")]
        public int TextSummarizeAvailable
        {
            get;
            set;
        }

        [JsonProperty("translate_claude_available")]
        public int TranslateClaudeAvailable
        {
            get;
            set;
        }

        [JsonProperty("google_doc_trans_paid")]
        public int GoogleDocTransPaid
        {
            get;
            set;
        }

        [JsonProperty("ai_text_char_max_unlimited")]
        public int AiTextCharMaxUnlimited
        {
            get;
            set;
        }

        [JsonProperty("ocr_available")]
        public int OcrAvailable
        {
            get;
            set;
        }

        [JsonProperty("ocr_max_unlimited")]
        public int OcrMaxUnlimited
        {
            get;
            set;
        }

        [JsonProperty("pdf_to_text_available")]
        public int PdfToTextAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// Property casing (S2t, Pc, Ocr) is chosen independently of the key, so keep the attribute
        /// string unchanged when renaming.
        /// </summary>
        [JsonProperty("s2t_gemini_available")]
        public int S2tGeminiAvailable
        {
            get;
            set;
        }

    }
}
