/*
 * Records speech from a chosen input device, streams it to a cloud recognizer and shows the
 * growing transcript in an editable text area inside a modal dialog. The punctuation checkbox
 * picks the engine: when set, the Azure Speech SDK runs continuous recognition on a WASAPI capture
 * endpoint; otherwise wave-in audio goes over a gRPC stream to Google Cloud Speech, reopened every
 * 30 seconds. Start validates the inputs, saves settings and runs ConvertToText on a worker
 * thread. Stop cancels the shared token, waits for the worker to clear IsBusy, reports usage and
 * writes the transcript file. The render tree is built by hand, and the transcript can be passed
 * on to dictionary conversion, editor actions or translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using BlazorStrap;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Speech.V1;
using Grpc.Auth;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.JSInterop;
using NAudio.CoreAudioApi;
using NAudio.Wave;
// NAudio's window-callback WaveIn (NAudio.WinForms) is not served; WaveInEvent has the same DeviceCount/GetCapabilities.
using WaveIn = NAudio.Wave.WaveInEvent;
using POPCORN.Properties;

namespace POPCORN
{
    /// <summary>
    /// Blazorコンポーネントクラス
    /// </summary>
    public class RealtimeSTTDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// OKダイアログ
        /// </summary>
        OKDialog okDialog { get; set; }

        /// <summary>
        /// モーダル
        /// </summary>
        BSModal bsModal { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmDialog confirmDialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmDialogYesNo confirmDialogYesNo { get; set; }

        /// <summary>
        /// ウェイトダイアログ
        /// </summary>
        PleaseWaitDialog pleaseWaitDialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmSummarizeDialog confirmSummarizeDialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmBulletPointsDialog confirmBulletPointsDialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmMakeQuestionDialog confirmMakeQuestionDialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmCreateQADialog confirmCreateQADialog { get; set; }

        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        ConfirmTranslationDialog confirmTranslationDialog { get; set; }
        /// <summary>
        /// JSランタイム
        /// </summary>
        [Inject]
        IJSRuntime JS { get; set; }
        [Inject]
        ResourceService ResourceService { get; set; }

        /// <summary>
        /// OKダイアログプロパティ
        /// </summary>
        OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        /// <summary>
        /// 確認ダイアログプロパティ
        /// </summary>
        ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// 動画ファイル拡張子
        /// </summary>
        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;"
                                             + "*.mp3;*.flac;*.wav;*.wma";

        /// <summary>
        /// Source and token for the running recognition or dictionary conversion. Start and
        /// ConvertDictionary each replace both, Stop cancels through cts, and the workers poll
        /// token. A new pair is needed for each run because a token that has been cancelled stays
        /// cancelled.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;
        private System.Threading.CancellationToken token;

        /// <summary>
        /// 変換中フラグ
        /// </summary>
        private bool converting;

        /// <summary>
        /// 処理中フラグ
        /// </summary>
        public bool IsBusy;

        /// <summary>
        /// 開始時刻
        /// </summary>
        public DateTime startTime;

        /// <summary>
        /// 動画ファイル拡張子のリスト
        /// </summary>
        private List<string> MovieExtensionList
        {
            get
            {
                // Strips the wildcards, splits on semicolons and drops blank parts, so
                // "*.mp4;*.m4a;…" becomes ".mp4", ".m4a" and so on, twelve entries in all; a
                // trailing semicolon would leave an empty part that the filter removes.
                return MovieExtensions.Replace("*", "").Split(';').ToList()
                                      .FindAll(g => !string.IsNullOrWhiteSpace(g));
            }
        }

        /// <summary>
        /// Options for the device drop-down as (display name, value) pairs, where the value becomes
        /// inputDevice. With setPunctuation set it lists active WASAPI capture endpoints keyed by
        /// endpoint ID, because the Azure path opens a microphone by that ID. Otherwise it lists
        /// wave-in devices keyed by their index as a string, because the Google path parses it with
        /// int.Parse. Devices are enumerated again on every read, so toggling the checkbox switches
        /// lists on the next render.
        /// </summary>
        private List<KeyValuePair<string, string>> deviceList
        {
            get
            {
                if (setPunctuation)
                {
                    MMDeviceEnumerator Enumerator = new MMDeviceEnumerator();
                    List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
                    // Input
                    foreach (var wasapi in Enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        res.Add(new KeyValuePair<string, string>(wasapi.FriendlyName, wasapi.ID));
                    }
                    return res;
                }
                else
                {
                    List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
                    for (int device = 0; device < WaveIn.DeviceCount; device++)
                    {
                        res.Add(new KeyValuePair<string, string>(WaveIn.GetCapabilities(device).ProductName, device.ToString()));
                    }
                    return res;
                }
            }
        }

        /// <summary>
        /// Same list as the checkbox-set branch of deviceList, but independent of the checkbox;
        /// ShowAsync and Start use it to test whether a device value is a valid endpoint ID for the
        /// Azure path.
        /// </summary>
        private List<KeyValuePair<string, string>> deviceListForAzure
        {
            get
            {
                MMDeviceEnumerator Enumerator = new MMDeviceEnumerator();
                List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
                // Input
                foreach (var wasapi in Enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    res.Add(new KeyValuePair<string, string>(wasapi.FriendlyName, wasapi.ID));
                }
                return res;
            }
        }
        /// <summary>
        /// Wave-in devices with their zero-based index as the value, e.g. the third device gives
        /// "2"; ShowAsync and Start use it to test values for the Google path.
        /// </summary>
        private List<KeyValuePair<string, string>> deviceListForGoogle
        {
            get
            {
                List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
                for (int device = 0; device < WaveIn.DeviceCount; device++)
                {
                    res.Add(new KeyValuePair<string, string>(WaveIn.GetCapabilities(device).ProductName, device.ToString()));
                }
                return res;
            }
        }


        /// <summary>
        /// 一時ディレクトリのパス
        /// </summary>
        public string TempDirName => Global.PowerPointTempPath;

        /// <summary>
        /// 入力禁止フラグ
        /// </summary>
        private bool _disableInputs = false;

        /// <summary>
        /// 入力禁止フラグ
        /// </summary>
        private bool disableInputs
        {
            get
            {
                return this._disableInputs;
            }
            // Setting the flag re-renders at once, so the fieldset around the dialog body is
            // enabled or disabled without waiting for the caller to render.
            set
            {
                this._disableInputs = value;
                StateHasChanged();
            }
        }

        private string _selectedTextFile = null;

        /// <summary>
        /// Output path for the transcript; an empty value means no file is written. Start trims and
        /// saves it, and a path that names an existing directory is offered for deletion before
        /// recording starts.
        /// </summary>
        public string selectedTextFile
        {
            get
            {
                return this._selectedTextFile;
            }
            set
            {
                _selectedTextFile = value;
                StateHasChanged();
            }
        }

        private string _sourceLang = null;

        public string sourceLang
        {
            get
            {
                return this._sourceLang;
            }
            set
            {
                _sourceLang = value;
                // Only the language prefix is checked, so "ja-JP", "en-GB" and "zh-CN" all allow
                // dictionary conversion while "ko-KR" does not. These are the three prefixes
                // ConvertDictionary can map to a dictionary language.
                canUseDictionary = value.StartsWith("ja") || value.StartsWith("en") || value.StartsWith("zh") ? true : false;
                StateHasChanged();
            }
        }

        private string _inputDevice = null;
        /// <summary>
        /// Holds either a WASAPI endpoint ID or a wave-in index string, depending on which list was
        /// shown when it was chosen; Start checks it against the list for the active engine before
        /// using it.
        /// </summary>
        public string inputDevice
        {
            get
            {
                return this._inputDevice;
            }
            set
            {
                _inputDevice = value;
                StateHasChanged();
            }
        }

        private string _outputText = null;
        /// <summary>
        /// The setter does not re-render; callers such as UpdateResult call StateHasChanged
        /// themselves. At each render the value is also passed to the summarize, bullet point,
        /// question, QA and translation dialogs as their input text.
        /// </summary>
        private string outputText
        {
            get
            {
                return this._outputText;
            }
            set
            {
                _outputText = value;
            }
        }

        private bool _setPunctuation = false;
        /// <summary>
        /// True selects the Azure recognizer path in ConvertToText and the WASAPI device list;
        /// false selects Google streaming and wave-in indices. Start saves it to settings and Stop
        /// passes it to Auth.EndSTT.
        /// </summary>
        private bool setPunctuation
        {
            get
            {
                return this._setPunctuation;
            }
            set
            {
                _setPunctuation = value;
                StateHasChanged();
            }
        }
        private bool _canUseDictionary = false;
        /// <summary>
        /// Together with a non-empty transcript and an idle recognizer, this enables the dictionary
        /// conversion button.
        /// </summary>
        private bool canUseDictionary
        {
            get
            {
                return this._canUseDictionary;
            }
            set
            {
                _canUseDictionary = value;
                StateHasChanged();
            }
        }


        /// <summary>
        /// ルートコンポーネントの参照
        /// </summary>
        [Parameter]
        public Root root { get; set; }


        /// <summary>
        /// クローズアクション
        /// </summary>
        [Parameter]
        public Action closeAction { get; set; }

        /// <summary>
        /// エディタアクション
        /// </summary>
        [Parameter]
        public Action<string, string, int, string, int, string, string> editorAction { get; set; }

        /// <summary>
        /// 翻訳アクション
        /// </summary>
        [Parameter]
        public Action<string, string, string, string> translateAction { get; set; }

        /// <summary>
        /// セッションクリアアクション
        /// </summary>
        [Parameter]
        public Action clearSessionAction { get; set; }

        /// <summary>
        /// アプリケーション情報
        /// </summary>
        public AppInfoResponse appInfo;

        /// <summary>
        /// ファイル選択ダイアログボタンクリックイベント
        /// </summary>
        private async void SelectTextFile()
        {
            // While a save dialog is open the flag stays set, so a second click on the path box or
            // the button returns here and opens no second dialog.
            if (disableInputs)
            {
                return;
            }

            this.disableInputs = true;
            // The folder of the current path is offered as the starting folder. SaveFile returns
            // an empty string on cancel, so cancelling the dialog clears the chosen path.
            selectedTextFile = await SaveFile($"テキストファイル|*.txt", 
                                              Path.GetDirectoryName(selectedTextFile), "");

            StateHasChanged();
            this.disableInputs = false;
        }
        /// <summary>
        /// Returns an empty string until ShowAsync has loaded appInfo. "XX" in the resource text is
        /// replaced by the current month with two digits, e.g. March gives "03", and "YY" by the
        /// formatted hours and minutes.
        /// </summary>
        public string infoString1 {
            get {
                if(appInfo == null)
                {
                    return "";
                }
                if (Auth.IsPayPerUse || Auth.CanUseSTTUnlimited)
                {
                    // The used time (fractional hours) is shown, as in SpeechToTextDialog. For
                    // example 2.05 gives 2 hours and "03" minutes.
                    int maxhour = (int)appInfo.SpeechToTextUsedTime;
                    // The fraction of an hour becomes minutes by truncation: 1.5 hours gives 1
                    // hour and "30" after padding to two digits.
                    int maxmin = (int)((appInfo.SpeechToTextUsedTime - maxhour) * 60);
                    string hour_min = string.Format(Resources.CommonHourFormat, maxhour, maxmin.ToString().PadLeft(2, '0'));
                    return Resources.SpeechToTextUsedTime
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", hour_min);
                }
                else
                {
                    // Remaining time is the monthly maximum minus the used time. For example max
                    // 10 and used 7.75 give 2.25, so 2 hours and 15 minutes.
                    float hourDecimal = appInfo.SpeechToTextMaxTime - appInfo.SpeechToTextUsedTime;
                    int remaining_hour = (int)hourDecimal;
                    int remaining_min = (int)((hourDecimal - remaining_hour) * 60);
                    string hour_min = string.Format(Resources.CommonHourFormat, remaining_hour, remaining_min.ToString().PadLeft(2, '0'));
                    return Resources.SpeechToTextMaxTime
                                          .Replace("XX", DateTime.Now.Month.ToString("D2"))
                                          .Replace("YY", hour_min);
                }
            }
        }

        /// <summary>
        /// Opens the server's speech-to-text dictionary page through Global.ProcessStart. Trailing
        /// slashes are trimmed from the server address so that exactly one slash comes before
        /// "direct". Any exception is logged and shown in the OK dialog, with StateHasChanged
        /// before Show so that the dialog renders with the new props.
        /// </summary>
        public void CheckSttDictionary()
        {
            try
            {
                Global.ProcessStart(Properties.Settings.Default.ServerAddr.Trim('/') + "/direct/" + Auth.ApiKey + "?to=/admin/s2t_dictionaries&lang=" + App.CIName);

            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Resources.CommonError;
                okDialogProps.Body = Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        /// <summary>
        /// 辞書変換ボタンクリックイベント
        /// </summary>
        public void ConvertWithDictionary()
        {
            // 出力ファイルの確認
            if (!string.IsNullOrEmpty(outputText))
            { 
                // Nothing happens for an empty transcript or for any language other than ja, en or
                // zh, which matches the button's disabled state.
                if (sourceLang.StartsWith("ja") || sourceLang.StartsWith("en") || sourceLang.StartsWith("zh"))
                {
                    if (!string.IsNullOrEmpty(selectedTextFile))
                    {
                        string createdFile = selectedTextFile.Trim();
                        // Only an existing output file needs a prompt; answering yes starts the
                        // conversion, and ConvertDictionary later replaces the file. A new path,
                        // or no path at all, starts the conversion at once.
                        if (File.Exists(createdFile))
                        {
                            // 確認ダイアログ起動
                            confirmDialogYesNo.Show(new ConfirmDialogProps()
                            {
                                Body = Resources.CommonOverwrite.Replace("filename", createdFile),
                                ConfirmedAction = () =>
                                {
                                    // Task.Run keeps the blocking conversion off the renderer;
                                    // ConvertDictionary sends its dialog work back through the WPF
                                    // dispatcher.
                                    Task.Run(() =>
                                    {
                                        ConvertDictionary();
                                    });
                                }
                            });
                            return;
                        }
                        Task.Run(() =>
                        {
                            ConvertDictionary();
                        });
                        return;
                    }
                    Task.Run(() =>
                    {
                        ConvertDictionary();
                    });
                }
            }
        }

        /// <summary>
        /// 処理を実行する
        /// </summary>
        private async void ConvertDictionary()
        {
            // Converts the current transcript with Auth.DictionaryConvert in the background while
            // a cancellable wait dialog is shown, then replaces the transcript, writes the output
            // file and reports completion. succeed stays true only if neither the conversion nor
            // the file write threw.
            if (!string.IsNullOrEmpty(outputText))
            {
                string language;
                // Maps the language prefix to the dictionary code: "ja-JP" gives "JA", "en-US"
                // gives "EN", and anything else gives "CH", which the caller limits to zh
                // languages.
                if (sourceLang.StartsWith("ja")) { language = "JA"; }
                else if (sourceLang.StartsWith("en")) { language = "EN"; }
                else { language = "CH"; }
                await ShowPleaseWaitDialog(Resources.CommonWait);
                Task task = null;
                cts = new CancellationTokenSource();
                token = cts.Token;
                string result = "";
                bool succeed = true;
                // The second call registers a cancel action that only sets the dialog's Canceled
                // flag; the polling loop below reads that flag and turns it into a cancellation.
                await ShowPleaseWaitDialog(Resources.CommonWait, () =>
                {
                    pleaseWaitDialog.Canceled = true;
                });
                Task.Run(async () =>
                    {
                        try
                        {
                            // 辞書での変換
                            task = Task.Run(() => {
                                result = Auth.DictionaryConvert(language, outputText);
                                token.ThrowIfCancellationRequested();
                            });
                            // Polls the inner task until it ends. A user cancel seen here cancels
                            // cts and throws TaskCanceledException, which reaches the general
                            // catch below and shows its message. The inner task checks the token
                            // only after DictionaryConvert returns, so the server call itself runs
                            // to its end.
                            while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                            {
                                if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                                {
                                    cts.Cancel();
                                    throw new TaskCanceledException();
                                }
                            }
                            // The inner exception is rethrown without its AggregateException
                            // wrapper, so a WebException from the conversion reaches the
                            // WebException catch.
                            if (task.IsFaulted)
                                throw task.Exception.InnerException;
                        }
                        catch (WebException ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await pleaseWaitDialog.CloseAsync();
                            });
                            // Timeouts are recognised by the message text and shown with the
                            // localized timeout message; other web errors show their own message.
                            if (ex.Message.Contains("タイムアウト") || ex.Message.Contains("timeout") || ex.Message.Contains("time out"))
                            {
                                ShowCommonErrorDialog(Resources.SpeechToTextTimeout);
                            }
                            else
                            {
                                ShowCommonErrorDialog(ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await pleaseWaitDialog.CloseAsync();
                                // If the session is no longer active after the failure,
                                // clearSessionAction is invoked on the dispatcher.
                                if (!Auth.HasActiveSession)
                                {
                                    clearSessionAction();
                                }
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                        finally
                        {
                            // 入力欄を更新 (on failure or cancel, result is empty and the text is kept)
                            if (succeed) outputText = result;
                            // The file is written only when there is converted text. An existing
                            // file is replaced through a temporary file, as in Stop.
                            // A write that fails is reported, and the cleanup below still runs.
                            try
                            {
                                if (!string.IsNullOrEmpty(selectedTextFile) && !string.IsNullOrEmpty(result))
                                {
                                    string createdFile = selectedTextFile.Trim();
                                    if (File.Exists(createdFile))
                                    {
                                        // Path.GetTempFileName creates an empty temp file that
                                        // file_write fills. If Delete or Move throws, the catch
                                        // below reports the error and the temp file is left in
                                        // place.
                                        string tempf = Path.GetTempFileName();
                                        file_write(result, tempf);
                                        File.Delete(createdFile);
                                        File.Move(tempf, createdFile);
                                    }
                                    else
                                    {
                                        file_write(result, createdFile);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed write also counts as failure, so the completion dialog
                                // is not shown and only the error dialog appears.
                                succeed = false;
                                Global.Log.Error(ex);
                                ShowCommonErrorDialog(ex.Message);
                            }
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                // Assigned again on the dispatcher before the dialogs. When
                                // succeed is false the text area keeps the transcript from before
                                // the conversion.
                                if (succeed) outputText = result;
                                await pleaseWaitDialog.CloseAsync();
                                // A fresh props object is built and rendered before Show, so the
                                // completion dialog does not carry the icon or text of an earlier
                                // error.
                                if (succeed == true)
                                {
                                    // ダイアログ表示部分
                                    okDialogProps = new OKDialogProps();
                                    okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                                    okDialogProps.Title = Resources.SpeechToTextFinish;
                                    okDialogProps.Body = Resources.SpeechToTextCompleteConversion;
                                    StateHasChanged();
                                    okDialog.Show();
                                }
                            });
                        }
                    });
            }
        }

        /// <summary>
        /// 共通のエラーダイアログを表示する
        /// </summary>
        ///  <param name="body">ダイアログに表示するメイン文</param>
        private void ShowCommonErrorDialog(string body)
        {
            // Runs on the WPF dispatcher, so worker threads can call it. Props are rebuilt and
            // rendered before Show so the dialog displays this message.
            Application.Current.Dispatcher.Invoke(() =>
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Resources.CommonError;
                okDialogProps.Body = body;
                StateHasChanged();
                okDialog.Show();
            });
        }

        /// <summary>
        /// Shows the WPF save dialog on the dispatcher from a pool thread, so the awaiting caller
        /// is not blocked while the dialog is open. Returns the chosen path, or an empty string
        /// when the user cancels; null arguments leave the dialog's defaults in place.
        /// </summary>
        private async Task<string> SaveFile(string filter, string initialDir = null, string initialFileName = null)
        {
            string res = "";
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                    sfd.Filter = filter;
                    if (initialDir != null)
                    {
                        sfd.InitialDirectory = initialDir;
                    }
                    if (initialFileName != null)
                    {
                        sfd.FileName = initialFileName;
                    }
                    if (sfd.ShowDialog() == true)
                    {
                        res = sfd.FileName;
                    }
                });
            });
            return res;
        }

        /// <summary>
        /// Same as ShowCommonErrorDialog but without the dispatcher hop, so the caller must already
        /// be on a thread that may render the component.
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
        /// Opens the modal, then loads usage info and restores the saved engine, device, output
        /// path and language. The device is restored only when both device lists have entries. The
        /// saved device is kept if it is in the list for the chosen engine, otherwise the first
        /// entry is used. For example, a saved wave-in index "2" with the checkbox set is not an
        /// endpoint ID, so the first endpoint is chosen. Without a saved language, "ja-JP" is used.
        /// </summary>
        public async void ShowAsync()
        {
            try
            {
                await bsModal.ShowAsync();
                appInfo = Auth.GetAppInfo();
                setPunctuation = Properties.Settings.Default.RealtimeSTTSetPunctuation;
                if (deviceListForAzure.Any() && deviceListForGoogle.Any())
                {
                    if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.RealtimeSTTInputDevice))
                    {
                        if (setPunctuation)
                        {
                            if (deviceListForAzure.Exists(m => m.Value == Properties.Settings.Default.RealtimeSTTInputDevice))
                            {
                                inputDevice = Properties.Settings.Default.RealtimeSTTInputDevice;
                            }
                            else
                            {
                                inputDevice = deviceListForAzure.First().Value;
                            }
                        }
                        else
                        {
                            if (deviceListForGoogle.Exists(m => m.Value == Properties.Settings.Default.RealtimeSTTInputDevice))
                            {
                                inputDevice = Properties.Settings.Default.RealtimeSTTInputDevice;
                            }
                            else
                            {
                                inputDevice = deviceListForGoogle.First().Value;
                            }
                        }
                    }
                    else
                    {
                        if (setPunctuation)
                        {
                            inputDevice = deviceListForAzure.First().Value;
                        }
                        else
                        {
                            inputDevice = deviceListForGoogle.First().Value;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.RealtimeSTTTextFile))
                {
                    selectedTextFile = Properties.Settings.Default.RealtimeSTTTextFile;
                }
                // 翻訳元言語
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.RealtimeSTTLanguage))
                {
                    sourceLang = Properties.Settings.Default.RealtimeSTTLanguage;
                }
                else
                {
                    sourceLang = "ja-JP";
                }
                canUseDictionary = sourceLang.StartsWith("ja") || sourceLang.StartsWith("en") || sourceLang.StartsWith("zh") ? true : false;

                StateHasChanged();
            }
            catch
            {
                // Any exception is swallowed; only a lost session resets the root's state and
                // clears the session.
                if (!Auth.HasActiveSession)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                }
            }
        }

        /// <summary>
        /// コンポーネントの破棄
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// コピーボタンクリックイベント
        /// </summary>
        private async void Copy()
        {
            // Selection offsets come from the textarea through JS and are applied to outputText,
            // so they only match when outputText holds the textarea's current text. For example,
            // start 3 and end 8 copy five characters.
            int selectionStart = await JSRuntimeExtensions.InvokeAsync<int>(JS, "GetSelectionStart", "outputarea");
            int selectionEnd = await JSRuntimeExtensions.InvokeAsync<int>(JS, "GetSelectionEnd", "outputarea");
            // An empty selection copies nothing.
            if (selectionEnd == selectionStart)
                return;
            Clipboard.SetData(DataFormats.Text, outputText.Substring(selectionStart, selectionEnd - selectionStart));
            // The textarea selection is set again after the copy so it stays highlighted.
            await JSRuntimeExtensions.InvokeVoidAsync(JS, "SetSelection", "outputarea", selectionStart, selectionEnd);
        }

        /// <summary>
        /// クリアボタンクリックイベント
        /// </summary>
        private async void Clear()
        {
            // The textarea is cleared through the JS function; outputText itself is not assigned
            // here.
            await JSRuntimeExtensions.InvokeVoidAsync(JS, "SetUndoableText", "outputarea", "");
            StateHasChanged();
        }

        /// <summary>
        /// 全選択ボタンクリックイベント
        /// </summary>
        private async void SelectAll()
        {
            if (!string.IsNullOrEmpty(outputText))
            {
                // Count() here is the number of characters, so "abc" selects the range from 0 to
                // 3, the whole text.
                await JSRuntimeExtensions.InvokeVoidAsync(JS, "SetSelection", "outputarea", 0, outputText.Count());
                StateHasChanged();
            }
        }


        /// <summary>
        /// 入力チェックのエラーメッセージ
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Sets errorMessage to the first failed check, or leaves it null when every check passes;
        /// the finally block re-renders in every case. The checks run in order: a language is
        /// chosen, "ur" is not used with the Azure path (exact match only), at least one wave-in
        /// device exists for either engine, and plans without pay-per-use or unlimited use have not
        /// used more than their maximum. For example, max 10 with used 10 passes, but used 10.5
        /// fails.
        /// </summary>
        private void Valid()
        {
            errorMessage = null;
            try
            {
                // 入力チェック
                if (string.IsNullOrEmpty(sourceLang))
                {
                    errorMessage = Resources.CommonEnterError.Replace("file", Resources.PPToVideoVoiceLang);
                    return;
                }

                if (sourceLang == "ur" && setPunctuation)
                {
                    errorMessage = Resources.SpeechToTextInvalidSourceLanguage;
                    return;
                }

                if (WaveIn.DeviceCount == 0)
                {
                    errorMessage = Resources.RealtimeSTTAudioDevice;
                    return;
                }

                if (!Auth.IsPayPerUse && !Auth.CanUseSTTUnlimited
                    && appInfo.SpeechToTextMaxTime < appInfo.SpeechToTextUsedTime)
                {
                    errorMessage = Resources.SpeechToTextMaxTimeError;
                    return;
                }
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Appends "..." to the text and shows the wait dialog on the WPF dispatcher. The optional
        /// cancelAction is passed to the dialog and runs when the user cancels.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                // ウェイトダイアログ起動
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// Validates and saves the inputs, then starts ConvertToText on a pool thread, asking first
        /// when the output path names an existing file or directory. The device fallback runs
        /// before the error check, so the saved device is always one from the active engine's list.
        /// </summary>
        private void Start()
        {
            // A new source for each run, so the token that a previous Stop cancelled does not end
            // this session at once.
            cts = new CancellationTokenSource();
            token = cts.Token;
            // 入力チェック
            Valid();
            // After the checkbox is toggled, the chosen device may belong to the other engine's
            // list. It then falls back to the first entry of the active list, or to null when that
            // list is empty.
            if (setPunctuation)
            {
                if (!deviceListForAzure.Exists(m => m.Value == inputDevice))
                {
                    inputDevice = deviceListForAzure.FirstOrDefault().Value;
                }
            }
            else
            {
                if (!deviceListForGoogle.Exists(m => m.Value == inputDevice))
                {
                    inputDevice = deviceListForGoogle.FirstOrDefault().Value;
                }
            }
            Global.Log.Info(inputDevice);
            // Nothing is saved and no recording starts when validation failed.
            if (errorMessage != null)
            {
                ShowCommonErrorDialog(errorMessage);
                return;
            }

            if (!string.IsNullOrEmpty(selectedTextFile))
            {
                Properties.Settings.Default.RealtimeSTTTextFile = selectedTextFile.Trim();
            }
            else
            {
                Properties.Settings.Default.RealtimeSTTTextFile = "";
            }
            // Settings are saved before any overwrite prompt, so they are kept even when the user
            // declines. The Google path reads the device index back from these settings.
            Properties.Settings.Default.RealtimeSTTLanguage = sourceLang.Trim();
            Properties.Settings.Default.RealtimeSTTSetPunctuation = setPunctuation;
            Properties.Settings.Default.RealtimeSTTInputDevice = inputDevice;
            Properties.Settings.Default.Save();

            // converting is set before a prompt appears, so the start and close buttons and the
            // other inputs stay disabled while it is open; each NoAction resets the flag.
            converting = true;
            startTime = DateTime.UtcNow;
            outputText = "";
            if (!string.IsNullOrEmpty(selectedTextFile))
            {
                // テキストが指定されていたら既存ファイルの上書き確認
                if (File.Exists(selectedTextFile))
                {
                    // 確認ダイアログ起動
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Resources.CommonOverwrite.Replace("filename", selectedTextFile),
                        ConfirmedAction = () =>
                        {
                            Task.Run(() =>
                            {
                                ConvertToText();
                            });
                        },
                        NoAction = () =>
                        {
                            converting = false;
                            StateHasChanged();
                        }
                    });
                }
                else if (Directory.Exists(selectedTextFile))
                {
                    // 確認ダイアログ起動
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Resources.TranslateDocDeleteDir.Replace("Pathname", selectedTextFile),
                        ConfirmedAction = () =>
                        {
                            // A directory at the output path is deleted after confirmation so the
                            // transcript file can be created there. On failure the error is
                            // logged, converting is reset and recording does not start.
                            try
                            {
                                MyFile.DeleteDirectory(selectedTextFile);
                            }
                            catch (Exception e)
                            {
                                Global.Log.Error(e);
                                converting = false;
                                ShowCommonErrorDialog(e.Message);
                                return;
                            }
                            Task.Run(() =>
                            {
                                ConvertToText();
                            });
                        },
                        NoAction = () =>
                        {
                            converting = false;
                            StateHasChanged();
                        }
                    });
                }
                else
                {
                    Task.Run(() =>
                    {
                        ConvertToText();
                    });
                }
            }
            else
            {
                Task.Run(() =>
                {
                    ConvertToText();
                });
            }
        }

        /// <summary>
        /// With canceled false this is the user's stop: it shows the wait dialog, cancels the token
        /// and polls until ConvertToText clears IsBusy after closing its recognizer. With canceled
        /// true, after an error, it resets the state and clears the transcript. In both cases the
        /// transcript is then written to the output file when both the path and the text are
        /// non-empty.
        /// </summary>
        private async void Stop(bool canceled = false)
        {
            if (!canceled)
            {
                // IsBusy is set before cancelling, so the Google reader stops updating the
                // transcript and the worker can signal that it is finished by clearing the flag.
                IsBusy = true;
                pleaseWaitDialog.SetBody(Resources.CommonWait + "...", false);
                // ウェイトダイアログ起動
                await pleaseWaitDialog.ShowAsync();
                cts.Cancel();

                converting = false;
                // Usage is measured from startTime to the cancel, before the wait for the worker;
                // 95.8 seconds is reported as 95 by the int cast below.
                double stoptime = (DateTime.UtcNow - startTime).TotalSeconds;

                // Ends when the worker clears IsBusy. The Azure path does this after
                // StopContinuousRecognitionAsync; the Google path does it when its current stream
                // ends, which can take up to the 30-second timer.
                while (IsBusy)
                {
                    await Task.Delay(1000);
                }

                await pleaseWaitDialog.CloseAsync();
                StateHasChanged();

                try
                {
                    // Usage is passed to Auth.EndSTT only when some text was recognized; fresh app
                    // info then refreshes the time shown in the dialog.
                    if (!string.IsNullOrEmpty(outputText))
                    {
                        Auth.EndSTT((int)stoptime, setPunctuation);
                    }
                    appInfo = Auth.GetAppInfo();
                }
                catch
                {
                    // On failure the state is reset and the transcript cleared, so the file write
                    // below is skipped as well.
                    this.IsBusy = false;
                    this.converting = false;
                    this.outputText = "";
                    if (!Auth.HasActiveSession)
                    {
                        root.NotOnSession = false;
                        root.RefreshState();
                        clearSessionAction();
                    }
                    StateHasChanged();
                }

                StateHasChanged();
            }
            else
            {
                // The error path clears the transcript, so no file is written after an error.
                this.IsBusy = false;
                this.converting = false;
                this.outputText = "";
                if (!Auth.HasActiveSession)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                }
                StateHasChanged();
            }

            if (!string.IsNullOrEmpty(selectedTextFile) && !string.IsNullOrEmpty(outputText))
            {
                string createdFile = selectedTextFile.Trim();
                // An existing file is replaced by writing a temp file, deleting the old file and
                // moving the temp file into its place.
                if (File.Exists(createdFile))
                {
                    string tempf = Path.GetTempFileName();
                    file_write(outputText, tempf);
                    File.Delete(createdFile);
                    File.Move(tempf, createdFile);
                }
                else
                {
                    file_write(outputText, createdFile);
                }
            }
        }

        private string _progressString = "";

        /// <summary>
        /// Setting the value also puts the text in the wait dialog's body, through the dispatcher
        /// so that any thread may set it.
        /// </summary>
        private string progressString { 
            get
            {
                return _progressString;
            }
            set
            {
                _progressString = value;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }
        /// <summary>
        /// Runs one recording session until the shared token is cancelled or an error occurs,
        /// updating the transcript through InvokeAsync. Both engine paths call Auth.StartSTT first.
        /// Any exception is shown and then ends the session through Stop(true), which clears the
        /// transcript.
        /// </summary>
        public async void ConvertToText()
        {
            converting = true;
            try
            {
                // 音声認識する処理
                if (setPunctuation)
                {
                    Auth.StartSTT();
                    // Clears the transcript on the renderer's context before the first result
                    // arrives.
                    await InvokeAsync(() => {
                        UpdateResult("");
                    });
                    // Element 0 is passed as the subscription key and element 1 as the service
                    // region.
                    var keyAndRegion = Auth.GetAzureSubscriptionKeyAndRegion();
                    // Creates an instance of a speech config with specified subscription key and service region.
                    string text = "";
                    var config = SpeechConfig.FromSubscription(keyAndRegion[0], keyAndRegion[1]);
                    config.SpeechRecognitionLanguage = sourceLang;
                    config.OutputFormat = OutputFormat.Simple;
                    // FromMicrophoneInput takes the WASAPI endpoint ID held in inputDevice, which
                    // is why the Azure path uses the endpoint list.
                    var audioInput = AudioConfig.FromMicrophoneInput(inputDevice);
                    // Creates a speech recognizer.
                    var recognizer = new SpeechRecognizer(config, audioInput);
                    // Completed by the first event that sees the token cancelled, an error or the
                    // end of the session; the worker blocks on it below.
                    var stopRecognition = new TaskCompletionSource<int>();
                    var time = TimeSpan.Zero;
                    // Interim hypotheses are shown after the final text gathered so far. For
                    // example, text "Hello. " and hypothesis "how ar" display "Hello. how ar".
                    recognizer.Recognizing += (s, e1) =>
                    {
                        // Cancellation is only noticed when a recognizer event arrives, so a stop
                        // takes effect on the next event.
                        if (token.IsCancellationRequested)
                        {
                            time = time.Add(e1.Result.Duration);
                            stopRecognition.TrySetResult(0);
                            return;
                        }
                        Global.Log.Info($"RECOGNIZING Text: {e1.Result.Text}");
                        _ = InvokeAsync(() => {
                            UpdateResult(text + e1.Result.Text);
                        });
                    };
                    // Only final results extend text; a NoMatch result is logged and changes
                    // nothing.
                    recognizer.Recognized += (s, e1) =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            stopRecognition.TrySetResult(0);
                            return;
                        }
                        if (e1.Result.Reason == ResultReason.RecognizedSpeech)
                        {
                            text = text + e1.Result.Text;
                            time = time.Add(e1.Result.Duration);
                            Global.Log.Info($"RECOGNIZED Text: {e1.Result.Text}");
                            _ = InvokeAsync(() => {
                                UpdateResult(text);
                            });
                        }
                        else if (e1.Result.Reason == ResultReason.NoMatch)
                        {
                            Global.Log.Info($"Speech could not be recognized.");
                        }
                    };

                    // For an error the task gets the exception first, so the later TrySetResult
                    // has no effect and the exception is rethrown below.
                    recognizer.Canceled += (s, e1) =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            stopRecognition.TrySetResult(0);
                            return;
                        }
                        Global.Log.Info($"CANCELED: {e1.Reason}");
                        if (e1.Reason == CancellationReason.Error)
                        {
                            Global.Log.Info($"CANCELED - ErrorCode: {e1.ErrorCode}");
                            Global.Log.Info($"CANCELED - ErrorDetails: {e1.ErrorDetails}");
                            stopRecognition.TrySetException(new Exception(e1.ErrorDetails));
                        }
                        stopRecognition.TrySetResult(0);
                    };

                    recognizer.SessionStopped += (s, e1) =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            stopRecognition.TrySetResult(0);
                            return;
                        }
                        Global.Log.Info("\n    Session stopped event.");
                        stopRecognition.TrySetResult(0);
                    };

                    // The token is checked before and after starting, so a stop that comes during
                    // startup still releases the wait.
                    if (token.IsCancellationRequested)
                    {
                        stopRecognition.TrySetResult(0);
                    }
                    // ConfigureAwait(false) lets the rest run on a pool thread; UI updates still
                    // go through InvokeAsync.
                    await recognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                    {
                        stopRecognition.TrySetResult(0);
                    }
                    // Waits for completion. 
                    Task.WaitAny(new[] { stopRecognition.Task });
                    // Error details from the Canceled event are rethrown unwrapped, to be shown by
                    // the outer catch.
                    if (stopRecognition.Task.IsFaulted) throw stopRecognition.Task.Exception.InnerException;

                    // Stops continuous recognition
                    if (token.IsCancellationRequested)
                    {
                        // IsBusy stays set while the recognizer stops and is disposed, then is
                        // cleared to release Stop's wait loop.
                        IsBusy = true;
                        await recognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                        recognizer.Dispose();
                        IsBusy = false;
                        return;
                    }
                }
                else
                {
                    Auth.StartSTT();
                    List<string> result = new();
                    // The service credential comes from the JSON that Auth provides and is scoped
                    // to the cloud-platform scope so it can call the Speech API.
                    var credential = GoogleCredential.FromJson(Auth.GoogleJson);
                    credential = credential.CreateScoped(new[]
                    {
                            "https://www.googleapis.com/auth/cloud-platform"
                    });

                    // One gRPC channel to the Speech endpoint on port 443 serves every streaming
                    // call of this session.
                    Channel channel = new Channel(
                        "speech.googleapis.com:443",
                        credential.ToChannelCredentials()
                    );
                    var client = new Google.Cloud.Speech.V1.Speech.SpeechClient(channel);

                    // The recorder's bytes are sent unchanged, so they must be 16 kHz, 16-bit
                    // linear PCM to match this config. Interim results feed the live display, and
                    // SingleUtterance false keeps the stream open across pauses.
                    var streamingConfig = new StreamingRecognitionConfig()
                    {
                        Config = new RecognitionConfig
                        {
                            SampleRateHertz = 16000,
                            Encoding = RecognitionConfig.Types.AudioEncoding.Linear16,
                            LanguageCode = sourceLang,
                        },
                        InterimResults = true,
                        SingleUtterance = false,
                    };

                    // Each pass opens one streaming call that the 30-second timer closes, and the
                    // loop reopens calls until cancellation, so a long session is a chain of
                    // 30-second streams.
                    while (!token.IsCancellationRequested)
                    {
                        // Seeded with the transcript so far, so text from the new stream is shown
                        // after the earlier text. For example, after one stream "Good morning."
                        // and an interim "today" show "Good morning.today".
                        result = new();
                        if (!string.IsNullOrEmpty(outputText))
                        {
                            result.Add(outputText);
                        }
                        // The call is disposed at the end of each pass, after its response stream
                        // has ended.
                        using (var call = client.StreamingRecognize())
                        {
                            if (string.IsNullOrEmpty(outputText))
                            {
                                Global.Log.Info("-----------\nstart.\n");
                            }
                            // Each response joins the first alternative of every result, so
                            // results "a" (final) and "b" (interim) show "ab". Responses are
                            // ignored while IsBusy is set, so the text stops changing once Stop
                            // begins.
                            var responseReaderTask = Task.Run(async () =>
                            {
                                while (await call.ResponseStream.MoveNext())
                                {
                                    var response = call.ResponseStream.Current;
                                    if (!IsBusy && response.Results != null && response.Results.Count > 0)
                                    {
                                        string text = "";
                                        foreach (var recognitionResult in response.Results)
                                        {
                                            if (recognitionResult.Alternatives.Count > 0)
                                            {
                                                text += recognitionResult.Alternatives[0].Transcript;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(text))
                                        {
                                            Global.Log.Info($"Middle: {text}");
                                        }
                                        string r_text = "";
                                        foreach (var r in result)
                                        {
                                            r_text += r;
                                        }
                                        await InvokeAsync(() => {
                                            UpdateResult(r_text + text);
                                        });
                                    }
                                }
                            });
                            var streamingRecognizeRequest = new StreamingRecognizeRequest()
                            {
                                StreamingConfig = streamingConfig,
                            };

                            // The first request on a call must carry only the streaming config;
                            // audio requests follow it.
                            call.RequestStream.WriteAsync(streamingRecognizeRequest).Wait();
                            IAudioRecorder recorder;
                            recorder = new RecordModel();
                            System.Timers.Timer timer = new System.Timers.Timer(30000);
                            // Each recorded chunk is sent as its own request. The lock allows one
                            // write at a time so chunks keep their order, and Wait(token) lets a
                            // cancelled session drop a pending write. Exceptions are swallowed, so
                            // a failed write loses only that chunk.
                            recorder.RecordDataAvailabled += (object sender, RecordDataAvailabledEventArgs e) =>
                            {
                                if (e.Length > 0)
                                {
                                    lock (recorder)
                                    {
                                        try
                                        {
                                            call.RequestStream.WriteAsync(new StreamingRecognizeRequest()
                                            {
                                                AudioContent = Google.Protobuf.ByteString
                                                        .FromStream(new MemoryStream(e.Buffer, 0, e.Length))
                                            }).Wait(token);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                            };
                            // The index comes from the settings that Start saved from inputDevice,
                            // so it is a wave-in index string such as "0".
                            int device = int.Parse(Properties.Settings.Default.RealtimeSTTInputDevice);
                            recorder.Start(device);
                            timer.Start();
                            // If Stop began while this stream was opening, the stream is closed at
                            // once instead of arming the timer.
                            if (IsBusy)
                            {
                                timer.Stop();
                                recorder.Stop();
                                await call.RequestStream.CompleteAsync();
                            }
                            else
                            {
                                // After 30 seconds recording stops and the request stream is
                                // completed. The server then ends the response stream, the reader
                                // finishes and the loop opens the next call.
                                timer.Elapsed += async (object sender1, ElapsedEventArgs e1) =>
                                {
                                    recorder.Stop();
                                    await call.RequestStream.CompleteAsync();
                                };
                            }
                            try
                            {
                                // This blocks until the response stream ends, which happens after
                                // the request stream is completed. An error from the reader stops
                                // this call's timer and recorder and goes on to the outer catch,
                                // which shows it and stops the session.
                                responseReaderTask.Wait();
                            }
                            catch (AggregateException ex)
                            {
                                // A reader error stops this call's timer and recorder before the
                                // outer catch ends the session.
                                timer.Dispose();
                                recorder.Stop();
                                throw ex.InnerException;
                            }
                            // After a cancel, the stream that just ended was the last one;
                            // clearing IsBusy releases Stop's wait loop, and the while condition
                            // ends the loop.
                            if (token.IsCancellationRequested)
                            {
                                IsBusy = false;
                            }
                            timer.Dispose();
                        }
                    }
                }

            }
            catch (Exception e) {
                // The error is shown first, then Stop(true) resets the state on the renderer's
                // context.
                ShowCommonErrorDialog(e.Message);
                await InvokeAsync(() => {
                    Stop(true);
                });
                return;
            }
        }

        /// <summary>
        /// Sets the transcript and renders it, then scrolls the textarea through JS so the newest
        /// text is visible, and renders again.
        /// </summary>
        private async void UpdateResult(string text)
        {
            outputText = text;
            StateHasChanged();
            await JSRuntimeExtensions.InvokeVoidAsync(JS, "AutoScroll", "outputarea");
            StateHasChanged();
        }

        /// <summary>
        /// Opens the output file with its associated program through Global.ProcessStart, only when
        /// the file exists.
        /// </summary>
        public void OpenFile()
        {
            if (File.Exists(selectedTextFile))
            {
                Global.ProcessStart(selectedTextFile);
            }
        }

        /// <summary>
        /// Overwrites the file with the text plus a trailing newline in UTF-8. StreamWriter writes
        /// the UTF-8 byte order mark first. Exceptions from opening the file reach the caller;
        /// exceptions while writing are printed to the console, and the writer is closed in both
        /// cases.
        /// </summary>
        private void file_write(string text, string path)
        {
            //書き込むファイルを開く
            System.IO.StreamWriter sw = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8);

            try
            {
                //テキストを書き込む
                sw.WriteLine(text);
            }
            catch (Exception e)
            {//書き込みに失敗したら例外メッセージを表示
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                sw.Close();
            }
        }

        /// <summary>
        /// Hides the modal, resets the root's session flag and refreshes its state, then calls
        /// closeAction so the parent can remove the dialog.
        /// </summary>
        private async void Cancel()
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }

        /// <summary>
        /// Opens the summarize dialog on the dispatcher. The dialog received outputText at the last
        /// render and calls SummarizeText with the user's choices; the other Confirm methods below
        /// work the same way for their own dialogs.
        /// </summary>
        public async void ConfirmSummarizeText()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmSummarizeDialog.ShowAsync();
            });
        }

        public async void ConfirmBulletPoints()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmBulletPointsDialog.ShowAsync();
            });
        }

        public async void ConfirmCreateQA()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmCreateQADialog.ShowAsync();
            });
        }

        public async void ConfirmMakeQuestion()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmMakeQuestionDialog.ShowAsync();
            });
        }

        public async void ConfirmTranslateText()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmTranslationDialog.ShowAsync();
            });
        }

        /// <summary>
        /// Hides the modal and resets the root's session state before calling translateAction, so
        /// the translation opens after this dialog has closed.
        /// </summary>
        public async void TranslateText(string text, string srcLang, string dstLang, string engine)
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            this.translateAction(text, srcLang, dstLang, engine);
        }


        /// <summary>
        /// 整形ボタンクリックイベント
        /// </summary>
        public async void FormatText()
        {
            // The transcript is trimmed and the language captured before the modal is hidden, and
            // both are then passed to editorAction.
            string text = outputText.Trim();
            string lang = sourceLang;
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            // editorAction receives the language, text, count, operation name, second count,
            // format and difficulty; operations with no counts or options pass 0 and null.
            this.editorAction(lang, text, 0, "format", 0, null, null);
        }
        /// <summary>
        /// QA生成ボタンクリックイベント
        /// </summary>
        public async void MakeQAndA(string text, string format)
        {
            // Same hand-off as FormatText, with the text and the format chosen in the QA dialog as
            // the operation.
            string lang = sourceLang;
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            this.editorAction(lang, text, 0, format, 0, null, null);
        }

        /// <summary>
        /// 要約生成ボタンクリックイベント
        /// </summary>
        public async void SummarizeText(string text, int count)
        {
            string lang = sourceLang;
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            // The count from the summarize dialog goes in the third argument with the operation
            // "summarize".
            this.editorAction(lang, text, count, "summarize", 0, null, null);
        }

        public async void BulletPointText(string text, int count)
        {
            string lang = sourceLang;
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            // The count from the bullet point dialog goes in the third argument with the operation
            // "bullet_points".
            this.editorAction(lang, text, count, "bullet_points", 0, null, null);
        }
        public async void MakeQuestion(string text, int count, int count2, string format, string difficulty)
        {
            string lang = sourceLang;
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            // The only operation that fills every argument: two counts, a format and a difficulty.
            this.editorAction(lang, text, count, "make_question", count2, format, difficulty);

        }

        /// <summary>
        /// コピーアイコン
        /// </summary>
        private const string CopyIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 512 512""><path d=""M384 96L384 0h-112c-26.51 0-48 21.49-48 48v288c0 26.51 21.49 48 48 48H464c26.51 0 48-21.49 48-48V128h-95.1C398.4 128 384 113.6 384 96zM416 0v96h96L416 0zM192 352V128h-144c-26.51 0-48 21.49-48 48v288c0 26.51 21.49 48 48 48h192c26.51 0 48-21.49 48-48L288 416h-32C220.7 416 192 387.3 192 352z""></path></svg>";

        /// <summary>
        /// クリアアイコン
        /// </summary>
        private const string ClearIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 512 512""><path d=""M480 416C497.7 416 512 430.3 512 448C512 465.7 497.7 480 480 480H150.6C133.7 480 117.4 473.3 105.4 461.3L25.37 381.3C.3786 356.3 .3786 315.7 25.37 290.7L258.7 57.37C283.7 32.38 324.3 32.38 349.3 57.37L486.6 194.7C511.6 219.7 511.6 260.3 486.6 285.3L355.9 416H480zM265.4 416L332.7 348.7L195.3 211.3L70.63 336L150.6 416L265.4 416z""></path></svg>";

        /// <summary>
        /// 要約アイコン
        /// </summary>
        private const string SummarizeIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 512 512""><path d=""M128 64c0-35.3 28.7-64 64-64L352 0l0 128c0 17.7 14.3 32 32 32l128 0 0 288c0 35.3-28.7 64-64 64l-256 0c-35.3 0-64-28.7-64-64l0-112 174.1 0-39 39c-9.4 9.4-9.4 24.6 0 33.9s24.6 9.4 33.9 0l80-80c9.4-9.4 9.4-24.6 0-33.9l-80-80c-9.4-9.4-24.6-9.4-33.9 0s-9.4 24.6 0 33.9l39 39L128 288l0-224zm0 224l0 48L24 336c-13.3 0-24-10.7-24-24s10.7-24 24-24l104 0zM512 128l-128 0L384 0 512 128z""></path></svg>";

        /// <summary>
        /// 整形アイコン
        /// </summary>
        private const string FormatIcon = @"<img src=""/images/search.svg"" style=""width: 0.8rem; height: 0.8rem; margin-bottom: 0.05rem !important;"">";

        /// <summary>
        /// 整形アイコン（無効）
        /// </summary>
        private const string FormatDisabledIcon = @"<img src=""/images/search_disabled.svg"" style=""width: 0.8rem; height: 0.8rem; margin-bottom: 0.05rem !important;"">";

        /// <summary>
        /// 箇条書きアイコン
        /// </summary>
        private const string BulletPointsIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 512 512""><path d=""M0 96C0 60.7 28.7 32 64 32l384 0c35.3 0 64 28.7 64 64l0 320c0 35.3-28.7 64-64 64L64 480c-35.3 0-64-28.7-64-64L0 96zm64 0l0 64 64 0 0-64L64 96zm384 0L192 96l0 64 256 0 0-64zM64 224l0 64 64 0 0-64-64 0zm384 0l-256 0 0 64 256 0 0-64zM64 352l0 64 64 0 0-64-64 0zm384 0l-256 0 0 64 256 0 0-64z""></path></svg>";

        /// <summary>
        /// QA生成アイコン
        /// </summary>
        private const string CreateQAIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 384 512""><path d=""M192 0c-41.8 0-77.4 26.7-90.5 64L64 64C28.7 64 0 92.7 0 128L0 448c0 35.3 28.7 64 64 64l256 0c35.3 0 64-28.7 64-64l0-320c0-35.3-28.7-64-64-64l-37.5 0C269.4 26.7 233.8 0 192 0zm0 64a32 32 0 1 1 0 64 32 32 0 1 1 0-64zM105.8 229.3c7.9-22.3 29.1-37.3 52.8-37.3l58.3 0c34.9 0 63.1 28.3 63.1 63.1c0 22.6-12.1 43.5-31.7 54.8L216 328.4c-.2 13-10.9 23.6-24 23.6c-13.3 0-24-10.7-24-24l0-13.5c0-8.6 4.6-16.5 12.1-20.8l44.3-25.4c4.7-2.7 7.6-7.7 7.6-13.1c0-8.4-6.8-15.1-15.1-15.1l-58.3 0c-3.4 0-6.4 2.1-7.5 5.3l-.4 1.2c-4.4 12.5-18.2 19-30.6 14.6s-19-18.2-14.6-30.6l.4-1.2zM160 416a32 32 0 1 1 64 0 32 32 0 1 1 -64 0z""></path></svg>";

        /// <summary>
        /// 問題作成アイコン
        /// </summary>
        private const string MakeQuestionIcon = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 448 512""><path d=""M64 32C28.7 32 0 60.7 0 96L0 416c0 35.3 28.7 64 64 64l320 0c35.3 0 64-28.7 64-64l0-320c0-35.3-28.7-64-64-64L64 32zM337 209L209 337c-9.4 9.4-24.6 9.4-33.9 0l-64-64c-9.4-9.4-9.4-24.6 0-33.9s24.6-9.4 33.9 0l47 47L303 175c9.4-9.4 24.6-9.4 33.9 0s9.4 24.6 0 33.9z""></path></svg>";

        /// <summary>
        /// 画面の描画
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed constants so Blazor can match nodes between renders. The
            // modal body uses 11 to 361 and the dialogs below start at 365, so the two ranges
            // never overlap.
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "translation-dialog");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(7, "h5");
                header.AddAttribute(8, "class", "modal-title");
                header.AddContent(9, Resources.RealtimeStt);
                header.CloseElement();
            }));
            builder.AddAttribute(10, "Content", (RenderFragment)BuildContent);
            // References are captured after the first render; until then bsModal and the dialog
            // fields are null, so ShowAsync and the Show calls depend on this render having
            // happened.
            builder.AddComponentReferenceCapture(365, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            // OKダイアログ
            builder.OpenComponent<OKDialog>(367);
            // The props are read at render time, which is why each caller re-renders before
            // okDialog.Show.
            builder.AddAttribute(368, "Body", okDialogProps.Body);
            builder.AddAttribute(369, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(370, "Title", okDialogProps.Title);
            builder.AddAttribute(371, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(372, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            // 確認ダイアログ
            builder.OpenComponent<ConfirmDialog>(374);
            builder.AddComponentReferenceCapture(375, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(377);
            builder.AddComponentReferenceCapture(378, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            // ウェイトダイアログ
            builder.OpenComponent<PleaseWaitDialog>(380);
            builder.AddComponentReferenceCapture(381, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();

            // 要約
            builder.OpenComponent<ConfirmSummarizeDialog>(383);
            // The input text is passed again at every render, so each confirmation dialog sees the
            // transcript as of the last render.
            builder.AddAttribute(384, "inputText", outputText);
            builder.AddAttribute(385, "summarizeAction", (Action<string, int>)((text, count) => SummarizeText(text, count)));
            builder.AddComponentReferenceCapture(386, value => confirmSummarizeDialog = (ConfirmSummarizeDialog)value);
            builder.CloseComponent();

            // 箇条書き
            builder.OpenComponent<ConfirmBulletPointsDialog>(388);
            builder.AddAttribute(389, "inputText", outputText);
            builder.AddAttribute(390, "bulletPointAction", (Action<string, int>)((text, count) => BulletPointText(text, count)));
            builder.AddComponentReferenceCapture(391, value => confirmBulletPointsDialog = (ConfirmBulletPointsDialog)value);
            builder.CloseComponent();

            // 問題作成
            builder.OpenComponent<ConfirmMakeQuestionDialog>(393);
            builder.AddAttribute(394, "inputText", outputText);
            builder.AddAttribute(395, "makeQuestionAction", (Action<string, int, int, string, string>)((text, count, count2, format, difficulty) => MakeQuestion(text, count, count2, format, difficulty)));
            builder.AddComponentReferenceCapture(396, value => confirmMakeQuestionDialog = (ConfirmMakeQuestionDialog)value);
            builder.CloseComponent();

            // QA生成
            builder.OpenComponent<ConfirmCreateQADialog>(398);
            builder.AddAttribute(399, "inputText", outputText);
            builder.AddAttribute(400, "createQAndAAction", (Action<string, string>)((text, format) => MakeQAndA(text, format)));
            builder.AddComponentReferenceCapture(401, value => confirmCreateQADialog = (ConfirmCreateQADialog)value);
            builder.CloseComponent();

            // 翻訳
            builder.OpenComponent<ConfirmTranslationDialog>(403);
            builder.AddAttribute(404, "inputText", outputText);
            builder.AddAttribute(405, "srcLang", sourceLang);
            builder.AddAttribute(406, "translateAction", (Action<string, string, string, string>)((text, srcLang, dstLang, engine) => TranslateText(text, srcLang, dstLang, engine)));
            builder.AddComponentReferenceCapture(407, value => confirmTranslationDialog = (ConfirmTranslationDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// モーダルの本体を描画する
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            // Disabling the fieldset while disableInputs is set turns off all native inputs inside
            // the dialog body at once.
            builder.OpenElement(11, "fieldset");
            builder.AddAttribute(12, "disabled", disableInputs);

            // 利用時間
            AddRow(builder, 13, row =>
            {
                // An empty left column pushes the usage text to the right.
                AddColumn(row, 15, "7", null, null);
                AddColumn(row, 18, "5", "text-center menu-color", col => col.AddContent(22, infoString1));
            });

            // 入力デバイス
            AddRow(builder, 24, row =>
            {
                AddLabelColumn(row, 26, Resources.RealtimeSTTInputDevice);
                // Each helper uses offsets from its base sequence number: AddLabelColumn at 26
                // takes 26 to 31, and AddSelectColumn at 33 takes 33 to 46, so the next row starts
                // at 48 without a clash.
                AddSelectColumn(row, 33, inputDevice, value => inputDevice = value, () => inputDevice, deviceList);
            });

            // 言語
            AddRow(builder, 48, row =>
            {
                AddLabelColumn(row, 50, Resources.PPToVideoVoiceLang);
                // Both engines use the same language list.
                AddSelectColumn(row, 57, sourceLang, value => sourceLang = value, () => sourceLang, LangAndVoice.azureTargetLangs);
            });

            // 句読点
            AddRow(builder, 72, row =>
            {
                AddColumn(row, 74, "3", null, null);
                AddColumn(row, 77, "5", null, col =>
                {
                    col.OpenElement(80, "div");
                    col.AddAttribute(81, "Class", BS.Form_Check);
                    col.OpenComponent<BSInputCheckbox<bool>>(82);
                    col.AddAttribute(83, "id", "RealtimeSTTAzureYesNo");
                    col.AddAttribute(84, "UnCheckedValue", false);
                    col.AddAttribute(85, "CheckedValue", true);
                    // The engine cannot change during a session, since the worker read
                    // setPunctuation when it started.
                    col.AddAttribute(86, "IsDisabled", converting || IsBusy);
                    col.AddAttribute(87, "Value", setPunctuation);
                    col.AddAttribute(88, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => setPunctuation = value));
                    col.AddAttribute(89, "ValueExpression", (System.Linq.Expressions.Expression<Func<bool>>)(() => setPunctuation));
                    col.CloseComponent();
                    col.OpenComponent<BSLabel>(91);
                    col.AddAttribute(92, "for", "RealtimeSTTAzureYesNo");
                    col.AddAttribute(93, "IsCheckLabel", true);
                    col.AddAttribute(94, "ChildContent", (RenderFragment)(label => label.AddContent(95, Resources.SpeechToTextSetPunctuation)));
                    col.CloseComponent();
                    col.CloseElement();
                });
            });

            // 出力テキスト
            AddRow(builder, 97, row =>
            {
                AddColumn(row, 99, "15", null, col =>
                {
                    AddRow(col, 102, toolbarRow =>
                    {
                        toolbarRow.OpenComponent<BSCol>(104);
                        toolbarRow.AddAttribute(105, "style", "display: flex; justify-content: flex-end; font-size:0.75rem");
                        toolbarRow.AddAttribute(106, "ChildContent", (RenderFragment)BuildToolbar);
                        toolbarRow.CloseComponent();
                    });
                    AddRow(col, 206, outputRow =>
                    {
                        AddLabelColumn(outputRow, 208, Resources.SpeechToTextOutputText);
                        AddColumn(outputRow, 215, "6", "text-start pb-0", textCol =>
                        {
                            textCol.OpenElement(219, "textarea");
                            textCol.AddAttribute(220, "class", "rounded-3 col-12 mb-1");
                            // The text is read-only while recording, so typed edits cannot
                            // conflict with the transcript updates.
                            textCol.AddAttribute(221, "readonly", converting || IsBusy);
                            textCol.AddAttribute(222, "style", "width:550px; height:120px; font-size: 0.85rem;");
                            textCol.AddAttribute(223, "id", "outputarea");
                            textCol.AddAttribute(224, "value", BindConverter.FormatValue(outputText));
                            // Typed edits update outputText on change, so the copy, dictionary and
                            // AI actions use the edited text.
                            textCol.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => outputText = value, outputText));
                            textCol.SetUpdatesAttributeName("value");
                            textCol.CloseElement();
                        });
                    });
                });
            });

            // 辞書
            AddRow(builder, 227, row =>
            {
                AddColumn(row, 229, "2", "text-start", null);
                AddColumn(row, 233, "5", "text-end", col =>
                    AddButton(col, 237, "popcorn-button-outlined", CheckSttDictionary, converting || IsBusy,
                              Resources.SpeechToTextCheckDictionary + "..."));
                // Disabled for an empty transcript, for languages without a dictionary, and during
                // recording.
                AddColumn(row, 245, "5", "text-start", col =>
                    AddButton(col, 249, "popcorn-button-outlined", ConvertWithDictionary,
                              string.IsNullOrEmpty(outputText) || !canUseDictionary || converting || IsBusy,
                              Resources.SpeechToTextConvertDictionary + "..."));
            });

            // 出力ファイル
            AddRow(builder, 257, row =>
            {
                AddLabelColumn(row, 259, Resources.SpeechToTextOutputFile);
                AddColumn(row, 266, "6", null, col =>
                {
                    col.OpenElement(269, "input");
                    col.AddAttribute(270, "disabled", converting || IsBusy);
                    col.AddAttribute(271, "type", "text");
                    col.AddAttribute(272, "class", "form-control w-100 ");
                    col.AddAttribute(273, "style", "cursor:pointer; height: -webkit-fill-available;");
                    col.AddAttribute(274, "value", selectedTextFile);
                    col.AddAttribute(275, "placeholder", "");
                    col.AddAttribute(276, "readonly", "readonly");
                    // Clicking the read-only path box opens the save dialog, like the button next
                    // to it.
                    col.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectTextFile));
                    col.CloseElement();
                });
                AddColumn(row, 279, "3", "text-start", col =>
                {
                    col.OpenComponent<BSButton>(283);
                    col.AddAttribute(284, "Class", "popcorn-button-outlined");
                    col.AddAttribute(285, "IsDisabled", converting || IsBusy);
                    col.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectTextFile));
                    col.AddAttribute(287, "Value", selectedTextFile);
                    col.AddAttribute(288, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => selectedTextFile = value));
                    col.AddAttribute(289, "ChildContent", (RenderFragment)(content => content.AddContent(290, Resources.SelectFolder + "...")));
                    col.CloseComponent();
                });
            });

            // ファイルを開く
            AddRow(builder, 293, row =>
            {
                AddColumn(row, 295, "9", "text-end", null);
                // Disabled until the output file exists; File.Exists returns false for a null or
                // empty path.
                AddColumn(row, 299, "3", "text-start", col =>
                    AddButton(col, 303, "popcorn-button-outlined", OpenFile,
                              !File.Exists(selectedTextFile) || converting || IsBusy,
                              Resources.SpeechToTextOpen + "..."));
            });

            // 開始・停止・閉じる
            AddRow(builder, 311, row =>
            {
                AddColumn(row, 313, "3", null, null);
                AddColumn(row, 316, "3", null, col =>
                {
                    col.OpenElement(319, "fieldset");
                    col.AddAttribute(320, "class", "w-100");
                    // Start is clickable only when idle, Stop only while recording and not yet
                    // stopping, and Close only when idle; a disabled button is drawn without a
                    // handler.
                    if (disableInputs || converting || IsBusy)
                    {
                        AddButton(col, 321, "popcorn-button w-100", null, true, Resources.RealtimeSttStart);
                    }
                    else
                    {
                        AddButton(col, 328, "popcorn-button w-100", Start, false, Resources.RealtimeSttStart);
                    }
                    col.CloseElement();
                });
                AddColumn(row, 334, "3", null, col =>
                {
                    col.OpenElement(337, "fieldset");
                    col.AddAttribute(338, "class", "w-100");
                    if (disableInputs || !converting || IsBusy)
                    {
                        AddButton(col, 339, "popcorn-button w-100", null, true, Resources.RealtimeSttStop);
                    }
                    else
                    {
                        AddButton(col, 346, "popcorn-button w-100", () => Stop(false), false, Resources.RealtimeSttStop);
                    }
                    col.CloseElement();
                });
                AddColumn(row, 352, "3", null, col =>
                {
                    if (disableInputs || converting || IsBusy)
                    {
                        AddButton(col, 355, "popcorn-button-outlined w-100", null, true, Resources.CommonClose);
                    }
                    else
                    {
                        AddButton(col, 361, "popcorn-button-outlined w-100", Cancel, false, Resources.CommonClose);
                    }
                });
            });

            builder.CloseElement();
        }

        /// <summary>
        /// 出力テキストのツールバーを描画する
        /// </summary>
        private void BuildToolbar(RenderTreeBuilder builder)
        {
            // One flag controls every toolbar item: they are active only when idle and a
            // transcript exists.
            bool enabled = !(converting || IsBusy || string.IsNullOrEmpty(outputText));
            AddToolbarItem(builder, 0, enabled, Copy, CopyIcon, Resources.PPTEditorCopy);
            AddToolbarItem(builder, 10, enabled, SelectAll, null, Resources.SelectAll);
            AddToolbarItem(builder, 20, enabled, Clear, ClearIcon, Resources.PPTEditorClear);
            // The AI items appear only when Auth allows text processing; each opens a confirmation
            // dialog or hands the text to the editor.
            if (Auth.CanUseAITextProcess)
            {
                AddToolbarItem(builder, 30, enabled, ConfirmSummarizeText, SummarizeIcon, Resources.CommonSummarize);
                AddToolbarItem(builder, 40, enabled, FormatText, enabled ? FormatIcon : FormatDisabledIcon, Resources.CommonFormat);
                AddToolbarItem(builder, 50, enabled, ConfirmBulletPoints, BulletPointsIcon, Resources.TextGeneratorMakeBulletPoints);
                AddToolbarItem(builder, 60, enabled, ConfirmCreateQA, CreateQAIcon, Resources.TextGeneratorCreateQA);
                AddToolbarItem(builder, 70, enabled, ConfirmMakeQuestion, MakeQuestionIcon, Resources.TextGeneratorCreateQuestion);
            }
            // The translate hand-off (ConfirmTranslateText -> translateAction), shown as in
            // SpeechToTextDialog when Auth.CanTranslateDocument allows it.
            if (Auth.CanTranslateDocument)
            {
                AddToolbarItem(builder, 80, enabled, ConfirmTranslateText, null, Resources.Translate);
            }
        }

        /// <summary>
        /// ツールバーの項目を描画する
        /// </summary>
        private void AddToolbarItem(RenderTreeBuilder builder, int sequence, bool enabled, Action onClick, string iconMarkup, string label)
        {
            // Uses offsets 0 to 5 from its base, so callers space the items ten apart. A disabled
            // item gets no click handler and a default cursor.
            builder.OpenElement(sequence, "span");
            if (enabled)
            {
                builder.AddAttribute(sequence + 1, "class", "clickable-text");
                builder.AddAttribute(sequence + 2, "style", "margin-right: 0.5rem");
                builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            }
            else
            {
                builder.AddAttribute(sequence + 1, "class", "clickable-text disabled");
                builder.AddAttribute(sequence + 2, "style", "margin-right: 0.5rem; cursor:default !important;");
            }
            // The icon is raw markup, so it is added with AddMarkupContent rather than as escaped
            // text.
            if (iconMarkup != null)
            {
                builder.AddMarkupContent(sequence + 4, iconMarkup);
            }
            builder.AddContent(sequence + 5, label);
            builder.CloseElement();
        }

        /// <summary>
        /// 行を描画する
        /// </summary>
        private static void AddRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            // Uses the base number for the row and the next number for its content.
            builder.OpenComponent<BSRow>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// 列を描画する
        /// </summary>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, string column, string cssClass, RenderFragment content)
        {
            // Uses offsets 0 to 3; a null class or null content leaves that parameter unset.
            builder.OpenComponent<BSCol>(sequence);
            builder.AddAttribute(sequence + 1, "Column", column);
            if (cssClass != null)
            {
                builder.AddAttribute(sequence + 2, "Class", cssClass);
            }
            if (content != null)
            {
                builder.AddAttribute(sequence + 3, "ChildContent", content);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// ラベル列を描画する
        /// </summary>
        private static void AddLabelColumn(RenderTreeBuilder builder, int sequence, string label)
        {
            // The label and colon use offsets 4 and 5, inside the content of the column that spans
            // offsets 0 to 3.
            AddColumn(builder, sequence, "3", "text-end", col =>
            {
                col.AddContent(sequence + 4, label);
                col.AddMarkupContent(sequence + 5, ":");
            });
        }

        /// <summary>
        /// 選択リスト列を描画する
        /// </summary>
        private void AddSelectColumn(RenderTreeBuilder builder, int sequence, string value, Action<string> setter,
                                     System.Linq.Expressions.Expression<Func<string>> valueExpression,
                                     IEnumerable<KeyValuePair<string, string>> options)
        {
            // The column takes offsets 0 to 3 and the select input 4 to 13, so a select column
            // spans fourteen numbers. The input is disabled during recording.
            AddColumn(builder, sequence, "4", "text-start pb-0", col =>
            {
                col.OpenComponent<BSInput<string>>(sequence + 4);
                col.AddAttribute(sequence + 5, "InputType", BlazorStrap.InputType.Select);
                col.AddAttribute(sequence + 6, "IsDisabled", converting || IsBusy);
                col.AddAttribute(sequence + 7, "Value", value);
                col.AddAttribute(sequence + 8, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
                col.AddAttribute(sequence + 9, "ValueExpression", valueExpression);
                col.AddAttribute(sequence + 10, "ChildContent", (RenderFragment)(input =>
                {
                    // Every option reuses the same sequence numbers, which Blazor allows for nodes
                    // produced in a loop.
                    foreach (var option in options)
                    {
                        input.OpenElement(sequence + 11, "option");
                        input.AddAttribute(sequence + 12, "value", option.Value);
                        input.AddContent(sequence + 13, option.Key);
                        input.CloseElement();
                    }
                }));
                col.CloseComponent();
            });
        }

        /// <summary>
        /// ボタンを描画する
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, Action onClick, bool disabled, string label)
        {
            // A null onClick adds no handler, so the button does nothing even when it is not
            // disabled.
            builder.OpenComponent<BSButton>(sequence);
            builder.AddAttribute(sequence + 1, "Class", cssClass);
            if (onClick != null)
            {
                builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            }
            builder.AddAttribute(sequence + 3, "IsDisabled", disabled);
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 5, label)));
            builder.CloseComponent();
        }
    }
}
