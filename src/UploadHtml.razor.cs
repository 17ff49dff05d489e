/*
 * Lets the user look over a converted HTML output, give it a title and description, pick one of
 * two public-type options and upload it. A caller opens the dialog with showModal, which records
 * the output path, fills the title from the file name and shows the BSModal. The footer's primary
 * button runs YES, which checks the file and title, saves the public-type choice to settings, and
 * then runs UploadServerHtml on a thread-pool thread. UploadServerHtml passes a fresh guid to
 * Auth.UploadHtmlSlide, shows a please-wait dialog meanwhile, and on success opens ShowHtmlQRCode
 * with that guid; on failure it reports through an error dialog and webErrMes. Cancelling, or a
 * successful upload, clears root.NotOnSession, refreshes root and hides the modal.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// The render tree is built by hand: one BlazorStrap modal followed by four sibling helper
    /// dialogs, with references to them captured during rendering.
    /// </summary>
    public class UploadHtml : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// These references are filled by AddComponentReferenceCapture in BuildRenderTree and stay
        /// null until the first render, so showModal, YES and the dialog helpers all need the
        /// component to have rendered once.
        /// </summary>
        private OKDialog okDialog { get; set; }
        /// <summary>
        /// CommonErrorDialog replaces this instance, and BuildRenderTree copies its fields into the
        /// OKDialog parameters on the next render.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();
        private BSModal bsModal { get; set; }
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }
        private ShowHtmlQRCode showQRCode { get; set; }

        /// <summary>
        /// Passed through to ShowHtmlQRCode; YES, No and the no-session error path set its
        /// NotOnSession to false and call RefreshState.
        /// </summary>
        [Parameter]
        public Root root { get; set; }

        /// <summary>
        /// Passed to ShowHtmlQRCode, and invoked by UploadServerHtml when an upload fails and Auth
        /// reports no active session.
        /// </summary>
        [Parameter]
        public Action closeAction { get; set; }

        /// <summary>
        /// Set by showModal and read by ConfirmHtml, YES and UploadServerHtml; a ".zip" ending
        /// picks the in-app preview window in ConfirmHtml.
        /// </summary>
        private string createdHtmlPath;

        /// <summary>
        /// Starts from the saved setting and is shared by both radio buttons: the "uploadPublic"
        /// radio is checked when it is false, the "uploadInCompany" radio when it is true. YES
        /// writes it back to settings.
        /// </summary>
        private bool UploadPublic { get; set; } = Properties.Settings.Default.UploadPublic;

        private string sourceFilename;

        private string _title;

        /// <summary>
        /// The setter calls StateHasChanged so the bound input re-renders; both showModal and the
        /// input's onchange binder write through it. For example, showModal with "C:\out\deck.zip"
        /// gives the title "deck".
        /// </summary>
        private string title
        {
            get => _title;
            set
            {
                _title = value;
                StateHasChanged();
            }
        }

        private string _description;
        /// <summary>
        /// Works like title: the textarea's onchange binder writes through this setter, which
        /// re-renders the component.
        /// </summary>
        private string description
        {
            get => _description;
            set
            {
                _description = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Only its prefix is tested, ignoring case; the empty default takes the image branch when
        /// ShouldTranslate is true.
        /// </summary>
        private string TranslateEngine { get; set; } = "";
        private bool ShouldTranslate { get; set; }
        /// <summary>
        /// YES clears it before an upload, and the catch block in UploadServerHtml sets it to the
        /// exception message. YES reads it after awaiting the upload to decide between showing an
        /// error and closing.
        /// </summary>
        private string webErrMes { get; set; }

        /// <summary>
        /// Sequence numbers are fixed constants so the renderer's diff can match frames between
        /// renders; when editing, keep each number unique and in increasing order inside its
        /// fragment. The modal gets a Content fragment with the form and a Footer fragment with two
        /// buttons.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Content", new RenderFragment(content =>
            {
                // Rendering disabled as false leaves every input inside the fieldset enabled.
                content.OpenElement(7, "fieldset");
                content.AddAttribute(8, "disabled", false);

                content.OpenComponent<BSRow>(9);
                content.AddAttribute(10, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(11);
                    row.AddAttribute(12, "Column", "4");
                    row.AddAttribute(13, "Class", "text-start");
                    row.AddAttribute(14, "ChildContent", new RenderFragment(col => col.AddContent(15, Properties.Resources.HtmlConvertFinishedMessage)));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(17);
                    row.AddAttribute(18, "Column", "8");
                    row.AddAttribute(19, "Class", "text-start mb-2");
                    row.AddAttribute(20, "ChildContent", new RenderFragment(col =>
                    {
                        col.OpenComponent<BSButton>(21);
                        col.AddAttribute(22, "Class", "popcorn-button-outlined btn-sm");
                        // Opens the converted output through ConfirmHtml, before any upload, so
                        // the user can check it.
                        col.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmHtml));
                        col.AddAttribute(24, "ChildContent", new RenderFragment(button => button.AddContent(25, Properties.Resources.CommonConfirmHtml)));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // This row is rendered only when showModal was given translate true. An engine
                // name beginning with "deepl" in any case, such as "DeepL-Pro", shows the
                // CommonDeepL text; any other value, including the empty default, shows the image
                // markup.
                if (ShouldTranslate)
                {
                    content.OpenComponent<BSRow>(26);
                    content.AddAttribute(27, "Class", "mt-3");
                    content.AddAttribute(28, "ChildContent", new RenderFragment(row =>
                    {
                        row.OpenComponent<BSCol>(29);
                        row.AddAttribute(30, "Column", "12");
                        row.AddAttribute(31, "Class", "text-start");
                        row.AddAttribute(32, "ChildContent", new RenderFragment(col =>
                        {
                            if (TranslateEngine.ToLower().StartsWith("deepl"))
                                col.AddContent(33, Properties.Resources.CommonDeepL);
                            else
                                col.AddMarkupContent(34, "<p class=\"text-end\"><img src=\"/images/greyscale-regular.png\"></p>");
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }

                content.OpenComponent<BSRow>(35);
                content.AddAttribute(36, "Class", "mt-3");
                content.AddAttribute(37, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(38);
                    row.AddAttribute(39, "Column", "12");
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(41);
                content.AddAttribute(42, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(43);
                    row.AddAttribute(44, "Column", "12");
                    row.AddAttribute(45, "Class", "mt-3");
                    row.AddAttribute(46, "style", "color:#00b3a4");
                    row.AddAttribute(47, "ChildContent", new RenderFragment(col =>
                    {
                        col.OpenElement(48, "b");
                        col.AddContent(49, Properties.Resources.UploadHtmlInfo);
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(51);
                content.AddAttribute(52, "Class", "mt-3");
                content.AddAttribute(53, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(54);
                    row.AddAttribute(55, "Column", "2");
                    row.AddAttribute(56, "ChildContent", new RenderFragment(col =>
                    {
                        col.AddContent(57, Properties.Resources.CommonTitle);
                        col.AddMarkupContent(58, ":");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(60);
                content.AddAttribute(61, "Class", "mt-3");
                content.AddAttribute(62, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(63);
                    row.AddAttribute(64, "Column", "12");
                    row.AddAttribute(65, "ChildContent", new RenderFragment(col =>
                    {
                        // Through the onchange binder, title is updated when the browser raises
                        // change, not on each keystroke. SetUpdatesAttributeName tells the
                        // renderer that the browser itself changes value, which keeps the diff
                        // consistent.
                        col.OpenElement(66, "input");
                        col.AddAttribute(67, "type", "text");
                        col.AddAttribute(68, "class", "w-100 form-control");
                        col.AddAttribute(69, "style", "cursor:pointer; height: -webkit-fill-available;");
                        col.AddAttribute(70, "placeholder", "");
                        col.AddAttribute(71, "value", BindConverter.FormatValue(title));
                        col.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => title = value, title));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(74);
                content.AddAttribute(75, "Class", "mt-3");
                content.AddAttribute(76, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(77);
                    row.AddAttribute(78, "Column", "2");
                    row.AddAttribute(79, "ChildContent", new RenderFragment(col =>
                    {
                        col.AddContent(80, Properties.Resources.UploadVideoMemo);
                        col.AddMarkupContent(81, ":");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(83);
                content.AddAttribute(84, "Class", "mt-3");
                content.AddAttribute(85, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(86);
                    row.AddAttribute(87, "Column", "12");
                    row.AddAttribute(88, "ChildContent", new RenderFragment(col =>
                    {
                        // Bound to description in the same way as the title input.
                        col.OpenElement(89, "textarea");
                        col.AddAttribute(90, "class", "w-100 form-control");
                        col.AddAttribute(91, "style", "cursor:pointer; height:100px;");
                        col.AddAttribute(92, "placeholder", "");
                        col.AddAttribute(93, "value", BindConverter.FormatValue(description));
                        col.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => description = value, description));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(96);
                content.AddAttribute(97, "Class", "mt-3");
                content.AddAttribute(98, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(99);
                    row.AddAttribute(100, "Column", "2");
                    row.AddAttribute(101, "ChildContent", new RenderFragment(col =>
                    {
                        col.AddContent(102, Properties.Resources.PublicType);
                        col.AddMarkupContent(103, ":");
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(105);
                content.AddAttribute(106, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(107);
                    row.AddAttribute(108, "Column", "12");
                    row.AddAttribute(109, "ChildContent", new RenderFragment(col =>
                    {
                        col.OpenElement(110, "div");
                        col.AddAttribute(111, "Class", BS.Form_Check_Inline);
                        // Both radios bind Value and ValueChanged to the same UploadPublic
                        // property, so checking one clears the other. This one stands for false.
                        col.OpenComponent<BSInputRadio<bool>>(112);
                        col.AddAttribute(113, "id", "uploadPublic");
                        col.AddAttribute(114, "CheckedValue", false);
                        col.AddAttribute(115, "Value", UploadPublic);
                        col.AddAttribute(116, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UploadPublic = value));
                        col.AddAttribute(117, "ValueExpression", (Expression<Func<bool>>)(() => UploadPublic));
                        col.CloseComponent();
                        col.OpenComponent<BSLabel>(119);
                        col.AddAttribute(120, "for", "uploadPublic");
                        col.AddAttribute(121, "IsCheckLabel", true);
                        col.AddAttribute(122, "ChildContent", new RenderFragment(label => label.AddContent(123, Properties.Resources.UploadVideoLimited)));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<BSRow>(125);
                content.AddAttribute(126, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<BSCol>(127);
                    row.AddAttribute(128, "Column", "12");
                    row.AddAttribute(129, "ChildContent", new RenderFragment(col =>
                    {
                        col.OpenElement(130, "div");
                        col.AddAttribute(131, "Class", BS.Form_Check_Inline);
                        // The second radio of the pair, checked when UploadPublic is true.
                        col.OpenComponent<BSInputRadio<bool>>(132);
                        col.AddAttribute(133, "id", "uploadInCompany");
                        col.AddAttribute(134, "CheckedValue", true);
                        col.AddAttribute(135, "Value", UploadPublic);
                        col.AddAttribute(136, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UploadPublic = value));
                        col.AddAttribute(137, "ValueExpression", (Expression<Func<bool>>)(() => UploadPublic));
                        col.CloseComponent();
                        col.OpenComponent<BSLabel>(139);
                        col.AddAttribute(140, "for", "uploadInCompany");
                        col.AddAttribute(141, "IsCheckLabel", true);
                        col.AddAttribute(142, "ChildContent", new RenderFragment(label => label.AddContent(143, Properties.Resources.UploadVideoAll)));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            builder.AddAttribute(144, "Footer", new RenderFragment<BSModal>(modal => footer =>
            {
                // The primary footer button starts the upload through YES; the secondary one
                // closes the dialog through No without uploading.
                footer.OpenComponent<BSButton>(145);
                footer.AddAttribute(146, "Class", "popcorn-button");
                footer.AddAttribute(147, "PaddingLeftAndRight", Padding.Three);
                footer.AddAttribute(148, "Size", BlazorStrap.Size.Small);
                footer.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YES));
                footer.AddAttribute(150, "ChildContent", new RenderFragment(button => button.AddContent(151, Properties.Resources.UploadVideoButton)));
                footer.CloseComponent();

                footer.OpenComponent<BSButton>(153);
                footer.AddAttribute(154, "Color", BSColor.Secondary);
                footer.AddAttribute(155, "Size", BlazorStrap.Size.Small);
                footer.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, No));
                footer.AddAttribute(157, "ChildContent", new RenderFragment(button => button.AddContent(158, Properties.Resources.CommonCancel)));
                footer.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(159, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(161);
            // These values are read from okDialogProps only while rendering, which is why
            // CommonErrorDialog calls StateHasChanged before Show.
            builder.AddAttribute(162, "Body", okDialogProps.Body);
            builder.AddAttribute(163, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(164, "Title", okDialogProps.Title);
            builder.AddAttribute(165, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(166, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(168);
            builder.AddComponentReferenceCapture(169, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(171);
            builder.AddComponentReferenceCapture(172, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();

            // UploadServerHtml calls showModal on this reference with the upload guid once an
            // upload succeeds.
            builder.OpenComponent<ShowHtmlQRCode>(174);
            builder.AddAttribute(175, "root", root);
            builder.AddAttribute(176, "closeAction", closeAction);
            builder.AddComponentReferenceCapture(177, value => showQRCode = (ShowHtmlQRCode)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The suffix test is case-sensitive: "deck.zip" opens an HTMLPreviewWindow on the path,
        /// while "deck.html" or "DECK.ZIP" goes to Global.ProcessStart.
        /// </summary>
        public void ConfirmHtml()
        {
            if (createdHtmlPath.EndsWith(".zip"))
            {
                new HTMLPreviewWindow(createdHtmlPath).Show();
            }
            else
            {
                Global.ProcessStart(createdHtmlPath);
            }
        }

        public void Dispose()
        {

        }
        /// <summary>
        /// WPF's Dispatcher.Invoke runs the async lambda on the UI thread and returns the Task the
        /// lambda produces, so awaiting it waits for the task ShowAsync returns. The text gets
        /// "..." appended, so "Uploading" is shown as "Uploading...".
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody($"{str}...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }
        /// <summary>
        /// Checks run in order and stop at the first failure: first the file must exist, then the
        /// title must be non-empty. CommonNotFound has its "File" replaced by the path, and
        /// CommonEnterError its "file" replaced by the title label; both replacements are
        /// case-sensitive.
        /// </summary>
        private async void YES()
        {
            webErrMes = "";
            if (!File.Exists(createdHtmlPath))
            {
                CommonErrorDialog(Properties.Resources.CommonNotFound.Replace("File", createdHtmlPath));
                return;
            }
            if (string.IsNullOrEmpty(title))
            {
                CommonErrorDialog(Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.CommonTitle));
                return;
            }
            // The choice is saved before the upload starts, so it is kept even when the upload
            // fails. It is also copied into the application resource dictionary under the key
            // "UploadPublic".
            Properties.Settings.Default.UploadPublic = UploadPublic;
            Application.Current.Resources["UploadPublic"] = UploadPublic;
            Properties.Settings.Default.Save();
            // Task.Run given a delegate that returns a Task unwraps it, so uploadTask ends only
            // when UploadServerHtml has finished, not when it first yields.
            var uploadTask = Task.Run(() =>
            {
                return UploadServerHtml();
            });
            await uploadTask;

            // UploadServerHtml catches its own exceptions, so failures arrive here as a non-empty
            // webErrMes. In that case the modal stays open; only a clean completion hides it.
            if (!string.IsNullOrEmpty(webErrMes))
            {
                CommonErrorDialog(webErrMes);
                return;
            }
            else if (uploadTask.IsCompletedSuccessfully)
            {
                root.NotOnSession = false;
                root.RefreshState();
                bsModal.HideAsync();
            }
        }
        /// <summary>
        /// Same reset as after a successful upload, but without uploading anything.
        /// </summary>
        private void No()
        {
            root.NotOnSession = false;
            root.RefreshState();
            bsModal.HideAsync();
        }
        /// <summary>
        /// The title comes from the file name without its extension. translate and translate_engine
        /// drive the optional translation row in BuildRenderTree.
        /// </summary>
        public void showModal(string html_path, bool translate, string translate_engine)
        {
            createdHtmlPath = html_path;
            title = Path.GetFileNameWithoutExtension(html_path);
            sourceFilename = html_path;
            StateHasChanged();
            bsModal.ShowAsync();
            ShouldTranslate = translate;
            TranslateEngine = translate_engine;
        }
        /// <summary>
        /// The setter forwards the text to the please-wait dialog through a synchronous
        /// Dispatcher.Invoke, so it can be assigned from a background thread and blocks until the
        /// UI thread has applied it.
        /// </summary>
        private string _progressString = "";
        private string progressString
        {
            get { return _progressString; }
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
        /// Runs on a thread-pool thread started from YES. Every UI component is touched through
        /// Application.Current.Dispatcher. Errors are caught here and left in webErrMes, which YES
        /// reads once the returned task has ended.
        /// </summary>
        private async Task UploadServerHtml()
        {
            Global.Log.Info("Start - " + Properties.Resources.PowerPointToMovieUploadServer);
            Global.Log.Info(Properties.Resources.UploadHtmlSourceFile + " - " + createdHtmlPath);
            Global.Log.Info(Properties.Resources.UploadVideoTitle + " - " + title);
            Global.Log.Info(Properties.Resources.UploadVideoMemo + " - " + description);

            try
            {
                // The cancel action only raises the Canceled flag; the polling loop below turns it
                // into an exception.
                await ShowPleaseWaitDialog(Properties.Resources.UploadingHtmlNow, () =>
                {
                    pleaseWaitDialog.Canceled = true;
                });

                Task task = null;

                progressString = "";
                // The temporary directory is fetched before the upload and deleted recursively
                // only after a successful upload.
                string tempDir = Global.GetUploadTempDirRoot();
                // The same guid goes to Auth.UploadHtmlSlide and, after success, to the QR-code
                // dialog.
                string guid = Global.MakeGuid();
                // The upload runs on its own pool task so this method stays free to watch the
                // cancel flag while it runs.
                task = Task.Run(() =>
                {
                    Auth.UploadHtmlSlide(guid, title, createdHtmlPath, description, UploadPublic);
                });
                // IsCompleted is already true for faulted and cancelled tasks, so the loop ends
                // whenever the upload task ends. Throwing here leaves only this method; the
                // Task.Run body gets no cancellation signal.
                while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    if (pleaseWaitDialog.Canceled)
                        throw new TaskCanceledException();
                }

                // Task.Exception is an AggregateException, so the inner exception is rethrown.
                // That way the catch block, and the message the user sees, deal with the upload's
                // own error.
                if (task.IsFaulted)
                {
                    Global.Log.Error(task.Exception);
                    throw task.Exception.InnerException;
                }

                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);

                // On the UI thread: close the wait dialog and then open the QR-code modal for this
                // upload's guid.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    showQRCode.showModal(guid);
                    return;
                });
            }
            catch (Exception ex)
            {
                // With no active session, the dialog resets root, hides itself and calls
                // closeAction instead of showing an error; otherwise the error dialog shows the
                // message. Either way webErrMes is set afterwards, so YES returns without hiding
                // the modal.
                Global.Log.Error(ex);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    if (!Auth.HasActiveSession)
                    {
                        root.NotOnSession = false;
                        root.RefreshState();
                        await bsModal.HideAsync();
                        closeAction.Invoke();
                    }
                    else
                    {
                        CommonErrorDialog(ex.Message);
                    }
                    return;
                });
                webErrMes = ex.Message;
            }
            // The catch block does not rethrow, so this end log is written after both success and
            // failure.
            Global.Log.Info("End - " + Properties.Resources.PowerPointToMovieUploadServer);
        }
        /// <summary>
        /// A new props object replaces the old one, and StateHasChanged runs before Show so
        /// OKDialog receives the warning icon, the title and this body as parameters before it
        /// appears.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Properties.Resources.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }
    }
}
