/*
 * Runs a text-processing dialog hosted on the WPF dispatcher: the user loads a .txt file or types
 * or pastes text, picks a language, and sends all of it or just the selected part to a background
 * job through Auth. FormatText submits the text, polls the job every 30 seconds until it stops
 * reporting "running", and puts the result in the output text area, while a please-wait dialog
 * shows progress and can cancel the job. The cts/token pair, pleaseWaitDialog.Canceled, outputText
 * and appInfo are shared between the UI handlers and those background tasks, so UI work goes
 * through Dispatcher.Invoke or InvokeAsync. The result can then be copied or saved to a UTF-8
 * file, and the dialog can hand its language and text to summaryAction.
 */
using System;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

using System.Text;

using Microsoft.JSInterop;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using System.Windows;
using BlazorStrap;
using System.Threading;
using System.IO;
using System.IO.Compression;

using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.Win32;
using POPCORN.Properties;


namespace POPCORN
{
    public partial class FormatDocumentDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// Child dialog components that the methods below show; each must be assigned before a
        /// method calls Show or ShowAsync on it.
        /// </summary>
        private OKDialog okDialog { get; set; }
        private BSModal bsModal { get; set; }
        /// <summary>
        /// A new OKDialogProps is built before each display instead of mutating the old one, so no
        /// title, icon or body carries over from a previous message.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialog confirmDialog { get; set; }
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();
        private ConfirmSummarizeDialog confirmSummarizeDialog { get; set; }
        [Inject]
        private IJSRuntime JS { get; set; }
        [Inject]
        private ResourceService ResourceService { get; set; }
        /// <summary>
        /// FormatText deletes this directory in its finally block at the end of every run, whether
        /// the run succeeded or failed.
        /// </summary>
        public string TempDirName
        {
            get
            {
                return Global.PowerPointTempPath;
            }
        }

        /// <summary>
        /// Recreated at the start of each FormatText run. The polling task checks the token, and
        /// the watch loop cancels cts once the wait dialog's Canceled flag is set.
        /// </summary>
        private CancellationTokenSource cts;
        private CancellationToken token;
        /// <summary>
        /// Null until ShowAsync or a successful FormatText fetches it; infoString1 returns an empty
        /// string while it is null.
        /// </summary>
        private AppInfoResponse appInfo;
        private bool _disableInputs;
        private string _sourceLang;
        private string _inputText;
        private string _outputText;
        /// <summary>
        /// True only while the output text area has a non-empty selection; SelectText sets it and
        /// NotFocus clears it.
        /// </summary>
        private bool canCopy;

