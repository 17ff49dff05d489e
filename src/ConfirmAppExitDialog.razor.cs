/*
 * Exit-confirmation dialog that opens itself when WindowStateService reports a change with Value
 * true. OnInitialized subscribes to PropertyChanged and Dispose unsubscribes the same handler.
 * When the handler sees Value true, it calls UnSetAppClosingEvent and then asks JavaScript to show
 * the dialog. Exit logs out any active session and then calls Global.AppExit, while Cancel only
 * closes the dialog element through JavaScript.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ConfirmAppExitDialog
    {
        public bool _confirmCloseWithoutSavePowerPoint = false;

        public bool ConfirmCloseWithoutSavePowerPoint
        {
            get { return _confirmCloseWithoutSavePowerPoint; }
            // The setter rerenders the component so markup that reads this flag updates at once.
            set { _confirmCloseWithoutSavePowerPoint = value; StateHasChanged();}
        }

        private async void ConfirmExit()
        {
            await JS.InvokeVoidAsync("ShowConfirmAppExitDialog");

        }

        /// <summary>
        /// The session is ended only once the user has chosen to exit; Cancel keeps it.
        /// </summary>
        private void Exit()
        {
            if (Auth.HasActiveSession)
            {
                try
                {
                    // A logout failure is ignored so the program still exits.
                    Auth.Logout();
                }
                catch { }
            }
            Global.AppExit();
        }

        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeDialog", confirmExitDialogElement);
        }

        /// <summary>
        /// Filled in by the framework after rendering and handed to JavaScript so closeDialog knows
        /// which element to close.
        /// </summary>
        ElementReference confirmExitDialogElement;

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private WindowStateService WindowStateService { get; set; }

        public void Dispose()
        {
            WindowStateService.PropertyChanged -= WindowStateServiceChanged;
        }

        protected override void OnInitialized()
        {
            WindowStateService.PropertyChanged += WindowStateServiceChanged;
            base.OnInitialized();
        }

        private void WindowStateServiceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes that leave Value false are ignored, so the dialog opens only for a true
            // Value.
            if (WindowStateService.Value)
            {
                WindowStateService.UnSetAppClosingEvent();
                ConfirmExit();
                StateHasChanged();
            }
        }

    }
}
