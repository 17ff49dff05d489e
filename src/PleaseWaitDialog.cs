/*
 * A Blazor component wraps an HTML dialog element that tells the user to wait, optionally with a
 * cancel button. It is opened and closed through JavaScript functions that receive the captured
 * element reference. ShowAsync and Show set the shown flag, and CloseAsync clears it. Because
 * ShowAsync waits before opening and then checks that flag, a close issued during the wait keeps
 * the dialog from ever appearing. SetBody swaps the message and re-renders while the dialog stays
 * open.
 */
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Properties;

namespace POPCORN
{
    public class PleaseWaitDialog : ComponentBase
    {
        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Rendered as raw HTML through MarkupString, so callers pass markup, not plain text; an
        /// empty or whitespace-only body shows the standard wait text.
        /// </summary>
        public string body { get; set; } = null!;
        public Action CancelAction { get; set; } = null!;
        private bool Cancelable { get; set; }
        /// <summary>
        /// Set only by CancelAsync and reset by ShowAsync; work started through ShowDialogAsync
        /// polls it to know when to stop.
        /// </summary>
        public bool Canceled { get; set; }
        private bool IsGoogleTranslate { get; set; }
        public ElementReference pleaseWaitDialog { get; set; }
        /// <summary>
        /// Records whether the dialog is meant to be open, independent of the DOM state; ShowAsync
        /// reads it after its delay.
        /// </summary>
        public bool shown { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "pleaseWaitDialog");
            builder.AddElementReferenceCapture(2, value => pleaseWaitDialog = value);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-body p-3");
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "m-2 text-center");
            builder.AddAttribute(7, "style", "overflow-wrap: break-word;min-width:450px;max-width:550px");
            builder.AddContent(8, new MarkupString(string.IsNullOrWhiteSpace(body) ? Resources.CommonWait : body));
            builder.CloseElement();
            if (IsGoogleTranslate)
            {
                builder.AddMarkupContent(9, "<p class=\"text-end\"><img src=\"/images/greyscale-regular.png\"></p>");
            }
            builder.CloseElement();

            // The progress bar and cancel footer appear only when ShowAsync received a cancel
            // action.
            if (Cancelable)
            {
                builder.AddMarkupContent(10, "<div class=\"progress-bar\"><div class=\"progress-bar-value\"></div></div>\n        ");
                builder.OpenElement(11, "fieldset");
                // Disabling the fieldset after a cancel keeps the button from being pressed again
                // while the job winds down.
                builder.AddAttribute(12, "disabled", Canceled);
                builder.OpenElement(13, "footer");
                builder.AddAttribute(14, "class", "modal-footer");
                builder.AddAttribute(15, "style", "border-top: none");
                builder.OpenComponent<BSButton>(16);
                builder.AddAttribute(17, "Color", BSColor.Secondary);
                builder.AddAttribute(18, "Size", Size.Small);
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, Resources.CommonCancel)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Swaps the text to the in-progress message and sets Canceled before calling the caller's
        /// cancel action, then closes the dialog without waiting for the job to end.
        /// </summary>
        private async void CancelAsync()
        {
            body = Resources.ProgressExe + "...";
            Canceled = true;
            CancelAction.Invoke();
            await JS.InvokeVoidAsync("closeIfShown", pleaseWaitDialog);
            shown = false;
        }

        public async Task CloseAsync()
        {
            await JS.InvokeVoidAsync("closeIfShown", pleaseWaitDialog);
            shown = false;
        }

        public void SetBody(string _body, bool IsGoogle = false)
        {
            body = _body;
            IsGoogleTranslate = IsGoogle;
            StateHasChanged();
        }

        public async Task ShowAsync(Action? cancelAction = null)
        {
            shown = true;
            Cancelable = cancelAction != null;
            Canceled = false;
            // When no action is given this stores null, but Cancelable is then false, so the
            // cancel button never renders and CancelAction is never invoked.
            CancelAction = cancelAction!;

            // Jobs that call CloseAsync within these 300 ms never show the dialog: shown is
            // already false here and the method returns before the JavaScript call.
            await Task.Delay(300);
            if (!shown)
            {
                return;
            }
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", pleaseWaitDialog);
        }

        /// <summary>
        /// Share of the job done, in percent; a job sets 0 when it starts.
        /// </summary>
        public int Percentage { get; set; }

        /// <summary>
        /// Opens the dialog as it stands, keeping the body and the cancel button a ShowAsync of
        /// the running job has set.
        /// </summary>
        public async Task Show()
        {
            shown = true;
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", pleaseWaitDialog);
        }

        /// <summary>
        /// Closes the dialog; callers on the UI thread or in a cancel action don't wait for it.
        /// </summary>
        public async void HideDialogs()
        {
            await CloseAsync();
        }

        /// <summary>
        /// Shows the dialog with a cancel button and runs the work while it is open. The work
        /// watches Canceled and closes the dialog itself; the result is default(T).
        /// </summary>
        public async Task<T> ShowDialogAsync<T>(Func<Task> work)
        {
            // The empty action only makes the cancel button render; pressing it sets Canceled and
            // closes the dialog, and the work must notice that itself.
            await ShowAsync(() => { });
            await work();
            return default;
        }
    }
}
