/*
 * Shows a modal Blazor dialog, drawn by hand with a RenderTreeBuilder, that copies either the
 * video track or the audio track of a chosen movie into a new file through ffmpeg stream copy. The
 * file and folder pickers run on the WPF dispatcher and hold disableInputs while open, which greys
 * out the form. ShowAsync must run after the first render, because it uses the captured modal
 * reference, and it restores the last inputs from application settings. Extract calls Save, which
 * validates, stores the inputs back into settings, asks before replacing an existing file or
 * directory, and then starts Do on a background task. Do shows the wait dialog, runs ffmpeg, polls
 * a cancel flag and ends with a completion prompt or an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.WindowsAPICodePack.Dialogs;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    /// <summary>
    /// Every child dialog is reached through a reference captured during rendering, so none of them
    /// exists until the component has rendered once.
    /// </summary>
    public class ExtractFromMovieDialog : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Replaced as a whole by CommonErrorDialog; its properties are handed to the OKDialog as
        /// parameters on each render.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();
        /// <summary>
        /// 親
        /// </summary>
        [Parameter] public Root root { get; set; }
        /// <summary>
        /// 閉じる
        /// </summary>
        [Parameter] public Action closeAction { get; set; }
        /// <summary>
        /// セッションのクリアを通知する
        /// </summary>
        [Parameter] public Action clearSessionAction { get; set; }

        /// <summary>
        /// OKダイアログ
        /// </summary>
        private OKDialog okDialog { get; set; }
        /// <summary>
        /// メインダイアログ
        /// </summary>
        private BSModal bsModal { get; set; }
        /// <summary>
        /// 確認ダイアログ
        /// </summary>
        private ConfirmDialog confirmDialog { get; set; }
        /// <summary>
        /// 確認ダイアログ（Yes No）
        /// </summary>
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        /// <summary>
        /// お待ちくださいダイアログ
        /// </summary>
        private PleaseWaitDialog pleaseWaitDialog { get; set; } = null;

        /// <summary>
        /// 動画拡張子
        /// </summary>
        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;";

        /// <summary>
        /// 動画拡張子リスト
        /// </summary>
        private List<string> MovieExtensionList => MovieExtensions.Replace("*", "")
                .Split(';').ToList().FindAll(g => !string.IsNullOrWhiteSpace(g));

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// 画面の描画
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position and must stay unique, since Blazor's
            // diff matches frames by them. The nested RenderFragment lambdas run when each child
            // renders, so they read the field values current at that moment.
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "Class", "tool-dialog");
            builder.AddAttribute(2, "IsCentered", true);
            builder.AddAttribute(3, "IsStaticBackdrop", true);
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(7, "h5");
                header.AddAttribute(8, "class", "modal-title");
                header.AddContent(9, POPCORN.Properties.Resources.ExtractFromVideo);
                header.CloseElement();
            }));
            builder.AddAttribute(10, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(11, "fieldset");
                // While disableInputs is true the fieldset disables every input and button inside
                // it, so the pickers and Extract can't be clicked while a picker is open.
                content.AddAttribute(12, "disabled", disableInputs);

                //元の動画ファイル
                content.OpenComponent<BSRow>(13);
                content.AddAttribute(14, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(15);
                    row.AddAttribute(16, "Column", "4");
                    row.AddAttribute(17, "Class", "text-end th");
                    row.AddAttribute(18, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(19, POPCORN.Properties.Resources.ExtractVideoSourceFile);
                        col.AddMarkupContent(20, ":");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(22);
                    row.AddAttribute(23, "Column", "6");
                    row.AddAttribute(24, "Class", "text-start");
                    row.AddAttribute(25, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(26, "input");
                        col.AddAttribute(27, "type", "text");
                        col.AddAttribute(28, "class", "w-100 form-control");
                        col.AddAttribute(29, "style", "cursor:pointer; height: -webkit-fill-available;");
                        // Read-only display of the chosen path; a click on the box opens the same
                        // picker as the Reference button next to it.
                        col.AddAttribute(30, "value", MovieSource);
                        col.AddAttribute(31, "placeholder", "");
                        col.AddAttribute(32, "readonly", "readonly");
                        col.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileImage));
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
                        col.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFileImage));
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

                //出力先
                content.OpenComponent<BSRow>(46);
                content.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(48);
                    row.AddAttribute(49, "Column", "4");
                    row.AddAttribute(50, "Class", "text-end th");
                    row.AddAttribute(51, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(52, POPCORN.Properties.Resources.CommonDestDir);
                        col.AddMarkupContent(53, ":");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(55);
                    row.AddAttribute(56, "Column", "5");
                    row.AddAttribute(57, "Class", "text-start");
                    row.AddAttribute(58, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(59, "input");
                        col.AddAttribute(60, "type", "text");
                        col.AddAttribute(61, "class", "w-100 form-control");
                        col.AddAttribute(62, "style", "cursor:pointer; height: -webkit-fill-available;");
                        col.AddAttribute(63, "value", DestDir);
                        col.AddAttribute(64, "placeholder", "");
                        col.AddAttribute(65, "readonly", "readonly");
                        col.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolderDest));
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
                        col.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolderDest));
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

                //抽出方法
                content.OpenComponent<BSRow>(79);
                content.AddAttribute(80, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(81);
                    row.AddAttribute(82, "Column", "4");
                    row.AddAttribute(83, "Class", "text-end th");
                    row.AddAttribute(84, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(85, POPCORN.Properties.Resources.ImageOrSound);
                        col.AddMarkupContent(86, ":");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(88);
                    row.AddAttribute(89, "Column", "3");
                    row.AddAttribute(90, "Class", "text-start pb-0");
                    row.AddAttribute(91, "ChildContent", (RenderFragment)(col =>
                    {
                        // The option values are ffmpeg argument fragments that Do inserts verbatim
                        // into the command line: the first drops audio (-an) and stream-copies
                        // video, the second drops video (-vn) and stream-copies audio. Their
                        // leading and trailing spaces keep them apart from the quoted paths around
                        // them.
                        col.OpenComponent<BSInput<string>>(92);
                        col.AddAttribute(93, "InputType", InputType.Select);
                        col.AddAttribute(94, "Value", ImageOrSound);
                        col.AddAttribute(95, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => ImageOrSound = value));
                        col.AddAttribute(96, "ValueExpression", (Expression<Func<string>>)(() => ImageOrSound));
                        col.AddAttribute(97, "ChildContent", (RenderFragment)(options =>
                        {
                            options.OpenElement(98, "option");
                            options.AddAttribute(99, "value", " -an -vcodec copy ");
                            options.AddContent(100, POPCORN.Properties.Resources.CommonImage);
                            options.CloseElement();
                            options.OpenElement(102, "option");
                            options.AddAttribute(103, "value", " -vn -acodec copy ");
                            options.AddContent(104, POPCORN.Properties.Resources.CommonSound);
                            options.CloseElement();
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                //出力先ファイル名
                content.OpenComponent<BSRow>(106);
                content.AddAttribute(107, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(108);
                    row.AddAttribute(109, "Column", "4");
                    row.AddAttribute(110, "Class", "text-end th");
                    row.AddAttribute(111, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(112, POPCORN.Properties.Resources.CommonOutputFilename);
                        col.AddMarkupContent(113, ":");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(115);
                    row.AddAttribute(116, "Column", "4");
                    row.AddAttribute(117, "Class", "text-start");
                    row.AddAttribute(118, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(119, "input");
                        col.AddAttribute(120, "type", "text");
                        col.AddAttribute(121, "class", "form-control w-100");
                        col.AddAttribute(122, "style", "height: -webkit-fill-available;");
                        // Two-way binding written out by hand: the value is formatted for display
                        // and the onchange binder writes the text back into OutputName when the
                        // field commits, not on every keystroke.
                        col.AddAttribute(123, "value", BindConverter.FormatValue(OutputName));
                        col.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => OutputName = value, OutputName));
                        // Tells the renderer that the browser changes the value attribute itself,
                        // so the diff stays in step with what the user typed.
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(126);
                    row.AddAttribute(127, "Column", "4");
                    row.AddAttribute(128, "Class", "text-start");
                    row.CloseComponent();
                }));
                content.CloseComponent();

                //ボタン
                content.OpenComponent<BSRow>(130);
                content.AddAttribute(131, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(132);
                    row.AddAttribute(133, "Column", "6");
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(135);
                    row.AddAttribute(136, "Column", "3");
                    row.AddAttribute(137, "ChildContent", (RenderFragment)(col =>
                    {
                        // While a picker holds disableInputs, the Extract button is swapped for
                        // one that shows the wait text and has no click handler, so Save can't
                        // start until the picker closes.
                        if (disableInputs)
                        {
                            col.OpenComponent<BSButton>(138);
                            col.AddAttribute(139, "Class", "popcorn-button w-100");
                            col.AddAttribute(140, "ChildContent", (RenderFragment)(button =>
                            {
                                button.AddContent(141, POPCORN.Properties.Resources.CommonWait);
                            }));
                            col.CloseComponent();
                            return;
                        }
                        col.OpenElement(142, "fieldset");
                        col.AddAttribute(143, "class", "w-100");
                        col.OpenComponent<BSButton>(144);
                        col.AddAttribute(145, "Class", "popcorn-button w-100");
                        col.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                        col.AddAttribute(147, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(148, POPCORN.Properties.Resources.ExtractButtonText);
                        }));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(150);
                    row.AddAttribute(151, "Column", "3");
                    row.AddAttribute(152, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(153);
                        col.AddAttribute(154, "Class", "popcorn-button-outlined w-100");
                        col.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                        col.AddAttribute(156, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(157, POPCORN.Properties.Resources.CommonCancel);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            // Keeps the rendered BSModal so ShowAsync and Cancel can open and hide it.
            builder.AddComponentReferenceCapture(158, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(160);
            // OKDialog takes its texts from okDialogProps at render time, which is why
            // CommonErrorDialog swaps the props and re-renders before showing it.
            builder.AddAttribute(161, "Body", okDialogProps.Body);
            builder.AddAttribute(162, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(163, "Title", okDialogProps.Title);
            builder.AddAttribute(164, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(165, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialog>(167);
            builder.AddComponentReferenceCapture(168, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(170);
            builder.AddComponentReferenceCapture(171, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(173);
            // pleaseWaitDialog stays null until this capture runs; Do, ShowPleaseWaitDialog and
            // the progressString setter all depend on it.
            builder.AddComponentReferenceCapture(174, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// 入力の無効
        /// </summary>
        private bool _disableInputs;

        /// <summary>
        /// 入力の無効
        /// </summary>
        private bool disableInputs
        {
            get => _disableInputs;
            set
            {
                _disableInputs = value;
                // Each backing-field setter in this class re-renders at once, so code that assigns
                // these properties from the dispatcher updates the view without a further call.
                StateHasChanged();
            }
        }

        /// <summary>
        /// 元の動画ファイル
        /// </summary>
        private string _selectedPath;

        /// <summary>
        /// 元の動画ファイル
        /// </summary>
        public string MovieSource
        {
            get => _selectedPath;
            set
            {
                _selectedPath = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// 出力先
        /// </summary>
        private string _destDir;

        /// <summary>
        /// 出力先
        /// </summary>
        public string DestDir
        {
            get => _destDir;
            set
            {
                _destDir = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// 抽出方法
        /// </summary>
        private string _imageOrSound =  " -an -vcodec copy ";

        /// <summary>
        /// 抽出方法
        /// </summary>
        public string ImageOrSound
        {
            get => _imageOrSound;
            set
            {
                _imageOrSound = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// 出力先ファイル名
        /// </summary>
        private string _destFileName = POPCORN.Properties.Resources.ExtractVideo;

        /// <summary>
        /// 出力先ファイル名
        /// </summary>
        public string OutputName
        {
            get => _destFileName;
            set
            {
                _destFileName = value;
                StateHasChanged();
            }
        }


        /// <summary>
        /// 元ファイル選択
        /// </summary>
        private async void SelectFileImage()
        {
            // Ignores a click while a picker is open; the flag is set before the await, so a
            // second click in the meantime also returns here.
            if (disableInputs) return;
            disableInputs = true;
            // （ファイル選択ダイアログは非同期処理では開けず、UIスレッドから実行する必要があるため）
            await Task.Run(() =>
            {
                // Task.Run leaves the calling thread and Dispatcher.Invoke then moves onto the WPF
                // UI thread, where the modal OpenFileDialog runs; the outer await ends only after
                // the dialog has closed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The title replaces the word "file" in the select-file text with the
                    // lower-cased video label. The start folder is the current source's folder if
                    // that file still exists, else Documents. The filter is "label|" followed by
                    // the extension pattern list.
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = Properties.Resources.CommonSelectFile.Replace("file", POPCORN.Properties.Resources.CommonVideoFile.ToLower()),
                        InitialDirectory = File.Exists(MovieSource)
                            ? Path.GetDirectoryName(MovieSource)
                            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        Filter = POPCORN.Properties.Resources.CommonVideoFile + "|" + MovieExtensions,
                    };
                    // ShowDialog returns a nullable bool; only true stores the new path, and a
                    // cancel keeps the previous source.
                    if (dialog.ShowDialog() == true) MovieSource = dialog.FileName;
                    // Re-enabled inside the dispatcher call whether or not a file was picked.
                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// 出力先選択
        /// </summary>
        private async void SelectFolderDest()
        {
            if (disableInputs) return;
            disableInputs = true;
            // （フォルダ選択ダイアログは非同期処理では開けず、UIスレッドから実行する必要があるため）
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Folder picker from the Windows API Code Pack: IsFolderPicker switches it to
                    // folder selection, it starts in the current DestDir when that still exists,
                    // and the using declaration disposes it when the lambda ends.
                    using var dialog = new CommonOpenFileDialog
                    {
                        Title = POPCORN.Properties.Resources.SelectFolder,
                        InitialDirectory = Directory.Exists(DestDir)
                            ? DestDir
                            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        IsFolderPicker = true
                    };
                    // Only Ok replaces DestDir; in folder mode FileName holds the chosen folder
                    // path.
                    if (dialog.ShowDialog() == CommonFileDialogResult.Ok) DestDir = dialog.FileName;
                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// エラーメッセージを表示する
        /// </summary>
        /// <param name="body"></param>
        private void CommonErrorDialog(string body)
        {
            // A fresh props object with the warning icon and error title; the body is the caller's
            // text, which may contain HTML line breaks such as the ones Valid and Do build.
            okDialogProps = new OKDialogProps()
            {
                IconClass = OKDialogProps.IconClassWarning,
                Title = POPCORN.Properties.Resources.CommonError,
                Body = body
            };
            // Queues a re-render so the OKDialog receives the new title, icon and body as
            // parameters.
            StateHasChanged();
            okDialog.Show();
        }

        /// <summary>
        /// 開く
        /// </summary>
        public void ShowAsync()
        {
            // The modal's ShowAsync is started without being awaited; the inputs below are filled
            // while it opens.
            bsModal.ShowAsync();
            // A saved output name replaces the resource default only when it has text, so a blank
            // setting keeps the default name.
            if (!string.IsNullOrWhiteSpace(POPCORN.Properties.Settings.Default.ExtractOutputName))
                OutputName = POPCORN.Properties.Settings.Default.ExtractOutputName;
            // The last source comes back while its file exists.
            if (!string.IsNullOrWhiteSpace(POPCORN.Properties.Settings.Default.ExtractMovieSource) && File.Exists(POPCORN.Properties.Settings.Default.ExtractMovieSource))
                MovieSource = POPCORN.Properties.Settings.Default.ExtractMovieSource;
            // The saved folder is taken as is, then replaced with Documents when it is blank or no
            // longer exists.
            DestDir = POPCORN.Properties.Settings.Default.ExtractMovieDestFolderPath;
            if (string.IsNullOrWhiteSpace(DestDir) || !Directory.Exists(DestDir))
                DestDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Restores the last extraction mode; Save stores the select's argument fragment, so
            // the restored value feeds straight into the ffmpeg command line.
            if (!string.IsNullOrEmpty(POPCORN.Properties.Settings.Default.ExtractDataType))
                ImageOrSound = POPCORN.Properties.Settings.Default.ExtractDataType;
            // A final render after all the restores above, each of which has already rendered on
            // its own.
            StateHasChanged();
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// お待ちくださいダイアログを表示する
        /// </summary>
        /// <param name="str"></param>
        /// <param name="cancelAction"></param>
        /// <returns></returns>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            // Dispatcher.Invoke with an async lambda returns that lambda's Task, so the outer
            // await waits until the wait dialog's ShowAsync has finished on the UI thread.
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                // Do passes a cancel action that only sets Canceled; the polling loop in Do is
                // what reacts to it.
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// 保存
        /// </summary>
        private void Save()
        {
            //バリデーション
            Valid();
            // Valid leaves errorMessage null on success and sets it to the text of the first check
            // that fails.
            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);
                //API認証エラーの場合
                if (!Auth.HasActiveSession)
                {
                    // Checked after any validation failure, not only the authentication one: with
                    // no active session the root is reset and refreshed and the parent is told to
                    // clear the session.
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction.Invoke();
                }
                return;
            }
            // Inputs are persisted before the overwrite question, so they are kept even if the
            // user then answers No.
            POPCORN.Properties.Settings.Default.ExtractMovieSource = MovieSource;
            POPCORN.Properties.Settings.Default.ExtractMovieDestFolderPath = DestDir;
            POPCORN.Properties.Settings.Default.ExtractOutputName = OutputName;
            POPCORN.Properties.Settings.Default.ExtractDataType = ImageOrSound;
            // Mirrors the inputs into the WPF application resources; the output entry gets the
            // full combined path from DestFileName, while the setting above holds only OutputName.
            System.Windows.Application.Current.Resources["ExtractMovieSource"] = MovieSource;
            System.Windows.Application.Current.Resources["ExtractMovieDestFolderPath"] = DestDir;
            System.Windows.Application.Current.Resources["ExtractOutputName"] = DestFileName;
            System.Windows.Application.Current.Resources["ExtractDataType"] = ImageOrSound;
            POPCORN.Properties.Settings.Default.Save();
            //既にファイルがある場合
            if (File.Exists(DestFileName))
            {
                // Existing output file: the Yes/No dialog shows the path in place of "filename"
                // and only Yes starts Do; ffmpeg's -y flag then overwrites the file.
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = POPCORN.Properties.Resources.CommonOverwrite.Replace("filename", DestFileName),
                    ConfirmedAction = () =>
                    {
                        Task.Run(() => { Do(); });
                    }
                });
            }
            //ディレクトリの場合
            else if (Directory.Exists(DestFileName))
            {
                // A directory with the output's name would keep ffmpeg from creating the file, so
                // after confirmation it is deleted first; a failed delete is logged, shown, and
                // stops before Do.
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
                        Task.Run(() => { Do(); });
                    }
                });
            }
            else
            {
                // No conflict, so Do starts at once. Do is async void, so nothing waits for it
                // here; it reports its own failures through the error dialog.
                Task.Run(() => { Do(); });
            }
        }

        /// <summary>
        /// ファイル名の実数値
        /// </summary>
        private string DestFileName
        {
            get
            {
                // Example: DestDir "C:\out" with OutputName "clip" gives "C:\out\clip", which ends
                // in none of the eight extensions, so it becomes "C:\out\clip.mp4". "Clip.MOV" is
                // compared lower-cased, matches ".mov" and is kept. "clip.mp3" becomes
                // "clip.mp3.mp4".
                var fn = Path.Combine(DestDir, OutputName);
                //デフォルトはmp4
                if (!MovieExtensionList.Exists(g => fn.ToLower().EndsWith(g))) fn += ".mp4";
                // The list comes from MovieExtensions with the asterisks removed and the empty
                // entry after the trailing semicolon dropped.
                return fn;
            }
        }

        /// <summary>
        /// 実行する
        /// </summary>
        private async void Do()
        {
            // The inputs are logged before any work, so a failed or cancelled run still leaves
            // them in the log.
            Global.Log.Info($"Start - {POPCORN.Properties.Resources.ExtractFromVideo}");
            Global.Log.Info($"{POPCORN.Properties.Resources.CommonFilename} - {MovieSource}");
            Global.Log.Info($"{POPCORN.Properties.Resources.CommonOutputFilename} - {DestFileName}");
            Global.Log.Info($"{POPCORN.Properties.Resources.ImageOrSound} - {ImageOrSound}");

            try
            {
                // Awaited so the wait dialog is up before ffmpeg starts; its cancel button only
                // raises the Canceled flag polled below.
                await ShowPleaseWaitDialog(
                    POPCORN.Properties.Resources.PPToVideoTranslatingFile,
                    () => pleaseWaitDialog.Canceled = true);



                Task task = null;
                // Setting progressString pushes the text into the wait dialog body through the
                // dispatcher; here it is cleared, and the task sets the wait text once it starts.
                progressString = "";
                // Captured by the task lambda and read by the cancel branch as the key into
                // FFMpeg.Processes, so it holds whatever the task has assigned by then.
                string arguments = "";
                task = Task.Run(() =>
                {
                    progressString = POPCORN.Properties.Resources.CommonWait;
                    // Example: source "C:\in.mp4", mode " -an -vcodec copy " and output
                    // "C:\out\clip.mp4" give -y -i "C:\in.mp4" -an -vcodec copy "C:\out\clip.mp4";
                    // the spaces come from the mode fragment.
                    arguments = $"-y -i \"{MovieSource}\"{ImageOrSound}\"{DestFileName}\"";
                    // The task ends when ExecuteProcess returns; an exception from it faults the
                    // task.
                    FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arguments);
                });

                //キャンセルされた時
                while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    // Each pass checks the cancel flag first, then whether the ffmpeg task has
                    // faulted.
                    if (pleaseWaitDialog.Canceled)
                    {
                        // As in ConcatMovieDialog, ffmpeg is ended through FFMpeg.Processes; the
                        // partial output is deleted once the task has ended.
                        if (FFMpeg.Processes.TryGetValue(arguments, out var process)) process.Kill();
                        // The TaskCanceledException thrown next lands in the catch below, which
                        // closes the wait dialog and shows the exception's message.
                        await task.ContinueWith(_ => MyFile.Delete(DestFileName));
                        throw new TaskCanceledException();
                    }
                    if (task.IsFaulted)
                    {
                        Global.Log.Error(task.Exception);
                        // Task.Exception is an AggregateException; throwing its InnerException
                        // passes ffmpeg's own failure to the catch below.
                        throw task.Exception.InnerException;
                    }
                }
                // The loop also ends when the task faults.
                if (task.IsFaulted) throw task.Exception.InnerException;
                // Success path: on the UI thread the wait dialog closes before the prompt appears.
                // The prompt joins the completion text, with "doing" replaced by the extract
                // label, and the check question, separated by HTML line breaks.
                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = $"{POPCORN.Properties.Resources.CommonCompleteDoing.Replace("doing", POPCORN.Properties.Resources.ExtractVideo)}<br><br>{POPCORN.Properties.Resources.CommonVideoCheck}",
                        ConfirmedAction = () =>
                        {
                            try
                            {
                                // UseShellExecute opens the quoted output path with the
                                // application Windows has associated with its type; a
                                // Win32Exception, such as no associated application, is logged and
                                // reported as CantOpenFile.
                                Process.Start(
                                    new ProcessStartInfo($"\"{DestFileName}\"") { UseShellExecute = true });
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
                // Every failure in the try block, cancellation included, ends here: it is logged,
                // then the wait dialog is closed and the message is shown on the UI thread.
                Global.Log.Error(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    CommonErrorDialog(ex.Message);
                });
            }
            // Reached after both success and failure, so each run logs a matching End line.
            Global.Log.Info($"End - {POPCORN.Properties.Resources.ExtractFromVideo}");
        }

        /// <summary>
        /// キャンセル
        /// </summary>
        private async void Cancel()
        {
            // The modal is hidden and awaited before the root state is reset and the parent's
            // close action runs.
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction.Invoke();
        }


        /// <summary>
        /// プログレスの文言
        /// </summary>
        private string _progressString = "";

        /// <summary>
        /// プログレスの文言
        /// </summary>
        private string progressString
        {
            get => _progressString;
            set
            {
                _progressString = value;
                // Dispatcher.Invoke is synchronous, so a set from the ffmpeg task blocks that task
                // until the UI thread has updated the wait dialog.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }

        /// <summary>
        /// バリデーションチェック
        /// </summary>
        private void Valid()
        {
            // Reset first so a previous failure does not persist; the checks below run in order
            // and the first failure returns.
            errorMessage = null;
            //未入力
            if (string.IsNullOrWhiteSpace(MovieSource) || string.IsNullOrWhiteSpace(OutputName) ||
                string.IsNullOrWhiteSpace(DestDir))
            {
                // Blank inputs are rejected before any file-system access.
                errorMessage = POPCORN.Properties.Resources.CommonInputAllPlease;
                return;
            }

            //動画が存在しない時
            if (!File.Exists(MovieSource))
            {
                // The not-found text has "File" as its placeholder, which is replaced by the
                // missing path.
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", MovieSource);
                return;
            }

            //出力先フォルダが存在しない時
            if (!Directory.Exists(DestDir))
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", DestDir);
                return;
            }

            //出力ファイル名に禁止文字がないか
            var invalidFileNameChars = Path.GetInvalidFileNameChars();
            // Only the file-name part of the resolved output path is tested against the platform's
            // invalid file-name characters; the character list appended to the message is display
            // text only.
            if (Path.GetFileName(DestFileName).IndexOfAny(invalidFileNameChars) >= 0)
            {
                errorMessage = POPCORN.Properties.Resources.CommonRegexError.Replace("filename",
                                   POPCORN.Properties.Resources.CommonOutputFilename) + "<br>/\"<>?[]:｜*, '~$";
                return;
            }

            // 動画ファイルとして有効か
            try
            {
                // Used as a probe: the returned info is discarded and any exception marks the
                // source as not a valid video.
                FFMpeg.GetMovieInfo(MovieSource);
            }
            catch (Exception)
            {
                errorMessage = POPCORN.Properties.Resources.CompressVideoInvalidFile;
                return;
            }
            // API認証
            try
            {
                // Runs last, so authentication is reached only after the input checks pass. Its
                // exception message is shown as is, and Save then checks whether the session is
                // still active.
                Auth.GetAppInfo();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }
    }
}
