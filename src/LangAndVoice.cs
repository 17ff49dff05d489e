/*
 * Builds the language and voice lists the screens show from one table, plus fixed lists of DeepL
 * and Google translation codes. A voice id's engine is read from its ending or infix, its language
 * from its first two dash-separated parts, and its label from what remains.
 * GetTranslationTargetLang connects the two: it takes a voice's language and looks it up among the
 * chosen engine's target codes, first exactly and then by its two-letter prefix.
 */
using System.Text.RegularExpressions;

namespace POPCORN
{
    /// <summary>
    /// Languages and voices. A voice id is "language-REGION-Name": Azure voices end in "Neural",
    /// SpeechCloud voices in "DNN", Google voices are "language-REGION-Wavenet-X".
    /// </summary>
    public static class LangAndVoice
    {
        // code, label, Azure voices, Google voices, SpeechCloud voices
        private static readonly (string Code, string Label, string[] Voices)[] Languages =
        {
            ("ja-JP", "日本語", new[] { "ja-JP-NanamiNeural", "ja-JP-KeitaNeural", "ja-JP-Wavenet-A", "ja-JP-Wavenet-C", "ja-JP-MisakiDNN", "ja-JP-ShoDNN" }),
            ("en-US", "English (US)", new[] { "en-US-JennyNeural", "en-US-GuyNeural", "en-US-Wavenet-F", "en-US-Wavenet-D", "en-US-AshleyDNN" }),
            ("en-GB", "English (UK)", new[] { "en-GB-SoniaNeural", "en-GB-RyanNeural", "en-GB-Wavenet-A", "en-GB-Wavenet-B" }),
            ("zh-CN", "中文 (简体)", new[] { "zh-CN-XiaoxiaoNeural", "zh-CN-YunxiNeural", "zh-CN-Wavenet-A", "zh-CN-Wavenet-B" }),
            ("zh-TW", "中文 (繁體)", new[] { "zh-TW-HsiaoChenNeural", "zh-TW-YunJheNeural", "zh-TW-Wavenet-A" }),
            ("ko-KR", "한국어", new[] { "ko-KR-SunHiNeural", "ko-KR-InJoonNeural", "ko-KR-Wavenet-A" }),
            ("fr-FR", "Français", new[] { "fr-FR-DeniseNeural", "fr-FR-HenriNeural", "fr-FR-Wavenet-A" }),
            ("de-DE", "Deutsch", new[] { "de-DE-KatjaNeural", "de-DE-ConradNeural", "de-DE-Wavenet-A" }),
            ("es-ES", "Español", new[] { "es-ES-ElviraNeural", "es-ES-AlvaroNeural", "es-ES-Wavenet-B" }),
            ("pt-BR", "Português (Brasil)", new[] { "pt-BR-FranciscaNeural", "pt-BR-AntonioNeural", "pt-BR-Wavenet-A" }),
            ("it-IT", "Italiano", new[] { "it-IT-ElsaNeural", "it-IT-DiegoNeural", "it-IT-Wavenet-A" }),
            ("vi-VN", "Tiếng Việt", new[] { "vi-VN-HoaiMyNeural", "vi-VN-NamMinhNeural", "vi-VN-Wavenet-A" }),
        };

        /// <summary>
        /// Reads alternating label and code: Chunk(2) turns "日本語", "JA" into Key 日本語, Value JA. An
        /// odd count leaves a last chunk of one item, and p[1] then throws.
        /// </summary>
        private static List<KeyValuePair<string, string>> Pairs(params string[] labelsAndCodes) =>
            labelsAndCodes.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToList();

        /// <summary>
        /// Key is the shown label and Value is the code, in table order.
        /// </summary>
        public static List<KeyValuePair<string, string>> azureTargetLangs { get; } =
            Languages.Select(l => new KeyValuePair<string, string>(l.Label, l.Code)).ToList();

        /// <summary>
        /// The same list instance as azureTargetLangs, not a copy.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> LangListForMainComboBox => azureTargetLangs;

        /// <summary>
        /// Holds bare language codes, except zh-CN, which keeps its region.
        /// </summary>
        public static List<string> enablePunctuationLanguages { get; } = new() { "ja", "en", "zh-CN", "fr", "de", "es", "it", "pt" };

        /// <summary>
        /// The same object as azureTargetLangs, so a change to one shows in the other.
        /// </summary>
        public static List<KeyValuePair<string, string>> AITargetLangs { get; } = azureTargetLangs;

        public static List<KeyValuePair<string, string>> deepLSourceLangs { get; } = Pairs(
            "日本語", "JA", "English", "EN", "中文", "ZH", "한국어", "KO", "Français", "FR", "Deutsch", "DE",
            "Español", "ES", "Português", "PT", "Italiano", "IT");

