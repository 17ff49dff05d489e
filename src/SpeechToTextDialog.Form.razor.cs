/*
 * Runs the code behind of a Blazor dialog hosted in a WPF application that turns a chosen
 * audio/video, image or PDF file into a text file. The permission flags on Auth decide which file
 * types the open dialog offers and Valid accepts. ShowAsync resets the inputs and restores
 * language, engine and option choices from the saved settings. SelectSoundFile and SelectTextFile
 * fill the source and output paths through WPF file dialogs, and SelectSoundFile sets isSpeechFile
 * and isPdfFile from the extension. Save runs Valid, which leaves errorMessage null on success,
 * then stores the choices and starts one conversion method on a background task. Most property
 * setters call StateHasChanged so each change re-renders at once.
 */
using BlazorStrap;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using System.IO;
using System.Windows;

namespace POPCORN;
public partial class SpeechToTextDialog : ComponentBase, IDisposable
{
    /// <summary>
    ///  動画 or 音声ファイルの拡張子リスト
    /// </summary>
    private List<string> MovieExtensionList =>
        MovieExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    ///  画像ファイルの拡張子リスト
    /// </summary>
    private List<string> ImageExtensionList =>
        ImageExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    ///  PDFファイルの拡張子リスト
    /// </summary>
    private List<string> PdfExtensionList =>
        new List<string> { $".{PdfExtensions["*.".Length..]}" };

    /// <summary>
    ///  動画ファイルと画像ファイルの拡張子リスト
    /// </summary>
    private List<string> MovieAndImageExtensionList =>
        MovieAndImageExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    ///  動画ファイルとPDFファイルの拡張子リスト
    /// </summary>
    private List<string> MovieAndPdfExtensionList =>
        MovieAndPdfExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    ///  画像ファイルとPDFファイルの拡張子リスト
    /// </summary>
    private List<string> ImageAndPdfExtensionList =>
        ImageAndPdfExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    ///  動画ファイルと画像ファイルとPDFファイルの拡張子リスト
    /// </summary>
    private List<string> AllExtensionList =>
        AllExtensions.Replace("*", "").Split(';').ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

    /// <summary>
    /// OKダイアログ
    /// </summary>
    private OKDialog okDialog { get; set; }

    /// <summary>
    /// ダイアログのモーダル
    /// </summary>
    private BSModal bsModal { get; set; }

    /// <summary>
    /// ConfirmDialog
    /// </summary>
    private ConfirmDialog confirmDialog { get; set; }

    /// <summary>
    /// ConfirmDialogYesNo
    /// </summary>
    private ConfirmDialogYesNo confirmDialogYesNo { get; set; }

    /// <summary>
    /// PleaseWaitDialog
    /// </summary>
    private PleaseWaitDialog pleaseWaitDialog { get; set; }
    /// <summary>
    /// Component references for the confirmation dialogs of the summary, bullet point, question,
    /// Q&amp;A and translation operations.
    /// </summary>
    private ConfirmSummarizeDialog confirmSummarizeDialog { get; set; }
    private ConfirmBulletPointsDialog confirmBulletPointsDialog { get; set; }
    private ConfirmMakeQuestionDialog confirmMakeQuestionDialog { get; set; }
    private ConfirmCreateQADialog confirmCreateQADialog { get; set; }
    private ConfirmTranslationDialog confirmTranslationDialog { get; set; }

    /// <summary>
    /// テンポラリーフォルダ
    /// </summary>
    public string TempDirName => Global.PowerPointTempPath;

    /// <summary>
    /// 入力欄のdisable設定
    /// </summary>
    private bool disableInputs
    {
        get { return _disableInputs; }
        set
        {
            _disableInputs = value;
            // Re-renders on every assignment, so the enabled state changes right away;
            // SelectSoundFile also assigns it inside the WPF dispatcher callback.
            StateHasChanged();
        }
    }

