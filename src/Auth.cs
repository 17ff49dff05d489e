/*
 * Holds the signed-in account in static state and turns each screen action into a dictionary of
 * string fields that a new MyApiRequest sends. Create stores the server's AuthResponse in
 * response, and every Can… right reads one flag from it, so all rights read false before sign-in
 * and after Logout, which clears both the key and the reply. StartSTT must run before EndSTT,
 * because EndSTT reports the session id that StartSTT stored. Booleans travel as "1" or "0"
 * through Flag, and file uploads send only the file's name as a field, with the full path passed
 * separately.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace POPCORN
{
    /// <summary>
    /// The signed-in account (its API key, name and rights) and the server requests the screens
    /// make. Each request method builds the request fields and hands them to MyApiRequest.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// null before sign-in (requests go unsigned); "" after the server ended the session.
        /// </summary>
        public static string ApiKey { get; set; }
        /// <summary>
        /// Set only by Create; Logout leaves CompanyCode and LoginName at the last signed-in
        /// values.
        /// </summary>
        public static string CompanyCode { get; private set; }
        public static string LoginName { get; private set; }
        /// <summary>
        /// False in both of ApiKey's empty states: null before sign-in and "" after the server ends
        /// the session.
        /// </summary>
        public static bool HasActiveSession => !string.IsNullOrEmpty(ApiKey);
        /// <summary>
        /// Null whenever response is null, that is, before sign-in or after Logout.
        /// </summary>
        public static string GoogleJson => response?.GoogleJson;

        /// <summary>
        /// The reply of the last successful Create, and the source of every right below; null
        /// otherwise.
        /// </summary>
        static AuthResponse response;
        /// <summary>
        /// Written by StartSTT and read by EndSTT; it stays null if EndSTT runs without a StartSTT,
        /// and a second StartSTT overwrites it.
        /// </summary>
        static string sttGuid;

        /// <summary>
        /// A right holds only when its reply field equals 1; any other value, or a null response
        /// (null == 1 is false), means no.
        /// </summary>
        public static bool CanTranslate => response?.UseTranslation == 1;
        public static bool CanTranslateDocument => response?.DocumentTranslationAvailable == 1;
        public static bool CanSpeechToText => response?.SpeechToTextAvailable == 1;
        public static bool CanUseRealtimeSTT => response?.RealtimeSTTAvailable == 1;
        public static bool CanUseAITextProcess => response?.TextSummarizeAvailable == 1;
        public static bool CanUseOcr => response?.OcrAvailable == 1;
        public static bool CanUsePdfToText => response?.PdfToTextAvailable == 1;
        public static bool CanCreatePopcornVideo => response?.PopcornVideoCreationAvailable == 1;
        public static bool CanUsePopcornVideo => response?.PopcornVideoAvailable == 1;
        public static bool CanConvertToHtml => response?.PopcornHtmlAvailable == 1;
        public static bool CanUseReadSpeaker => response?.ReadSpeakerAvailable == 1;
        public static bool CanAITranslation => response?.TranslateClaudeAvailable == 1;
        public static bool CanUseAiTextUnlimited => response?.AiTextCharMaxUnlimited == 1;
        public static bool CanUseDocTranslationUnlimited => response?.DocumentTranslationMonthlyUnlimited == 1;
        public static bool CanUseDocTranslationCharUnlimited => response?.DocumentTranslationMonthlyCharUnlimited == 1;
        public static bool CanUseSTTUnlimited => response?.SpeechToTextMaxTimeUnlimited == 1;
        public static bool CanUseGeminiS2t => response?.S2tGeminiAvailable == 1;
        public static bool IsPayPerUse => response?.PayAsYouGoPopcornVideo == 1;
        /// <summary>
        /// No reply field grants it, so it stays false.
        /// </summary>
        public static bool DebugUser { get; private set; }

        /// <summary>
        /// Raised by RaiseLoginForm; the root component shows the login when it hears it.
        /// </summary>
        public static event Action LoginForm;

        /// <summary>
        /// Subscribers run synchronously before this returns; the already-completed Task only lets
        /// callers await it. With no subscriber nothing happens.
        /// </summary>
        public static Task RaiseLoginForm()
        {
            LoginForm?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The three sign-in fields shared by Create and SessionConfirm, built fresh on each call.
        /// </summary>
        static Dictionary<string, string> Account(string companyCode, string loginId, string password)
        {
            return new Dictionary<string, string> { { "company_code", companyCode }, { "login_name", loginId }, { "password", password } };
        }

        /// <summary>
        /// The server's boolean form: Flag(true) gives "1", Flag(false) gives "0".
        /// </summary>
        static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Signs in. Server errors arrive as exceptions carrying its message; network errors as
        /// WebException.
        /// </summary>
        public static void Create(string companyCode, string loginId, string password)
        {
            // State changes only after TryAuth returns; if it throws, the previous response, key
            // and names are kept.
            var authResponse = new MyApiRequest().TryAuth(Account(companyCode, loginId, password));
            response = authResponse;
            CompanyCode = companyCode;
            LoginName = loginId;
            // If the reply carries an empty key, the rights above are set but HasActiveSession
            // stays false.
            ApiKey = authResponse.ApiKey;
        }

        /// <summary>
        /// Sends the same credentials to the sessions route but stores nothing; the caller acts on
        /// the returned SessionResponse.
        /// </summary>
        public static SessionResponse SessionConfirm(string companyCode, string loginId, string password)
        {
            return new MyApiRequest().Sessions(Account(companyCode, loginId, password));
        }

        /// <summary>
        /// The key is dropped even when the server call fails.
        /// </summary>
        public static void Logout()
        {
            // The finally block clears the key and the reply before any exception from the server
            // call propagates to the caller.
            try
            {
                new MyApiRequest().Logout();
            }
            finally
            {
                ApiKey = null;
                response = null;
            }
        }

        public static AppInfoResponse GetAppInfo()
        {
            return new MyApiRequest().GetAppInfo();
        }

        /// <summary>
        /// The fields go out exactly as the caller built them (PowerPointToMovie builds them in
        /// SpeechParams), and mp3Path receives the sound.
        /// </summary>
        public static void DownloadTextToSpeech(Dictionary<string, string> param, string mp3Path)
        {
            new MyApiRequest().DownloadTextToSpeech(param, mp3Path);
        }

        public static void SendFunctionUsage(string fileName)
        {
            new MyApiRequest().SendApplicationUsage(new Dictionary<string, string> { { "file_name", fileName } });
        }

        public static string RequestForiSpring(string fileName, string uuid, bool displayNote, string absFilePath)
        {
            // displayNote goes out as the "notes" field in "1"/"0" form, next to the file name and
            // uuid.
            return new MyApiRequest().UploadForiSpring(new Dictionary<string, string> { { "file_name", fileName }, { "uuid", uuid }, { "notes", Flag(displayNote) } }, absFilePath);
        }

        /// <summary>
        /// Returns a new dictionary on each call, so the methods below can add their own fields
        /// without affecting one another.
        /// </summary>
        static Dictionary<string, string> Text(string text, string lang)
        {
            return new Dictionary<string, string> { { "text", text }, { "language", lang } };
        }

        /// <summary>
        /// The count goes out as a decimal string, so 3 becomes "count"="3". GetBackProcessText and
        /// GetBackProcessTextResult each take an id string and read a job's status and its finished
        /// text.
        /// </summary>
        public static string SummarizeTextId(string text, string lang, int count)
        {
            var param = Text(text, lang);
            param.Add("count", count.ToString());
            return new MyApiRequest().SummarizeTextId(param);
        }

        public static string FormatTextId(string text, string lang)
        {
            return new MyApiRequest().ProofreadTextId(Text(text, lang));
        }

        public static string MakeBulletPointsId(string text, string lang, int count)
        {
            var param = Text(text, lang);
            param.Add("count", count.ToString());
            return new MyApiRequest().MakeBulletPointId(param);
        }

        public static string PickUpQAndAId(string text, string lang)
        {
            return new MyApiRequest().PickQAId(Text(text, lang));
        }

        public static string MakeQAndAId(string text, string lang)
        {
            return new MyApiRequest().MakeQAId(Text(text, lang));
        }

        /// <summary>
        /// The counts become decimal strings; questionFormat and difficulty are sent exactly as
        /// given, without checks.
        /// </summary>
        public static string MakeQuestionId(string text, string lang, int questionCount, string questionFormat, int choiceCount, string difficulty)
        {
            var param = Text(text, lang);
            param.Add("question_count", questionCount.ToString());
            param.Add("question_format", questionFormat);
            param.Add("choice_count", choiceCount.ToString());
            param.Add("difficulty", difficulty);
            return new MyApiRequest().MakeQuestionId(param);
        }

        public static BackGroundTextResponse GetBackProcessText(string id)
        {
            return new MyApiRequest().GetBackProcessText(id);
        }

        public static BackGroundTextResultResponse GetBackProcessTextResult(string id)
        {
            return new MyApiRequest().GetBackProcessTextResult(id);
        }

        /// <summary>
        /// file_name is only the last part of the path, so "C:\docs\a.png" gives "a.png"; the full
        /// path is passed separately for the file itself.
        /// </summary>
        public static string UploadImageFile(string language, string filePath, string model)
        {
            return new MyApiRequest().UploadImageFile(new Dictionary<string, string> { { "language", language }, { "model", model }, { "file_name", Path.GetFileName(filePath) } }, filePath);
        }

        /// <summary>
        /// The PDF password goes out as given, including an empty value.
        /// </summary>
        public static string UploadPdfToText(string password, string filePath)
        {
            return new MyApiRequest().UploadPdfToText(new Dictionary<string, string> { { "pdf_password", password }, { "file_name", Path.GetFileName(filePath) } }, filePath);
        }

        public static string UploadPdfImageToText(string password, string language, string filePath)
        {
            return new MyApiRequest().UploadPdfImageToText(new Dictionary<string, string> { { "pdf_password", password }, { "language", language }, { "file_name", Path.GetFileName(filePath) } }, filePath);
        }

        public static UploadPdfImageResultResponse GetUploadPdfImageResult(string id)
        {
            return new MyApiRequest().PdfImageResultStatus(id);
        }

        /// <summary>
        /// Fields shared by both sound uploads; speakerCount is passed through as the caller's
        /// string.
        /// </summary>
        static Dictionary<string, string> Sound(string language, bool enableDiarization, string filePath, string speakerCount, bool useDictionary)
        {
            return new Dictionary<string, string>
            {
                { "language", language }, { "enable_diarization", Flag(enableDiarization) }, { "speaker_count", speakerCount },
                { "use_dictionary", Flag(useDictionary) }, { "file_name", Path.GetFileName(filePath) }
            };
        }

        /// <summary>
        /// Only this upload adds enable_punctuation; the Gemini upload sends the same fields
        /// without it.
        /// </summary>
        public static string UploadSoundFile(string language, bool enablePunctuation, bool enableDiarization, string filePath, string speakerCount, bool useDictionary)
        {
            var param = Sound(language, enableDiarization, filePath, speakerCount, useDictionary);
            param.Add("enable_punctuation", Flag(enablePunctuation));
            return new MyApiRequest().UploadSoundFile(param, filePath);
        }

        public static string UploadSoundFileForGemini(string language, bool enableDiarization, string filePath, string speakerCount, bool useDictionary)
        {
            return new MyApiRequest().UploadSoundFileForGemini(Sound(language, enableDiarization, filePath, speakerCount, useDictionary), filePath);
        }

        /// <summary>
        /// The token is passed through, so the caller can cancel the wait for the result.
        /// </summary>
        public static Task<DownloadSoundFileResponse> DownloadSoundFile(string guid, CancellationToken token)
        {
            return new MyApiRequest().DownloadSoundFileAsync(guid, token);
        }

        public static Task<DownloadDiarizationSoundFileResponse> DownloadDiarizationSoundFile(string guid, CancellationToken token)
        {
            return new MyApiRequest().DownloadDiarizationSoundFileAsync(guid, token);
        }

        /// <summary>
        /// [0] key, [1] region: private_key holds "key,region".
        /// </summary>
        public static string[] GetAzureSubscriptionKeyAndRegion()
        {
            // Splits at every comma: "abc,eastus" gives { "abc", "eastus" }. A value without a
            // comma yields a one-element array.
            return new MyApiRequest().GetAzureKeyAndRegion().PrivateKey.Split(',');
        }

        public static void SendSpeechUsage(string hours, bool punctuation, bool useAI)
        {
            // The hours field is sent as the caller's string, without formatting here.
            new MyApiRequest().SendSpeechUsage(new Dictionary<string, string> { { "hours", hours }, { "punctuation", Flag(punctuation) }, { "use_ai", Flag(useAI) } });
        }

        public static string DictionaryConvert(string language, string text)
        {
            return new MyApiRequest().DictionaryConvert(Text(text, language));
        }

        public static void StartSTT()
        {
            sttGuid = new MyApiRequest().RealTimeSTTStart();
        }

        public static void EndSTT(int seconds, bool punctuation)
        {
            // sttGuid is not cleared here, so a second EndSTT reports the same session again;
            // seconds goes out as a whole-number string.
            new MyApiRequest().RealTimeSTTEnd(new Dictionary<string, string> { { "stt_guid", sttGuid }, { "seconds", seconds.ToString() }, { "punctuation", Flag(punctuation) } });
        }

        /// <summary>
        /// Shared by UploadVideo and UploadHtmlSlide; isPublic becomes the "public" field in
        /// "1"/"0" form.
        /// </summary>
        static Dictionary<string, string> Upload(string guid, string title, string path, string description, bool isPublic)
        {
            return new Dictionary<string, string>
            {
                { "guid", guid }, { "title", title }, { "description", description }, { "public", Flag(isPublic) }, { "file_name", Path.GetFileName(path) }
            };
        }

        public static void UploadVideo(string guid, string title, string mp4Path, string description, bool isPublic)
        {
            new MyApiRequest().UploadPopcornVideo(Upload(guid, title, mp4Path, description, isPublic), mp4Path);
        }

        public static void UploadVttFile(string videoGuid, string vttPath, string languageLabel, string thumbnailGuid)
        {
            // The video's guid is passed apart from the fields, while the label and thumbnail guid
            // go out as fields.
            new MyApiRequest().UploadVttFile(videoGuid, new Dictionary<string, string> { { "label", languageLabel }, { "thumbnail_guid", thumbnailGuid }, { "file_name", Path.GetFileName(vttPath) } }, vttPath);
        }

        public static void UploadHtmlSlide(string guid, string title, string path, string description, bool isPublic)
        {
            // The guid goes out both inside the fields and as a separate argument.
            new MyApiRequest().UploadHtmlSlide(Upload(guid, title, path, description, isPublic), path, guid);
        }
    }
}
