/*
 * Shows a modal confirmation built on an HTML dialog element, where the user picks a target
 * character count before the supplied text is summarized. A caller first invokes ShowAsync, which
 * records the input length, loads the saved default count and the usage figures from Auth,
 * re-renders, and opens the dialog through JavaScript. The number input writes into textCount,
 * whose setter re-renders on each change. The Summarize button passes inputText and the chosen
 * count to summarizeAction and then closes the dialog; Cancel only closes it.
 */
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    public class ConfirmSummarizeDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// Stays null until ShowAsync runs; while it is null, infoString1 renders an empty usage
        /// line.
        /// </summary>
        public AppInfoResponse appInfo;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "confirmSummarizeDialog");
            builder.AddAttribute(2, "style", "width: 75%;");
            // Captures the rendered dialog element; ShowAsync, Summarize and Cancel pass this
            // reference to JavaScript, so they rely on the component having rendered at least
            // once.
            builder.AddElementReferenceCapture(3, value => confirmSummarizeDialog = value);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-body p-3");

            builder.OpenComponent<BSRow>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<BSCol>(8);
                rowBuilder.AddAttribute(9, "Column", "12");
                rowBuilder.AddAttribute(10, "Class", "text-end menu-color");
                rowBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    // Top-right usage line computed by infoString1 from the month and the AI
                    // character figures.
                    colBuilder.AddContent(12, infoString1);
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\n        ");

            builder.OpenComponent<BSRow>(14);
            builder.AddAttribute(15, "Align", Align.End);
            builder.AddAttribute(16, "PaddingLeftAndRight", Padding.Row1);
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<BSCol>(18);
                rowBuilder.AddAttribute(19, "Column", "3");
                rowBuilder.AddAttribute(20, "Class", "text-end col-auto");
                rowBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.AddContent(22, Properties.Resources.SummarizeTextCharCount);
                    colBuilder.AddContent(23, ":");
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(24, "\n            ");

                rowBuilder.OpenComponent<BSCol>(25);
                rowBuilder.AddAttribute(26, "Column", "3");
                rowBuilder.AddAttribute(27, "Class", "col-auto");
                rowBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<BSInput<int>>(29);
                    colBuilder.AddAttribute(30, "InputType", InputType.Number);
                    colBuilder.AddAttribute(31, "Size", Size.Small);
                    colBuilder.AddAttribute(32, "Class", "text-end");
                    // These go to the browser input as plain attributes; they limit the spinner
                    // and the form validation, but nothing here clamps the bound textCount value.
                    colBuilder.AddAttribute(33, "min", "10");
                    colBuilder.AddAttribute(34, "max", "99999");
                    colBuilder.AddAttribute(35, "Value", textCount);
                    // Routes edits through the textCount setter, so each change also calls
                    // StateHasChanged.
                    colBuilder.AddAttribute(36, "ValueChanged", EventCallback.Factory.Create<int>(this, value => textCount = value));
                    colBuilder.AddAttribute(37, "ValueExpression", (System.Linq.Expressions.Expression<Func<int>>)(() => textCount));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(38, "\n            ");

                rowBuilder.OpenComponent<BSCol>(39);
                rowBuilder.AddAttribute(40, "Column", "6");
                rowBuilder.AddAttribute(41, "Class", "text-end col-auto");
                rowBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.AddContent(43, "(");
                    colBuilder.AddContent(44, Properties.Resources.SummarizeTextInputCharCount);
                    colBuilder.AddMarkupContent(45, ":\n                ");
                    // Substitutes the raw length for the XX placeholder, without grouping: a
                    // 1234-character input shows "1234", unlike the "#,0" format used in
                    // infoString1.
                    colBuilder.AddContent(46, Properties.Resources.SummarizeTextCount.Replace("XX", inputTextCount.ToString()));
                    colBuilder.AddMarkupContent(47, ")\n            ");
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n    ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "modal-footer");
            builder.OpenElement(51, "fieldset");
            // When disableInputs is true, the fieldset disables both buttons inside it at once.
            builder.AddAttribute(52, "disabled", disableInputs);
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "row justify-content-end");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "col-auto");
            builder.OpenComponent<BSButton>(57);
            builder.AddAttribute(58, "Class", "btn-sm");
            builder.AddAttribute(59, "PaddingLeftAndRight", Padding.Row4);
            builder.AddAttribute(60, "Color", BSColor.Primary);
            // Wires the primary button to Summarize, which hands the text and count to the parent.
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Summarize));
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(63, Properties.Resources.SummarizeTextSummarize);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                ");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "col-auto");
            builder.OpenComponent<BSButton>(67);
            builder.AddAttribute(68, "Class", "btn-sm");
            builder.AddAttribute(69, "Color", BSColor.Secondary);
            builder.AddAttribute(70, "PaddingLeftAndRight", Padding.Row2);
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(73, Properties.Resources.CommonCancel);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private bool disableInputs { get; set; }
        private OKDialog okDialog { get; set; }
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private BlazorStrap.BSModal bsModal { get; set; }
        [Parameter]
        public Root root { get; set; }
        [Parameter]
        public Action<string, int> summarizeAction { get; set; }

        [Parameter]
        public string inputText { get; set; }

        public int inputTextCount { get; set; }
        /// <summary>
        /// The month fills XX as two digits, so March gives "03". Pay-per-use or unlimited users
        /// see the characters used so far. Everyone else sees the remaining quota, AiTextCharMax
        /// minus AiTextCharUsed: a max of 100000 and 25000 used gives "75,000", with the separator
        /// taken from the current culture. A used count above the max yields a negative figure.
        /// </summary>
        public string infoString1
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                else if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                {
                    return Properties.Resources.AITextUsedChar.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                }
                else
                {
                    return Properties.Resources.AITextCharLimit.Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
                }
            }
        }
        private int _textCount { get; set; }
        /// <summary>
        /// Wraps _textCount so that both the input binding and ShowAsync trigger a re-render when
        /// they assign it.
        /// </summary>
        private int textCount
        {
            get
            {
                return _textCount;
            }
            set
            {
                _textCount = value;
                StateHasChanged();
            }
        }

        public ElementReference confirmSummarizeDialog { get; set; }

        public async Task ShowAsync()
        {
            // inputText must be set before this call; a null parameter throws here, before the
            // dialog opens.
            inputTextCount = inputText.Length;
            // Each opening resets the count to the stored default and discards any value typed
            // during an earlier opening.
            textCount = POPCORN.Properties.Settings.Default.SummarizeTextCount;
            // Fetches fresh usage figures on every opening, so infoString1 reflects the current
            // quota.
            appInfo = Auth.GetAppInfo();
            // Renders the new values before the dialog becomes visible, so the old count and usage
            // never flash on screen.
            StateHasChanged();
            // Opens the element through the page's showIfClosed JavaScript function, passing the
            // captured reference.
            await JS.InvokeVoidAsync("showIfClosed", confirmSummarizeDialog);
        }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Invokes the callback synchronously before closing, so the parent's work starts while the
        /// dialog is still shown. A null summarizeAction throws, and the dialog then stays open.
        /// </summary>
        private async void Summarize()
        {
            summarizeAction.Invoke(inputText, textCount);
            await JS.InvokeVoidAsync("closeIfShown", confirmSummarizeDialog);
        }

        /// <summary>
        /// Closes the dialog without invoking summarizeAction, so nothing is summarized.
        /// </summary>
        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeIfShown", confirmSummarizeDialog);
        }
    }
}
