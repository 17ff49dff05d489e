using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ConfirmDialog
    {
        [Inject]
        private IJSRuntime JS { set; get; }

        /// <summary>
        /// Element handed to the script functions that open and close the dialog.
        /// </summary>
        private ElementReference commonConfirmDialog;
        public ConfirmDialogProps confirmDialogProps { set; get; } = new ConfirmDialogProps();

        private async void OK()
        {
            // Runs the caller's action before the dialog is closed.
            confirmDialogProps.ConfirmedAction();
            await JS.InvokeVoidAsync("closeDialog", commonConfirmDialog);
        }

        private async void Cancel()
        {
            // Closes without calling any action from the props.
            await JS.InvokeVoidAsync("closeDialog", commonConfirmDialog);
        }

        /// <summary>
        /// Swaps in the caller's props, waits 300 ms, re-renders, then opens the dialog through
        /// script.
        /// </summary>
        public async void Show(ConfirmDialogProps _confirmDialogProps)
        {
            confirmDialogProps = _confirmDialogProps;

            await Task.Delay(300);
            // Show is called from outside the component's own events, so the new props only render
            // after an explicit StateHasChanged.
            StateHasChanged();
            await JS.InvokeVoidAsync("showDialog", commonConfirmDialog);
        }
    }

    public class ConfirmDialogProps
    {
        public string Body { set; get; } = "";
        public Action ConfirmedAction { set; get; }
        public Action NoAction { set; get; }
        public bool IsGoogleTranslate { set; get; }
    }
}
