/*
 * Reads the translation_status and seconds_remaining fields of a document translation status
 * reply, with the four status strings as constants to compare against.
 */
using Newtonsoft.Json;

namespace POPCORN
{
    [JsonObject]
    public class GetDocumentTranslationStatusResponse : MyResponse
    {
        /// <summary>
        /// 翻訳が未完了で、翻訳が開始されていない状態
        /// </summary>
        public const string queued = "queued";

        /// <summary>
        /// 翻訳中
        /// </summary>
        public const string translating = "translating";

        /// <summary>
        /// 翻訳が完了し、適切な場所にファイルが存在する状態
        /// </summary>
        public const string done = "done";

        /// <summary>
        /// エラー発生で翻訳中止
        /// </summary>
        public const string error = "error";

        /// <summary>
        /// Compared as a plain string with the constants above; an unlisted value is stored
        /// unchanged.
        /// </summary>
        [JsonProperty("translation_status")]
        public string translationStatus { get; set; }

        /// <summary>
        /// Stays 0 when the field is absent from the JSON.
        /// </summary>
        [JsonProperty("seconds_remaining")]
        public int secondsRemaining { get; set; }
    }
}
