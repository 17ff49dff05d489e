/*
 * Shows a modal form where the user picks a video file, an audio file, an output folder and an
 * output name, then runs ffmpeg to write a file that keeps the first file's video stream and takes
 * its audio from the second. BuildRenderTree draws the form and four helper dialogs and captures
 * references to them. The three picker methods open Windows dialogs on the WPF dispatcher and
 * write the choice back into properties whose setters re-render. Save validates the input, stores
 * the values in user settings and application resources, asks about an existing file or same-named
 * folder, then starts Do on a worker thread. Do shows a please-wait dialog, runs ffmpeg, polls for
 * completion or cancel, and then offers to open the result or reports the error. ShowAsync uses
 * the captured modal, so it needs the component to have rendered first.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Globalization;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace POPCORN
{
    public class CombineSoundAndMovieDialog : ComponentBase
    {
        /// <summary>
        /// The five dialog references are filled by AddComponentReferenceCapture in
        /// BuildRenderTree, so they stay null until the first render has run.
        /// </summary>
        private OKDialog okDialog { get; set; }
        private BSModal bsModal { get; set; }
        private ConfirmDialog confirmDialog { get; set; }
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }
        /// <summary>
        /// The three parameters are used without null checks in Save and Cancel, so the parent is
        /// expected to supply all of them.
        /// </summary>
        [Parameter] public Root root { get; set; }
        [Parameter] public Action closeAction { get; set; }
        [Parameter] public Action clearSessionAction { get; set; }

        /// <summary>
        /// Serves as the file-type pattern for OpenFileDialog and, with the asterisks removed, as
        /// the list of accepted output suffixes.
        /// </summary>
        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;";
        private List<string> MovieExtensionList
        {
            get
            {
                // Example: removing "*" gives ".mp4;.m4a;...;.mts;", and splitting on ';' leaves a
                // trailing empty entry that the filter drops, so eight suffixes remain.
                return MovieExtensions.Replace("*", "").Split(';').ToList().FindAll(g => string.IsNullOrWhiteSpace(g) == false);
            }
        }

        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// Set by Valid: null means every check passed, otherwise it holds the first failure's
        /// message.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Shared busy flag: the pickers use it to refuse a second click while a dialog is open,
        /// and the fieldset and the combine button read it to disable the form.
        /// </summary>
        private bool _disableInputs = false;
        private bool disableInputs
        {
            get
            {
                return _disableInputs;
            }
            set
            {
                _disableInputs = value;
                // Re-renders on every assignment so the fieldset's disabled state and the button
                // text follow the flag at once.
                StateHasChanged();
            }
        }

        [Inject]
        private IJSRuntime JS { get; set; }

        private string _selectedPath = null;
        /// <summary>
        /// Holds the video path. Like the other three path properties, its setter re-renders so the
        /// read-only input shows the new value.
        /// </summary>
        public string MovieSource
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                _selectedPath = value;
                StateHasChanged();
            }
        }

        private string _soundSource = null;
        public string SoundSource
        {
            get
            {
                return _soundSource;
            }
            set
            {
                _soundSource = value;
                StateHasChanged();
            }
        }

        private string _destDir = null;
        public string Dest
        {
            get
            {
                return _destDir;
            }
            set
            {
                _destDir = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Starts from a resource default. ShowAsync replaces it with the last saved name when one
        /// exists.
        /// </summary>
        private string _destFileName = POPCORN.Properties.Resources.CombinedFileName;
        public string OutputName
        {
            get
            {
                return _destFileName;
            }
            set
            {
                _destFileName = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The render tree is built by hand, and the sequence numbers are fixed constants so the
        /// diff between renders matches each frame to the same frame as before.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "Class", "tool-dialog");
            builder.AddAttribute(2, "IsCentered", true);
            builder.AddAttribute(3, "IsStaticBackdrop", true);
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", (object)BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(7, "h5");
                header.AddAttribute(8, "class", "modal-title");
                header.AddContent(9, POPCORN.Properties.Resources.MainMenuCombineSoundAndImage);
                header.CloseElement();
            }));
            builder.AddAttribute(10, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(11, "fieldset");
                // Binding the whole fieldset to disableInputs greys out every input and button
                // inside it while a picker is open.
                content.AddAttribute(12, "disabled", disableInputs);

                // 動画ファイル
                content.OpenComponent<BSRow>(13);
                content.AddAttribute(14, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(15);
                    row.AddAttribute(16, "Column", "3");
                    row.AddAttribute(17, "Class", "text-end th");
                    row.AddAttribute(18, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(19, POPCORN.Properties.Resources.CommonImageFile);
                        col.AddMarkupContent(20, ":");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(22);
                    row.AddAttribute(23, "Column", "7");
                    row.AddAttribute(24, "Class", "text-start");
                    row.AddAttribute(25, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(26, "input");
                        col.AddAttribute(27, "type", "text");
                        col.AddAttribute(28, "class", "w-100 form-control");
                        col.AddAttribute(29, "style", "cursor:pointer; height: -webkit-fill-available;");
                        // The input is read-only, so the path only changes through
                        // SelectFileImage, which both a click on the field and the reference
                        // button call.
                        col.AddAttribute(30, "value", MovieSource);
                        col.AddAttribute(31, "placeholder", "");
                        col.AddAttribute(32, "readonly", "readonly");
                        col.AddAttribute<MouseEventArgs>(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileImage));
                        col.CloseElement();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(35);
                    row.AddAttribute(36, "Column", "2");
                    row.AddAttribute(37, "Class", "text-start");
                    row.AddAttribute(38, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(39);
                        col.AddAttribute(40, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(41, "onclick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileImage));
                        col.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(43, POPCORN.Properties.Resources.Reference);
                            button.AddMarkupContent(44, "...");
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // 音声ファイル
                content.OpenComponent<BSRow>(46);
                content.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(48);
                    row.AddAttribute(49, "Column", "3");
                    row.AddAttribute(50, "Class", "text-end th");
                    row.AddAttribute(51, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(52, POPCORN.Properties.Resources.CommonSoundFile);
                        col.AddMarkupContent(53, ":");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(55);
                    row.AddAttribute(56, "Column", "7");
                    row.AddAttribute(57, "Class", "text-start");
                    row.AddAttribute(58, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(59, "input");
                        col.AddAttribute(60, "type", "text");
                        col.AddAttribute(61, "class", "w-100 form-control");
                        col.AddAttribute(62, "style", "cursor:pointer; height: -webkit-fill-available;");
                        col.AddAttribute(63, "value", SoundSource);
                        col.AddAttribute(64, "placeholder", "");
                        col.AddAttribute(65, "readonly", "readonly");
                        col.AddAttribute<MouseEventArgs>(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileSound));
                        col.CloseElement();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(68);
                    row.AddAttribute(69, "Column", "2");
                    row.AddAttribute(70, "Class", "text-start");
                    row.AddAttribute(71, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(72);
                        col.AddAttribute(73, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(74, "onclick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileSound));
                        col.AddAttribute(75, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(76, POPCORN.Properties.Resources.Reference);
                            button.AddMarkupContent(77, "...");
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // 出力先フォルダ
                content.OpenComponent<BSRow>(79);
                content.AddAttribute(80, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(81);
                    row.AddAttribute(82, "Column", "3");
                    row.AddAttribute(83, "Class", "text-end th");
                    row.AddAttribute(84, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(85, POPCORN.Properties.Resources.CommonDestDir);
                        col.AddMarkupContent(86, ":");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(88);
                    row.AddAttribute(89, "Column", "6");
                    row.AddAttribute(90, "Class", "text-start");
                    row.AddAttribute(91, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(92, "input");
                        col.AddAttribute(93, "type", "text");
                        col.AddAttribute(94, "class", "w-100 form-control");
                        col.AddAttribute(95, "style", "cursor:pointer; height: -webkit-fill-available;");
                        col.AddAttribute(96, "value", Dest);
                        col.AddAttribute(97, "placeholder", "");
                        col.AddAttribute(98, "readonly", "readonly");
                        col.AddAttribute<MouseEventArgs>(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
                        col.CloseElement();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(101);
                    row.AddAttribute(102, "Column", "2");
                    row.AddAttribute(103, "Class", "text-start");
                    row.AddAttribute(104, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(105);
                        col.AddAttribute(106, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(107, "onclick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
                        col.AddAttribute(108, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(109, POPCORN.Properties.Resources.Reference);
                            button.AddMarkupContent(110, "...");
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // 出力ファイル名
                content.OpenComponent<BSRow>(112);
                content.AddAttribute(113, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(114);
                    row.AddAttribute(115, "Column", "3");
                    row.AddAttribute(116, "Class", "text-end th");
                    row.AddAttribute(117, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(118, POPCORN.Properties.Resources.CommonOutputFilename);
                        col.AddMarkupContent(119, ":");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(121);
                    row.AddAttribute(122, "Column", "4");
                    row.AddAttribute(123, "Class", "text-start");
                    row.AddAttribute(124, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(125, "input");
                        col.AddAttribute(126, "type", "text");
                        col.AddAttribute(127, "class", "form-control w-100");
                        col.AddAttribute(128, "style", "height: -webkit-fill-available;");
                        // BindConverter and CreateBinder make a two-way binding: onchange fires
                        // when the field loses focus and assigns OutputName, and
                        // SetUpdatesAttributeName tells the renderer that this event updates
                        // "value" so it keeps the DOM value in sync.
                        col.AddAttribute(129, "value", BindConverter.FormatValue(OutputName, (CultureInfo)null));
                        col.AddAttribute<ChangeEventArgs>(130, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => OutputName = value), OutputName, (CultureInfo)null));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // ボタン
                content.OpenComponent<BSRow>(132);
                content.AddAttribute(133, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(134);
                    row.AddAttribute(135, "Column", "6");
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(137);
                    row.AddAttribute(138, "Column", "3");
                    row.AddAttribute(139, "ChildContent", (RenderFragment)(col =>
                    {
                        // While busy, the button shows the wait text and has no click handler, so
                        // Save cannot start a second time.
                        if (disableInputs == true)
                        {
                            col.OpenComponent<BSButton>(140);
                            col.AddAttribute(141, "Class", "popcorn-button w-100");
                            col.AddAttribute(142, "ChildContent", (RenderFragment)(button =>
                            {
                                button.AddContent(143, POPCORN.Properties.Resources.CommonWait);
                            }));
                            col.CloseComponent();
                        }
                        else
                        {
                            col.OpenElement(144, "fieldset");
                            col.AddAttribute(145, "class", "w-100");
                            col.OpenComponent<BSButton>(146);
                            col.AddAttribute(147, "Class", "popcorn-button w-100");
                            col.AddAttribute(148, "onclick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                            col.AddAttribute(149, "ChildContent", (RenderFragment)(button =>
                            {
                                button.AddContent(150, POPCORN.Properties.Resources.CombineButtonText);
                            }));
                            col.CloseComponent();
                            col.CloseElement();
                        }
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(152);
                    row.AddAttribute(153, "Column", "3");
                    row.AddAttribute(154, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(155);
                        col.AddAttribute(156, "Class", "popcorn-button-outlined w-100");
                        col.AddAttribute(157, "onclick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                        col.AddAttribute(158, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(159, POPCORN.Properties.Resources.CommonCancel);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            // The captured BSModal is what ShowAsync and Cancel call to show and hide the dialog.
            builder.AddComponentReferenceCapture(160, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(162);
            // OKDialog takes its texts from okDialogProps on each render, which is why
            // CommonErrorDialog re-renders before calling Show.
            builder.AddAttribute(163, "Body", okDialogProps.Body);
            builder.AddAttribute(164, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(165, "Title", okDialogProps.Title);
            builder.AddAttribute(166, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(167, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialog>(169);
            builder.AddComponentReferenceCapture(170, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(172);
            builder.AddComponentReferenceCapture(173, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(175);
            builder.AddComponentReferenceCapture(176, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// async void because it is used as a click handler. The early return makes the busy flag a
        /// re-entry guard against double clicks.
        /// </summary>
        private async void SelectFileImage()
        {
            if (disableInputs == true)
            {
                return;
            }

            disableInputs = true;

            // The native dialog is shown synchronously on the WPF UI thread through the
            // dispatcher. The worker thread only waits for it, and the await returns once the
            // dialog has closed.
            await Task.Run(() =>
            {
                // 呼び出し元のスレッドと異なるため、Invokeを使用
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // OpenFileDialogクラスのインスタンスを作成
                    OpenFileDialog openFileDialog = new OpenFileDialog()
                    {
                        //タイトル
                        Title = POPCORN.Properties.Resources.CommonSelectFile.Replace("file", POPCORN.Properties.Resources.CommonVideoFile.ToLower()),
                        //はじめに開かれるフォルダ
                        InitialDirectory = File.Exists(MovieSource) ? Path.GetDirectoryName(MovieSource) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        //[ファイルの種類]ボックスに表示される選択肢を指定する
                        Filter = POPCORN.Properties.Resources.CommonVideoFile + "|" + MovieExtensions
                    };

                    // Cancelling the dialog leaves MovieSource unchanged, but the busy flag is
                    // still cleared below in both cases.
                    if (openFileDialog.ShowDialog() == true)
                    {
                        MovieSource = openFileDialog.FileName;
                    }

                    disableInputs = false;
                });
            });
        }
        private async void SelectFileSound()
        {
            if (disableInputs == true)
            {
                return;
            }

            disableInputs = true;

            await Task.Run(() =>
            {
                // 呼び出し元のスレッドと異なるため、Invokeを使用
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // OpenFileDialogクラスのインスタンスを作成
                    OpenFileDialog openFileDialog = new OpenFileDialog()
                    {
                        //タイトル
                        Title = POPCORN.Properties.Resources.CommonSelectFile.Replace("file", POPCORN.Properties.Resources.CommonSoundFile.ToLower()),
                        //はじめに開かれるフォルダ
                        InitialDirectory = File.Exists(SoundSource) ? Path.GetDirectoryName(SoundSource) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        //[ファイルの種類]ボックスに表示される選択肢を指定する
                        Filter = (POPCORN.Properties.Resources.CommonSoundFile + "|" + MovieExtensions + "*.mp3;*.wav;")
                    };

                    if (openFileDialog.ShowDialog() == true)
                    {
                        SoundSource = openFileDialog.FileName;
                    }

                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// Works like the file pickers, but uses CommonOpenFileDialog with IsFolderPicker so the
        /// user chooses a folder instead of a file.
        /// </summary>
        private async void SelectFolder()
        {
            if (disableInputs == true)
            {
                return;
            }

            disableInputs = true;

            await Task.Run(() =>
            {
                // 呼び出し元のスレッドと異なるため、Invokeを使用
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    CommonOpenFileDialog dialog = new CommonOpenFileDialog
                    {
                        Title = POPCORN.Properties.Resources.SelectFolder,
                        InitialDirectory = Directory.Exists(Dest) == true ? Dest : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    };
                    dialog.IsFolderPicker = true;

                    // The using block disposes the native dialog once the result has been read.
                    // The busy flag is reset inside it whether the user confirmed or not.
                    using (dialog)
                    {
                        CommonFileDialogResult result = dialog.ShowDialog();
                        if (result == CommonFileDialogResult.Ok)
                        {
                            // With IsFolderPicker set, FileName holds the chosen folder path.
                            Dest = dialog.FileName;
                        }
                        disableInputs = false;
                    }
                });
            });
        }

        /// <summary>
        /// Replaces okDialogProps with a fresh object so no field from an earlier message carries
        /// over, then re-renders so OKDialog receives the new Title and Body before Show.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
            okDialogProps.Body = body;

            StateHasChanged();

            okDialog.Show();
        }

        /// <summary>
        /// Opens the modal and restores the last used values from user settings. Empty settings are
        /// skipped, so the current values or defaults stay in place.
        /// </summary>
        public void ShowAsync()
        {
            bsModal.ShowAsync();
            if (string.IsNullOrEmpty(Properties.Settings.Default.CombineMovieSource) == false)
            {
                MovieSource = Properties.Settings.Default.CombineMovieSource;
            }
            if (string.IsNullOrEmpty(Properties.Settings.Default.CombineSoundSource) == false)
            {
                SoundSource = Properties.Settings.Default.CombineSoundSource;
            }
            if (string.IsNullOrEmpty(Properties.Settings.Default.CombineOutputName) == false)
            {
                OutputName = Properties.Settings.Default.CombineOutputName;
            }
            // A saved folder that has been deleted since is ignored, and the Documents folder is
            // used instead, so Dest is always set after this call.
            if(string.IsNullOrWhiteSpace(Properties.Settings.Default.CombineMovieDestFolderPath) == false && Directory.Exists(Properties.Settings.Default.CombineMovieDestFolderPath))
            {
                Dest = Properties.Settings.Default.CombineMovieDestFolderPath;
            }
            else
            {
                Dest = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            StateHasChanged();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Dispatcher.Invoke with an async lambda returns that lambda's Task, and awaiting it makes
        /// the caller wait until the wait dialog's ShowAsync has finished. The optional
        /// cancelAction is passed on to the dialog.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// Click handler for the combine button. It validates, persists the inputs, resolves a
        /// clash with an existing target, and then hands the work to Do on a worker thread so the
        /// UI stays responsive.
        /// </summary>
        private void Save()
        {
            Valid();
            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);
                // After any validation failure, a lost session also resets the root state and
                // clears the session through the parent's callback.
                if (Auth.HasActiveSession == false)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                }
                return;
            }

            // The four values are written both to user settings, which Save() persists, and to
            // application resources. This happens before the overwrite prompt, so they are kept
            // even if the user then declines.
            Properties.Settings.Default.CombineMovieSource = MovieSource;
            Properties.Settings.Default.CombineSoundSource = SoundSource;
            Properties.Settings.Default.CombineMovieDestFolderPath = Dest;
            Properties.Settings.Default.CombineOutputName = OutputName;
            Application.Current.Resources["CombineMovieSource"] = MovieSource;
            Application.Current.Resources["CombineSoundSource"] = SoundSource;
            Application.Current.Resources["CombineMovieDestFolderPath"] = Dest;
            Application.Current.Resources["CombineOutputName"] = OutputName;
            Properties.Settings.Default.Save();

            // ffmpeg is run with -y, which overwrites without asking, so the overwrite question is
            // asked here instead. Do only starts if the user confirms.
            if (File.Exists(DestFileName) == true)
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = POPCORN.Properties.Resources.CommonOverwrite.Replace("filename", DestFileName),
                    ConfirmedAction = () =>
                    {
                        Task.Run(() =>
                        {
                            Do();
                        });
                    }
                });
                return;
            }

            // A folder with the target's name would stop ffmpeg from writing the file, so the user
            // is asked to delete it first. If the delete fails, the error is logged and shown and
            // Do is not started.
            if (Directory.Exists(DestFileName) == true)
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = POPCORN.Properties.Resources.CommonDeleteDir.Replace("dirname", DestFileName),
                    ConfirmedAction = () =>
                    {
                        try
                        {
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
                            Do();
                        });
                    }
                });
                return;
            }

            // Do is async void and catches its own exceptions, so nothing is awaited here and Save
            // returns at once.
            Task.Run(() =>
            {
                Do();
            });
        }

        /// <summary>
        /// Joins Dest and OutputName and appends ".mp4" unless the name already ends in one of the
        /// video suffixes, compared in lower case. Example: "C:\out" and "result" give
        /// "C:\out\result.mp4"; "clip.MOV" stays as is; "song.mp3" becomes "song.mp3.mp4".
        /// </summary>
        private string DestFileName
        {
            get
            {
                string destFileName = Path.Combine(Dest, OutputName);

                if (MovieExtensionList.Exists(g => destFileName.ToLower().EndsWith(g)) == false)
                {
                    destFileName = destFileName + ".mp4";
                }

                return destFileName;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread started by Save, so every UI call here goes through the WPF
        /// dispatcher, either directly or through the progressString setter.
        /// </summary>
        private async void Do()
        {
            Global.Log.Info("Start - " + POPCORN.Properties.Resources.MainMenuCombineSoundAndImage);
            Global.Log.Info(POPCORN.Properties.Resources.CommonImageFile + " - " + MovieSource);
            Global.Log.Info(POPCORN.Properties.Resources.CommonSoundFile + " - " + SoundSource);
            Global.Log.Info(POPCORN.Properties.Resources.CommonOutputPath + " - " + Dest);
            Global.Log.Info(POPCORN.Properties.Resources.CommonOutputFilename + " - " + OutputName);

            try
            {
                // The cancel callback only raises the dialog's Canceled flag. The polling loop
                // below reads that flag and acts on it.
                await ShowPleaseWaitDialog(POPCORN.Properties.Resources.PPToVideoTranslatingFile, () =>
                {
                    pleaseWaitDialog.Canceled = true;
                });

                Task task = null;

                // The setter pushes the text into the wait dialog on the UI thread, replacing the
                // body that ShowPleaseWaitDialog set.
                progressString = "";

                // arguments is captured by the worker lambda and read by the loop, where the same
                // string is used as the key to find the running process in FFMpeg.Processes.
                string arguments = "";
                task = Task.Run(() =>
                {
                    progressString = POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.CombineElement);
                    // The ffmpeg options overwrite the output (-y), copy the first input's video
                    // stream without re-encoding (-c:v copy, -map 0:v:0), and encode the second
                    // input's first audio stream as AAC (-c:a aac, -map 1:a:0). The trailing "?"
                    // makes that audio mapping optional, so ffmpeg does not fail when the second
                    // file has no audio stream.
                    arguments = "-y -i \"" + MovieSource + "\" -i \"" + SoundSource + "\" -c:v copy -c:a aac -map 0:v:0 -map 1:a:0? \"" + DestFileName + "\"";
                    FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arguments);
                });

                // This loop polls the completion state and the cancel flag set by the wait
                // dialog's callback. Throwing here leaves the try, so the catch below closes the
                // wait dialog and shows the message. A cancel first ends ffmpeg through
                // FFMpeg.Processes, as ConcatMovieDialog does, and deletes the partial output once
                // the task has ended.
                while (task.IsCompleted == false && task.IsFaulted == false && task.IsCanceled == false)
                {
                    if (pleaseWaitDialog.Canceled == true)
                    {
                        if (FFMpeg.Processes.TryGetValue(arguments, out var process)) process.Kill();
                        await task.ContinueWith(_ => MyFile.Delete(DestFileName));
                        throw new TaskCanceledException();
                    }

                    if (task.IsFaulted == true)
                    {
                        Global.Log.Error(task.Exception);
                        // The inner exception is rethrown so the error dialog shows the underlying
                        // message instead of the AggregateException wrapper.
                        throw task.Exception.InnerException;
                    }
                }
                // The loop also ends when the task faults.
                if (task.IsFaulted == true) throw task.Exception.InnerException;

                // On success, the wait dialog is closed on the UI thread and replaced by a yes/no
                // prompt that offers to open the new file.
                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();

                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = POPCORN.Properties.Resources.CommonCompleteDoing.Replace("doing", POPCORN.Properties.Resources.CombineElement.ToLower()) + "<br><br>" + POPCORN.Properties.Resources.CommonVideoCheck,
                        ConfirmedAction = () =>
                        {
                            try
                            {
                                // UseShellExecute hands the path to the shell, which opens it with
                                // the program associated with its extension. The path is wrapped
                                // in quotes so spaces in folder names survive.
                                System.Diagnostics.Process.Start(new ProcessStartInfo("\"" + DestFileName + "\"") { UseShellExecute = true });
                            }
                            catch (System.ComponentModel.Win32Exception ex)
                            {
                                Global.Log.Error(ex);
                                CommonErrorDialog(POPCORN.Properties.Resources.CantOpenFile);
                            }
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    CommonErrorDialog(ex.Message);
                });
            }

            Global.Log.Info("End - " + POPCORN.Properties.Resources.MainMenuCombineSoundAndImage);
        }

        /// <summary>
        /// Hides the modal and waits for that to finish, then resets the root's session flag and
        /// lets the parent close the dialog through closeAction.
        /// </summary>
        private async void Cancel()
        {
            await bsModal.HideAsync();

            root.NotOnSession = false;
            root.RefreshState();

            closeAction();
        }

        private string _progressString = "";
        /// <summary>
        /// Assigned from the worker thread in Do, so the setter marshals the update to the WPF UI
        /// thread synchronously before returning.
        /// </summary>
        private string progressString
        {
            get
            {
                return _progressString;
            }
            set
            {
                _progressString = value;

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure wins. Example: with every field
        /// filled but the audio path missing on disk, errorMessage becomes the "not found" text
        /// with that path substituted, and nothing after it is checked.
        /// </summary>
        private void Valid()
        {

            errorMessage = null;

            // Whitespace-only values count as empty for all four inputs.
            if (string.IsNullOrWhiteSpace(MovieSource) == true || string.IsNullOrWhiteSpace(SoundSource) == true || string.IsNullOrWhiteSpace(Dest) == true || string.IsNullOrWhiteSpace(OutputName) == true)
            {
                errorMessage = POPCORN.Properties.Resources.CommonInputAllPlease;
                return;
            }
            if (File.Exists(MovieSource) == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", MovieSource);
                return;
            }

            if (File.Exists(SoundSource) == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", SoundSource);
                return;
            }

            // This is a plain string comparison, so the same file written with different letter
            // case or a different path form passes this check.
            if (MovieSource == SoundSource)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotSameError.ToLower().Replace("filename1", POPCORN.Properties.Resources.CommonImageFile).Replace("filename2", POPCORN.Properties.Resources.CommonSoundFile);
                return;
            }

            // A file that FFMpeg.GetMovieInfo cannot read, signalled by any exception, is reported
            // as invalid. The original exception is not kept.
            try
            {
                FFMpeg.GetMovieInfo(MovieSource);
            }
            catch (Exception)
            {
                errorMessage = POPCORN.Properties.Resources.CompressVideoInvalidFile;
                return;
            }

            try
            {
                FFMpeg.GetMovieInfo(SoundSource);
            }
            catch (Exception)
            {
                errorMessage = POPCORN.Properties.Resources.CompressVideoInvalidFile;
                return;
            }

            if (Directory.Exists(Dest) == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", Dest);
                return;
            }

            // Only the last segment of the combined output path is tested against the platform's
            // invalid file-name characters. The message lists the characters to avoid after a line
            // break.
            char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();

            if (System.IO.Path.GetFileName(DestFileName).IndexOfAny(invalidFileNameChars) >= 0)
            {
                errorMessage = POPCORN.Properties.Resources.CommonRegexError.Replace("filename", POPCORN.Properties.Resources.CommonOutputFilename) + "<br>" + @"/""<>?[]:｜*, '~$";
                return;
            }

            // Runs last, so the app-info request is only made when all local checks pass. Its
            // exception message becomes the error, which Save then pairs with its session check.
            try
            {
                Auth.GetAppInfo();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }
    }
}
