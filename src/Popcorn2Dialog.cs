/*
 * A Blazor dialog tells the user that login failed because of the license, and offers three exits.
 * One opens the install page and quits the app, one launches MaMae and quits, and one just closes
 * the dialog. Opening and closing go through JavaScript helpers that receive the captured dialog
 * element. When no MaMae.exe can be found under the local Apps folder, a nested
 * ConfirmDialogPopcorn2 asks whether to go to the install page instead. With nullable checks off
 * for the file, injected and captured references carry no null-forgiving initializers.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Properties;

namespace POPCORN
{
    public class Popcorn2Dialog : ComponentBase
    {
        [Inject]
        private IJSRuntime JS { get; set; }

        private ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree, so it exists only after
        /// the first render; OpenMaMae depends on that.
        /// </summary>
        private ConfirmDialogPopcorn2 confirmDialogPopcorn2 { get; set; }

        /// <summary>
        /// Captured during rendering and passed to the showDialog and closeDialog JavaScript
        /// helpers.
        /// </summary>
        private ElementReference commonPopcorn2Dialog;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "Popcorn2Dialog");
            builder.AddElementReferenceCapture(2, value => commonPopcorn2Dialog = value);

            builder.OpenElement(3, "h3");
            builder.AddAttribute(4, "class", "modal-header");
            builder.AddAttribute(5, "style", "justify-content:normal;");
            builder.AddContent(6, Resources.CannotLogin);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n    ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-body");
            builder.AddContent(10, Resources.ErrorPopcornLicense);
            builder.AddMarkupContent(11, "<br><br>\n        ");
            builder.AddContent(12, Resources.ErrorPopcornLicense2);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n    ");

            builder.OpenElement(14, "footer");
            builder.AddAttribute(15, "class", "modal-footer");

            builder.OpenComponent<BSButton>(16);
            builder.AddAttribute(17, "Class", "popcorn-button");
            builder.AddAttribute(18, "PaddingLeftAndRight", Padding.Standard);
            builder.AddAttribute(19, "Size", Size.Small);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectToServer));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, Resources.ToInstallPage)));
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\n        ");

            builder.OpenComponent<BSButton>(24);
            builder.AddAttribute(25, "Class", "popcorn-button");
            builder.AddAttribute(26, "PaddingLeftAndRight", Padding.Standard);
            builder.AddAttribute(27, "Size", Size.Small);
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMaMae));
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(30, Resources.ExecuteMaMae)));
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n        ");

            builder.OpenComponent<BSButton>(32);
            builder.AddAttribute(33, "Color", BSColor.Secondary);
            builder.AddAttribute(34, "Size", Size.Small);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(content => content.AddContent(37, Resources.GoBack)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");

            // The nested confirm dialog is rendered alongside this one so OpenMaMae can show it
            // without another render.
            builder.OpenComponent<ConfirmDialogPopcorn2>(39);
            builder.AddComponentReferenceCapture(40, value => confirmDialogPopcorn2 = (ConfirmDialogPopcorn2)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens the install page through Global.ProcessStart and then ends the application, so
        /// nothing after this call on the dialog matters.
        /// </summary>
        private void ConnectToServer()
        {
            Global.ProcessStart("https://www.vendor.example/MaMae/");
            Global.AppExit();
        }

        /// <summary>
        /// Treats MaMae as installed only if MaMae.exe exists somewhere under
        /// LocalApplicationData\Apps; otherwise it offers the install page. When MaMae is found, it
        /// starts the application link through the shell and ends the app.
        /// </summary>
        private void OpenMaMae()
        {
            var AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps");
            if (!Directory.Exists(AppDir))
            {
                // The Apps folder is missing: confirming goes to the install page, and declining
                // closes this dialog as well.
                confirmDialogPopcorn2.Show(new ConfirmDialogProps
                {
                    ConfirmedAction = () => ConnectToServer(),
                    NoAction = () => JS.InvokeVoidAsync("closeDialog", commonPopcorn2Dialog),
                });
                return;
            }
            // Searches every subfolder; the found path is only counted, never run, because MaMae
            // is launched through its web link below.
            var MaMae = Directory.GetFiles(AppDir, "MaMae.exe", SearchOption.AllDirectories);
            if (MaMae.Count() == 0)
            {
                // The folder exists but holds no MaMae.exe at any depth; the same choice is
                // offered as for a missing folder.
                confirmDialogPopcorn2.Show(new ConfirmDialogProps
                {
                    ConfirmedAction = () => ConnectToServer(),
                    NoAction = () => JS.InvokeVoidAsync("closeDialog", commonPopcorn2Dialog),
                });
                return;
            }
            // UseShellExecute hands the browser executable and the link to the Windows shell, with
            // a hidden window style requested.
            var startInfo = new ProcessStartInfo
            {
                FileName = "msedge.exe",
                Arguments = "https://www.vendor.example/MaMae/MaMae.application",
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true,
            };
            Process.Start(startInfo);
            // The app exits right after starting the process; it does not wait for MaMae to start
            // or check that it did.
            Global.AppExit();
        }

        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeDialog", commonPopcorn2Dialog);
        }

        /// <summary>
        /// Fire-and-forget: callers cannot await it, and the dialog opens about 300 ms after the
        /// call returns, after a re-render.
        /// </summary>
        public async void ShowAsync()
        {
            await Task.Delay(300);
            StateHasChanged();
            await JS.InvokeVoidAsync("showDialog", commonPopcorn2Dialog);
        }
    }
}
#nullable restore
