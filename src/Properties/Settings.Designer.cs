namespace POPCORN.Properties
{
    /// <summary>The user's choices, kept between runs (Settings.settings).</summary>
    public sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("ja")]
        public string CIName { get => (string)this[nameof(CIName)]; set => this[nameof(CIName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ServerAddr { get => (string)this[nameof(ServerAddr)]; set => this[nameof(ServerAddr)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompanyCode { get => (string)this[nameof(CompanyCode)]; set => this[nameof(CompanyCode)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string LoginName { get => (string)this[nameof(LoginName)]; set => this[nameof(LoginName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string MainDirPath { get => (string)this[nameof(MainDirPath)]; set => this[nameof(MainDirPath)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("0")]
        public int radioButtonUseProxy { get => (int)this[nameof(radioButtonUseProxy)]; set => this[nameof(radioButtonUseProxy)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string textBoxProxyAddress { get => (string)this[nameof(textBoxProxyAddress)]; set => this[nameof(textBoxProxyAddress)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("8080")]
        public int numericUpDownProxyPort { get => (int)this[nameof(numericUpDownProxyPort)]; set => this[nameof(numericUpDownProxyPort)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool checkBoxUseProxyCert { get => (bool)this[nameof(checkBoxUseProxyCert)]; set => this[nameof(checkBoxUseProxyCert)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string textBoxProxyAccount { get => (string)this[nameof(textBoxProxyAccount)]; set => this[nameof(textBoxProxyAccount)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string textBoxProxyPassword { get => (string)this[nameof(textBoxProxyPassword)]; set => this[nameof(textBoxProxyPassword)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("moderate")]
        public string SSMLEmphasis { get => (string)this[nameof(SSMLEmphasis)]; set => this[nameof(SSMLEmphasis)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("slow")]
        public string SSMLRate { get => (string)this[nameof(SSMLRate)]; set => this[nameof(SSMLRate)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("soft")]
        public string SSMLVolume { get => (string)this[nameof(SSMLVolume)]; set => this[nameof(SSMLVolume)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("500")]
        public string SSMLBreakMsec { get => (string)this[nameof(SSMLBreakMsec)]; set => this[nameof(SSMLBreakMsec)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("2")]
        public string SSMLPitchPlus { get => (string)this[nameof(SSMLPitchPlus)]; set => this[nameof(SSMLPitchPlus)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("2")]
        public string SSMLPitchMinus { get => (string)this[nameof(SSMLPitchMinus)]; set => this[nameof(SSMLPitchMinus)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string EmotionType { get => (string)this[nameof(EmotionType)]; set => this[nameof(EmotionType)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string EmotionLevel { get => (string)this[nameof(EmotionLevel)]; set => this[nameof(EmotionLevel)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("ja-JP-NanamiNeural")]
        public string PowerPointToMovieVoiceType { get => (string)this[nameof(PowerPointToMovieVoiceType)]; set => this[nameof(PowerPointToMovieVoiceType)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType2 { get => (string)this[nameof(PowerPointToMovieVoiceType2)]; set => this[nameof(PowerPointToMovieVoiceType2)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType3 { get => (string)this[nameof(PowerPointToMovieVoiceType3)]; set => this[nameof(PowerPointToMovieVoiceType3)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType4 { get => (string)this[nameof(PowerPointToMovieVoiceType4)]; set => this[nameof(PowerPointToMovieVoiceType4)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType5 { get => (string)this[nameof(PowerPointToMovieVoiceType5)]; set => this[nameof(PowerPointToMovieVoiceType5)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType6 { get => (string)this[nameof(PowerPointToMovieVoiceType6)]; set => this[nameof(PowerPointToMovieVoiceType6)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType7 { get => (string)this[nameof(PowerPointToMovieVoiceType7)]; set => this[nameof(PowerPointToMovieVoiceType7)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieVoiceType8 { get => (string)this[nameof(PowerPointToMovieVoiceType8)]; set => this[nameof(PowerPointToMovieVoiceType8)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("1")]
        public double PowerPointToMovieSpeed { get => (double)this[nameof(PowerPointToMovieSpeed)]; set => this[nameof(PowerPointToMovieSpeed)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("100")]
        public int PowerPointToMovieSpeedR { get => (int)this[nameof(PowerPointToMovieSpeedR)]; set => this[nameof(PowerPointToMovieSpeedR)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("0")]
        public double PowerPointToMoviePitch { get => (double)this[nameof(PowerPointToMoviePitch)]; set => this[nameof(PowerPointToMoviePitch)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("100")]
        public int PowerPointToMoviePitchR { get => (int)this[nameof(PowerPointToMoviePitchR)]; set => this[nameof(PowerPointToMoviePitchR)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string FormPPtoMovieToDir { get => (string)this[nameof(FormPPtoMovieToDir)]; set => this[nameof(FormPPtoMovieToDir)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ComboBoxTranslateEngineSelectedItem { get => (string)this[nameof(ComboBoxTranslateEngineSelectedItem)]; set => this[nameof(ComboBoxTranslateEngineSelectedItem)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool checkBoxUseDictionaryChecked { get => (bool)this[nameof(checkBoxUseDictionaryChecked)]; set => this[nameof(checkBoxUseDictionaryChecked)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool checkBoxUseVoiceDecorationsChecked { get => (bool)this[nameof(checkBoxUseVoiceDecorationsChecked)]; set => this[nameof(checkBoxUseVoiceDecorationsChecked)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("1")]
        public int PowerPointToMovieCaption { get => (int)this[nameof(PowerPointToMovieCaption)]; set => this[nameof(PowerPointToMovieCaption)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool PowerPointToMovieTranslation { get => (bool)this[nameof(PowerPointToMovieTranslation)]; set => this[nameof(PowerPointToMovieTranslation)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("1")]
        public int PowerPointToMovieInterval { get => (int)this[nameof(PowerPointToMovieInterval)]; set => this[nameof(PowerPointToMovieInterval)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("1920")]
        public int PowerPointToMovieSizePx { get => (int)this[nameof(PowerPointToMovieSizePx)]; set => this[nameof(PowerPointToMovieSizePx)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("30")]
        public int PowerPointToMovieFramerate { get => (int)this[nameof(PowerPointToMovieFramerate)]; set => this[nameof(PowerPointToMovieFramerate)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("True")]
        public bool FormPPtoMovieAutoSlideChecked { get => (bool)this[nameof(FormPPtoMovieAutoSlideChecked)]; set => this[nameof(FormPPtoMovieAutoSlideChecked)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue(".mp4")]
        public string PowerPointToMovieOutputFormat { get => (string)this[nameof(PowerPointToMovieOutputFormat)]; set => this[nameof(PowerPointToMovieOutputFormat)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool PowerPointToMovieOutFrame { get => (bool)this[nameof(PowerPointToMovieOutFrame)]; set => this[nameof(PowerPointToMovieOutFrame)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool PowerPointToMovieDisplayNote { get => (bool)this[nameof(PowerPointToMovieDisplayNote)]; set => this[nameof(PowerPointToMovieDisplayNote)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("center")]
        public string VttAlign { get => (string)this[nameof(VttAlign)]; set => this[nameof(VttAlign)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool EmbedSubtitle { get => (bool)this[nameof(EmbedSubtitle)]; set => this[nameof(EmbedSubtitle)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("24")]
        public double SubtitleSize { get => (double)this[nameof(SubtitleSize)]; set => this[nameof(SubtitleSize)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string PowerPointToMovieSourceLang { get => (string)this[nameof(PowerPointToMovieSourceLang)]; set => this[nameof(PowerPointToMovieSourceLang)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string TranslateTool { get => (string)this[nameof(TranslateTool)]; set => this[nameof(TranslateTool)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string DeepLGlossary { get => (string)this[nameof(DeepLGlossary)]; set => this[nameof(DeepLGlossary)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string GeminiGlossary { get => (string)this[nameof(GeminiGlossary)]; set => this[nameof(GeminiGlossary)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string FormTranslationDocumentDestLang { get => (string)this[nameof(FormTranslationDocumentDestLang)]; set => this[nameof(FormTranslationDocumentDestLang)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string FormTranslationDocumentEngine { get => (string)this[nameof(FormTranslationDocumentEngine)]; set => this[nameof(FormTranslationDocumentEngine)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("ja-JP")]
        public string FormatTextLanguage { get => (string)this[nameof(FormatTextLanguage)]; set => this[nameof(FormatTextLanguage)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("ja-JP")]
        public string SummarizeTextLanguage { get => (string)this[nameof(SummarizeTextLanguage)]; set => this[nameof(SummarizeTextLanguage)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("300")]
        public int SummarizeTextCount { get => (int)this[nameof(SummarizeTextCount)]; set => this[nameof(SummarizeTextCount)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("summarize")]
        public string TextEditorOutputType { get => (string)this[nameof(TextEditorOutputType)]; set => this[nameof(TextEditorOutputType)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("5")]
        public int TextEditorBulletPointCount { get => (int)this[nameof(TextEditorBulletPointCount)]; set => this[nameof(TextEditorBulletPointCount)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("5")]
        public int TextEditorQuestionCount { get => (int)this[nameof(TextEditorQuestionCount)]; set => this[nameof(TextEditorQuestionCount)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("4")]
        public int TextEditorChoiceCount { get => (int)this[nameof(TextEditorChoiceCount)]; set => this[nameof(TextEditorChoiceCount)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("single_choice")]
        public string TextEditorQuestionFormat { get => (string)this[nameof(TextEditorQuestionFormat)]; set => this[nameof(TextEditorQuestionFormat)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("normal")]
        public string TextEditorQuestionDifficulty { get => (string)this[nameof(TextEditorQuestionDifficulty)]; set => this[nameof(TextEditorQuestionDifficulty)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("pick_q_a")]
        public string TextEditorQAFormat { get => (string)this[nameof(TextEditorQAFormat)]; set => this[nameof(TextEditorQAFormat)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string SpeechToTextLanguage { get => (string)this[nameof(SpeechToTextLanguage)]; set => this[nameof(SpeechToTextLanguage)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("google")]
        public string SpeechToTextSelectedEngine { get => (string)this[nameof(SpeechToTextSelectedEngine)]; set => this[nameof(SpeechToTextSelectedEngine)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string SpeechToTextSoundFile { get => (string)this[nameof(SpeechToTextSoundFile)]; set => this[nameof(SpeechToTextSoundFile)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string SpeechToTextTextFile { get => (string)this[nameof(SpeechToTextTextFile)]; set => this[nameof(SpeechToTextTextFile)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool SpeechToTextUseDictionary { get => (bool)this[nameof(SpeechToTextUseDictionary)]; set => this[nameof(SpeechToTextUseDictionary)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool SpeechToTextEnableDiarization { get => (bool)this[nameof(SpeechToTextEnableDiarization)]; set => this[nameof(SpeechToTextEnableDiarization)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string RealtimeSTTInputDevice { get => (string)this[nameof(RealtimeSTTInputDevice)]; set => this[nameof(RealtimeSTTInputDevice)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string RealtimeSTTLanguage { get => (string)this[nameof(RealtimeSTTLanguage)]; set => this[nameof(RealtimeSTTLanguage)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("True")]
        public bool RealtimeSTTSetPunctuation { get => (bool)this[nameof(RealtimeSTTSetPunctuation)]; set => this[nameof(RealtimeSTTSetPunctuation)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string RealtimeSTTTextFile { get => (string)this[nameof(RealtimeSTTTextFile)]; set => this[nameof(RealtimeSTTTextFile)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieSource { get => (string)this[nameof(CompressMovieSource)]; set => this[nameof(CompressMovieSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieDestFolderPath { get => (string)this[nameof(CompressMovieDestFolderPath)]; set => this[nameof(CompressMovieDestFolderPath)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("_compressed")]
        public string CompressMovieSuffix { get => (string)this[nameof(CompressMovieSuffix)]; set => this[nameof(CompressMovieSuffix)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("mp4")]
        public string CompressMovieEnc { get => (string)this[nameof(CompressMovieEnc)]; set => this[nameof(CompressMovieEnc)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieDirective { get => (string)this[nameof(CompressMovieDirective)]; set => this[nameof(CompressMovieDirective)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieMovieBitrate { get => (string)this[nameof(CompressMovieMovieBitrate)]; set => this[nameof(CompressMovieMovieBitrate)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieAudioBitrate { get => (string)this[nameof(CompressMovieAudioBitrate)]; set => this[nameof(CompressMovieAudioBitrate)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMoviePixelFormat { get => (string)this[nameof(CompressMoviePixelFormat)]; set => this[nameof(CompressMoviePixelFormat)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CompressMovieResolution { get => (string)this[nameof(CompressMovieResolution)]; set => this[nameof(CompressMovieResolution)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string fps { get => (string)this[nameof(fps)]; set => this[nameof(fps)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string TrimMovieSourceFileName { get => (string)this[nameof(TrimMovieSourceFileName)]; set => this[nameof(TrimMovieSourceFileName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string TrimMovieDestDir { get => (string)this[nameof(TrimMovieDestDir)]; set => this[nameof(TrimMovieDestDir)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string TrimMovieFileName { get => (string)this[nameof(TrimMovieFileName)]; set => this[nameof(TrimMovieFileName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ConcatMovieSource { get => (string)this[nameof(ConcatMovieSource)]; set => this[nameof(ConcatMovieSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ConcatMovieDestFolderPath { get => (string)this[nameof(ConcatMovieDestFolderPath)]; set => this[nameof(ConcatMovieDestFolderPath)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ConcatOutputName { get => (string)this[nameof(ConcatOutputName)]; set => this[nameof(ConcatOutputName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CombineMovieSource { get => (string)this[nameof(CombineMovieSource)]; set => this[nameof(CombineMovieSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CombineSoundSource { get => (string)this[nameof(CombineSoundSource)]; set => this[nameof(CombineSoundSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CombineMovieDestFolderPath { get => (string)this[nameof(CombineMovieDestFolderPath)]; set => this[nameof(CombineMovieDestFolderPath)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string CombineOutputName { get => (string)this[nameof(CombineOutputName)]; set => this[nameof(CombineOutputName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ExtractMovieSource { get => (string)this[nameof(ExtractMovieSource)]; set => this[nameof(ExtractMovieSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ExtractMovieDestFolderPath { get => (string)this[nameof(ExtractMovieDestFolderPath)]; set => this[nameof(ExtractMovieDestFolderPath)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ExtractOutputName { get => (string)this[nameof(ExtractOutputName)]; set => this[nameof(ExtractOutputName)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ExtractDataType { get => (string)this[nameof(ExtractDataType)]; set => this[nameof(ExtractDataType)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string MuteMovieSourceDir { get => (string)this[nameof(MuteMovieSourceDir)]; set => this[nameof(MuteMovieSourceDir)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string MuteMovieDestDir { get => (string)this[nameof(MuteMovieDestDir)]; set => this[nameof(MuteMovieDestDir)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string InfoMovieSource { get => (string)this[nameof(InfoMovieSource)]; set => this[nameof(InfoMovieSource)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("")]
        public string ScormOutputDirectory { get => (string)this[nameof(ScormOutputDirectory)]; set => this[nameof(ScormOutputDirectory)] = value; }
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("False")]
        public bool UploadPublic { get => (bool)this[nameof(UploadPublic)]; set => this[nameof(UploadPublic)] = value; }
        // The account that sends error reports (App.SendErrorMessageMail), set in the program's config.
        [System.Configuration.ApplicationScopedSetting, System.Configuration.DefaultSettingValue("<SMTP_USER>")]
        public string SmtpUser => (string)this[nameof(SmtpUser)];
        [System.Configuration.ApplicationScopedSetting, System.Configuration.DefaultSettingValue("<SMTP_PASSWORD>")]
        public string SmtpPassword => (string)this[nameof(SmtpPassword)];
    }
}