    /// <summary>
    /// 変換元ファイルのフルパス
    /// </summary>
    public string selectedSoundFile
    {
        get { return _selectedSoundFile; }
        set
        {
            _selectedSoundFile = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 変換後のテキストファイルのフルパス
    /// </summary>
    public string selectedTextFile
    {
        get { return _selectedTextFile; }
        set
        {
            _selectedTextFile = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 音声の言語コード
    /// </summary>
    public string sourceLang
    {
        get { return _sourceLang; }
        set
        {
            _sourceLang = value;
            // The dictionary option follows the language prefix, e.g. "ja-JP", "en-US" or "zh-CN"
            // allow it while "fr-FR" does not; ShowAsync and OnSelectedEngineChanged both change
            // the language through this setter.
            canUseDictionary = value.StartsWith("ja") || value.StartsWith("en") || value.StartsWith("zh");
            StateHasChanged();
        }
    }

    public string pdfPassword
    {
        get { return _pdfPassword; }
        set
        {
            _pdfPassword = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 音声認識可能なエンジン
    /// </summary>
    public List<KeyValuePair<string, string>> Engines
    {
        get
        {
            // Each pair holds the display text and the engine key; the keys "microsoft", "google"
            // and "gemini" are the values compared in OnSelectedEngineChanged, TargetLangs and
            // Save, and the Gemini entry appears only when Auth.CanUseGeminiS2t is set.
            if (Auth.CanUseGeminiS2t)
            {
                return new()
                {
                    new KeyValuePair<string,string>("Microsoft" + Properties.Resources.WithPunctuation,"microsoft"),
                    new KeyValuePair<string,string>("Google" + Properties.Resources.WithoutPunctuation,"google"),
                    new KeyValuePair<string,string>("Google/Gemini(AI)","gemini")
                };
            }
            else
            {
                return new()
                {
                    new KeyValuePair<string,string>("Microsoft" + Properties.Resources.WithPunctuation,"microsoft"),
                    new KeyValuePair<string,string>("Google" + Properties.Resources.WithoutPunctuation,"google")
                };
            }
        }
    }

    /// <summary>
    /// 音声認識エンジン
    /// </summary>
    public string selectedEngine
    {
        get { return _selectedEngine; }
        set
        {
            _selectedEngine = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 音声認識エンジンを選択時のチェック
    /// </summary>
    /// <param name="e"></param>
    private void OnSelectedEngineChanged(ChangeEventArgs e)
    {
        // 元の言語
        var srcLang = sourceLang;

        // 音声認識エンジンを変更
        selectedEngine = e!.Value!.ToString()!;

        // 句読点あり
        setPunctuation = e!.Value!.ToString() == "microsoft";

        // AI音声認識
        useAI = e!.Value!.ToString() == "gemini";

        // 使用可能な言語を確認
        var srcLangs = LangAndVoice.azureTargetLangs;
        // Gemini uses its own language list, while Microsoft and Google share the Azure list, the
        // same split TargetLangs makes.
        if (e!.Value!.ToString() == "gemini")
        {
            srcLangs = LangAndVoice.AITargetLangs;
        }
        // Find on a list of KeyValuePair returns the default pair with a null Value when nothing
        // matches, which is why the next checks test lang.Value for null or empty.
        var lang = srcLangs.Find(v => v.Value == srcLang);

        // 同じ言語がないならば、最初に見つけた同じ国の言語
        if (string.IsNullOrEmpty(lang.Value))
        {
            // Falls back to the first entry with the same two-letter prefix, e.g. "en-IN" missing
            // from the new list picks the first "en-..." entry; Substring(0, 2) needs a language
            // code of at least two characters.
            lang = srcLangs.Find(v => v.Value.ToLower()
                .StartsWith(srcLang.ToLower().Substring(0, 2)));
        }

        // 同じ国の言語がないならば、日本語
        if (string.IsNullOrEmpty(lang.Value))
        {
            // When neither an exact nor a prefix match exists, the first Japanese entry of the
            // list becomes the source language.
            sourceLang = srcLangs.Find(v => v.Value.ToLower().StartsWith("ja")).Value;
        }
        else
        {
            sourceLang = lang.Value;
        }
        StateHasChanged();
    }

    /// <summary>
    /// 翻訳先言語
    /// </summary>
    public List<KeyValuePair<string, string>> TargetLangs
    {
        get
        {
            // An empty engine is treated like Microsoft or Google, so before any engine is chosen
            // the Azure language list is shown.
            if (string.IsNullOrEmpty(selectedEngine) ||
                selectedEngine == "microsoft" || selectedEngine == "google")
            {
                return LangAndVoice.azureTargetLangs;
            }
            else
            {
                return LangAndVoice.AITargetLangs;
            }
        }
    }

    /// <summary>
    /// 出力欄のテキスト
    /// </summary>
    private string outputText
    {
        get { return _outputText; }
        set
        {
            // Unlike the other setters this one does not re-render; SelectSoundFile, Clear, Save
            // and ShowAsync call StateHasChanged themselves after assigning it.
            _outputText = value;
        }
    }

    /// <summary>
    /// 話者数
    /// 話者ダイアライズのときに使用する
    /// </summary>
    private string speakerCount
    {
        get { return _speakerCount; }
        set
        {
            _speakerCount = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 句読点を付けるかどうか
    /// </summary>
    private bool setPunctuation
    {
        get { return _setPunctuation; }
        set
        {
            _setPunctuation = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// AIを使うかどうか
    /// </summary>
    private bool useAI
    {
        get { return _useAI; }
        set
        {
            _useAI = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 辞書を使用するかどうか
    /// </summary>
    private bool useDictionary
    {
        get { return _useDictionary; }
        set
        {
            _useDictionary = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 辞書が使用できるかどうか
    /// </summary>
    private bool canUseDictionary
    {
        get { return _canUseDictionary; }
        set
        {
            _canUseDictionary = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// ダイアライズをするかどうか
    /// </summary>
    private bool enableDiarization
    {
        // Diarization reads as false whenever useAI is false, even if true was stored, so
        // switching to a non-AI engine turns it off without clearing the stored value.
        get { return useAI && _enableDiarization; }
        set
        {
            _enableDiarization = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// PDFをイメージとして読込む
    /// </summary>
    private bool convertAsImage
    {
        // Reads as false when Auth.CanUseAITextProcess is not set, whatever was stored.
        get { return Auth.CanUseAITextProcess && _convertAsImage; }
        set
        {
            _convertAsImage = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 保存ファイルの初期値
    /// </summary>
    public string InitialSaveTranslatedFileName
    {
        get
        {
            try
            {
                // For "C:\rec\talk.mp4" this gives "talk.txt"; an empty source path gives ".txt".
                return Path.GetFileNameWithoutExtension(selectedSoundFile) + ".txt";
            }
            catch
            {
                // Any exception from the path call yields an empty default name instead of failing
                // the render.
                return "";
            }
        }
    }

    /// <summary>
    /// Parent state object; ShowAsync sets root.NotOnSession and calls root.RefreshState when it
    /// finds no active session.
    /// </summary>
    [Parameter]
    public Root root { get; set; }

    [Parameter]
    public Action closeAction { get; set; }

    /// <summary>
    /// エディタを起動するデリゲート
    /// </summary>
    [Parameter]
    public Action<string, string, int, string, int, string, string> editorAction { get; set; }

    /// <summary>
    /// 翻訳モーダルのデリゲート
    /// </summary>
    [Parameter]
    public Action<string, string, string, string> translateAction { get; set; }

    /// <summary>
    /// Called by ShowAsync together with root.RefreshState when Auth reports no active session.
    /// </summary>
    [Parameter]
    public Action clearSessionAction { get; set; }

    /// <summary>
    /// 音声ファイルを選択して、SelectedSoundFileに入れる
    /// </summary>
    private async void SelectSoundFile()
    {
        string inputFileType;
        string extensions;

        var directory = "";
        // The open dialog starts in the folder of the current source file only when that folder
        // still exists; otherwise an empty InitialDirectory leaves the choice to the dialog.
        if (string.IsNullOrEmpty(selectedSoundFile) || !Directory.Exists(Path.GetDirectoryName(selectedSoundFile)))
        {
            directory = "";
        }
        else
        {
            directory = Path.GetDirectoryName(selectedSoundFile);
        }

        // disableInputs is a re-entry guard: a second call while the dialog is open returns here,
        // and the flag is reset only after the dialog closes.
        if (disableInputs)
        {
            return;
        }
        disableInputs = true;

        // 動画か画像か
        if (Auth.CanSpeechToText && Auth.CanUseOcr && Auth.CanUsePdfToText)
        {
            // The filter follows the permission flags from the widest combination down; with none
            // of OCR or PDF allowed it offers audio/video files only.
            extensions = AllExtensions;
            inputFileType = Properties.Resources.CommonSoundOrImageOrPdfFile;
        }
        else if (Auth.CanSpeechToText && Auth.CanUseOcr)
        {
            extensions = MovieAndImageExtensions;
            inputFileType = Properties.Resources.CommonSoundOrPictureFile;
        }
        else if (Auth.CanSpeechToText && Auth.CanUsePdfToText)
        {
            extensions = MovieAndPdfExtensions;
            inputFileType = Properties.Resources.CommonSoundOrPdfFile;
        }
        else if (Auth.CanUseOcr && Auth.CanUsePdfToText)
        {
            extensions = ImageAndPdfExtensions;
            inputFileType = Properties.Resources.CommonImageOrPdfFile;
        }
        else if (Auth.CanUseOcr)
        {
            extensions = ImageExtensions;
            inputFileType = Properties.Resources.CommonPictureFile;
        }
        else if (Auth.CanUsePdfToText)
        {
            extensions = PdfExtensions;
            inputFileType = Properties.Resources.CommonPdfFile;
        }
        else
        {
            extensions = MovieExtensions;
            inputFileType = Properties.Resources.CommonSoundFile;
        }

        // The WPF OpenFileDialog is shown through Dispatcher.Invoke on a pool thread, so the
        // dialog runs on the WPF UI thread while this method awaits its closing.
        await Task.Run(() =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Filter has the "label|patterns" form the WPF dialog expects, and the title
                // replaces "file" in the resource text with the lowercased file type label.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Properties.Resources.CommonSelectFile.Replace("file", inputFileType.ToLower()),
                    InitialDirectory = directory,
                    Filter = $"{inputFileType}|{extensions}"
                };
                // ファイルを選択したら、SelectedSoundFileに入れる
                if (dlg.ShowDialog() == true)
                {
                    // Assigning through the setter re-renders the component from inside the
                    // dispatcher callback.
                    selectedSoundFile = dlg.FileName;

                    // 出力先が空ならば、とりあえず入力と同じ場所に同じ拡張子で入れる
                    if (string.IsNullOrEmpty(selectedTextFile))
                    {
                        // Only an empty output path is filled, e.g. "D:\rec\talk.m4a" suggests
                        // "D:\rec\talk.txt"; an output path the user already chose is kept.
                        selectedTextFile = Path.GetDirectoryName(selectedSoundFile) +
                            @"\" + Path.GetFileNameWithoutExtension(selectedSoundFile) + ".txt";
                    }
                }
                // Inputs are re-enabled whether a file was chosen or the dialog was cancelled.
                disableInputs = false;
            });
        });

        // ファイルの種類を確認
        string i_ext = Path.GetExtension(selectedSoundFile)?.ToLowerInvariant();
        // The extension is lowercased, so "Talk.MP3" gives ".mp3"; after a cancel the flags are
        // recomputed from the previous selection. Audio/video goes to speech recognition, ".pdf"
        // to PDF reading, and anything else is handled as an image by Save.
        if (MovieExtensionList.Contains(i_ext))
        {
            isSpeechFile = true;
            isPdfFile = false;
        }
        else if (i_ext == ".pdf")
        {
            isSpeechFile = false;
            isPdfFile = true;
        }
        else
        {
            isSpeechFile = false;
            isPdfFile = false;
        }

        // Clears the previous result so output never belongs to another source file.
        outputText = "";
        StateHasChanged();
    }

    /// <summary>
    /// ファイルを選択して、SelectedTextFileに入れる
    /// </summary>
    private async void SelectTextFile()
    {
        // Same re-entry guard as SelectSoundFile.
        if (disableInputs)
        {
            return;
        }
        disableInputs = true;

        // SaveFile returns an empty string on cancel, so cancelling replaces the previous output
        // path with an empty one; the suggested name comes from InitialSaveTranslatedFileName.
        selectedTextFile = await SaveFile(
            "テキストファイル|*.txt",
            Path.GetDirectoryName(selectedTextFile),
            InitialSaveTranslatedFileName);


        // 入力と出力に同じファイルが入っていたら、空にしてエラー
        if (!string.IsNullOrEmpty(selectedTextFile) && selectedSoundFile == selectedTextFile)
        {
            // The comparison is an exact string match, so the same file written with other letter
            // case is not caught here; on a match the output is cleared, the error shown and the
            // inputs released before returning.
            selectedTextFile = "";
            StateHasChanged();
            ShowCommonErrorDialog(Properties.Resources.ErrorSourceAndDestIsSameFileName);
            disableInputs = false;
            return;
        }

        StateHasChanged();
        disableInputs = false;
    }

    /// <summary>
    /// 汎用エラーダイアログを表示
    /// </summary>
    /// <param name="body"></param>
    private void ShowCommonErrorDialog(string body)
    {
        // Marshals onto the WPF dispatcher so it can be called from background conversion threads;
        // a fresh OKDialogProps is built for each error.
        Application.Current.Dispatcher.Invoke(() =>
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Properties.Resources.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        });
    }

    public void CheckSttDictionary()
    {
        try
        {
            // Trim('/') drops slashes at both ends of the configured server address so that
            // joining it with "/direct/" gives a single slash; the page opens through
            // Global.ProcessStart.
            Global.ProcessStart($"{Properties.Settings.Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/s2t_dictionaries&lang={App.CIName}");
        }
        catch (Exception ex)
        {
            // Failures are logged and reported with the warning dialog, reusing the current
            // okDialogProps object.
            Global.Log.Error(ex);
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Properties.Resources.CommonError;
            okDialogProps.Body = Properties.Resources.MainBrowserError;
            StateHasChanged();
            okDialog.Show();
        }
    }

    /// <summary>
    /// 音声認識の情報
    /// </summary>
    public string infoString1
    {
        get
        {
            // Returns an empty string until ShowAsync has loaded appInfo.
            if (appInfo == null)
            {
                return "";
            }

            // Pay-per-use or unlimited accounts see the hours used this month; others see the
            // hours left of their limit.
            if (Auth.IsPayPerUse || Auth.CanUseSTTUnlimited)
            {
                // Times are fractional hours: 2.75 gives hour 2 and min 45, and PadLeft turns 5
                // minutes into "05"; "XX" becomes the two-digit current month and "YY" the time
                // text.
                var hour = (int)appInfo.SpeechToTextUsedTime;
                var min = (int)((appInfo.SpeechToTextUsedTime - hour) * 60);
                var hourString = string.Format(Properties.Resources.CommonHourFormat, hour, min.ToString().PadLeft(2, '0'));
                return Properties.Resources.SpeechToTextUsedTime
                    .Replace("XX", DateTime.Now.Month.ToString("D2"))
                    .Replace("YY", hourString);
            }
            else
            {
                // Remaining time is the limit minus usage, e.g. 10 and 7.5 give 2.5, shown as 2
                // hours 30 minutes.
                var limit = appInfo.SpeechToTextMaxTime - appInfo.SpeechToTextUsedTime;
                var hour = (int)limit;
                var min = (int)((limit - hour) * 60);
                var limitString = string.Format(Properties.Resources.CommonHourFormat, hour, min.ToString().PadLeft(2, '0'));

                return Properties.Resources.SpeechToTextMaxTime
                    .Replace("XX", DateTime.Now.Month.ToString("D2"))
                    .Replace("YY", limitString); ;
            }
        }
    }

    /// <summary>
    /// AIテキストの情報
    /// </summary>
    public string infoString0
    {
        get
        {
            if (appInfo == null)
            {
                return "";
            }

            // Same split as infoString1 but in characters; "#,0" adds group separators, e.g.
            // 1234567 as 1,234,567 under an English culture.
            if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
            {
                return Properties.Resources.AITextUsedChar.Replace("XX", DateTime.Now.Month.ToString("D2"))
                    .Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
            }
            else
            {
                return Properties.Resources.AITextCharLimit.Replace("XX", DateTime.Now.Month.ToString("D2"))
                    .Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
            }
        }
    }

    /// <summary>
    /// 保存ダイアログ
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="initialDir"></param>
    /// <param name="initialFileName"></param>
    /// <returns></returns>
    private async Task<string> SaveFile(string filter, string? initialDir = null, string? initialFileName = null)
    {
        // Stays empty when the dialog is cancelled, which is what callers receive in that case.
        string res = "";

        await Task.Run(() =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = filter;
                // Null arguments leave the dialog defaults in place instead of overwriting them.
                if (initialDir != null)
                {
                    dlg.InitialDirectory = initialDir;
                }
                if (initialFileName != null)
                {
                    dlg.FileName = initialFileName;
                }
                if (dlg.ShowDialog() == true)
                {
                    res = dlg.FileName;
                }
            });
        });

        return res;
    }

    /// <summary>
    /// エラーダイアログを表示
    /// </summary>
    /// <param name="body"></param>
    private void CommonErrorDialog(string body)
    {
        // Builds the same warning as ShowCommonErrorDialog but without Dispatcher.Invoke, so it
        // runs on the calling thread.
        okDialogProps = new OKDialogProps();
        okDialogProps.IconClass = OKDialogProps.IconClassWarning;
        okDialogProps.Title = Properties.Resources.CommonError;
        okDialogProps.Body = body;
        StateHasChanged();
        okDialog.Show();
    }

    /// <summary>
    /// モーダルを開くときの設定
    /// </summary>
    public async void ShowAsync()
    {
        // Any exception during initialization is swallowed unless Auth reports no active session,
        // in which case the error is shown.
        try
        {
            // モーダルを表示する際の入力値の初期化
            await bsModal.ShowAsync();

            // appInfo feeds infoString0, infoString1 and the usage limit check in Valid.
            appInfo = Auth.GetAppInfo();
            selectedSoundFile = "";
            selectedTextFile = "";
            outputText = "";

            // 元の言語
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.SpeechToTextLanguage))
            {
                var lang = Properties.Settings.Default.SpeechToTextLanguage;
                // A saved code without a hyphen, such as "en", is widened to the first Azure
                // language starting with it; an unknown one becomes "ja-JP". A full code like
                // "fr-FR" is used as saved.
                if (lang.Split('-').Count() == 1)
                {
                    // 言語
                    if (LangAndVoice.azureTargetLangs.Any(pair => pair.Value.StartsWith(lang)))
                    {
                        // a-b
                        lang = LangAndVoice.azureTargetLangs.Find(pair => pair.Value.StartsWith(lang)).Value;
                    }
                    else
                    {
                        lang = "ja-JP";
                    }
                }
                // The sourceLang setter already sets canUseDictionary; the following line sets it
                // again from the same rule.
                sourceLang = lang;
            }
            else
            {
                sourceLang = "ja-JP";
            }
            canUseDictionary = sourceLang.StartsWith("ja") || sourceLang.StartsWith("en") || sourceLang.StartsWith("zh");

            // エンジンの種類
            if (!Auth.CanUseGeminiS2t && Properties.Settings.Default.SpeechToTextSelectedEngine == "gemini")
            {
                // A saved Gemini choice is downgraded to Google when the account may no longer use
                // Gemini.
                selectedEngine = "google";
            }
            else
            {
                selectedEngine = Properties.Settings.Default.SpeechToTextSelectedEngine;
            }
            // The derived flags follow the engine: punctuation only for Microsoft, AI only for
            // permitted Gemini, and diarization and dictionary only when AI or dictionary support
            // allows them.
            setPunctuation = selectedEngine == "microsoft";
            useAI = Auth.CanUseGeminiS2t && selectedEngine == "gemini";
            enableDiarization = useAI && Properties.Settings.Default.SpeechToTextEnableDiarization;
            useDictionary = canUseDictionary && Properties.Settings.Default.SpeechToTextUseDictionary;
        }
        catch (Exception ex)
        {
            // On session loss the parent is refreshed and clearSessionAction runs before the
            // message is shown.
            if (!Auth.HasActiveSession)
            {
                // セッションなし
                root.NotOnSession = false;
                root.RefreshState();
                clearSessionAction();

                ShowCommonErrorDialog(ex.Message);
            }
        }

        // Runs after both success and a caught exception.
        StateHasChanged();
    }

    /// <summary>
    /// コンポーネントが破棄されるとき
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// 文言をコピーする
    /// </summary>
    /// <returns></returns>
    private async Task Copy()
    {
        // Selection offsets come from JS functions on the element with id "outputtextarea" and are
        // used as indexes into outputText, so the textarea content and outputText must match.
        var start = await JS.InvokeAsync<int>("GetSelectionStart", "outputtextarea");
        var end = await JS.InvokeAsync<int>("GetSelectionEnd", "outputtextarea");
        // With no selection nothing is copied and the clipboard is left as it was.
        if (start == end) return; // 選択されていない場合はスルー

        var length = end - start;

        // クリップボードに記録
        Clipboard.SetData(DataFormats.Text, outputText.Substring(start, length));

        // JS が実行できないからやむを得ない
        await JS.InvokeVoidAsync("SetSelection", "outputtextarea", start, end);

        return;
    }

    private async void Clear()
    {
        // Clears the textarea through the JS function first, then the bound field, then
        // re-renders.
        await JS.InvokeVoidAsync("SetUndoableText", "outputtextarea", "");
        outputText = "";
        StateHasChanged();
    }

    private async void SelectAll()
    {
        if (!string.IsNullOrEmpty(outputText))
        {
            // Selects from offset 0 to the character count, e.g. "abc" selects 0 to 3; with no
            // text nothing is selected.
            await JS.InvokeVoidAsync("SetSelection", "outputtextarea", 0, outputText.Count());
            StateHasChanged();
        }
    }

    /// <summary>
    ///     バリデーションチェック関数
    /// </summary>
    private void Valid()
    {
        // errorMessage null means valid; each check returns at the first failure with its message,
        // and the finally block re-renders in every case.
        errorMessage = null;

        try
        {
            // 翻訳対象ファイルが入力されているかどうか
            if (string.IsNullOrEmpty(selectedSoundFile))
            {
                errorMessage = Properties.Resources.SelectFileText;
                return;
            }

            // 入力ファイル名入力欄にちゃんとファイルがあるか確認する
            if (!File.Exists(selectedSoundFile))
            {
                errorMessage = Properties.Resources.CommonNotFound.Replace("File", Properties.Resources.CommonSourceFile);
                return;
            }

            // 音声or動画or画像以外ならエラー
            List<string> extensions;
            // The accepted extension list follows the permission flags; with no permission flag
            // set only image extensions pass.
            if (Auth.CanSpeechToText && Auth.CanUseOcr && Auth.CanUsePdfToText)
            {
                extensions = AllExtensionList;
            }
            else if (Auth.CanSpeechToText && Auth.CanUsePdfToText)
            {
                extensions = MovieAndPdfExtensionList;
            }
            else if (Auth.CanSpeechToText && Auth.CanUseOcr)
            {
                extensions = MovieAndImageExtensionList;
            }
            else if (Auth.CanUseOcr && Auth.CanUsePdfToText)
            {
                extensions = ImageAndPdfExtensionList;
            }
            else if (Auth.CanUsePdfToText)
            {
                extensions = PdfExtensionList;
            }
            else if (Auth.CanSpeechToText)
            {
                extensions = MovieExtensionList;
            }
            else
            {
                extensions = ImageExtensionList;
            }
            // Matching is a suffix test on the lowercased path, e.g. "Talk.MP3" ends with ".mp3",
            // so list entries must be lowercase to match.
            if (!extensions.Exists(g => selectedSoundFile.ToLower().EndsWith(g)))
            {
                errorMessage = Properties.Resources.CommonInvalidFile;
                return;
            }

            // ファイル名に無効文字が入っている場合
            var disableChars = Path.GetInvalidFileNameChars();
            // The message lists the characters a file name may not contain.
            if (Path.GetFileName(selectedSoundFile).IndexOfAny(disableChars) > 0)
            {
                errorMessage =
                    Properties.Resources.CommonRegexError.Replace("filename", Properties.Resources.CommonOutputFilename) +
                    @"<br>/""<>?[]:｜*, '~$";
                return;
            }

            // 結果出力ファイル名が入力されているかどうか
            if (string.IsNullOrEmpty(selectedTextFile))
            {
                errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.SpeechToTextOutputFile);
                return;
            }

            // 結果出力先のディレクトリが存在するかどうか
            if (!Directory.Exists(Path.GetDirectoryName(selectedTextFile).Trim()))
            {
                // The output's parent folder must already exist; it is not created here.
                errorMessage = Properties.Resources.CommonNotFound.Replace("File", Properties.Resources.CommonOutputPath);
                return;
            }

            // 結果出力先にディレクトリがあるかどうか
            if (Directory.Exists(selectedTextFile.Trim()))
            {
                // An output path that names an existing directory is rejected, since a text file
                // cannot be written in its place.
                errorMessage = Properties.Resources.TranslateDocDeleteDir
                    .Replace("Pathname", selectedTextFile.Trim()).Replace("Suffix", Properties.Resources.CommonOutputFilename);
                return;
            }

            // 言語
            if (string.IsNullOrEmpty(sourceLang))
            {
                errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.PPToVideoVoiceLang);
                return;
            }

            // Urdu is refused with the Microsoft engine, the only choice that sets setPunctuation.
            if (sourceLang == "ur" && setPunctuation) // ウルドゥー語
            {
                errorMessage = Properties.Resources.SpeechToTextInvalidSourceLanguage;
                return;
            }

            // 動画時間のチェック
            if (isSpeechFile) // 音声認識
            {
                // Only speech files get the length check, which converts the input with ffmpeg
                // first to read its duration.
                string inputFileName = selectedSoundFile;

                // 音声変換
                string option;
                if (setPunctuation)
                {
                    // -vn drops any video stream; Microsoft gets 16 kHz mono 16-bit PCM WAV, the
                    // other engines 44.1 kHz mono FLAC.
                    option = " -vn -ar 16000 -ac 1 -acodec pcm_s16le "; // 句読点あり
                }
                else
                {
                    option = " -vn -ar 44100 -ac 1 -acodec flac -f flac ";
                }

                // ffmpegで音声データ変換
                string flacPath = Path.Combine(TempDirName, "sample.flac");
                if (setPunctuation)
                {
                    flacPath = Path.Combine(TempDirName, "sample.wav"); // 句読点あり
                }
                // -y lets ffmpeg overwrite the sample file left in the temp folder by an earlier
                // run.
                FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-y -i \"{inputFileName}\"{option}\"{flacPath}\"");

                // 動画時間
                double duration = double.Parse(FFMpeg.GetMovieInfo(flacPath)["duration"], System.Globalization.CultureInfo.InvariantCulture);

                // The limit is compared in hours: used 9.5 plus 3600 seconds gives 10.5, above a
                // limit of 10, so the error is set and the temp folder deleted; pay-per-use and
                // unlimited accounts skip this check.
                if (!Auth.IsPayPerUse && !Auth.CanUseSTTUnlimited
                    && appInfo.SpeechToTextMaxTime < appInfo.SpeechToTextUsedTime + duration / 3600)
                {
                    // 利用時間をオーバーする場合
                    errorMessage = Properties.Resources.SpeechToTextMaxTimeError;
                    MyFile.DeleteDirectory(TempDirName);
                }
            }

        }
        finally
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// 待機中
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
    {
        // Dispatcher.Invoke returns the Task from ShowAsync, so this awaits the dialog shown on
        // the WPF thread; "..." is appended to the text.
        await Application.Current.Dispatcher.Invoke(() =>
        {
            pleaseWaitDialog.SetBody(str + "...", IsGoogle: false);
            return pleaseWaitDialog.ShowAsync(cancelAction);
        });
    }

    /// <summary>
    /// 音声を選択したフォルダに字幕txtファイルを保存する
    /// </summary>
    /// <returns></returns>
    private async void Save()
    {
        // The previous result is cleared and the wait dialog opened before validation, because
        // Valid may run ffmpeg and take time.
        outputText = "";
        StateHasChanged();

        await ShowPleaseWaitDialog(Properties.Resources.CommonWait, () =>
        {
            // Cancelling only sets pleaseWaitDialog.Canceled.
            pleaseWaitDialog.Canceled = true;
        });

        string extension = Path.GetExtension(selectedSoundFile);

        // バリデーションチェック
        Valid();

        // On failure the wait dialog is closed before the error is shown, and nothing is saved.
        if (errorMessage != null)
        {
            await pleaseWaitDialog.CloseAsync();
            ShowCommonErrorDialog(errorMessage);
            return;
        }

        // Resourcesに現在のファイル名や言語を保存
        Properties.Settings.Default.SpeechToTextSoundFile = selectedSoundFile;
        // Paths are stored in the user settings; the language is stored unless a PDF is read as
        // text, and the engine, diarization and dictionary options only for speech files.
        Properties.Settings.Default.SpeechToTextTextFile = selectedTextFile.Trim();
        // 言語
        if (!isPdfFile || convertAsImage)
        {
            Properties.Settings.Default.SpeechToTextLanguage = sourceLang.Trim();
        }

        if (isSpeechFile)
        {
            Properties.Settings.Default.SpeechToTextSelectedEngine = selectedEngine;
            Properties.Settings.Default.SpeechToTextEnableDiarization = enableDiarization;
            Properties.Settings.Default.SpeechToTextUseDictionary = useDictionary;
        }
        Properties.Settings.Default.Save();

        // The same values are also put into Application.Current.Resources under matching keys.
        Application.Current.Resources["SpeechToTextSoundFile"] = selectedSoundFile;
        Application.Current.Resources["SpeechToTextTextFile"] = selectedTextFile.Trim();
        // 言語
        if (!isPdfFile || convertAsImage)
        {
            Application.Current.Resources["SpeechToTextLanguage"] = sourceLang.Trim();
        }

        if (isSpeechFile)
        {
            Application.Current.Resources["SpeechToTextSelectedEngine"] = selectedEngine;
            Application.Current.Resources["SpeechToTextEnableDiarization"] = enableDiarization;
            Application.Current.Resources["SpeechToTextUseDictionary"] = useDictionary;
        }


        // 同じファイルが存在していたら、上書きの警告
        var targetFiles = selectedTextFile.Trim();

        // 出力ファイルが存在するなら、上書きするかどうかを選択させる
        if (File.Exists(targetFiles))
        {
            // An existing output file needs confirmation: Yes starts the conversion, No only
            // closes the wait dialog.
            confirmDialogYesNo.Show(
                new ConfirmDialogProps()
                {
                    Body = Properties.Resources.CommonOverwrite.Replace("filename", targetFiles),
                    ConfirmedAction = () =>
                    {
                        // Conversion runs on a pool thread and the returned task is discarded:
                        // speech files use ConvertToText, PDFs use ConvertPdfImageToText when read
                        // as images and ConvertPdfToText otherwise, and anything else uses
                        // ConvertImageToText.
                        _ = Task.Run(() =>
                        {
                            if (isSpeechFile)
                            {
                                ConvertToText();
                            }
                            else if (isPdfFile)
                            {
                                if (Auth.CanUseAITextProcess && convertAsImage)
                                {
                                    ConvertPdfImageToText();
                                }
                                else
                                {
                                    ConvertPdfToText();
                                }
                            }
                            else
                            {
                                ConvertImageToText();
                            }
                        });
                    },
                    NoAction = async () =>
                    {
                        // Closing goes through the WPF dispatcher because this callback may run
                        // off the UI thread.
                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await pleaseWaitDialog.CloseAsync();
                        });
                    }
                }
            );
        }
        else
        {
            // Same dispatch as the confirmed branch, started at once when no output file exists
            // yet.
            _ = Task.Run(() =>
            {
                if (isSpeechFile)
                {
                    ConvertToText();
                }
                else if (isPdfFile)
                {
                    if (Auth.CanUseAITextProcess && convertAsImage)
                    {
                        ConvertPdfImageToText();
                    }
                    else
                    {
                        ConvertPdfToText();
                    }
                }
                else
                {
                    ConvertImageToText();
                }
            });
        }
    }

    /// <summary>
    /// プログレス文字列
    /// </summary>
    private string progressString
    {
        get { return _progressString; }
        set
        {
            _progressString = value;
            // The setter may be called from conversion threads, so the dialog update is marshalled
            // through the component's own dispatcher (the UI thread in the program), so the
            // engines that report here run without WPF.
            InvokeAsync(() =>
            {
                // The closure reads _progressString when it runs, so after several quick updates
                // the dialog shows the latest value.
                pleaseWaitDialog.SetBody(_progressString, IsGoogle: false);
            });
        }
    }
}
