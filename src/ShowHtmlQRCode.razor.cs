/*
 * Renders a large modal that shows one HTML slide's URL and its QR code image, with actions to
 * open the URL in a browser, copy it, save the QR image as PNG and open the slide management page.
 * Callers open it through showModal with a slide guid. That method fetches the QR image and slide
 * list from MyApiRequest, turns the image into base64 for an img data URI, then re-renders and
 * shows the modal. The handlers rely on component references captured during rendering, so they
 * only work after the first render. Closing clears the upload temp directory and resets the root's
 * session flag.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using DataFormats = System.Windows.DataFormats;
using System.Threading.Tasks;

namespace POPCORN
{
    public class ShowHtmlQRCode : ComponentBase, IDisposable
    {
        [Parameter] public Root root { get; set; }
        [Parameter] public Action closeAction { get; set; }

        private HtmlSlide htmlSlide { get; set; }
        private System.Drawing.Image QRCode { get; set; }
        private string base64QRCode { get; set; }
        /// <summary>
        /// Backed by _slideURL, which starts as "", so the link text and the clipboard get an empty
        /// string rather than null before showModal has run.
        /// </summary>
        private string slideURL { get => _slideURL; set => _slideURL = value; }
        private string _slideURL { get; set; } = "";


        private OKDialog okDialog { get; set; }
        /// <summary>
        /// The error handlers change these props, and BuildRenderTree passes them to OKDialog as
        /// attributes, so a render must happen before OKDialog shows new text.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        private BSModal bsModal { get; set; }

        private ConfirmDialog confirmDialog { get; set; }
        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private ResourceService ResourceService { get; set; }

        /// <summary>
        /// Always renders the main modal plus four dialog components. Their reference captures fill
        /// the private fields only after rendering, so bsModal and okDialog stay null until the
        /// first render completes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Content", (RenderFragment)RenderModalContent);
            // Footer expects a RenderFragment<BSModal>. The lambda ignores the modal argument and
            // always returns RenderModalFooter.
            builder.AddAttribute(7, "Footer", (RenderFragment<BSModal>)(modal => RenderModalFooter));
            builder.AddComponentReferenceCapture(8, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(9);
            // These are read from okDialogProps on every render, which is why the error handlers
            // call StateHasChanged before okDialog.Show.
            builder.AddAttribute(10, "Body", okDialogProps.Body);
            builder.AddAttribute(11, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(12, "Title", okDialogProps.Title);
            builder.AddAttribute(13, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(14, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialog>(15);
            builder.AddComponentReferenceCapture(16, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(17);
            builder.AddComponentReferenceCapture(18, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(19);
            builder.AddComponentReferenceCapture(20, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds four rows: two indented text rows, the URL row with a copy button, the QR image
        /// row with a save button, and a row with the management link. Sequence numbers restart at
        /// 0 inside each nested fragment because every fragment gets its own builder.
        /// </summary>
        private void RenderModalContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");

            builder.OpenComponent<BSRow>(1);
            builder.AddAttribute(2, "ChildContent", IndentedRow(text => text.AddContent(0, Properties.Resources.UploadHtmlCompleted)));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(3);
            builder.AddAttribute(4, "ChildContent", IndentedRow(text => text.AddContent(0, Properties.Resources.UploadHtmlShowURL)));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(5);
            builder.AddAttribute(6, "Class", "mt-3");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(0);
                row.AddAttribute(1, "Column", "1");
                row.CloseComponent();
                row.OpenComponent<BSCol>(2);
                row.AddAttribute(3, "Column", "7");
                row.AddAttribute(4, "Class", "text-start");
                // The clickable text is the slide URL itself. Clicking it runs SlideURLLink, which
                // opens the URL through the server's redirect endpoint.
                row.AddAttribute(5, "ChildContent", (RenderFragment)(col => col.AddContent(0, Link(SlideURLLink, slideURL))));
                row.CloseComponent();
                row.OpenComponent<BSCol>(6);
                row.AddAttribute(7, "Column", "4");
                row.AddAttribute(8, "ChildContent", OutlinedButton(CopyURL, Properties.Resources.UploadVideoCopyURL));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(8);
            builder.AddAttribute(9, "Class", "text-center");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(0);
                row.AddAttribute(1, "Column", "8");
                row.AddAttribute(2, "Class", "text-end");
                row.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenElement(0, "img");
                    // base64QRCode is null until showModal runs, so the src is then only the data
                    // URI prefix.
                    col.AddAttribute(1, "src", "data:image/jpg;base64, " + base64QRCode);
                    col.CloseElement();
                }));
                row.CloseComponent();
                row.OpenComponent<BSCol>(4);
                row.AddAttribute(5, "Column", "4");
                // The fixed top margin lowers the save button so it sits beside the QR image.
                row.AddAttribute(6, "style", "margin-top: 170px;");
                row.AddAttribute(7, "ChildContent", OutlinedButton(SaveQRCode, Properties.Resources.UploadVideoSaveQR));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(11);
            builder.AddAttribute(12, "Class", "mt-3");
            builder.AddAttribute(13, "ChildContent", IndentedRow(text =>
            {
                text.AddContent(0, Properties.Resources.UploadHtmlManageSlides1);
                text.AddMarkupContent(1, "\n");
                text.AddContent(2, Link(LinkManageSlide, Properties.Resources.UploadVideoHere));
                text.AddMarkupContent(3, "\n");
                text.AddContent(4, Properties.Resources.UploadHtmlManageSlides2);
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Has a single Close button, wired to Cancel.
        /// </summary>
        private void RenderModalFooter(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSButton>(0);
            builder.AddAttribute(1, "Class", "popcorn-button");
            builder.AddAttribute(2, "PaddingLeftAndRight", BlazorStrap.Padding.Three);
            builder.AddAttribute(3, "Size", BlazorStrap.Size.Small);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, Properties.Resources.CommonClose)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out a 1-column empty spacer and an 11-column left-aligned cell with the given
        /// content, filling the 12-column grid.
        /// </summary>
        private static RenderFragment IndentedRow(RenderFragment content) => row =>
        {
            row.OpenComponent<BSCol>(0);
            row.AddAttribute(1, "Column", "1");
            row.CloseComponent();
            row.OpenComponent<BSCol>(2);
            row.AddAttribute(3, "Column", "11");
            row.AddAttribute(4, "Class", "text-start");
            row.AddAttribute(5, "ChildContent", content);
            row.CloseComponent();
        };

        /// <summary>
        /// Wraps the Action in an EventCallback with this component as receiver, so Blazor
        /// re-renders the component after each click.
        /// </summary>
        private RenderFragment Link(Action onClick, string text) => builder =>
        {
            builder.OpenComponent<BSLink>(0);
            builder.AddAttribute(1, "style", "cursor:pointer;");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        };

        private RenderFragment OutlinedButton(Action onClick, string text) => builder =>
        {
            builder.OpenComponent<BSButton>(0);
            builder.AddAttribute(1, "Class", "popcorn-button-outlined btn-sm");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        };

        /// <summary>
        /// Deletes the upload temp directory only when it exists, then resets the root's session
        /// flag and refreshes it before hiding. HideAsync is not awaited, so the method returns
        /// before the modal has finished closing.
        /// </summary>
        private void Cancel()
        {
            if (Directory.Exists(Global.GetUploadTempDirRoot())) { Global.DeleteUploadTempDir(); }
            root.NotOnSession = false;
            root.RefreshState();
            bsModal.HideAsync();
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Loads the QR image and the matching slide for guid, prepares the base64 image, then
        /// shows the modal. Any exception, including a failed API call, leads to logging, resetting
        /// the root state and hiding the modal.
        /// </summary>
        public void showModal(string guid)
        {
            try
            {
                var api = new MyApiRequest();
                QRCode = api.GetHtmlSlideQRCodeImage(guid);
                // Find returns null when no slide has this guid. Reading Url on the next line then
                // throws, and the catch block handles it like any other failure.
                htmlSlide = api.GetHtmlSlides().Find(s => s.Guid == guid);
                slideURL = htmlSlide.Url;

                var c = new System.Drawing.ImageConverter();
                // ImageConverter turns the Image into a byte array, and that array is then
                // base64-encoded for the data URI.
                var b =(byte[])c.ConvertTo(QRCode, typeof(byte[]));
                base64QRCode = Convert.ToBase64String(b);

                // Re-renders first so the modal opens with the new URL and image rather than the
                // previous ones.
                StateHasChanged();
                bsModal.ShowAsync();
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                root.NotOnSession = false;
                root.RefreshState();
                bsModal.HideAsync();
                // closeAction runs only when the failure left no active session. Otherwise only
                // the modal is hidden.
                if (!Auth.HasActiveSession)
                {
                    closeAction.Invoke();
                }
            }
        }

        private void SlideURLLink()
        {
            try
            {
                Global.ProcessStart(
                    Properties.Settings.Default.ServerAddr.Trim('/')
                    + "/direct/" + Auth.ApiKey + "?to=" + htmlSlide.Url
                );
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                // Fills the shared OK dialog props with a warning, then renders so the dialog gets
                // them, and only then shows it.
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }

        }

        private void LinkManageSlide()
        {
            try
            {
                // Uses the same redirect form as SlideURLLink, but points to the admin slide page
                // and adds the app's culture name as the lang parameter.
                Global.ProcessStart(
                    Properties.Settings.Default.ServerAddr.Trim('/')
                    + "/direct/" + Auth.ApiKey + "?to=/admin/html_slides&lang=" + App.CIName
                );
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }

        }

        /// <summary>
        /// Puts the URL on the clipboard as plain text. Before showModal this is the empty initial
        /// value.
        /// </summary>
        private void CopyURL()
        {
            Clipboard.SetData(DataFormats.Text, slideURL);
        }

        private void SaveQRCode()
        {
            // Each character that is invalid in a file name is replaced with '_'; for example, a
            // slide named "A/B" gives "A_B.png".
            string filename = $"{htmlSlide.Name}.png";
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c, '_');
            }

            var submitFile = "";
            Global.Log.Info("Start -- 2次元バーコードを保存");

            // The task runs off the calling thread. Dispatcher.Invoke shows the save dialog on the
            // WPF UI thread and blocks the task until the dialog closes, so submitFile is set
            // before the check below. SaveQRCode itself returns at once without waiting for the
            // save.
            Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "png|*.png",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        FileName = filename,
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        submitFile = dialog.FileName;
                        // Adds the extension when the chosen name lacks it; for example, "qr"
                        // becomes "qr.png".
                        if (!submitFile.EndsWith(".png")) { submitFile += ".png"; }
                    }
                });

                // submitFile stays "" when the dialog is cancelled, so nothing is written and only
                // the cancel entry is logged.
                if (!string.IsNullOrEmpty(submitFile))
                {
                    // Saves the Image held from showModal as PNG, whatever format the data URI
                    // label shows.
                    QRCode.Save(submitFile, System.Drawing.Imaging.ImageFormat.Png);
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