        public static List<KeyValuePair<string, string>> deepLTargetLangs { get; } = Pairs(
            "日本語", "JA", "English (US)", "EN-US", "English (UK)", "EN-GB", "中文", "ZH", "한국어", "KO", "Français", "FR",
            "Deutsch", "DE", "Español", "ES", "Português (Brasil)", "PT-BR", "Português (Portugal)", "PT-PT", "Italiano", "IT");

        public static List<KeyValuePair<string, string>> googleSourceLangs { get; } = Pairs(
            "日本語", "ja", "English", "en", "中文 (简体)", "zh-CN", "中文 (繁體)", "zh-TW", "한국어", "ko", "Français", "fr",
            "Deutsch", "de", "Español", "es", "Português", "pt", "Italiano", "it", "Tiếng Việt", "vi");

        /// <summary>
        /// The same object as googleSourceLangs.
        /// </summary>
        public static List<KeyValuePair<string, string>> googleTargetLangs { get; } = googleSourceLangs;

        /// <summary>
        /// These checks are case-sensitive and give false for null.
        /// </summary>
        public static bool IsAzure(string voice) => voice != null && voice.EndsWith("Neural");

        public static bool IsSpeechCloud(string voice) => voice != null && voice.EndsWith("DNN");

        public static bool IsGoogle(string voice) => voice != null && voice.Contains("-Wavenet-");

        /// <summary>
        /// Any voice that is neither Azure nor SpeechCloud counts as "google", including null or an
        /// unknown id.
        /// </summary>
        public static string GetSpeechEngineName(string voice) =>
            IsAzure(voice) ? "azure" : IsSpeechCloud(voice) ? "speechcloud" : "google";

        /// <summary>The language code of a voice: "ja-JP-NanamiNeural" gives "ja-JP".</summary>
        public static string GetLangName(string voice) =>
            string.IsNullOrEmpty(voice) ? "" : Regex.Match(voice, @"^[^\-]+-[^\-]+").Value;

        /// <summary>
        /// The language code must match exactly, including case; an unknown code gives an empty
        /// list. Key is the label and Value is the voice id.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetVoices(string lang) =>
            Languages.Where(l => l.Code == lang).SelectMany(l => l.Voices)
                .Select(v => new KeyValuePair<string, string>(VoiceLabel(v), v)).ToList();

        /// <summary>
        /// Filters on the voice id (Value), not on the label.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetVoicesWithoutSC(string lang) =>
            GetVoices(lang).Where(v => !IsSpeechCloud(v.Value)).ToList();

        private static string VoiceLabel(string voice)
        {
            // Drops the language and its dash: "ja-JP-NanamiNeural" becomes "NanamiNeural" and
            // then "Nanami (Azure)"; "en-US-Wavenet-F" becomes "Wavenet-F (Google)".
            var name = voice.Substring(GetLangName(voice).Length + 1);
            return IsAzure(voice) ? name.Replace("Neural", "") + " (Azure)"
                : IsSpeechCloud(voice) ? name.Replace("DNN", "") + " (SpeechCloud)" : name + " (Google)";
        }

        /// <summary>
        /// The code an engine ("DeepL", "Google" or an AI engine) translates into for the voice's
        /// language, or null when the engine has no such language.
        /// </summary>
        public static string GetTranslationTargetLang(string voice, string engine)
        {
            // The language is "" for a null or empty voice, or for one without two dash-separated
            // parts.
            var lang = GetLangName(voice);
            if (lang == "") { return null; }
            // Any engine other than "DeepL" or "Google", such as "Gemini", uses AITargetLangs.
            var list = engine == "DeepL" ? deepLTargetLangs : engine == "Google" ? googleTargetLangs : AITargetLangs;
            // When nothing matches, List.Find returns a default pair whose Value is null. For
            // example, "en-US-JennyNeural" with DeepL matches "EN-US" exactly.
            var exact = list.Find(l => string.Equals(l.Value, lang, StringComparison.OrdinalIgnoreCase)).Value;
            // A non-empty lang is at least three characters long, so Substring is in range. For
            // example, "ja-JP" with DeepL has no exact match, so the prefix "ja" finds "JA";
            // "vi-VN" with DeepL finds nothing and gives null.
            return exact ?? list.Find(l => string.Equals(l.Value, lang.Substring(0, 2), StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// Keeps this fixed order and includes only engines that have the voice's language.
        /// </summary>
        public static List<string> GetTranslationTargetLangEngines(string voice) =>
            new[] { "DeepL", "Google", "Gemini" }.Where(e => GetTranslationTargetLang(voice, e) != null).ToList();
    }
}
