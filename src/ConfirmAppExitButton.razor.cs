/*
 * Button code-behind whose ConfirmExit asks JavaScript to run ShowConfirmAppExitDialog; body is a
 * string parameter set by the parent component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ConfirmAppExitButton
    {
        [Parameter]
        public string body { get; set; }

        private async void ConfirmExit()
        {
            await JS.InvokeVoidAsync("ShowConfirmAppExitDialog");
        }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }
    }
}
