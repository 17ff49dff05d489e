/*
 * Renders a dialog whose body is built from resource strings, with three buttons: open the install
 * page and quit, quit, or go back. Show stores the given props, waits 300 ms, asks for a re-render
 * and then calls the JavaScript function showDialog on the captured dialog element. The go-back
 * button calls closeDialog on that same element. Both JavaScript calls need the element reference,
 * which is only filled in once the component has rendered.
 */
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Properties;

namespace POPCORN
{
    public class ConfirmDialogPopcorn2 : ComponentBase
    {
        /// <summary>
        /// Holds the props that Show last received. It starts as a new instance, so it is never
        /// null before the first Show. The render below does not read it.
        /// </summary>
        public ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// Written by the capture callback on every render. Before the first render it is a default
        /// reference, so the JavaScript calls have nothing real to act on.
        /// </summary>
        private ElementReference commonConfirmDialog;

        [Inject]
        private IJSRuntime JS { get; set; }

        /// <summary>
        /// The sequence numbers are fixed literals so that Blazor's diff can match frames between
        /// renders. Each ChildContent lambda numbers its own fragment separately.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "CommonConfirmDialog");
            builder.AddElementReferenceCapture(2, value => commonConfirmDialog = value);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-body");
            // Replace is ordinal and case-sensitive, and it swaps every "File" for the shortcut
            // text. For example, "File not found" would become the shortcut text followed by " not
            // found".
            builder.AddContent(5, Resources.CommonNotFound.Replace("File", Resources.CommonShortcut));
            builder.AddMarkupContent(6, "<br><br>\n        ");
            builder.AddContent(7, Resources.InstallError);
            builder.AddMarkupContent(8, " <br>\n        ");
            builder.AddContent(9, Resources.InstallError2);
            builder.CloseElement();

            builder.AddMarkupContent(10, "\n    ");

            builder.OpenElement(11, "footer");
            builder.AddAttribute(12, "class", "modal-footer");

            // インストールページボタン
            builder.OpenComponent<BSButton>(13);
            builder.AddAttribute(14, "Class", "popcorn-button");
            builder.AddAttribute(15, "PaddingLeftAndRight", Padding.Three);
            builder.AddAttribute(16, "Size", Size.Small);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectToServer));
            // The fragment's sequence 19 belongs to the button's own child content, not to this
            // builder.
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(19, Resources.ToInstallPage)));
            builder.CloseComponent();

            builder.AddMarkupContent(20, "\n        ");

            // アプリ終了ボタン
            builder.OpenComponent<BSButton>(21);
            builder.AddAttribute(22, "Color", BSColor.Secondary);
            builder.AddAttribute(23, "Size", Size.Small);
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AppExit));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(26, Resources.ApplicationExit)));
            builder.CloseComponent();

            builder.AddMarkupContent(27, "\n        ");

            // 戻るボタン
            builder.OpenComponent<BSButton>(28);
            builder.AddAttribute(29, "Color", BSColor.Secondary);
            builder.AddAttribute(30, "Size", Size.Small);
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(33, Resources.GoBack)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        // インストールページボタン押下時の処理
        private void ConnectToServer()
        {
            // The page is launched before the exit call, because nothing after Global.AppExit can
            // be relied on to run.
            Global.ProcessStart("https://www.vendor.example/MaMae/");
            Global.AppExit();
        }

        // アプリ終了ボタン押下時の処理
        private void AppExit()
        {
            Global.AppExit();
        }

        // 戻るボタン押下時の処理
        private async void Cancel()
        {
            // ダイアログを閉じる
            await JS.InvokeVoidAsync("closeDialog", commonConfirmDialog);
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it. Control returns to the caller
        /// at the delay, before the dialog opens.
        /// </summary>
        public async void Show(ConfirmDialogProps _confirmDialogProps)
        {
            confirmDialogProps = _confirmDialogProps;

            // The props are already stored, so the re-render that follows uses them.
            await Task.Delay(300);

            StateHasChanged();

            // This runs after StateHasChanged, so the reference captured by the last render is the
            // one passed to showDialog.
            await JS.InvokeVoidAsync("showDialog", commonConfirmDialog);
        }
    }
}
