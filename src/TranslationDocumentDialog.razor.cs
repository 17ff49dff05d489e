using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Win32;
using BlazorStrap;
using POPCORN.Properties;


namespace POPCORN
{
    /// <summary>
    /// Translates a document file (uploaded, translated on the server, downloaded to a file the user
    /// picks) or a text (shown in the result box), by the engine and target language chosen here or
    /// handed over from ConfirmTranslationDialog. The server work runs on a pool thread; the dialog
    /// is updated through InvokeAsync.
    /// </summary>
    public partial class TranslationDocumentDialog : ComponentBase, IDisposable
    {
        private OKDialog okDialog { get; set; }
        private BSModal bsModal { get; set; }
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }

        private AppInfoResponse appInfo;
        private bool _disableInputs;
        private string _inputText;
        private string _outputText;
        private string _selectedInputFile = "";
        private string _selectedEngine;
        private string destLang { get; set; }
        // Handed over by the caller; empty when opened from the menu, and then the engine detects it.
        private string sourceLang;

        /// <summary>
        /// Seconds between two status requests when the server gives no estimate.
        /// </summary>
        private const int PollSeconds = 3;

        [Parameter]
        public Root root { get; set; }

        [Parameter]
        public Action closeAction { get; set; }

        [Parameter]
        public Action clearSessionAction { get; set; }

