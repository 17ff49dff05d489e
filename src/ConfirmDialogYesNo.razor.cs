/*
 * Shows a yes/no confirmation whose body is the caller's ConfirmDialogProps.Body. Show stores the
 * props, waits 300 ms, re-renders so the new body appears, then calls showDialog on the captured
 * dialog element. Yes runs ConfirmedAction and No runs NoAction only when it is set. Both then
 * call closeDialog, so the dialog closes only after the action returns.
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
    public class ConfirmDialogYesNo : ComponentBase
    {
        /// <summary>
        /// Replaced on each Show. The default instance is what renders before the first Show.
        /// </summary>
        public ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        /// <summary>
        /// Filled in by the capture callback during rendering and passed to both JavaScript calls.
        /// </summary>
        private ElementReference commonConfirmDialog;

        [Inject]
        private IJSRuntime JS { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "CommonConfirmDialog");
            builder.AddElementReferenceCapture(2, value => commonConfirmDialog = value);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-body");
            builder.OpenElement(5, "p");
            // The cast to MarkupString inserts Body as HTML rather than encoded text, so any tags
            // in it render as markup.
            builder.AddContent(6, (MarkupString)confirmDialogProps.Body);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(7, "\n    ");

            builder.OpenElement(8, "footer");
            builder.AddAttribute(9, "class", "modal-footer");

            // Yesボタン
            builder.OpenComponent<BSButton>(10);
            builder.AddAttribute(11, "Class", "popcorn-button");
            builder.AddAttribute(12, "PaddingLeftAndRight", Padding.Three);
            builder.AddAttribute(13, "Size", Size.Small);
            // The lowercase onclick key is passed to BSButton as an attribute, and its value is an
            // EventCallback bound to this component.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YES));
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(16, Resources.Yes)));
            builder.CloseComponent();

            builder.AddMarkupContent(17, "\n        ");

            // Noボタン
            builder.OpenComponent<BSButton>(18);
            builder.AddAttribute(19, "Color", BSColor.Secondary);
            builder.AddAttribute(20, "Size", Size.Small);
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, No));
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(23, Resources.No)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Yesボタン押下時の共通処理
        private async void YES()
        {
            // 処理実行
            confirmDialogProps.ConfirmedAction();

            // 処理実行後にダイアログを閉じる
            await JS.InvokeVoidAsync("closeDialog", commonConfirmDialog);
        }

        // Noボタン押下時の共通処理
        private async void No()
        {
            // NOボタンの処理が設定されていたら処理
            if(confirmDialogProps.NoAction != null)
            {
                // When NoAction is null, the No button only closes the dialog. If the action
                // throws, the close call below is never reached.
                confirmDialogProps.NoAction();
            }

            // 処理実行後にダイアログを閉じる
            await JS.InvokeVoidAsync("closeDialog", commonConfirmDialog);
        }

        public async void Show(ConfirmDialogProps _confirmDialogProps)
        {
            confirmDialogProps = _confirmDialogProps;

            // This delay runs before StateHasChanged, so the body shown is the one from the props
            // stored just above.
            await Task.Delay(300);

            StateHasChanged();

            // Because Show is async void, an exception here is not returned to the caller.
            await JS.InvokeVoidAsync("showDialog", commonConfirmDialog);
        }
    }
}
