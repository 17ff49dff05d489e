/*
 * Builds a modal that follows a finished video upload. It shows a completion message, the video's
 * address as a link with a copy button, the video's QR code with a save button, a link to the
 * video management page and a Close button. A parent calls showModal with a video guid: it fetches
 * the QR image and the matching video, stores the display URL and a Base64 copy of the image,
 * re-renders and opens the modal. Button handlers later reuse the stored video and image, so they
 * depend on showModal having succeeded first. The OK, confirm and wait dialogs are rendered next
 * to the modal and reached through captured references.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    /// <summary>
    /// The render tree is written by hand, and the dialogs are driven through component references
    /// captured during rendering. Those reference fields stay null until the first render has run.
    /// </summary>
    public class ShowQRCode : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime? JS { get; set; }

        [Inject]
        private ResourceService? ResourceService { get; set; }

        /// <summary>
        /// Backing store for videoURL. It starts as an empty string, so the link text is blank
        /// until showModal sets it.
        /// </summary>
        private string _videoURL { get; set; } = "";
        /// <summary>
        /// Mutable props read by BuildRenderTree on every render. A change only reaches OKDialog
        /// after StateHasChanged re-renders.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// Parent state object. Cancel and the failure path of showModal clear its NotOnSession
        /// flag and call its RefreshState.
        /// </summary>
        [Parameter]
        public Root? root { get; set; }
        /// <summary>
        /// Invoked only when showModal fails and Auth reports no active session.
        /// </summary>
        [Parameter]
        public Action? closeAction { get; set; }

        private Video? video { get; set; }
        /// <summary>
        /// Image returned by the API. SaveQRCode writes it to disk as PNG, and showModal serializes
        /// it for display.
        /// </summary>
        private Image? QRCode { get; set; }
        /// <summary>
        /// Base64 text of QRCode, placed into the img data URI. It stays null until showModal has
        /// converted an image.
        /// </summary>
        private string? base64QRCode { get; set; }
        /// <summary>
        /// Passes values straight through to _videoURL, including null, because of the
        /// null-forgiving operator.
        /// </summary>
        private string? videoURL
        {
            get => this._videoURL;
            set => this._videoURL = value!;
        }

        private OKDialog? okDialog { get; set; }
        /// <summary>
        /// Captured by AddComponentReferenceCapture in BuildRenderTree. showModal and Cancel call
        /// ShowAsync and HideAsync on it, so both need at least one render to have happened.
        /// </summary>
        private BlazorStrap.BSModal? bsModal { get; set; }

        private ConfirmDialog? confirmDialog { get; set; }

        private ConfirmDialogYesNo? confirmDialogYesNo { get; set; }

        private PleaseWaitDialog? pleaseWaitDialog { get; set; }

        /// <summary>
        /// Sequence numbers 0 to 118 are literal and fixed per source position, which is what
        /// Blazor's diffing uses to match old and new frames. A new element needs its own unused
        /// number, not a renumbering of existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BlazorStrap.BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            // The modal body is a fieldset holding five rows. Most rows use a 1-column spacer
            // followed by an 11-column text cell on the 12-column grid.
            builder.AddAttribute(6, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(7, "fieldset");

                // アップロード完了メッセージ
                content.OpenComponent<BlazorStrap.BSRow>(8);
                content.AddAttribute(9, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BlazorStrap.BSCol>(10);
                    row.AddAttribute(11, "Column", "1");
                    row.CloseComponent();
                    // The whitespace markup only reproduces template spacing between columns. It
                    // carries no content.
                    row.AddMarkupContent(12, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(13);
                    row.AddAttribute(14, "Column", "11");
                    row.AddAttribute(15, "Class", "text-start");
                    row.AddAttribute(16, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(17, Properties.Resources.UploadVideoCompleted);
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(18, "\n            ");

                content.OpenComponent<BlazorStrap.BSRow>(19);
                content.AddAttribute(20, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BlazorStrap.BSCol>(21);
                    row.AddAttribute(22, "Column", "1");
                    row.CloseComponent();
                    row.AddMarkupContent(23, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(24);
                    row.AddAttribute(25, "Column", "11");
                    row.AddAttribute(26, "Class", "text-start");
                    row.AddAttribute(27, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(28, Properties.Resources.UploadVideoShowURL);
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(29, "\n            ");

                // 動画のURLとコピーボタン
                content.OpenComponent<BlazorStrap.BSRow>(30);
                content.AddAttribute(31, "Class", "mt-3");
                content.AddAttribute(32, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BlazorStrap.BSCol>(33);
                    row.AddAttribute(34, "Column", "1");
                    row.CloseComponent();
                    row.AddMarkupContent(35, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(36);
                    row.AddAttribute(37, "Column", "7");
                    row.AddAttribute(38, "Class", "text-start");
                    row.AddAttribute(39, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BlazorStrap.BSLink>(40);
                        col.AddAttribute(41, "style", "cursor:pointer;");
                        // Clicking the displayed URL does not open the text shown. VideoURLLink
                        // opens a /direct address that carries the API key and language instead.
                        col.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VideoURLLink));
                        col.AddAttribute(43, "ChildContent", (RenderFragment)(link =>
                        {
                            // Reads videoURL at render time, so the text reflects whatever
                            // showModal stored before its StateHasChanged call.
                            link.AddContent(44, videoURL);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(45, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(46);
                    row.AddAttribute(47, "Column", "4");
                    row.AddAttribute(48, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BlazorStrap.BSButton>(49);
                        col.AddAttribute(50, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyURL));
                        col.AddAttribute(52, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(53, Properties.Resources.UploadVideoCopyURL);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(54, "\n            ");

                // QRCodeのイメージと保存ボタン
                content.OpenComponent<BlazorStrap.BSRow>(55);
                content.AddAttribute(56, "Class", "text-center");
                content.AddAttribute(57, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BlazorStrap.BSCol>(58);
                    row.AddAttribute(59, "Column", "8");
                    row.AddAttribute(60, "Class", "text-end");
                    row.AddAttribute(61, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(62, "img");
                        // Embeds the image inline as a data URI, so no file or separate request is
                        // needed to display it.
                        col.AddAttribute(63, "src", "data:image/jpg;base64, " + base64QRCode);
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(64, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(65);
                    row.AddAttribute(66, "Column", "4");
                    // The fixed top margin pushes the Save button down beside the image in the
                    // 8-column cell.
                    row.AddAttribute(67, "style", "margin-top: 170px;");
                    row.AddAttribute(68, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BlazorStrap.BSButton>(69);
                        col.AddAttribute(70, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveQRCode));
                        col.AddAttribute(72, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(73, Properties.Resources.UploadVideoSaveQR);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(74, "\n            ");

                // 動画管理ページへのリンク
                content.OpenComponent<BlazorStrap.BSRow>(75);
                content.AddAttribute(76, "Class", "mt-3");
                content.AddAttribute(77, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BlazorStrap.BSCol>(78);
                    row.AddAttribute(79, "Column", "1");
                    row.CloseComponent();
                    row.AddMarkupContent(80, "\n                ");
                    row.OpenComponent<BlazorStrap.BSCol>(81);
                    row.AddAttribute(82, "Column", "11");
                    row.AddAttribute(83, "Class", "text-start");
                    row.AddAttribute(84, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(85, Properties.Resources.UploadVideoManageVideos1);
                        col.AddMarkupContent(86, "\n                    ");
                        col.OpenComponent<BlazorStrap.BSLink>(87);
                        col.AddAttribute(88, "style", "cursor:pointer;");
                        col.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkManageVideo));
                        col.AddAttribute(90, "ChildContent", (RenderFragment)(link =>
                        {
                            link.AddContent(91, Properties.Resources.UploadVideoHere);
                        }));
                        col.CloseComponent();
                        col.AddMarkupContent(92, "\n                    ");
                        col.AddContent(93, Properties.Resources.UploadVideoManageVideos2);
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            // The footer fragment receives the modal instance but does not use it. It only renders
            // the Close button wired to Cancel.
            builder.AddAttribute(94, "Footer", (RenderFragment<BlazorStrap.BSModal>)(modal => footer =>
            {
                footer.OpenComponent<BlazorStrap.BSButton>(95);
                footer.AddAttribute(96, "Class", "popcorn-button");
                footer.AddAttribute(97, "PaddingLeftAndRight", BlazorStrap.Padding.Three);
                footer.AddAttribute(98, "Size", BlazorStrap.Size.Small);
                footer.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                footer.AddAttribute(100, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(101, Properties.Resources.CommonClose);
                }));
                footer.CloseComponent();
            }));
            // Stores the rendered BSModal so code-behind can open and close it.
            builder.AddComponentReferenceCapture(102, value => bsModal = (BlazorStrap.BSModal)value);
            builder.CloseComponent();
            builder.AddMarkupContent(103, "\n");

            builder.OpenComponent<OKDialog>(104);
            // The four OKDialogProps values are bound as parameters each render. Handlers set them
            // and call StateHasChanged before okDialog.Show so the dialog shows the new values.
            builder.AddAttribute(105, "Body", okDialogProps.Body);
            builder.AddAttribute(106, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(107, "Title", okDialogProps.Title);
            builder.AddAttribute(108, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(109, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(110, "\n");

            builder.OpenComponent<ConfirmDialog>(111);
            builder.AddComponentReferenceCapture(112, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(113, "\n");

            builder.OpenComponent<ConfirmDialogYesNo>(114);
            builder.AddComponentReferenceCapture(115, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();
            builder.AddMarkupContent(116, "\n");

            builder.OpenComponent<PleaseWaitDialog>(117);
            builder.AddComponentReferenceCapture(118, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// If the upload temp directory exists it is deleted, then the parent's flag is cleared and
        /// it is refreshed. The HideAsync task is started without being awaited.
        /// </summary>
        private void Cancel()
        {
            if (Directory.Exists(Global.GetUploadTempDirRoot()))
            {
                Global.DeleteUploadTempDir();
            }
            root!.NotOnSession = false;
            root.RefreshState();
            bsModal!.HideAsync();
        }

        public void Dispose() { }

        /// <summary>動画のQRCodeを表示する</summary>
        public void showModal(string guid)
        {
            // Any exception in this block sends control to the catch path. That includes a null
            // from Find when no video has the given guid, because dereferencing video.VideoUrl
            // then throws.
            try
            {
                // QRCodeのイメージを取得
                MyApiRequest request = new MyApiRequest();
                this.QRCode = request.GetVideoQRCodeImage(guid);
                // 動画のオブジェクトを取得
                this.video = request.GetVideos().Find(v => v.Guid == guid);
                // Trim('/') strips leading and trailing slashes from the configured server
                // address. A value ending in "/" joined with a VideoUrl that starts with "/"
                // therefore gets a single slash at the join.
                this.videoURL = Properties.Settings.Default.ServerAddr.Trim('/') + this.video.VideoUrl;

                ImageConverter converter = new ImageConverter();
                // ImageConverter serializes the image to a byte array, which
                // Convert.ToBase64String then turns into text for the img tag.
                byte[] result = (byte[])converter.ConvertTo(this.QRCode!, typeof(byte[]));
                // QRCodeイメージのBase64文字列を取得
                this.base64QRCode = Convert.ToBase64String(result);

                // Re-render before showing, so the modal opens with the new URL and image rather
                // than the previous contents.
                this.StateHasChanged();

                // Not awaited, so showModal returns before the modal has finished opening.
                bsModal!.ShowAsync();
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                // The failure path mirrors Cancel's reset of the parent, except that it leaves the
                // temp directory alone.
                this.root!.NotOnSession = false;
                this.root.RefreshState();
                bsModal!.HideAsync();
                // closeAction is only used when the failure coincides with no active session. It
                // must then be non-null, or the invoke throws inside the catch block.
                if (!Auth.HasActiveSession)
                {
                    closeAction!.Invoke();
                }
            }
        }

        /// <summary>動画のURLをリンクとしてブラウザで開く</summary>
        private void VideoURLLink()
        {
            try
            {
                // The link passes the video path in the query without encoding and appends the
                // current culture name as lang. Any exception from launching the browser is logged
                // and shown in the OK dialog.
                Global.ProcessStart(Properties.Settings.Default.ServerAddr.Trim('/') + "/direct/" + Auth.ApiKey + "?to=" + this.video!.VideoUrl + "&lang=" + App.CIName);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                // Text is not set here, so OKDialog keeps whatever Text value it last had.
                this.okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                this.okDialogProps.Title = Properties.Resources.CommonError;
                this.okDialogProps.Body = Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog!.Show();
            }
        }

        private void LinkManageVideo()
        {
            try
            {
                // Same launch pattern as VideoURLLink, but with the fixed target /admin/videos
                // instead of the video path.
                Global.ProcessStart(Properties.Settings.Default.ServerAddr.Trim('/') + "/direct/" + Auth.ApiKey + "?to=/admin/videos&lang=" + App.CIName);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                this.okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                this.okDialogProps.Title = Properties.Resources.CommonError;
                this.okDialogProps.Body = Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog!.Show();
            }
        }

        /// <summary>動画のURLをクリップボードにコピーする</summary>
        private void CopyURL()
        {
            // Copies the same plain address that the modal displays, not the /direct link that
            // clicking it opens. This uses the WPF clipboard, so it expects to run on a thread
            // that can reach it.
            System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, Properties.Settings.Default.ServerAddr.Trim('/') + this.video!.VideoUrl);
        }

        /// <summary>動画のQRCodeを保存する。</summary>
        private void SaveQRCode()
        {
            // ファイル名を生成
            string fileName = this.video!.Name + ".png";
            // ファイル名が WindowsOS のファイル名の制約を満たしていない場合は置換する
            foreach (char cInvalidChar in Path.GetInvalidFileNameChars())
            {
                // Each character the platform rejects in file names becomes an underscore. On
                // Windows a video named "a:b" gives "a_b.png".
                fileName = fileName.Replace(cInvalidChar, '_');
            }
            // Written inside the dispatcher callback and read afterward on the worker thread.
            // Dispatcher.Invoke is synchronous, so the value is set before the check runs.
            string res = "";
            Global.Log.Info("Start -- 2次元バーコードを保存");
            // The task is neither awaited nor stored, so the click handler returns at once. An
            // exception thrown while saving stays inside the unobserved task.
            Task task = Task.Run(() =>
            {
                // SaveFileDialogはスレッドセーフじゃないので、UIスレッドから呼ぶ
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                    dialog.Filter = "png|*.png";
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    dialog.FileName = fileName;
                    // ShowDialog returns a nullable bool. Only an explicit true (the user pressed
                    // Save) sets res. Cancel or close leaves it empty, which leads to the CANCEL
                    // log entry.
                    if (dialog.ShowDialog() == true)
                    {
                        res = dialog.FileName;
                        // A name typed without the extension, such as "code", becomes "code.png".
                        // The comparison is case-sensitive, so "code.PNG" becomes "code.PNG.png".
                        if (!res.EndsWith(".png"))
                            res += ".png";
                    }
                });
                if (!string.IsNullOrEmpty(res))
                {
                    // The file is written off the UI thread. The image is always encoded as PNG,
                    // matching the forced extension.
                    this.QRCode!.Save(res, System.Drawing.Imaging.ImageFormat.Png);
                    Global.Log.Info("END -- 2次元バーコードを保存");
                }
                else
                {
                    Global.Log.Info("CANCEL -- 2次元バーコードを保存");
                }
            });
        }
    }
}