        // The quota lines are those of ConfirmTranslationDialog.
        public string infoString1
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                if (Auth.IsPayPerUse || Auth.CanUseDocTranslationUnlimited)
                {
                    return Resources.TranslateDocTimes.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", appInfo.DocumentTranslationUsedCnt.ToString());
                }
                return Resources.TranslateDocAvailableTimes.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", (appInfo.DocumentTranslationMonthlyMax - appInfo.DocumentTranslationUsedCnt).ToString());
            }
        }

        public string infoString2
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                if (Auth.IsPayPerUse || Auth.CanUseDocTranslationCharUnlimited)
                {
                    return Resources.TranslateDocUsedChar.Replace("XX", string.Format("{0:#,0}", appInfo.DocumentTranslationUsedCharCnt));
                }
                return Resources.TranslateDocCharLimit.Replace("XX", string.Format("{0:#,0}", appInfo.DocumentTranslationMonthlyCharMax - appInfo.DocumentTranslationUsedCharCnt));
            }
        }

        /// <summary>
        /// The engines of ConfirmTranslationDialog; the AI ones only with AI translation rights.
        /// </summary>
        public List<KeyValuePair<string, string>> Engines
        {
            get
            {
                var engines = new List<KeyValuePair<string, string>> { new("DeepL", "deepl"), new("Google", "google") };
                if (Auth.CanAITranslation)
                {
                    engines.Add(new("Google/Gemini 2.5 Pro(AI)", "google/gemini-2.5-pro"));
                    engines.Add(new("Google/Gemini 2.5 Flash(AI)", "google/gemini-2.5-flash"));
                    engines.Add(new("Openai/Gpt-4o (AI)", "openai/gpt"));
                }
                return engines;
            }
        }

        public List<KeyValuePair<string, string>> TargetLangs
        {
            get
            {
                if (selectedEngine == "deepl")
                {
                    return LangAndVoice.deepLTargetLangs;
                }
                return selectedEngine == "google" ? LangAndVoice.googleTargetLangs : LangAndVoice.AITargetLangs;
            }
        }

        /// <summary>
        /// A change of engine keeps the target language in the new engine's list.
        /// </summary>
        public string selectedEngine
        {
            get { return _selectedEngine; }
            set { _selectedEngine = value; destLang = MatchLang(destLang); StateHasChanged(); }
        }

        private bool disableInputs
        {
            get { return _disableInputs; }
            set { _disableInputs = value; StateHasChanged(); }
        }

        public string selectedInputFile
        {
            get { return _selectedInputFile; }
            set { _selectedInputFile = value; StateHasChanged(); }
        }

        public string inputText
        {
            get { return _inputText; }
            set { _inputText = value; StateHasChanged(); }
        }

        private string outputText
        {
            get { return _outputText; }
            set { _outputText = value; }
        }

        /// <summary>
        /// "report.docx" translated to EN-US gives "report_EN-US.docx"; a text gives "translation_EN-US.txt".
        /// </summary>
        public string InitialSaveTranslatedFileName
        {
            get
            {
                if (!string.IsNullOrEmpty(selectedInputFile))
                {
                    return $"{Path.GetFileNameWithoutExtension(selectedInputFile)}_{destLang}{Path.GetExtension(selectedInputFile)}";
                }
                return $"translation_{destLang}.txt";
            }
        }

        /// <summary>
        /// Keeps lang if the engine's list has it, else the first entry of the same language
        /// ("en" becomes "EN-US" for DeepL), else English.
        /// </summary>
        private string MatchLang(string lang)
        {
            var english = selectedEngine == "deepl" ? "EN-US" : "en";
            if (string.IsNullOrEmpty(lang) || lang.Length < 2)
            {
                return english;
            }
            return TargetLangs.Find(item => item.Value == lang).Value
                ?? TargetLangs.Find(item => item.Value.ToLower().StartsWith(lang.Substring(0, 2).ToLower())).Value
                ?? english;
        }

        /// <summary>
        /// Opened from the menu with no arguments, or with the text, languages and engine that
        /// ConfirmTranslationDialog chose; a text handed over is translated at once.
        /// </summary>
        public async void ShowAsync(string text, string srcLang, string dstLang, string engine)
        {
            try
            {
                await this.bsModal.ShowAsync();
                // As in ConfirmTranslationDialog, a saved AI engine falls back to DeepL without AI rights.
                var targetEngine = engine ?? Settings.Default.FormTranslationDocumentEngine;
                if (string.IsNullOrEmpty(targetEngine) || (!Auth.CanAITranslation && targetEngine != "google"))
                {
                    targetEngine = "deepl";
                }
                destLang = dstLang ?? Settings.Default.FormTranslationDocumentDestLang;
                selectedEngine = targetEngine;
                sourceLang = srcLang;
                selectedInputFile = "";
                outputText = "";
                if (text != null)
                {
                    this.inputText = text;
                    Task.Run(() => TranslateText(text));
                }
                appInfo = Auth.GetAppInfo();
                StateHasChanged();
            }
            catch
            {
                if (!Auth.HasActiveSession)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                }
            }
        }

        public void Dispose()
        {
        }

        private async void SelectFile()
        {
            var directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(selectedInputFile) && Directory.Exists(Path.GetDirectoryName(selectedInputFile)))
            {
                directory = Path.GetDirectoryName(selectedInputFile);
            }
            if (disableInputs == true)
            {
                return;
            }
            disableInputs = true;
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var ofd = new OpenFileDialog
                    {
                        Title = Resources.CommonSelectFile.Replace("file", Resources.CommonInputFile.ToLower()),
                        InitialDirectory = directory,
                        // The document formats the translation engines take.
                        Filter = Resources.CommonInputFile + "|*.docx;*.pptx;*.xlsx;*.pdf;*.txt;*.html;*.htm"
                    };
                    if (ofd.ShowDialog() == true)
                    {
                        selectedInputFile = ofd.FileName;
                    }
                    disableInputs = false;
                }));
            });
        }

        /// <summary>
        /// Returns "" when the user cancels the dialog.
        /// </summary>
        private async Task<string> SaveFile(string filter, string initialDir, string initialFileName)
        {
            string res = "";
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var sfd = new SaveFileDialog { Filter = filter, InitialDirectory = initialDir, FileName = initialFileName };
                    if (sfd.ShowDialog() == true)
                    {
                        res = sfd.FileName;
                    }
                }));
            });
            return res;
        }

        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Resources.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }

        private void Copy()
        {
            if (!string.IsNullOrEmpty(outputText))
            {
                System.Windows.Clipboard.SetText(outputText);
            }
        }

        private void Paste()
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                selectedInputFile = "";
                inputText = System.Windows.Clipboard.GetText();
            }
        }

        private void Clear()
        {
            selectedInputFile = "";
            inputText = "";
        }

        private string errorMessage;
        /// <summary>
        /// A chosen file must still exist; without one, there must be text.
        /// </summary>
        private void Valid()
        {
            errorMessage = null;
            if (!string.IsNullOrEmpty(selectedInputFile))
            {
                if (!File.Exists(selectedInputFile))
                {
                    errorMessage = Resources.CommonNotFound.Replace("File", selectedInputFile);
                }
            }
            else if (string.IsNullOrEmpty(inputText))
            {
                errorMessage = Resources.CommonEnterError.Replace("file", Resources.SummarizeInputText);
            }
        }

        /// <summary>
        /// Keeps the engine and target language for the next time, then translates the chosen file
        /// into a file the user picks, or the text into the result box.
        /// </summary>
        private async void Translate()
        {
            Valid();
            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);
                return;
            }
            Settings.Default.FormTranslationDocumentEngine = selectedEngine;
            Settings.Default.FormTranslationDocumentDestLang = destLang;
            Settings.Default.Save();
            System.Windows.Application.Current.Resources["FormTranslationDocumentEngine"] = selectedEngine;
            System.Windows.Application.Current.Resources["FormTranslationDocumentDestLang"] = destLang;
            if (string.IsNullOrEmpty(selectedInputFile))
            {
                var text = inputText;
                await Task.Run(() => TranslateText(text));
                return;
            }
            var srcFilePath = selectedInputFile;
            var destFilePath = await SaveFile(Resources.CommonInputFile + "|*" + Path.GetExtension(srcFilePath), Path.GetDirectoryName(srcFilePath), InitialSaveTranslatedFileName);
            if (!string.IsNullOrEmpty(destFilePath))
            {
                await Task.Run(() => TranslateDocument(srcFilePath, destFilePath));
            }
        }

        private Dictionary<string, string> TranslationParam()
        {
            var param = new Dictionary<string, string> { { "target_lang", destLang }, { "engine", selectedEngine } };
            if (!string.IsNullOrEmpty(sourceLang))
            {
                param["source_lang"] = sourceLang;
            }
            return param;
        }

        private async Task ShowPleaseWaitDialog(string str)
        {
            await InvokeAsync(async () =>
            {
                pleaseWaitDialog.SetBody(str, false);
                await pleaseWaitDialog.ShowAsync(() => { pleaseWaitDialog.Canceled = true; });
            });
        }

        /// <summary>
        /// Waits before the next status request; Cancel in the wait dialog ends the job here.
        /// </summary>
        private async Task Wait(int seconds)
        {
            await Task.Delay(Math.Clamp(seconds, 1, 30) * 1000);
            if (pleaseWaitDialog.Canceled)
            {
                throw new TaskCanceledException();
            }
        }

        /// <summary>
        /// DeepL and Google answer at once; the AI engines run as a background job on the server,
        /// polled until it ends. The result (empty after an error) goes to the result box.
        /// </summary>
        public async Task TranslateText(string text)
        {
            string result = "";
            await ShowPleaseWaitDialog(Resources.PPToVideoTranslatingFile);
            try
            {
                var request = new MyApiRequest();
                var param = TranslationParam();
                param["text"] = text;
                if (selectedEngine == "deepl" || selectedEngine == "google")
                {
                    result = request.Translate(param);
                }
                else
                {
                    string id = request.GetUploadTranslationId(param);
                    BackGroundTextResponse response = Auth.GetBackProcessText(id);
                    while (response.status == "running")
                    {
                        await Wait(PollSeconds);
                        response = Auth.GetBackProcessText(id);
                    }
                    if (response.status != "success")
                    {
                        throw new Exception(response.ErrorMessage);
                    }
                    result = Auth.GetBackProcessTextResult(id).result;
                }
                appInfo = Auth.GetAppInfo();
                await Finished();
            }
            catch (Exception ex)
            {
                await Failed(ex);
            }
            await InvokeAsync(() =>
            {
                outputText = result;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Uploads the document, waits while the server has it queued or translating (as long as
        /// it says it needs), downloads the translated file to destFilePath and tells the server
        /// the job is over. Then offers to open the file.
        /// </summary>
        public async Task TranslateDocument(string srcFilePath, string destFilePath)
        {
            await ShowPleaseWaitDialog(Resources.TranslateDocUploadFile);
            try
            {
                var request = new MyApiRequest();
                string uuid = request.UploadDocumentTranslation(TranslationParam(), srcFilePath);
                await InvokeAsync(() => pleaseWaitDialog.SetBody(Resources.PPToVideoTranslatingFile, false));
                var status = request.GetDocumentTranslationStatus(uuid);
                while (status.translationStatus == GetDocumentTranslationStatusResponse.queued || status.translationStatus == GetDocumentTranslationStatusResponse.translating)
                {
                    await Wait(status.secondsRemaining);
                    status = request.GetDocumentTranslationStatus(uuid);
                }
                if (status.translationStatus != GetDocumentTranslationStatusResponse.done)
                {
                    throw new Exception(Resources.TranslateDocEngineError3);
                }
                WebRequestResponse.DownloadWebReq(request.DownloadDocumentTranslation(uuid).url, destFilePath);
                request.TranslationEnd(new Dictionary<string, string> { { "document_guid", uuid } });
                appInfo = Auth.GetAppInfo();
                await InvokeAsync(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Resources.CommonSaveResultFinished,
                        ConfirmedAction = () => Global.ProcessStart(destFilePath)
                    });
                });
            }
            catch (Exception ex)
            {
                await Failed(ex);
            }
        }

        private async Task Finished()
        {
            await InvokeAsync(async () =>
            {
                await pleaseWaitDialog.CloseAsync();
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                okDialogProps.Title = Resources.CommonFinished;
                okDialogProps.Body = Resources.CommonCompleteDoing.Replace("doing", Resources.Translate);
                StateHasChanged();
                okDialog.Show();
            });
        }

        /// <summary>
        /// A cancel closes quietly; a lost session hands back to root; other errors are shown.
        /// </summary>
        private async Task Failed(Exception ex)
        {
            Global.Log.Error(ex);
            await InvokeAsync(async () =>
            {
                await pleaseWaitDialog.CloseAsync();
                if (!Auth.HasActiveSession)
                {
                    clearSessionAction();
                }
                if (ex is not TaskCanceledException)
                {
                    CommonErrorDialog(ex.Message);
                }
            });
        }

        private async void DownloadText()
        {
            var directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var destFilePath = await SaveFile(Resources.CommonTextFile + "|*.txt", directory, InitialSaveTranslatedFileName);
            if (string.IsNullOrEmpty(destFilePath))
            {
                return;
            }
            // UTF-8 with a byte-order mark and a trailing newline, as FormatDocumentDialog writes.
            File.WriteAllText(destFilePath, outputText + Environment.NewLine, Encoding.UTF8);
            confirmDialogYesNo.Show(new ConfirmDialogProps()
            {
                Body = Resources.CommonSaveResultFinished,
                ConfirmedAction = () => Global.ProcessStart(destFilePath)
            });
        }

        /// <summary>
        /// Hides the modal and resets root state before handing back through closeAction.
        /// </summary>
        private async void Cancel()
        {
            await this.bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }
    }
}
