/*
 * Joins the movie files in a chosen source folder into one output file by running ffmpeg's concat
 * demuxer from a Blazor modal. ShowAsync fills the source folder, destination folder and file name
 * from saved settings, and each setter re-renders the form. Save runs Valid and writes the inputs
 * back to settings. It then asks about re-encoding and about replacing an existing target, and
 * starts Concat on a thread-pool thread. Concat writes a list file into a fresh temp folder, runs
 * ffmpeg through the FFMpeg helper while polling for cancel, and reports the outcome through the
 * wait, confirm and error dialogs.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using POPCORN.Properties;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Res = POPCORN.Properties.Resources;


namespace POPCORN
{
    public partial class ConcatMovieDialog : ComponentBase
    {
        /// <summary>
        /// After a cancel or a failed session check, root has NotOnSession cleared and RefreshState
        /// called. closeAction then runs after Cancel, and clearSessionAction after a failed
        /// validation with no active session.
        /// </summary>
        [Parameter] public Root root { get; set; }
        [Parameter] public Action closeAction { get; set; }
        [Parameter] public Action clearSessionAction { get; set; }
        public MainLayout mainLayout { get; set; }

        /// <summary>
        /// Child dialogs used by the methods below; bsModal is the modal itself, shown by ShowAsync
        /// and hidden by Cancel.
        /// </summary>
        private OKDialog okDialog { get; set; }
        private BlazorStrap.BSModal bsModal { get; set; }
        private ConfirmDialog confirmDialog { get; set; }
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }

        [Inject] IJSRuntime JS { get; set; }
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;";

        /// <summary>
        /// Turns MovieExtensions into dot-prefixed suffixes, e.g. "*.mp4;" becomes ".mp4", and
        /// drops the empty piece after the final ';'. The list is rebuilt on every read and matched
        /// against lowercased paths.
        /// </summary>
        private List<string> MovieExtensionList => MovieExtensions.Replace("*", "").Split(';').ToList().FindAll(g => !string.IsNullOrWhiteSpace(g));

        /// <summary>
        /// Set by Valid: null when every check passed, otherwise the message of the first failing
        /// check.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Guard that keeps a second folder picker from opening while one is up; each set
        /// re-renders the form.
        /// </summary>
        private bool _disableInputs = false;
        private bool disableInputs
        {
            get => _disableInputs;
            set
            {
                _disableInputs = value;
                StateHasChanged();
            }
        }

        private string _selectedPath;
        /// <summary>
        /// Source selection, normally a folder; SourceMovieFiles also accepts a single file, but
        /// Valid requires a folder.
        /// </summary>
        public string selectedPath
        {
            get => _selectedPath;
            set
            {
                _selectedPath = value;
                StateHasChanged();
            }
        }

        private string _concatMovieDestDir;
        public string concatMovieDestDir
        {
            get => _concatMovieDestDir;
            set
            {
                _concatMovieDestDir = value;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Starts at the resource default; ShowAsync replaces it only with a non-blank saved name.
        /// It may lack an extension, which DestFileName then supplies.
        /// </summary>
        private string _concatMovieDestFileName = Res.ConcatedFileName;
        public string concatMovieDestFileName
        {
            get => _concatMovieDestFileName;
            set
            {
                _concatMovieDestFileName = value;
                StateHasChanged();
            }
        }


        /// <summary>
        /// The picker is created and shown inside Dispatcher.Invoke, so it runs on the
        /// application's UI thread, while Task.Run keeps the wait off the caller. disableInputs is
        /// reset after the dialog closes, whether or not a folder was chosen.
        /// </summary>
        async private void SelectFolderSource()
        {
            if (disableInputs) return;
            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Opens in the current source folder if it still exists, else in My Documents.
                    using (var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog()
                    {
                        Title = Res.SelectFolder,
                        InitialDirectory = Directory.Exists(selectedPath) ? selectedPath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        IsFolderPicker = true,
                    })
                    {
                        if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                        {
                            selectedPath = dialog.FileName;
                        }
                        disableInputs = false;
                    }

                });
            });
        }
        /// <summary>
        /// Same flow as SelectFolderSource, writing the chosen folder to concatMovieDestDir.
        /// </summary>
        async private void SelectFolderDest()
        {
            if (disableInputs) return;
            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    using (var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog()
                    {
                        Title = Res.SelectFolder,
                        InitialDirectory = Directory.Exists(concatMovieDestDir) ? concatMovieDestDir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        IsFolderPicker = true,
                    })
                    {
                        if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                        {
                            concatMovieDestDir = dialog.FileName;
                        }
                        disableInputs = false;
                    }
                });
            });
        }


        /// <summary>
        /// エラーダイアログ
        /// </summary>
        /// <param name="body">メッセージ</param>
        private void CommonErrorDialog(string body)
        {
            // A fresh props object per call keeps nothing from an earlier message. StateHasChanged
            // runs before Show so the dialog renders the new title and body.
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Res.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }


        /// <summary>
        /// パラメータ既定値設定
        /// </summary>
        public void ShowAsync()
        {
            // The show task is not awaited, so the fields below are filled while the modal opens.
            _ = bsModal.ShowAsync();

            // A blank saved output name keeps the current name.
            concatMovieDestDir = Settings.Default.ConcatMovieDestFolderPath;
            if (!string.IsNullOrWhiteSpace(Settings.Default.ConcatOutputName))
            {
                concatMovieDestFileName = Settings.Default.ConcatOutputName;
            }

            // Falls back to My Documents when the saved source is blank or not an existing folder;
            // a saved file path also falls back, since Directory.Exists is false for files.
            selectedPath = Settings.Default.ConcatMovieSource;
            if (string.IsNullOrWhiteSpace(selectedPath) || !Directory.Exists(selectedPath))
            {
                selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            // The same fallback for the destination folder.
            if (string.IsNullOrWhiteSpace(concatMovieDestDir) || !Directory.Exists(concatMovieDestDir))
            {
                concatMovieDestDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            StateHasChanged();
        }

        public void Dispose()
        {
        }


        /// <summary>
        /// Invoke&lt;Task&gt; returns the async lambda's task, and awaiting it means the wait
        /// dialog is shown before Concat goes on; cancelAction is handed to the dialog.
        /// </summary>
        async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke<Task>(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// The setter pushes each text to the wait dialog on the UI thread, so Concat can set it
        /// from its worker thread.
        /// </summary>
        string progressString
        {
            get => _progressString;
            set
            {
                _progressString = value;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }
        private string _progressString = "";

        /// <summary>
        /// Order matters: validation, then saving settings, then the re-encode question, then the
        /// overwrite question, and only then Concat on a thread-pool thread. Settings are saved
        /// even if a later prompt is declined, and Save returns once Concat is queued.
        /// </summary>
        async private void Save()
        {
            Valid();
            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);
                // When validation fails and Auth reports no active session, the root state is
                // reset and clearSessionAction runs after the error dialog is shown.
                if (!Auth.HasActiveSession)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                }
                return;
            }

            Settings.Default.ConcatMovieSource = selectedPath;
            Settings.Default.ConcatMovieDestFolderPath = concatMovieDestDir;
            Settings.Default.ConcatOutputName = concatMovieDestFileName;
            // The three values go into application-wide resources as well as user settings, and
            // Settings.Default.Save persists the settings.
            Application.Current.Resources["ConcatMovieSource"] = selectedPath;
            Application.Current.Resources["ConcatMovieDestFolderPath"] = concatMovieDestDir;
            Application.Current.Resources["ConcatOutputName"] = concatMovieDestFileName;
            Settings.Default.Save();


            // Three-state flag set by the dialog callbacks: 0 while waiting, -1 when re-encoding
            // is accepted, 1 when declined. The loop below checks it every 100 ms.
            int cancelIfReencode = 0;
            // The FFMpeg helper decides whether the sources need re-encoding; the answer also
            // picks the ffmpeg options in Concat.
            bool needReencode = FFMpeg.NeedReencode(SourceMovieFiles.ToArray());
            if (needReencode)
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Res.ConfirmConcatReencode,
                    ConfirmedAction = () =>
                    {
                        cancelIfReencode = -1;
                    },
                    NoAction = () =>
                    {
                        cancelIfReencode = 1;
                    }
                });
                while (cancelIfReencode == 0)
                {
                    await Task.Delay(100);
                }
                if (cancelIfReencode == 1)
                {
                    return;
                }
            }


            // An existing file is replaced after confirmation, since ffmpeg's -y overwrites it. A
            // directory with that name is deleted after confirmation, and otherwise Concat starts
            // at once. Declining either prompt leaves the dialog open without running Concat.
            if (File.Exists(DestFileName))
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Res.CommonOverwrite.Replace("filename", DestFileName),
                    ConfirmedAction = () =>
                    {
                        Task.Run(() =>
                        {
                            Concat(needReencode);
                        });
                    }
                });
            }
            else if (Directory.Exists(DestFileName))
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Res.CommonDeleteDir.Replace("dirname", DestFileName),
                    ConfirmedAction = () =>
                    {
                        try
                        {
                            // If deletion throws, the error is logged and shown and Concat is not
                            // started.
                            MyFile.DeleteDirectory(DestFileName);
                        }
                        catch (Exception e)
                        {
                            Global.Log.Error(e);
                            CommonErrorDialog(e.Message);
                            return;
                        }
                        Task.Run(() =>
                        {
                            Concat(needReencode);
                        });
                    }
                });
            }
            else
            {
                Task.Run(() =>
                {
                    Concat(needReencode);
                });
            }
        }

        /// <summary>
        /// If the name already ends in a listed suffix, ignoring case, it is used as is. Otherwise
        /// the first source's extension is appended when it is a listed one, else ".mp4". Example:
        /// name "joined" with first source "a.MOV" gives "joined.MOV", since ext keeps its case.
        /// Indexing the first source needs at least one file, which Valid checks.
        /// </summary>
        private string DestFileName
        {
            get
            {
                string output = Path.Combine(concatMovieDestDir, concatMovieDestFileName);
                string ext = Path.GetExtension(SourceMovieFiles.ToList()[0]);
                if (!MovieExtensionList.Exists(g => output.ToLower().EndsWith(g)))
                {
                    if (MovieExtensionList.Exists(f => ext.ToLower() == f))
                    {
                        output += ext;
                    }
                    else
                    {
                        output += ".mp4";
                    }
                }
                return output;
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread started by Save, so UI work goes through the Dispatcher.
        /// The wait dialog's cancel action sets Canceled, which the poll loop reads. Any exception,
        /// including cancellation, is logged and shown after the wait dialog closes.
        /// </summary>
        async private void Concat(bool needReencode = true)
        {
            Global.Log.Info("Start - " + Res.MainMenuCutoutVideo);


            Global.Log.Info(Res.CombineVideosSourceFiles + " - " + selectedPath);
            Global.Log.Info(Res.CommonOutputPath + " - " + concatMovieDestDir);
            Global.Log.Info(Res.CommonOutputFilename + " - " + concatMovieDestFileName);
            try
            {
                await ShowPleaseWaitDialog(Res.PPToVideoTranslatingFile, new Action(() =>
                {
                    pleaseWaitDialog.Canceled = true;
                }));
                Task task = null;
                List<string> sources = SourceMovieFiles.ToList();
                // Sorted with the default string comparer, so files join in name order within the
                // folder, e.g. clip10 before clip2.
                sources.Sort();

                progressString = "";

                //一時出力先作成
                string temp_path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetTempFileName()));
                // The folder is named after the unique temp-file name, giving this run its own
                // working folder.
                if (!Directory.Exists(temp_path))
                {
                    Directory.CreateDirectory(temp_path);
                }

                string arguments = "";
                task = Task.Run(() =>
                {
                    //リストファイル作成
                    string fileString = "";
                    List<string> concatTargets = new List<string>();
                    foreach (var sourVideo in sources)
                    {
                        // Each line is file '<path>' for the concat demuxer. Backslashes are
                        // doubled and each single quote becomes '\'' so the quoted path survives
                        // ffmpeg's unescaping. Example: C:\v\it's.mp4 becomes file
                        // 'C:\\v\\it'\''s.mp4'.
                        fileString += $"file '{sourVideo.Replace("\\", "\\\\").Replace("'", "'\\''")}'" + Environment.NewLine;
                        concatTargets.Add(sourVideo);
                    }
                    string lstPath = Path.Combine(temp_path, "concat.txt");
                    File.WriteAllText(lstPath, fileString);

                    string needReencodeOption;
                    // Re-encode uses H.264 video and AAC audio at CRF 20, with audio resampled to
                    // 22050 Hz and the frame rate set to 15. It maps the concatenated input's
                    // video and audio streams. Otherwise streams are copied unchanged.
                    if (needReencode)
                    {
                        needReencodeOption = "-ar 22050 -r 15 -c:v libx264 -c:a aac -map 0:v -map 0:a -crf 20";
                    }
                    else
                    {
                        needReencodeOption = "-c copy";
                    }

                    // -safe 0 lets the list hold absolute paths and -y overwrites an existing
                    // output. FFMpeg.Processes is looked up by this same string below.
                    arguments = $"-y -f concat -safe 0 -i \"{lstPath}\" {needReencodeOption} \"{DestFileName}\"";
                    FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arguments);


                });
                // Polls until the task ends. On cancel, the matching ffmpeg process is killed and
                // removed, and a TaskCanceledException carries the cancel message to the catch
                // below.
                while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    if (pleaseWaitDialog.Canceled || task.IsFaulted)
                    {
                        if (FFMpeg.Processes.ContainsKey(arguments))
                        {
                            FFMpeg.Processes[arguments].Kill();
                            FFMpeg.Processes.Remove(arguments);
                        }
                    }

                    if (pleaseWaitDialog.Canceled)
                    {
                        throw new TaskCanceledException(Res.CommonCancelDoing.Replace("doing", Res.CommonConcat));
                    }
                    if (task.IsFaulted)
                    {
                        Global.Log.Error(task.Exception);
                        throw task.Exception.InnerException;
                    }
                }
                // The loop also ends when the task faults.
                if (task.IsFaulted) throw task.Exception.InnerException;
                // Reached only after ffmpeg finished without fault; removes the list file with its
                // folder.
                Directory.Delete(temp_path, true);


                // Back on the UI thread, the wait dialog closes and a prompt offers to open the
                // output. UseShellExecute opens the quoted path with the program associated with
                // its extension.
                await Application.Current.Dispatcher.Invoke<Task>(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Res.CommonCompleteDoing.ToLower().Replace("doing", Res.MainMenuCombineVideos) + "<br><br>" + Res.CommonVideoCheck,
                        ConfirmedAction = () =>
                        {
                            try
                            {
                                Process.Start(new ProcessStartInfo("\"" + DestFileName + "\"") { UseShellExecute = true });
                            }
                            catch (System.ComponentModel.Win32Exception e)
                            {
                                // A Win32Exception, such as no associated program, is logged and
                                // reported with a cannot-open message.
                                Global.Log.Error(e);
                                CommonErrorDialog(Res.CantOpenFile);
                            }
                        }
                    });
                });
            }
            catch (Exception e)
            {
                // Reached by failures and by cancellation; the wait dialog is closed before the
                // message is shown.
                Global.Log.Error(e);
                await Application.Current.Dispatcher.Invoke<Task>(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    CommonErrorDialog(e.Message);
                });
            }

            Global.Log.Info("End - " + Res.MainMenuCutoutVideo);
        }

        async private void Cancel()
        {
            // Hides the modal, then clears and refreshes the root's NotOnSession state before
            // closeAction runs.
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }

        /// <summary>
        /// A file yields itself, and a folder yields its top-level files whose lowercased names end
        /// in a listed suffix. Blank or missing paths yield an empty list. Each read rescans the
        /// disk and returns a new list.
        /// </summary>
        private List<string> SourceMovieFiles
        {
            get
            {
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    return new List<string>();
                }
                if (File.Exists(selectedPath))
                {
                    return new List<string>() { selectedPath };
                }
                else if (Directory.Exists(selectedPath))
                {
                    var ret = new List<string>();
                    foreach (string f in Directory.GetFiles(selectedPath))
                    {
                        if (MovieExtensionList.Exists(g => f.ToLower().EndsWith(g)))
                        {
                            ret.Add(f);
                        }
                    }
                    return ret;
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        private void Valid()
        {
            // Checks run in order and stop at the first failure. Cheap input checks come before
            // the per-file ffmpeg probes and the Auth call.
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(selectedPath) || string.IsNullOrWhiteSpace(concatMovieDestFileName) || string.IsNullOrWhiteSpace(concatMovieDestDir))
            {
                errorMessage = Res.CommonInputAllPlease;
                return;
            }
            if (!Directory.Exists(selectedPath))
            {
                // The source must be a folder here, so a single-file selection is rejected.
                errorMessage = Res.CommonNotFound.Replace("File", selectedPath);
                return;
            }
            if (!Directory.Exists(concatMovieDestDir))
            {
                errorMessage = Res.CommonNotFound.Replace("File", concatMovieDestDir);
                return;
            }
            var InvalidChars = Path.GetInvalidFileNameChars();
            // Rejects names containing characters that Path.GetInvalidFileNameChars reports; the
            // message lists sample characters.
            if (Path.GetFileName(concatMovieDestFileName).IndexOfAny(InvalidChars) >= 0)
            {
                errorMessage = Res.CommonRegexError.Replace("filename", Res.CommonOutputFilename) + "<br>" + "/" + @"""" + "<>?[]:｜*" + ", '~$";
                return;
            }
            if (!SourceMovieFiles.Any())
            {
                errorMessage = Res.CommonNotFound.Replace("File", Res.CombineVideosSource);
                return;
            }


            // Every source must match the first file's extension exactly, and the comparison is
            // case-sensitive, so a.MP4 and b.mp4 fail.
            if (!SourceMovieFiles.TrueForAll(f => Path.GetExtension(f) == Path.GetExtension(SourceMovieFiles.ToList()[0])))
            {
                errorMessage = Res.CombineVideosExtensionError1 + "\r\n" + Res.CombineVideosExtensionError2;
                return;
            }


            foreach (var f in SourceMovieFiles)
            {
                try
                {
                    // Any exception while probing a file marks the set as invalid.
                    FFMpeg.GetMovieInfo(f);
                }
                catch (Exception)
                {
                    errorMessage = Res.CompressVideoInvalidFile;
                    return;
                }
            }


            try
            {
                // Runs last; its exception message becomes the error, and Save then checks
                // Auth.HasActiveSession.
                Auth.GetAppInfo();
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return;
            }
        }
    }
}
