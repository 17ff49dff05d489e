/*
 * Shows a native HTML dialog where the user picks how many questions to generate, their format,
 * the number of choices and the difficulty, and hands those picks to a caller-supplied callback.
 * The component builds its markup by hand in BuildRenderTree instead of from Razor markup.
 * ShowAsync must run after the first render: it loads default picks from application settings and
 * a usage snapshot from Auth, re-renders, and then opens the dialog through a JS function using
 * the captured element reference. The create button passes inputText and the four picks to
 * makeQuestionAction and then closes the dialog through JS. Cancel only closes it.
 */
#pragma warning disable 1591

using System;
using System.Linq.Expressions;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace POPCORN
{
    public class ConfirmMakeQuestionDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// Used only to open and close the dialog element through the script functions
        /// "showIfClosed" and "closeIfShown", which receive the captured ElementReference.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;

        [Inject] private ResourceService ResourceService { get; set; } = default!;

        /// <summary>
        /// Bound to the footer fieldset's disabled attribute, so setting it to true disables both
        /// footer buttons at once. The shown code never sets it, so it stays false.
        /// </summary>
        bool disableInputs { get; set; }

        private OKDialog? okDialog { get; set; }

        private BSModal? bsModal { get; set; }

        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();


        [Parameter] public Root? root { get; set; }

        /// <summary>
        /// Argument order is text, question count, choice count, format, difficulty. MakeQuestion
        /// calls it with the null-forgiving operator, so the parent must supply it before the
        /// create button can be clicked.
        /// </summary>
        [Parameter] public Action<string, int, int, string, string>? makeQuestionAction { get; set; }

        /// <summary>
        /// Passed through unchanged as the first argument of makeQuestionAction; this component
        /// never edits it.
        /// </summary>
        [Parameter] public string? inputText { get; set; }

        /// <summary>
        /// Snapshot taken in ShowAsync each time the dialog opens. While it is null, infoString1
        /// renders as an empty string.
        /// </summary>
        public AppInfoResponse? appInfo;

        /// <summary>
        /// The result depends on the account type. Pay-per-use or unlimited accounts see the
        /// characters used; all others see the characters left, computed as max minus used. In both
        /// resource templates "XX" becomes the current month as two digits and "YY" the number
        /// formatted with group separators. Example: in March with AiTextCharMax 100000 and
        /// AiTextCharUsed 25000, a limited account gets "03" and "75,000" (the separator follows
        /// the current culture).
        /// </summary>
        public string infoString1
        {
            get
            {
                if (appInfo == null) return "";
                else if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                    return POPCORN.Properties.Resources.AITextUsedChar
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                else
                    return POPCORN.Properties.Resources.AITextCharLimit
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
            }
        }

        int _questionCount { get; set; }
        /// <summary>
        /// The setter calls StateHasChanged after storing the value, so a new pick from the select
        /// re-renders the dialog. ShowAsync's assignment of a saved default does the same.
        /// </summary>
        int questionCount
        {
            get
            {
                return _questionCount;
            }
            set
            {
                _questionCount = value;
                StateHasChanged();
            }
        }

        int _choiceCount { get; set; }
        /// <summary>
        /// The choice-count select is shown only for the two choice formats. MakeQuestion still
        /// passes this value for every format.
        /// </summary>
        int choiceCount
        {
            get
            {
                return _choiceCount;
            }
            set
            {
                _choiceCount = value;
                StateHasChanged();
            }
        }

        string _questionDifficulty { get; set; }
        /// <summary>
        /// Holds one of the option values "easy", "normal" or "hard" when picked from the select.
        /// ShowAsync may instead load whatever string is in settings.
        /// </summary>
        string questionDifficulty
        {
            get
            {
                return _questionDifficulty;
            }
            set
            {
                _questionDifficulty = value;
                StateHasChanged();
            }
        }

        string _questionFormat { get; set; }
        /// <summary>
        /// Option values are "single_choice", "multiple_choice", "blank", "word_select" and
        /// "true_or_false". BuildRenderTree compares this string against the first two to decide
        /// whether to show the choice-count column, so the literals must match exactly.
        /// </summary>
        string questionFormat
        {
            get
            {
                return _questionFormat;
            }
            set
            {
                _questionFormat = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Filled in by AddElementReferenceCapture during rendering and holds its default value
        /// until the first render completes. ShowAsync, MakeQuestion and Cancel all pass it to JS
        /// to identify the dialog.
        /// </summary>
        public ElementReference confirmMakeQuestionDialog { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor uses to diff renders, so they should
        /// stay constant rather than computed. The structure is a dialog containing a modal-body
        /// div with four rows (usage line, question count, format plus optional choice count,
        /// difficulty), followed by a footer with the two buttons.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "confirmMakeQuestionDialog");
            builder.AddAttribute(2, "style", "width: 75%;");
            // Re-runs on every render, so confirmMakeQuestionDialog always points at the current
            // dialog element.
            builder.AddElementReferenceCapture(3, value => confirmMakeQuestionDialog = value);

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
                    // Evaluated on every render, so the month and usage figures reflect the latest
                    // appInfo and the clock at render time.
                    colBuilder.AddContent(12, infoString1);
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\n        ");

            builder.OpenComponent<BSRow>(14);
            builder.AddAttribute(15, "Align", Align.Center);
            builder.AddAttribute(16, "PaddingLeftAndRight", Padding.Two);
            builder.AddAttribute(17, "PaddingTopAndBottom", Padding.Two);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<BSCol>(19);
                rowBuilder.AddAttribute(20, "Column", "3");
                rowBuilder.AddAttribute(21, "Class", "text-end col-auto");
                rowBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.AddContent(23, POPCORN.Properties.Resources.TextGeneratorQuestionCount);
                    colBuilder.AddContent(24, ":");
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(25, "\n            ");
                rowBuilder.OpenComponent<BSCol>(26);
                rowBuilder.AddAttribute(27, "Column", "3");
                rowBuilder.AddAttribute(28, "Class", "col-auto");
                rowBuilder.AddAttribute(29, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    // Value, ValueChanged and ValueExpression together form the two-way binding
                    // that @bind-Value would produce. A change in the select goes through the
                    // questionCount setter, which re-renders.
                    colBuilder.OpenComponent<BSInput<int>>(30);
                    colBuilder.AddAttribute(31, "InputType", InputType.Select);
                    colBuilder.AddAttribute(32, "Value", questionCount);
                    colBuilder.AddAttribute(33, "ValueChanged", EventCallback.Factory.Create<int>(this, value => questionCount = value));
                    colBuilder.AddAttribute(34, "ValueExpression", (Expression<Func<int>>)(() => questionCount));
                    colBuilder.AddAttribute(35, "ChildContent", (RenderFragment)(optionBuilder =>
                    {
                        // Offers 1 through 30. The same sequence numbers 36 to 38 repeat in each
                        // pass, which Blazor accepts for sibling elements produced by a loop.
                        for (int count = 1; count <= 30; count++)
                        {
                            optionBuilder.OpenElement(36, "option");
                            optionBuilder.AddAttribute(37, "value", count);
                            optionBuilder.AddContent(38, count);
                            optionBuilder.CloseElement();
                        }
                    }));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\n        ");

            builder.OpenComponent<BSRow>(40);
            builder.AddAttribute(41, "Align", Align.Center);
            builder.AddAttribute(42, "PaddingLeftAndRight", Padding.Two);
            builder.AddAttribute(43, "PaddingTopAndBottom", Padding.Two);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<BSCol>(45);
                rowBuilder.AddAttribute(46, "Column", "3");
                rowBuilder.AddAttribute(47, "Class", "text-end col-auto");
                rowBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.AddContent(49, POPCORN.Properties.Resources.TextGeneratorQuestionFormat);
                    colBuilder.AddMarkupContent(50, ":\n            ");
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(51, "\n            ");
                rowBuilder.OpenComponent<BSCol>(52);
                rowBuilder.AddAttribute(53, "Column", "4");
                rowBuilder.AddAttribute(54, "Class", "text-start pb-0");
                rowBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<BSInput<string>>(56);
                    colBuilder.AddAttribute(57, "InputType", InputType.Select);
                    colBuilder.AddAttribute(58, "Value", questionFormat);
                    colBuilder.AddAttribute(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => questionFormat = value));
                    colBuilder.AddAttribute(60, "ValueExpression", (Expression<Func<string>>)(() => questionFormat));
                    colBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(optionBuilder =>
                    {
                        optionBuilder.OpenElement(62, "option");
                        optionBuilder.AddAttribute(63, "value", "single_choice");
                        optionBuilder.AddContent(64, POPCORN.Properties.Resources.TextGeneratorQuestionSingleChoice);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(65, "\n                    ");
                        optionBuilder.OpenElement(66, "option");
                        optionBuilder.AddAttribute(67, "value", "multiple_choice");
                        optionBuilder.AddContent(68, POPCORN.Properties.Resources.TextGeneratorQuestionMultipleChoice);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(69, "\n                    ");
                        optionBuilder.OpenElement(70, "option");
                        optionBuilder.AddAttribute(71, "value", "blank");
                        optionBuilder.AddContent(72, POPCORN.Properties.Resources.TextGeneratorQuestionFillInTheBlank);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(73, "\n                    ");
                        optionBuilder.OpenElement(74, "option");
                        optionBuilder.AddAttribute(75, "value", "word_select");
                        optionBuilder.AddContent(76, POPCORN.Properties.Resources.TextGeneratorQuestionWordSelect);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(77, "\n                    ");
                        optionBuilder.OpenElement(78, "option");
                        optionBuilder.AddAttribute(79, "value", "true_or_false");
                        optionBuilder.AddContent(80, POPCORN.Properties.Resources.TextGeneratorQuestionTrueFalse);
                        optionBuilder.CloseElement();
                    }));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
                // Only the single-choice and multiple-choice formats add the choice-count columns.
                // Picking another format removes them on the next render, which the questionFormat
                // setter triggers.
                if (questionFormat == "single_choice" || questionFormat == "multiple_choice")
                {
                    rowBuilder.OpenComponent<BSCol>(81);
                    rowBuilder.AddAttribute(82, "Column", "3");
                    rowBuilder.AddAttribute(83, "Class", "text-end");
                    rowBuilder.AddAttribute(84, "ChildContent", (RenderFragment)(colBuilder =>
                    {
                        colBuilder.AddContent(85, POPCORN.Properties.Resources.TextGeneratorChoiceCount);
                        colBuilder.AddMarkupContent(86, ":\n                ");
                    }));
                    rowBuilder.CloseComponent();
                    rowBuilder.AddMarkupContent(87, "\n                ");
                    rowBuilder.OpenComponent<BSCol>(88);
                    rowBuilder.AddAttribute(89, "Column", "2");
                    rowBuilder.AddAttribute(90, "Class", "text-start pb-0");
                    rowBuilder.AddAttribute(91, "ChildContent", (RenderFragment)(colBuilder =>
                    {
                        colBuilder.OpenComponent<BSInput<int>>(92);
                        colBuilder.AddAttribute(93, "InputType", InputType.Select);
                        colBuilder.AddAttribute(94, "Value", choiceCount);
                        colBuilder.AddAttribute(95, "ValueChanged", EventCallback.Factory.Create<int>(this, value => choiceCount = value));
                        colBuilder.AddAttribute(96, "ValueExpression", (Expression<Func<int>>)(() => choiceCount));
                        colBuilder.AddAttribute(97, "ChildContent", (RenderFragment)(optionBuilder =>
                        {
                            // Offers 2 through 5 choices. A saved setting outside this range has
                            // no matching option in the select.
                            for (int count = 2; count <= 5; count++)
                            {
                                optionBuilder.OpenElement(98, "option");
                                optionBuilder.AddAttribute(99, "value", count);
                                optionBuilder.AddContent(100, count);
                                optionBuilder.CloseElement();
                            }
                        }));
                        colBuilder.CloseComponent();
                    }));
                    rowBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(101, "\n        ");

            builder.OpenComponent<BSRow>(102);
            builder.AddAttribute(103, "Align", Align.Center);
            builder.AddAttribute(104, "PaddingLeftAndRight", Padding.Two);
            builder.AddAttribute(105, "PaddingTopAndBottom", Padding.Two);
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<BSCol>(107);
                rowBuilder.AddAttribute(108, "Column", "3");
                rowBuilder.AddAttribute(109, "Class", "text-end");
                rowBuilder.AddAttribute(110, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.AddContent(111, POPCORN.Properties.Resources.TextGeneratorQuestionDifficulty);
                    colBuilder.AddMarkupContent(112, ":\n            ");
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(113, "\n            ");
                rowBuilder.OpenComponent<BSCol>(114);
                rowBuilder.AddAttribute(115, "Column", "4");
                rowBuilder.AddAttribute(116, "Class", "text-start pb-0");
                rowBuilder.AddAttribute(117, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<BSInput<string>>(118);
                    colBuilder.AddAttribute(119, "InputType", InputType.Select);
                    colBuilder.AddAttribute(120, "Value", questionDifficulty);
                    colBuilder.AddAttribute(121, "ValueChanged", EventCallback.Factory.Create<string>(this, value => questionDifficulty = value));
                    colBuilder.AddAttribute(122, "ValueExpression", (Expression<Func<string>>)(() => questionDifficulty));
                    colBuilder.AddAttribute(123, "ChildContent", (RenderFragment)(optionBuilder =>
                    {
                        optionBuilder.OpenElement(124, "option");
                        optionBuilder.AddAttribute(125, "value", "easy");
                        optionBuilder.AddContent(126, POPCORN.Properties.Resources.TextGeneratorQuestionEasy);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(127, "\n                    ");
                        optionBuilder.OpenElement(128, "option");
                        optionBuilder.AddAttribute(129, "value", "normal");
                        optionBuilder.AddContent(130, POPCORN.Properties.Resources.TextGeneratorQuestionNormal);
                        optionBuilder.CloseElement();
                        optionBuilder.AddMarkupContent(131, "\n                    ");
                        optionBuilder.OpenElement(132, "option");
                        optionBuilder.AddAttribute(133, "value", "hard");
                        optionBuilder.AddContent(134, POPCORN.Properties.Resources.TextGeneratorQuestionHard);
                        optionBuilder.CloseElement();
                    }));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            // Closes the modal-body div. The dialog element itself stays open until the last
            // CloseElement at the end of the method.
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n    ");

            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "modal-footer");
            builder.OpenElement(138, "fieldset");
            // Blazor omits a boolean attribute when its value is false, so the fieldset is enabled
            // unless disableInputs is true.
            builder.AddAttribute(139, "disabled", disableInputs);
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "row justify-content-end");

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "col-auto");
            builder.OpenComponent<BSButton>(144);
            builder.AddAttribute(145, "Class", "btn-sm");
            builder.AddAttribute(146, "PaddingLeftAndRight", Padding.Five);
            builder.AddAttribute(147, "Color", BSColor.Primary);
            // Creating the EventCallback with this component as receiver runs MakeQuestion in the
            // component's context when the button is clicked.
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MakeQuestion));
            builder.AddAttribute(149, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(150, POPCORN.Properties.Resources.TextGeneratorCreateQuestion);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                ");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "col-auto");
            builder.OpenComponent<BSButton>(154);
            builder.AddAttribute(155, "Class", "btn-sm");
            builder.AddAttribute(156, "Color", BSColor.Secondary);
            builder.AddAttribute(157, "PaddingLeftAndRight", Padding.Three);
            // Cancel closes the dialog without invoking makeQuestionAction, so nothing is sent.
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(159, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(160, POPCORN.Properties.Resources.CommonCancel);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // These four closes match, in order, the row div, the fieldset, the footer div and the
            // dialog. An open or close out of balance makes the render tree invalid.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The order matters. Loading the picks and appInfo before StateHasChanged means the dialog
        /// shows current values when it opens. The JS call comes last and needs
        /// confirmMakeQuestionDialog to have been captured by an earlier render. Each property
        /// setter also requests a render, so this single method queues several.
        /// </summary>
        public async Task ShowAsync()
        {
            questionCount = Properties.Settings.Default.TextEditorQuestionCount;
            questionFormat = Properties.Settings.Default.TextEditorQuestionFormat;
            questionDifficulty = Properties.Settings.Default.TextEditorQuestionDifficulty;
            choiceCount = Properties.Settings.Default.TextEditorChoiceCount;
            // Fetched again on every open, so the usage line reflects the account's state at that
            // moment rather than when the component was created.
            appInfo = Auth.GetAppInfo();
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", confirmMakeQuestionDialog);
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// The callback runs synchronously before the close call. Because it is an Action, any
        /// asynchronous work it starts is not awaited, and the dialog closes as soon as the
        /// callback returns. The current picks are passed as they are, including choiceCount for
        /// formats that hide it.
        /// </summary>
        private async void MakeQuestion()
        {
            makeQuestionAction!(inputText!, questionCount, choiceCount, questionFormat, questionDifficulty);
            await JS.InvokeVoidAsync("closeIfShown", confirmMakeQuestionDialog);
        }

        /// <summary>
        /// Only closes the dialog. The picks stay in the component's fields, but ShowAsync replaces
        /// them with the settings values on the next open.
        /// </summary>
        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeIfShown", confirmMakeQuestionDialog);
        }
    }
}
#pragma warning restore 1591
