/*
 * Shows a modal after a video has been converted. The user can preview the result, edit a title
 * and memo, choose a visibility option and upload the video, plus an optional subtitle file, to
 * the server. A caller first runs showModal, which stores the output path, source name and
 * subtitle and translation options in fields that the render method, YES and UploadServerVideo all
 * read. YES validates the file, then awaits UploadServerVideo on the thread pool. That method
 * drives a please-wait dialog through the WPF dispatcher and ends by showing a QR code for the new
 * upload's GUID or an error.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using BlazorStrap;
using Microsoft.JSInterop;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Windows.Threading;

namespace POPCORN
{
    /// <summary>
    /// Blazor component whose whole UI is built in BuildRenderTree. The child dialogs it renders
    /// are reached through component references that are filled only after the first render, so
    /// showModal and the dialog helpers need that render to have happened.
    /// </summary>
    public class UploadVideo : ComponentBase
    {
        /// <summary>
        /// Path of the converted output. A name ending in .zip is previewed as an HTML package and
        /// anything else is opened as a file; YES checks that the path exists before uploading.
        /// </summary>
        string createdVideoPath;
        string languageLabel;
        /// <summary>
        /// When true, UploadServerVideo also uploads a .vtt subtitle file, tagged with
        /// languageLabel, after the video.
        /// </summary>
        bool subtitle;
        /// <summary>
        /// Original file name. Its name without extension gives the default title and the .mp4 and
        /// .vtt files read from the upload temp directory, e.g. deck.pptx gives deck.mp4 and
        /// deck.vtt.
        /// </summary>
        string sourceFilename;
        public UploadVideo()
        {
        }
        [Inject]
        private IJSRuntime JS { get; set; }
        OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();
        OKDialog okDialog { get; set; }
        BSModal bsModal { get; set; }
        ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        PleaseWaitDialog pleaseWaitDialog { get; set; }

        /// <summary>
        /// Shared host state. Whenever this dialog closes, its NotOnSession flag is cleared and
        /// RefreshState is called.
        /// </summary>
        [Parameter]
        public Root root { get; set; }
        /// <summary>
        /// Called only when an upload fails with no active session; it is also passed to the QR
        /// code dialog.
        /// </summary>
        [Parameter]
        public Action closeAction { get; set; }
        /// <summary>
        /// Error text from the last upload attempt. YES clears it before starting and treats any
        /// non-empty value afterwards as failure.
        /// </summary>
        string webErrMes { get; set; }

        string _title;
        /// <summary>
        /// Setting the title re-renders at once, so the value written by showModal or by the text
        /// input's change binder shows up in the input.
        /// </summary>
        string title
        {
            get { return _title; }
            set { _title = value;StateHasChanged(); }
        }
        string _description;
        string description
        {
            get { return _description; }
            set { _description = value; StateHasChanged(); }
        }
        /// <summary>
        /// Starts from the saved setting and is written back to it by YES. True matches the radio
        /// labelled UploadVideoAll and false the one labelled UploadVideoLimited.
        /// </summary>
        bool UploadPublic { get; set; } = Properties.Settings.Default.UploadPublic;
        /// <summary>
        /// ShouldTranslate and TranslateEngine decide whether a translation notice row is rendered
        /// and which one.
        /// </summary>
        bool ShouldTranslate { get; set; }
        string TranslateEngine { get; set; } = "";

        /// <summary>
        /// Sequence numbers passed to the builder must stay fixed and unique per position so the
        /// renderer can match frames between renders. Give any new frame its own number rather than
        /// reusing or shifting existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            // Modal body, all inside one fieldset: a result row with a preview button, an optional
            // translation notice, info text, then the title, memo and visibility inputs.
            builder.AddAttribute(6, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(7, "fieldset");
                content.AddAttribute(8, "disabled", false);

                content.OpenComponent<BSRow>(9);
                content.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(11);
                    row.AddAttribute(12, "Column", "4");
                    row.AddAttribute(13, "Class", "text-start");
                    row.AddAttribute(14, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(15, Properties.Resources.VideoConvertFinished);
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(16, "\n                ");
                    row.OpenComponent<BSCol>(17);
                    row.AddAttribute(18, "Column", "8");
                    row.AddAttribute(19, "Class", "text-start mb-2");
                    row.AddAttribute(20, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(21);
                        col.AddAttribute(22, "Class", "popcorn-button-outlined btn-sm");
                        // Opens the converted output for checking without closing this dialog.
                        col.AddAttribute(23, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmVideo));
                        col.AddAttribute(24, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(25, Properties.Resources.CommonConfirmVideo);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // Present only when translation was requested in showModal.
                if (ShouldTranslate)
                {
                    content.OpenComponent<BSRow>(26);
                    content.AddAttribute(27, "Class", "mt-3");
                    content.AddAttribute(28, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<BSCol>(29);
                        row.AddAttribute(30, "Column", "12");
                        row.AddAttribute(31, "Class", "text-start");
                        row.AddAttribute(32, "ChildContent", (RenderFragment)(col =>
                        {
                            // The engine name is compared through ToLower, so it must not be null
                            // here. Any name starting with deepl, such as DeepL, shows the DeepL
                            // text, and exactly google shows the image. Every other name,
                            // including the empty default, falls to the generic text with its
                            // Engine token replaced by the name.
                            if (TranslateEngine.ToLower().StartsWith("deepl"))
                            {
                                col.AddContent(33, Properties.Resources.CommonDeepL);
                            }
                            else if (TranslateEngine.ToLower() == "google")
                            {
                                col.AddMarkupContent(34, "<p class=\"text-end\"><img src=\"/images/greyscale-regular.png\"></p>");
                            }
                            else
                            {
                                col.AddContent(35, Properties.Resources.CommonAI.Replace("Engine", TranslateEngine));
                            }
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }

                // This row holds an empty full-width column and renders no text of its own.
                content.OpenComponent<BSRow>(36);
                content.AddAttribute(37, "Class", "mt-3");
                content.AddAttribute(38, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(39);
                    row.AddAttribute(40, "Column", "12");
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(41, "\n            ");

                content.OpenComponent<BSRow>(42);
                content.AddAttribute(43, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(44);
                    row.AddAttribute(45, "Column", "12");
                    row.AddAttribute(46, "Class", "mt-3");
                    row.AddAttribute(47, "style", "color:#00b3a4");
                    row.AddAttribute(48, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(49, "b");
                        col.AddContent(50, Properties.Resources.UploadVideoInfo);
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(51, "\n            ");

                content.OpenComponent<BSRow>(52);
                content.AddAttribute(53, "Class", "mt-3");
                content.AddAttribute(54, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(55);
                    row.AddAttribute(56, "Column", "2");
                    row.AddAttribute(57, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(58, Properties.Resources.CommonTitle);
                        col.AddMarkupContent(59, ":\n                ");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(60, "\n            ");

                content.OpenComponent<BSRow>(61);
                content.AddAttribute(62, "Class", "mt-3");
                content.AddAttribute(63, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(64);
                    row.AddAttribute(65, "Column", "12");
                    row.AddAttribute(66, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(67, "input");
                        col.AddAttribute(68, "type", "text");
                        col.AddAttribute(69, "class", "w-100 form-control");
                        col.AddAttribute(70, "style", "cursor:pointer; height: -webkit-fill-available;");
                        col.AddAttribute(71, "placeholder", "");
                        // Two-way binding written out: the value is formatted for the input and
                        // the onchange binder assigns back through the title setter, which
                        // re-renders. SetUpdatesAttributeName tells the renderer which attribute
                        // the browser edits.
                        col.AddAttribute(72, "value", BindConverter.FormatValue(title));
                        col.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, value => title = value, title));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(74, "\n            ");

                content.OpenComponent<BSRow>(75);
                content.AddAttribute(76, "Class", "mt-3");
                content.AddAttribute(77, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(78);
                    row.AddAttribute(79, "Column", "2");
                    row.AddAttribute(80, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(81, Properties.Resources.UploadVideoMemo);
                        col.AddMarkupContent(82, ":\n                ");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(83, "\n            ");

                content.OpenComponent<BSRow>(84);
                content.AddAttribute(85, "Class", "mt-3");
                content.AddAttribute(86, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(87);
                    row.AddAttribute(88, "Column", "12");
                    row.AddAttribute(89, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(90, "textarea");
                        col.AddAttribute(91, "class", "w-100 form-control");
                        col.AddAttribute(92, "style", "cursor:pointer; height:100px;");
                        col.AddAttribute(93, "placeholder", "");
                        col.AddAttribute(94, "value", BindConverter.FormatValue(description));
                        // Same binding pattern as the title, routed through the description
                        // setter.
                        col.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, value => description = value, description));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(96, "\n            ");

                content.OpenComponent<BSRow>(97);
                content.AddAttribute(98, "Class", "mt-3");
                content.AddAttribute(99, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(100);
                    row.AddAttribute(101, "Column", "2");
                    row.AddAttribute(102, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(103, Properties.Resources.PublicType);
                        col.AddMarkupContent(104, ":\n                ");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(105, "\n            ");

                content.OpenComponent<BSRow>(106);
                content.AddAttribute(107, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(108);
                    row.AddAttribute(109, "Column", "12");
                    row.AddAttribute(110, "ChildContent", (RenderFragment)(col =>
                    {
                        // The two radios below share UploadPublic. This one is checked when
                        // UploadPublic is false and the next when it is true; either one writes
                        // its CheckedValue back on change.
                        col.OpenElement(111, "div");
                        col.AddAttribute(112, "Class", BS.Form_Check_Inline);
                        col.OpenComponent<BSInputRadio<bool>>(113);
                        col.AddAttribute(114, "id", "uploadPublic");
                        col.AddAttribute(115, "CheckedValue", false);
                        col.AddAttribute(116, "Value", UploadPublic);
                        col.AddAttribute(117, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UploadPublic = value));
                        col.AddAttribute(118, "ValueExpression", (Expression<Func<bool>>)(() => UploadPublic));
                        col.CloseComponent();
                        col.AddMarkupContent(119, "\n                        ");
                        col.OpenComponent<BSLabel>(120);
                        col.AddAttribute(121, "for", "uploadPublic");
                        col.AddAttribute(122, "IsCheckLabel", true);
                        col.AddAttribute(123, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(124, Properties.Resources.UploadVideoLimited);
                        }));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(125, "\n            ");

                content.OpenComponent<BSRow>(126);
                content.AddAttribute(127, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(128);
                    row.AddAttribute(129, "Column", "12");
                    row.AddAttribute(130, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(131, "div");
                        col.AddAttribute(132, "Class", BS.Form_Check_Inline);
                        col.OpenComponent<BSInputRadio<bool>>(133);
                        col.AddAttribute(134, "id", "uploadInCompany");
                        col.AddAttribute(135, "CheckedValue", true);
                        col.AddAttribute(136, "Value", UploadPublic);
                        col.AddAttribute(137, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UploadPublic = value));
                        col.AddAttribute(138, "ValueExpression", (Expression<Func<bool>>)(() => UploadPublic));
                        col.CloseComponent();
                        col.AddMarkupContent(139, "\n                        ");
                        col.OpenComponent<BSLabel>(140);
                        col.AddAttribute(141, "for", "uploadInCompany");
                        col.AddAttribute(142, "IsCheckLabel", true);
                        col.AddAttribute(143, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(144, Properties.Resources.UploadVideoAll);
                        }));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            // The footer holds the upload button, wired to YES, and the cancel button, wired to
            // No.
            builder.AddAttribute(145, "Footer", (RenderFragment<BSModal>)(modal => footer =>
            {
                footer.OpenComponent<BSButton>(146);
                footer.AddAttribute(147, "Class", "popcorn-button");
                footer.AddAttribute(148, "PaddingLeftAndRight", Padding.Three);
                footer.AddAttribute(149, "Size", BlazorStrap.Size.Small);
                footer.AddAttribute(150, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, YES));
                footer.AddAttribute(151, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(152, Properties.Resources.UploadVideoButton);
                }));
                footer.CloseComponent();
                footer.AddMarkupContent(153, "\n        ");
                footer.OpenComponent<BSButton>(154);
                footer.AddAttribute(155, "Color", BSColor.Secondary);
                footer.AddAttribute(156, "Size", BlazorStrap.Size.Small);
                footer.AddAttribute(157, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, No));
                footer.AddAttribute(158, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(159, Properties.Resources.CommonCancel);
                }));
                footer.CloseComponent();
            }));
            // Captures the modal instance that showModal, YES, No and the upload error path use to
            // show or hide it.
            builder.AddComponentReferenceCapture(160, value => bsModal = (BSModal)value);
            builder.CloseComponent();
            builder.AddMarkupContent(161, "\n");

            // OKDialog's parameters are read from okDialogProps at render time, so
            // CommonErrorDialog must re-render after filling them and before showing the dialog.
            builder.OpenComponent<OKDialog>(162);
            builder.AddAttribute(163, "Body", okDialogProps.Body);
            builder.AddAttribute(164, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(165, "Title", okDialogProps.Title);
            builder.AddAttribute(166, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(167, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(168, "\n");

            builder.OpenComponent<ConfirmDialogYesNo>(169);
            builder.AddComponentReferenceCapture(170, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();
            builder.AddMarkupContent(171, "\n");

            builder.OpenComponent<PleaseWaitDialog>(172);
            builder.AddComponentReferenceCapture(173, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(174, "\n");

            // QR code dialog shown after a successful upload with the upload GUID; it receives the
            // same root and closeAction.
            builder.OpenComponent<ShowQRCode>(175);
            builder.AddAttribute(176, "root", root);
            builder.AddAttribute(177, "closeAction", closeAction);
            builder.AddComponentReferenceCapture(178, value => showQRCode = (ShowQRCode)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Needs showModal to have set createdVideoPath. A .zip is previewed in an
        /// HTMLPreviewWindow and anything else is handed to Global.ProcessStart.
        /// </summary>
        public void ConfirmVideo()
        {
            if (createdVideoPath.EndsWith(".zip"))
            {
                new HTMLPreviewWindow(createdVideoPath).Show();
            }
            else
            {
                Global.ProcessStart(createdVideoPath);
            }
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs on the WPF dispatcher because it is called from the thread-pool upload. The async
        /// lambda makes Invoke return a Task, so awaiting it waits for ShowAsync. The text gets
        /// "..." appended, and cancelAction is passed to the dialog.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str+"...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// Upload button handler, async void so the click does not wait on it. It checks in order
        /// that the file exists, that the title is not empty and that the video's shell Title
        /// property equals POPCORN. The first failed check shows an error and stops before any
        /// setting is saved or the upload begins.
        /// </summary>
        async void YES()
        {
            webErrMes = "";
            if (!File.Exists(createdVideoPath))
            {
                CommonErrorDialog(Properties.Resources.CommonNotFound.Replace("File", createdVideoPath));
                return;
            }
            if (string.IsNullOrEmpty(title))
            {
                CommonErrorDialog(POPCORN.Properties.Resources.CommonEnterError.Replace("file", POPCORN.Properties.Resources.CommonTitle));
                return;
            }
            ShellFile SelectedFile = ShellFile.FromFilePath(createdVideoPath);
            // For a .zip output the metadata check instead reads the .mp4 of the same base name in
            // the upload temp directory, which is the file UploadServerVideo sends in both cases.
            if (createdVideoPath.EndsWith(".zip"))
            {
                SelectedFile = ShellFile.FromFilePath(Path.Combine(Global.GetUploadTempDirRoot(), Path.GetFileNameWithoutExtension(sourceFilename) + ".mp4"));
            }
            var videoTitle = SelectedFile.Properties.System.Title.Value;
            if (videoTitle != "POPCORN")
            {
                CommonErrorDialog(POPCORN.Properties.Resources.UploadVideoError + System.Environment.NewLine + POPCORN.Properties.Resources.UploadVideoError2);
                return;
            }
            // The visibility choice is saved to settings and copied into the application resources
            // before the upload starts, so it persists even if the upload fails.
            Properties.Settings.Default.UploadPublic = UploadPublic;
            Application.Current.Resources["UploadPublic"] = UploadPublic;
            Properties.Settings.Default.Save();
            // Task.Run with an async delegate returns a task that completes when UploadServerVideo
            // itself finishes, not when it first awaits.
            Task taskWorker = Task.Run(() => {
                return UploadServerVideo();
            });
            await taskWorker;
            // UploadServerVideo catches exceptions from the upload and reports them only through
            // webErrMes, so this check, not the task state, detects failure. On failure the dialog
            // stays open.
            if (!string.IsNullOrEmpty(webErrMes))
            {
                CommonErrorDialog(webErrMes);
                return;
            }
            else if (taskWorker.IsCompletedSuccessfully)
            {
                root.NotOnSession = false;
                root.RefreshState();
                bsModal.HideAsync();
            }
        }
        /// <summary>
        /// Cancel handler: hides the modal and clears the host's NotOnSession flag without calling
        /// closeAction.
        /// </summary>
        void No()
        {
            root.NotOnSession = false;
            root.RefreshState();
            bsModal.HideAsync();
        }
        /// <summary>
        /// Entry point for callers. It sets the path and a default title taken from the file name
        /// without extension (demo.pptx gives demo), re-renders and shows the modal. It then stores
        /// the subtitle and translation options that the render and upload code read later.
        /// </summary>
        public void showModal(string video_path, string filename, bool add_subtitle, string language_label, bool translate, string engine)
        {
            createdVideoPath = video_path;
            title = Path.GetFileNameWithoutExtension(filename);
            sourceFilename = filename;
            StateHasChanged();
            bsModal.ShowAsync();
            subtitle = add_subtitle;
            languageLabel = language_label;
            ShouldTranslate = translate;
            TranslateEngine = engine;
        }

        /// <summary>
        /// Replaces okDialogProps with a fresh object so no value from an earlier dialog carries
        /// over, then re-renders so OKDialog receives the new parameters before Show is called.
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

        string _progressString = "";
        /// <summary>
        /// The setter is assigned from the upload path off the UI thread, so it marshals to the WPF
        /// dispatcher to push the text into the please-wait dialog body.
        /// </summary>
        string progressString
        {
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
        /// Runs on the thread pool, started by YES. It uploads the temp-directory .mp4 under a new
        /// GUID and, if subtitles were requested, the matching .vtt with a second GUID. It then
        /// deletes the temp directory and shows the QR code. Any exception in the try, including a
        /// user cancel, is logged, ends in either the session-closed path or an error dialog, and
        /// is stored in webErrMes.
        /// </summary>
        async Task UploadServerVideo()
        {
            Global.Log.Info("Start - " + Properties.Resources.PowerPointToMovieUploadServer);
            Global.Log.Info(Properties.Resources.UploadVideoSourceFile+" - " + createdVideoPath);
            Global.Log.Info(Properties.Resources.UploadVideoTitle+" - " + title);
            Global.Log.Info(Properties.Resources.UploadVideoMemo+" - " + description);
            try
            {
                // The cancel action only raises the dialog's Canceled flag; the wait loop below
                // notices it.
                await ShowPleaseWaitDialog(Properties.Resources.UploadingVideoNow, () =>
                {
                    pleaseWaitDialog.Canceled = true;
                });
                Task taskWorker;
                taskWorker = null;
                // The background task reads this local copy, so a later change to sourceFilename
                // does not change which files are uploaded.
                var source = sourceFilename;
                progressString = "";
                var temp_path = Global.GetUploadTempDirRoot();
                // Identifies the uploaded video. The subtitle upload is attached to it and it is
                // passed to the QR code dialog.
                var GUID = Global.MakeGuid();
                taskWorker = Task.Run(() =>
                {
                    Auth.UploadVideo(GUID, title, Path.Combine(temp_path, Path.GetFileNameWithoutExtension(source) + ".mp4"), description, UploadPublic);
                    if (subtitle == true)
                    {
                        var vtt_file = Path.Combine(temp_path, Path.GetFileNameWithoutExtension(source) + ".vtt");
                        var thumbnailGUID = Global.MakeGuid();
                        Auth.UploadVttFile(GUID, vtt_file, languageLabel, thumbnailGUID);
                    }
                });
                // Polls without pausing until the upload task ends. If the user cancelled, a
                // TaskCanceledException is thrown and the catch below handles it like any other
                // failure.
                while (taskWorker.IsCompleted == false && taskWorker.IsFaulted == false && taskWorker.IsCanceled == false)
                {
                    if (pleaseWaitDialog.Canceled)
                        throw new TaskCanceledException();
                }
                // The task's AggregateException is logged whole. Its first inner exception is then
                // rethrown so the catch and webErrMes get the real error message.
                if (taskWorker.IsFaulted)
                {
                    Global.Log.Error(taskWorker.Exception);
                    throw taskWorker.Exception.InnerException;
                }
                // Temp files are removed only after a successful upload; on failure they stay in
                // place.
                if (Directory.Exists(temp_path))
                    Directory.Delete(temp_path, true);
                // Closing the wait dialog and opening the QR code both run on the dispatcher, and
                // the close is awaited before the QR dialog is shown.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    showQRCode.showModal(GUID);
                });
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();

                    // Without an active session the dialog is closed and closeAction runs instead
                    // of the error text being shown.
                    if (!Auth.HasActiveSession)
                    {
                        root.NotOnSession = false;
                        root.RefreshState();
                        await bsModal.HideAsync();
                        closeAction();
                    }
                    else
                    {
                        CommonErrorDialog(e.Message);
                    }
                });
                // Set after the dialog work, so YES, which awaits this method, sees the message
                // and keeps the upload dialog open.
                webErrMes = e.Message;
            }
            Global.Log.Info("End - " + Properties.Resources.PowerPointToMovieUploadServer);
        }
        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree.
        /// </summary>
        ShowQRCode showQRCode { get; set; }
    }
}