        /// <summary>
        /// Pay-per-use or unlimited accounts see the characters used this month; all others see the
        /// characters left, AiTextCharMax minus AiTextCharUsed. For example, a max of 100000 and
        /// 2500 used puts "97,500" in place of YY, and in March XX becomes "03".
        /// </summary>
        public string infoString1 { get
            {
                if(appInfo == null)
                {
                    return "";
                }
                if(Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                {
                    return Resources.AITextUsedChar.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                }
                else
                {
                    return Resources.AITextCharLimit.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
                }
            } }


        /// <summary>
        /// Setters on these properties call StateHasChanged so each assignment re-renders the UI.
        /// outputText does not, so its new value appears only through the StateHasChanged calls
        /// that follow in FormatText and SelectAll.
        /// </summary>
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

        public string sourceLang
        {
            get { return _sourceLang; }
            set { _sourceLang = value; StateHasChanged(); }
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


        [Parameter]
        public Root root { get; set; }

        [Parameter]
        public Action closeAction { get; set; }

        [Parameter]
        public Action<string, string, int> summaryAction { get; set; }

        [Parameter]
        public Action clearSessionAction { get; set; }

        /// <summary>
        /// Derived from the input file name: "C:\docs\report.txt" gives "report_format.txt". With
        /// no file a fixed name is used, and an exception from the Path methods yields an empty
        /// string.
        /// </summary>
        public string InitialSaveTranslatedFileName
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(selectedInputFile))
                    {
                        return $"{Path.GetFileNameWithoutExtension(selectedInputFile)}_format.txt";
                    }
                    else
                    {
                        return "fotmat.txt";
                    }
                }
                catch
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Starts in the last file's folder if it still exists, otherwise in My Documents. The
        /// disableInputs check keeps a second dialog from opening while one is up. The WPF
        /// OpenFileDialog is shown through the application dispatcher, so the file is read there
        /// too.
        /// </summary>
        private async void SelectTextFile()
        {
            var directory = "";
            if (string.IsNullOrEmpty(selectedInputFile) || !Directory.Exists(Path.GetDirectoryName(selectedInputFile)))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            else
            {
                directory = Path.GetDirectoryName(selectedInputFile);
            }
            if (disableInputs == true)
            {
                return;
            }
            disableInputs = true;
            await Task.Run(() => { 
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var ofd = new OpenFileDialog
                    {
                        Title = Resources.CommonSelectFile.Replace("file", Resources.CommonTextFile.ToLower()),
                        InitialDirectory = directory,
                        Filter = Resources.CommonTextFile + "|*.txt"
                    };

                    if (ofd.ShowDialog() == true)
                    {
                        selectedInputFile = ofd.FileName;
                        // A file that can't be read is reported, and the inputs are enabled
                        // again below.
                        try
                        {
                            var text = System.IO.File.ReadAllText(selectedInputFile);
                            // Removes every U+FEFF character, wherever it appears in the text.
                            inputText = text.Replace("\uFEFF", "");
                        }
                        catch (Exception ex)
                        {
                            Global.Log.Error(ex);
                            CommonErrorDialog(ex.Message);
                        }
                    }
                    // Reached whether the user cancelled the dialog or reading failed, so the
                    // inputs are always enabled again after a dialog closes normally.
                    disableInputs = false;
                }));
            });
        }

        /// <summary>
        /// Same as CommonErrorDialog, but marshalled through Dispatcher.Invoke so it can be called
        /// from the background tasks in FormatText and after awaited calls.
        /// </summary>
        private void ShowCommonErrorDialog(string body)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Resources.CommonError;
                okDialogProps.Body = body;
                StateHasChanged();
                okDialog.Show();
            }));
        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the user cancels, so callers test the
        /// result with IsNullOrEmpty. Dispatcher.Invoke runs synchronously, so res is set before
        /// the awaited task completes.
        /// </summary>
        private async Task<string> SaveFile(string filter, string initialDir = null, string initialFileName = null)
        {
            string res = "";
            await Task.Run(() => {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var ofd = new SaveFileDialog();
                    ofd.Filter = filter;
                    if (initialDir != null)
                    {
                        ofd.InitialDirectory = initialDir;
                    }
                    if (initialFileName != null)
                    {
                        ofd.FileName = initialFileName;
                    }

                    if (ofd.ShowDialog() == true)
                    {
                        res = ofd.FileName;
                    }
                }));
            });

            return res;
        }

        /// <summary>
        /// Shows the error without marshalling; it is used from SelectTextFile, which already runs
        /// inside a Dispatcher.Invoke.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Resources.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }

        /// <summary>
        /// Opens the modal and resolves the language. It tries the lang argument first, then the
        /// saved setting, then the first AITargetLangs value starting with that text, and falls
        /// back to "ja" when nothing matches or both are empty. For example, "en" would become
        /// "en-US" if the list held that value first. Text passed in is formatted at once, without
        /// Valid.
        /// </summary>
        public async void ShowAsync(string text, string lang)
        {
            try
            {
                await this.bsModal.ShowAsync();
                string targetLang;
                if (!string.IsNullOrEmpty(lang))
                {
                    targetLang = lang;
                }
                else
                {
                    targetLang = Properties.Settings.Default.FormatTextLanguage;
                }
                if (!string.IsNullOrEmpty(targetLang))
                {
                    if (LangAndVoice.AITargetLangs.Any(pair => pair.Value.StartsWith(targetLang)))
                    {
                        targetLang = LangAndVoice.AITargetLangs.Find(pair => pair.Value.StartsWith(targetLang)).Value;
                    }
                    else
                    {
                        targetLang = "ja";
                    }
                }
                else
                {
                    targetLang = "ja";
                }
                this.sourceLang = targetLang;
                Global.Log.Info($"FORMAT LANGUAGE: {targetLang}");
                if (text != null)
                {
                    this.inputText = text;

                    await ShowPleaseWaitDialog(Resources.CommonWait, () => { pleaseWaitDialog.Canceled = true; });
                    // Not awaited, so appInfo is fetched and the dialog renders while formatting
                    // runs.
                    Task.Run(() => { FormatText(text); });
                }
                appInfo = Auth.GetAppInfo();
                StateHasChanged();
            }
            catch
            {
                // Any exception lands here. When the session is no longer active, root is reset
                // and clearSessionAction runs; otherwise the exception is dropped.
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

        /// <summary>
        /// Reads the selection offsets of the output area through JS and copies that slice of
        /// outputText to the clipboard, then sets the same selection again. An empty selection
        /// copies nothing.
        /// </summary>
        private async Task Copy()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "outputtextformat");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "outputtextformat");
            if (selectionStart != selectionEnd)
            {
                System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, outputText.Substring(selectionStart, selectionEnd - selectionStart));
                await JS.InvokeVoidAsync("SetSelection", "outputtextformat", selectionStart, selectionEnd);
            }
        }

        /// <summary>
        /// Only the input is cleared; outputText and selectedInputFile keep their values.
        /// </summary>
        private void Clear()
        {
            inputText = "";
            StateHasChanged();
        }

        private async Task Paste()
        {
            // Returns early when the clipboard holds no text or only empty text.
            if (!System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.Text) || string.IsNullOrEmpty(System.Windows.Clipboard.GetText()))
                return;

            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "inputtextformat");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "inputtextformat");
            var clipBoardText = System.Windows.Clipboard.GetText();
            // An empty input takes the clipboard text as it is. Otherwise it is inserted after
            // the selection end and the selected text is kept. For example, "abc" with 1..2
            // selected and "X" pasted gives "abXc", with the selection set to 1..3.
            if (string.IsNullOrEmpty(inputText))
            {
                inputText = clipBoardText;
            }
            else
            {
                inputText = inputText.Substring(0, selectionEnd) + clipBoardText + inputText.Substring(selectionEnd);
                await JS.InvokeVoidAsync("SetSelection", "inputtextformat", selectionStart, selectionEnd + clipBoardText.Length);
            }
            StateHasChanged();

        }

        /// <summary>
        /// Undo is left to the JS "Undo" function on the input element; the component state is then
        /// re-rendered.
        /// </summary>
        private async void Undo()
        {
            await JS.InvokeVoidAsync("Undo", "inputtextformat");
            StateHasChanged();
        }

        private async void SelectAll()
        {
            if (!string.IsNullOrEmpty(outputText))
            {
                // Count() here is the character count, the same as Length, so the whole output is
                // selected. FormatText calls this once a run finishes.
                await JS.InvokeVoidAsync("SetSelection", "outputtextformat", 0, outputText.Count());
                StateHasChanged();
            }
        }

        /// <summary>
        /// Null means the last Valid call passed; Save and SavePart read it right after calling
        /// Valid.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Checks run in order and the first failure wins: .txt extension and file name characters
        /// (only when a file was chosen), then non-empty text, then a language. The finally block
        /// re-renders on every path, including the early returns.
        /// </summary>
        private void Valid(string text)
        {
            this.errorMessage = null;
            try
            {
                if (!string.IsNullOrEmpty(selectedInputFile))
                {
                    if (!selectedInputFile.ToLower().EndsWith(".txt"))
                    {
                        errorMessage = Resources.CommonInvalidFile;
                        return;
                    }

                    char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                    if (Path.GetFileName(selectedInputFile).IndexOfAny(invalidFileNameChars) > 0)
                    {
                        // The error text is followed by a list of characters shown to the user.
                        errorMessage = Resources.CommonRegexError.Replace("filename", Resources.CommonInputFile) + @"<br>/""<>?[]:｜*, '~$";
                        return;
                    }

                }

                if (string.IsNullOrEmpty(text))
                {
                    errorMessage = Resources.CommonEnterError.Replace("file", Resources.SummarizeInputText);
                    return;
                }

                if (string.IsNullOrEmpty(sourceLang))
                {
                    errorMessage = Resources.CommonEnterError.Replace("file", Resources.PPToVideoVoiceLang);
                    return;
                }

                return;
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// An async lambda passed to Dispatcher.Invoke returns its Task, so awaiting the call waits
        /// until ShowAsync has finished on the UI thread.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, System.Action cancelAction = null)
        {
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);

                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// Shows the wait dialog before validating; on failure it closes the dialog and shows the
        /// error. On success it stores the trimmed language in the user settings and in the
        /// application resources, then starts FormatText on the whole input without awaiting it. No
        /// file is written here.
        /// </summary>
        private async void Save()
        {
            await ShowPleaseWaitDialog(Resources.CommonWait, () => { pleaseWaitDialog.Canceled = true; });

            this.Valid(this.inputText);
            if (this.errorMessage != null)
            {
                await pleaseWaitDialog.CloseAsync();
                ShowCommonErrorDialog(errorMessage);
                return;
            }
            Properties.Settings.Default.FormatTextLanguage = sourceLang.Trim();
            Properties.Settings.Default.Save();
            System.Windows.Application.Current.Resources["FormatTextLanguage"] = sourceLang.Trim();
            Task.Run(() => FormatText(inputText));
        }

        /// <summary>
        /// Same flow as Save, but only the selected part of the input is sent. For example, "hello
        /// world" with 6..11 selected sends "world"; with no selection the whole input is sent.
        /// </summary>
        private async void SavePart()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "inputtextformat");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "inputtextformat");
            Global.Log.Info(selectionStart.ToString());
            Global.Log.Info(selectionEnd.ToString());
            var text = this.inputText;
            if (selectionStart != selectionEnd)
            {
                text = this.inputText.Substring(selectionStart, selectionEnd - selectionStart);
            }
            await ShowPleaseWaitDialog(Resources.CommonWait, () => { pleaseWaitDialog.Canceled = true; });

            this.Valid(text);
            if (this.errorMessage != null)
            {
                await pleaseWaitDialog.CloseAsync();
                ShowCommonErrorDialog(errorMessage);
                return;
            }
            Properties.Settings.Default.FormatTextLanguage = sourceLang.Trim();
            Properties.Settings.Default.Save();
            System.Windows.Application.Current.Resources["FormatTextLanguage"] = sourceLang.Trim();
            Task.Run(() => FormatText(text));
        }
        /// <summary>
        /// The setter pushes each new text into the wait dialog through the dispatcher, so the
        /// background polling task can update it.
        /// </summary>
        private string progressString
        {
            get { return _progressString; }
            set { 
                _progressString = value; 
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                }));
            }
        }
        /// <summary>
        /// Sets up a fresh cancellation source and shows the progress dialog, then returns while
        /// the job runs on the thread pool. An inner task submits the text with sourceLang, polls
        /// the job and stores its result. An outer task watches that task and the dialog's Canceled
        /// flag. Every run ends in the finally block, which deletes the temp directory, writes the
        /// result to the output, closes the wait dialog and selects the output.
        /// </summary>
        public async void FormatText(string text)
        {
            var task = default(Task);
            var result = "";
            bool sucess = true;

            cts = new System.Threading.CancellationTokenSource();
            token = cts.Token;

            await ShowPleaseWaitDialog(Resources.CommonNowDoing.Replace("Doing", Resources.FormatTextDoing), () => { pleaseWaitDialog.Canceled = true;  });

            Task.Run(async () =>
            {
                try
                {
                    task = Task.Run(async () => {

                        this.progressString = Resources.FormatTextNow;
                        string backProcessTextId = Auth.FormatTextId(text, this.sourceLang);
                        BackGroundTextResponse response = Auth.GetBackProcessText(backProcessTextId);
                        // The token is checked only after each 30-second delay, so the inner task
                        // stops at its next check after a cancel. Two "running" replies followed
                        // by "success" mean about 60 seconds of waiting.
                        while (response.status == "running")
                        {
                            await Task.Delay(30000);
                            token.ThrowIfCancellationRequested();
                            response = Auth.GetBackProcessText(backProcessTextId);
                        }
                        if (response.status == "success")
                        {
                            // appInfo is refreshed only after a success, so infoString1 shows the
                            // new usage.
                            result = Auth.GetBackProcessTextResult(backProcessTextId).result;
                            appInfo = Auth.GetAppInfo();
                        }
                        else
                        {
                            // Any status other than "running" or "success" is treated as a failure
                            // and carries the job's error message.
                            result = null;
                            Global.Log.Info(response.ErrorMessage);
                            throw new Exception(response.ErrorMessage);
                        }
                        token.ThrowIfCancellationRequested();

                    });

                    // Loops without pausing until the inner task ends. A cancel from the wait
                    // dialog cancels cts and throws at once, and the second catch below turns that
                    // into an error message with sucess false.
                    while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                    {
                        if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                        {
                            cts.Cancel();
                            throw new TaskCanceledException();
                        }
                    }
                    if (task.IsFaulted)
                    {
                        // The inner exception is rethrown so a WebException raised inside the task
                        // reaches the first catch with its own type.
                        throw task.Exception.InnerException;
                    }
                }
                catch (WebException we)
                {
                    // Network errors close the wait dialog and show the message; unlike the
                    // general case, the session is not checked.
                    Global.Log.Error(we);
                    await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                        sucess = false;
                    });
                    ShowCommonErrorDialog(we.Message);
                }
                catch (Exception ex1)
                {
                    // All other failures, including cancellation, close the wait dialog and clear
                    // the session through clearSessionAction when none is active any more.
                    Global.Log.Error(ex1);
                    await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                        if (!Auth.HasActiveSession)
                        {
                            clearSessionAction();
                        }
                    });
                    ShowCommonErrorDialog(ex1.Message);
                    sucess = false;
                }
                finally
                {
                    MyFile.DeleteDirectory(TempDirName);

                    await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                    {
                        // result stays "" if the failure came before an assignment and is null
                        // after a failed job status, so the output area is emptied either way.
                        this.outputText = result;
                        await pleaseWaitDialog.CloseAsync();
                        if (sucess)
                        {
                            this.okDialogProps = new OKDialogProps();
                            this.okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                            this.okDialogProps.Title = Resources.FormatTextFinish;
                            this.okDialogProps.Body = Resources.FormatTextComplete;
                            StateHasChanged();
                            this.okDialog.Show();
                        }
                    });
                    // Runs through InvokeAsync so the JS selection call happens on the component's
                    // synchronization context.
                    await InvokeAsync(() => SelectAll());
                }
            });
        }

        /// <summary>
        /// Starts in the input file's folder, or My Documents when there is none, and proposes
        /// InitialSaveTranslatedFileName. A cancelled save dialog ends here.
        /// </summary>
        private async void DownloadText()
        {
            var directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(selectedInputFile))
            {
                directory = Path.GetDirectoryName(selectedInputFile);
            }
            var destFilePath = await SaveFile("テキストファイル|*.txt", directory, InitialSaveTranslatedFileName);
            if (string.IsNullOrEmpty(destFilePath))
            {
                return;
            }

            if (File.Exists(destFilePath))
            {
                this.confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Resources.CommonOverwrite.Replace("filename", destFilePath),
                    ConfirmedAction = () =>
                    {
                        // When the user confirms overwriting, the text goes to a temp file first,
                        // and the existing file is then deleted and replaced by it.
                        var tempFile = System.IO.Path.GetTempFileName();
                        file_write(outputText, tempFile);
                        System.IO.File.Delete(destFilePath);
                        System.IO.File.Move(tempFile, destFilePath);
                        ShowSaved();
                    }
                });
            }
            else
            {
                file_write(outputText, destFilePath);
                ShowSaved();
            }
            // After saving, asks whether to open the file; on confirmation the saved path goes to
            // Global.ProcessStart.
            void ShowSaved() => System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Resources.FormatTextSaveFinished,
                    ConfirmedAction = () =>
                    {
                        Global.ProcessStart(destFilePath);
                    }
                });
            }));
        }

        /// <summary>
        /// Copying is enabled only while the output area's JS selection is non-empty.
        /// </summary>
        private async void SelectText()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "outputtextformat");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "outputtextformat");
            canCopy = selectionStart != selectionEnd;
            StateHasChanged();
        }

        private void NotFocus()
        {
            canCopy = false;
            StateHasChanged();
        }

        /// <summary>
        /// Writes the text plus a line break as UTF-8, with the byte order mark StreamWriter writes
        /// for Encoding.UTF8, and replaces any existing content. Errors while writing go to the
        /// console and are not rethrown, so callers still report the file as saved; errors while
        /// opening the file propagate.
        /// </summary>
        private void file_write(string text, string path)
        {
            StreamWriter sw = new StreamWriter(path, false, System.Text.Encoding.UTF8);
            try
            {
                sw.WriteLine(text);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                sw.Close();
            }
        }

        private string _selectedInputFile = "";
        private string _progressString = "";
        /// <summary>
        /// Hides the modal, clears root's NotOnSession flag, refreshes root and hands control back
        /// through closeAction.
        /// </summary>
        private async void Cancel()
        {
            await this.bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }

        /// <summary>
        /// The confirmation dialog is shown through the dispatcher.
        /// </summary>
        public async void ConfirmSummarizeText()
        {
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmSummarizeDialog.ShowAsync();
            });
        }
        /// <summary>
        /// Reads sourceLang before the modal is hidden and root refreshed, then passes the
        /// language, text and count to summaryAction.
        /// </summary>
        public async void SummarizeText(string text, int count)
        {
            var lang = sourceLang;
            await this.bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            summaryAction(lang, text, count);
        }
    }
}
