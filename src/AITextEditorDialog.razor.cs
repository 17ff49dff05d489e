/*
 * Builds, in code, a modal text-generation dialog for a WPF-hosted Blazor app, with two views over
 * one set of state fields. When isResult is false the input view shows the source text, output
 * type, language and per-type counts; when it is true the result view shows the generated text.
 * Save (or ShowAsync when given text) checks the inputs, stores the choices in user settings and
 * application resources, then runs ExecTextGeneration on the thread pool. ExecTextGeneration
 * starts a server job through Auth, polls it, and on the WPF dispatcher puts the result into
 * outputText and switches to the result view. From there the text can be copied, saved to a file,
 * swapped back into the input, or passed on through translateAction.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static POPCORN.Global;

namespace POPCORN
{
    public class AITextEditorDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// Inline CSS for the right-aligned row of clickable labels (Paste/Clear in the input view,
        /// Copy/Select All/Translate in the result view).
        /// </summary>
        private const string ToolbarStyle = "display: flex; justify-content: flex-end; align-items: end; font-size:0.75rem; width: 210px;";
        /// <summary>
        /// Style for the Select All and Translate labels while there is no output; cursor:default
        /// overrides the pointer cursor that the clickable-text class would otherwise give.
        /// </summary>
        private const string DisabledTextStyle = "margin-right: 0.5rem; cursor:default !important;";

        /// <summary>
        /// Raw SVG icon markup. AddClickableText inserts it unescaped with AddMarkupContent just
        /// before the Paste label text.
        /// </summary>
        private const string PasteIconMarkup = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><path d=\"M320 96V80C320 53.49 298.5 32 272 32H215.4C204.3 12.89 183.6 0 160 0S115.7 12.89 104.6 32H48C21.49 32 0 53.49 0 80v320C0 426.5 21.49 448 48 448l144 .0013L192 176C192 131.8 227.8 96 272 96H320zM160 88C146.8 88 136 77.25 136 64S146.8 40 160 40S184 50.75 184 64S173.3 88 160 88zM416 128v96h96L416 128zM384 224L384 128h-112C245.5 128 224 149.5 224 176v288c0 26.51 21.49 48 48 48h192c26.51 0 48-21.49 48-48V256h-95.99C398.4 256 384 241.6 384 224z\"></path></svg>";
        /// <summary>
        /// Icon markup placed before the Clear label in the input toolbar.
        /// </summary>
        private const string ClearIconMarkup = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><path d=\"M480 416C497.7 416 512 430.3 512 448C512 465.7 497.7 480 480 480H150.6C133.7 480 117.4 473.3 105.4 461.3L25.37 381.3C.3786 356.3 .3786 315.7 25.37 290.7L258.7 57.37C283.7 32.38 324.3 32.38 349.3 57.37L486.6 194.7C511.6 219.7 511.6 260.3 486.6 285.3L355.9 416H480zM265.4 416L332.7 348.7L195.3 211.3L70.63 336L150.6 416L265.4 416z\"></path></svg>";
        /// <summary>
        /// Icon markup placed before the Copy label in the result toolbar.
        /// </summary>
        private const string CopyIconMarkup = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><path d=\"M384 96L384 0h-112c-26.51 0-48 21.49-48 48v288c0 26.51 21.49 48 48 48H464c26.51 0 48-21.49 48-48V128h-95.1C398.4 128 384 113.6 384 96zM416 0v96h96L416 0zM192 352V128h-144c-26.51 0-48 21.49-48 48v288c0 26.51 21.49 48 48 48h192c26.51 0 48-21.49 48-48L288 416h-32C220.7 416 192 387.3 192 352z\"></path></svg>";
        /// <summary>
        /// Icon markup for the Translate label, used in both its enabled and disabled forms.
        /// </summary>
        private const string TranslateIconMarkup = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><path d=\"M352 256c0 22.2-1.2 43.6-3.3 64l-185.3 0c-2.2-20.4-3.3-41.8-3.3-64s1.2-43.6 3.3-64l185.3 0c2.2 20.4 3.3 41.8 3.3 64zm28.8-64l123.1 0c5.3 20.5 8.1 41.9 8.1 64s-2.8 43.5-8.1 64l-123.1 0c2.1-20.6 3.2-42 3.2-64s-1.1-43.4-3.2-64zm112.6-32l-116.7 0c-10-63.9-29.8-117.4-55.3-151.6c78.3 20.7 142 77.5 171.9 151.6zm-149.1 0l-176.6 0c6.1-36.4 15.5-68.6 27-94.7c10.5-23.6 22.2-40.7 33.5-51.5C239.4 3.2 248.7 0 256 0s16.6 3.2 27.8 13.8c11.3 10.8 23 27.9 33.5 51.5c11.6 26 20.9 58.2 27 94.7zm-209 0L18.6 160C48.6 85.9 112.2 29.1 190.6 8.4C165.1 42.6 145.3 96.1 135.3 160zM8.1 192l123.1 0c-2.1 20.6-3.2 42-3.2 64s1.1 43.4 3.2 64L8.1 320C2.8 299.5 0 278.1 0 256s2.8-43.5 8.1-64zM194.7 446.6c-11.6-26-20.9-58.2-27-94.6l176.6 0c-6.1 36.4-15.5 68.6-27 94.6c-10.5 23.6-22.2 40.7-33.5 51.5C272.6 508.8 263.3 512 256 512s-16.6-3.2-27.8-13.8c-11.3-10.8-23-27.9-33.5-51.5zM135.3 352c10 63.9 29.8 117.4 55.3 151.6C112.2 482.9 48.6 426.1 18.6 352l116.7 0zm358.1 0c-30 74.1-93.6 130.9-171.9 151.6c25.5-34.2 45.2-87.7 55.3-151.6l116.7 0z\"></path></svg>";

        /// <summary>
        /// Child dialog references are assigned by AddComponentReferenceCapture in BuildRenderTree.
        /// They stay null until the component has rendered once, and every method that calls Show
        /// or ShowAsync on them relies on that first render having happened.
        /// </summary>
        OKDialog okDialog { get; set; }

        /// <summary>
        /// BuildRenderTree reads these values as attributes of the OK dialog. Code that shows a
        /// message therefore replaces this object, calls StateHasChanged so the new title and body
        /// reach the dialog, and only then calls okDialog.Show.
        /// </summary>
        OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        BSModal bsModal { get; set; }

        ConfirmDialog confirmDialog { get; set; }

        ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        ConfirmDialogYesNo confirmDialogYesNo { get; set; }

        PleaseWaitDialog pleaseWaitDialog { get; set; }

        ConfirmTranslationDialog confirmTranslationDialog { get; set; }

        /// <summary>
        /// A new source is created at the start of each ExecTextGeneration run. The watcher loop
        /// cancels it when the wait dialog reports Canceled, and the polling task checks the token
        /// after each delay.
        /// </summary>
        CancellationTokenSource cts;
        CancellationToken token;

        /// <summary>
        /// Set by SelectText and NotFocus to record whether the output textarea currently has a
        /// non-empty selection.
        /// </summary>
        private bool canCopy = false;
        /// <summary>
        /// Chooses which view RenderContent draws: false for the input form, true for the generated
        /// result. CheckResult toggles it, and ExecTextGeneration sets it after a run.
        /// </summary>
        private bool isResult = false;
        /// <summary>
        /// Usage figures from Auth.GetAppInfo, refreshed when the dialog opens and after each
        /// successful generation. While it is null, infoString1 renders empty.
        /// </summary>
        private AppInfoResponse appInfo;

        /// <summary>
        /// The directory that ExecTextGeneration deletes after each run.
        /// </summary>
        public string TempDirName { get { return Global.PowerPointTempPath; } }

        private bool _disableInputs = false;
        /// <summary>
        /// Besides storing the flag, the setter re-renders at once. The flag drives the disabled
        /// attribute of the outer fieldset, replaces the Execute button with a wait label, and lets
        /// SelectTextFile reject a second call while its file dialog is open.
        /// </summary>
        private bool disableInputs
        {
            get
            {
                return _disableInputs;
            }
            set
            {
                _disableInputs = value;
                StateHasChanged();
            }
        }

        private string _selectedInputFile = "";
        /// <summary>
        /// Path of the last text file loaded through SelectTextFile. It sets the starting folder of
        /// the open and save dialogs, the default save name, and the extension check in Valid. The
        /// setter re-renders, which is why assigning it from inside the dispatcher callback updates
        /// the page.
        /// </summary>
        public string selectedInputFile
        {
            get
            {
                return _selectedInputFile;
            }
            set
            {
                _selectedInputFile = value;
                StateHasChanged();
            }
        }

        private string _sourceLang = "";
        /// <summary>
        /// Holds an option value from LangAndVoice.AITargetLangs (the value, not the display key).
        /// ShowAsync resolves it against that list, Valid requires it to be non-empty, and it is
        /// saved trimmed to settings.
        /// </summary>
        public string sourceLang
        {
            get
            {
                return _sourceLang;
            }
            set
            {
                _sourceLang = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Source text sent to the generation calls. The input textarea writes it through an
        /// onchange binder, and Paste, Clear, SwapInOut and file loading assign it directly.
        /// </summary>
        private string _inputText = "";
        public string inputText
        {
            get
            {
                return _inputText;
            }
            set
            {
                _inputText = value;
                StateHasChanged();
            }
        }

        private string _outputText = "";
        /// <summary>
        /// Unlike the neighbouring properties, this setter does not request a re-render. Writers
        /// either run inside an event callback on this component (which re-renders afterwards) or
        /// call StateHasChanged themselves, as ExecTextGeneration's dispatcher block does.
        /// </summary>
        private string outputText
        {
            get
            {
                return _outputText;
            }
            set
            {
                _outputText = value;
            }
        }

        private int _outputTextCount = 0;
        /// <summary>
        /// Target length for the summarize output type; only that type's row shows it. ShowAsync
        /// loads it from settings unless a non-zero count is passed for summarize.
        /// </summary>
        private int outputTextCount
        {
            get
            {
                return _outputTextCount;
            }
            set
            {
                _outputTextCount = value;
                StateHasChanged();
            }
        }

        public string _outputType = "";
        /// <summary>
        /// Holds one of the six option values offered in the output-format select. The same string
        /// literals pick the extra input rows, the Auth call, the progress and completion texts,
        /// and the default save name.
        /// </summary>
        public string outputType
        {
            get
            {
                return _outputType;
            }
            set
            {
                _outputType = value;
                StateHasChanged();
            }
        }

        private int _bulletPointCount = 0;
        /// <summary>
        /// Number of bullet points requested for bullet_points, chosen from 1 to 30.
        /// </summary>
        private int bulletPointCount
        {
            get
            {
                return _bulletPointCount;
            }
            set
            {
                _bulletPointCount = value;
                StateHasChanged();
            }
        }

        private int _questionCount = 0;
        /// <summary>
        /// Number of questions for make_question, chosen from 1 to 30. ShowAsync also routes a
        /// non-zero count here for every output type other than summarize and bullet_points.
        /// </summary>
        private int questionCount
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

        private int _choiceCount = 0;
        /// <summary>
        /// Number of answer choices, offered from 2 to 5 and shown only for the single_choice and
        /// multiple_choice formats, but stored and sent with every make_question request.
        /// </summary>
        private int choiceCount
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

        private string _questionFormat = "";
        /// <summary>
        /// One of the option values single_choice, multiple_choice, blank, word_select or
        /// true_or_false. It controls whether the choice count column appears.
        /// </summary>
        private string questionFormat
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

        private string _questionDifficulty = "";
        /// <summary>
        /// One of easy, normal or hard, sent with make_question requests.
        /// </summary>
        private string questionDifficulty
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

        /// <summary>
        /// Default name for the save dialog, built from the input file name and the output type.
        /// For example, with input C:\docs\notes.txt and type summarize it gives
        /// notes_summarize.txt; with no file loaded it gives summarize.txt. If the path call
        /// throws, the name is empty.
        /// </summary>
        public string InitialSaveTranslatedFileName
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(selectedInputFile) ? outputType + ".txt" : Path.GetFileNameWithoutExtension(selectedInputFile) + "_" + outputType + ".txt";
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Label above the output textarea. ExecTextGeneration replaces it with the result title
        /// for the output type that just ran.
        /// </summary>
        public string outputResult { get; set; } = Properties.Resources.TextGeneratorOutputResult;

        /// <summary>
        /// Parent state object. Cancel, TranslateText and the session-loss path in ShowAsync clear
        /// its NotOnSession flag and ask it to refresh.
        /// </summary>
        [Parameter] public Root root { get; set; }
        [Parameter] public Action closeAction { get; set; }
        /// <summary>
        /// Called when an exception shows that the session is no longer active, both in ShowAsync
        /// and after a failed generation.
        /// </summary>
        [Parameter] public Action clearSessionAction { get; set; }

        /// <summary>
        /// Receives text, source language, target language and engine, in that order, when the
        /// translation dialog confirms. TranslateText hides this modal first.
        /// </summary>
        [Parameter] public Action<string, string, string, string> translateAction { get; set; }

        [Inject] private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        private string _progressString = "";
        /// <summary>
        /// Assigned from the background generation task. The setter therefore pushes the text into
        /// the wait dialog through the WPF dispatcher rather than re-rendering this component.
        /// </summary>
        private string progressString
        {
            get
            {
                return _progressString;
            }
            set
            {
                _progressString = value;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }

        /// <summary>
        /// Monthly usage line shown at the top of both views. XX becomes the current month as two
        /// digits and YY a count with group separators in the current culture. Pay-per-use or
        /// unlimited accounts see characters used; others see the remainder. For example, max
        /// 100000 and used 12345 in March give 03 and 87,655.
        /// </summary>
        public string infoString1
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                {
                    return Properties.Resources.AITextUsedChar.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                }
                else
                {
                    return Properties.Resources.AITextCharLimit.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
                }
            }
        }

        /// <summary>
        /// Draws the main modal, then the OK, confirm, yes/no, wait and translation dialogs as
        /// siblings, each in its own block of sequence numbers (0, 10, 20, 30, 40, 50). The helper
        /// dialogs are rendered on every pass so their captured references stay valid for the
        /// methods that show them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsStaticBackdrop", true);
            builder.AddAttribute(2, "Class", "high-density-dialog tool-dialog");
            builder.AddAttribute(3, "DataId", "mainModal");
            builder.AddAttribute(4, "Size", BlazorStrap.Size.ExtraLarge);
            builder.AddAttribute(5, "Header", (RenderFragment)RenderHeader);
            builder.AddAttribute(6, "Content", (RenderFragment)RenderContent);
            // The body is supplied as Header and Content fragments, so RenderHeader and
            // RenderContent run again whenever this component re-renders.
            builder.AddComponentReferenceCapture(7, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(10);
            // Values are read at render time, so they are current only after the StateHasChanged
            // that follows each replacement of okDialogProps.
            builder.AddAttribute(11, "Body", okDialogProps.Body);
            builder.AddAttribute(12, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(13, "Title", okDialogProps.Title);
            builder.AddAttribute(14, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(15, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialog>(20);
            builder.AddComponentReferenceCapture(21, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(30);
            builder.AddComponentReferenceCapture(31, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(40);
            builder.AddComponentReferenceCapture(41, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmTranslationDialog>(50);
            // The translation dialog receives the current output text and language on each render,
            // so edits made in the result textarea are what it translates.
            builder.AddAttribute(51, "inputText", outputText);
            builder.AddAttribute(52, "srcLang", sourceLang);
            // Routes the dialog's confirmation back into TranslateText, which hides this modal
            // before invoking the parent's translateAction.
            builder.AddAttribute(53, "translateAction", new Action<string, string, string, string>((text, srcLang, dstLang, engine) =>
            {
                TranslateText(text, srcLang, dstLang, engine);
            }));
            builder.AddComponentReferenceCapture(54, value => confirmTranslationDialog = (ConfirmTranslationDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Title of the modal, with the generic result label appended in parentheses while the
        /// result view is shown.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h5");
            builder.AddAttribute(1, "class", "modal-title pt-0");
            builder.AddContent(2, Properties.Resources.MainMenuTextGeneratorTool);
            if (isResult)
            {
                builder.AddContent(3, "(" + Properties.Resources.TextGeneratorOutputResult + ")");
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps both views in one fieldset whose disabled attribute follows disableInputs, so the
        /// native controls inside are disabled together while a file dialog is open. The first row
        /// always shows the usage line; the rest depends on isResult.
        /// </summary>
        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "disabled", disableInputs);
            AddRow(builder, 2, row =>
            {
                AddColumn(row, 0, "12", "text-end menu-color", content: col => col.AddContent(0, infoString1));
            });

            if (!isResult)
            {
                RenderInputArea(builder);
            }
            else
            {
                RenderOutputArea(builder);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Input view. Rows use sequence blocks 10, 20, 30, 40 to 80, and 90 to 91. The optional
        /// rows depend on outputType, and for make_question also on questionFormat.
        /// </summary>
        private void RenderInputArea(RenderTreeBuilder builder)
        {
            AddRow(builder, 10, row =>
            {
                AddColumn(row, 0, "3", "text-end", "align-items: start;", LabelText(Properties.Resources.SummarizeInputText));
                AddColumn(row, 10, "6", "text-start mb-1", "align-items: start;", col =>
                {
                    // Opens the file picker; see SelectTextFile for how the text is loaded.
                    AddButton(col, 0, "popcorn-button-outlined", SelectTextFile, Properties.Resources.SummarizeTextInputFromFile);
                });
                AddColumn(row, 20, "3", "text-end", "display: flex; justify-content: space-between;", col =>
                {
                    col.OpenElement(0, "div");
                    col.AddAttribute(1, "class", "text-end");
                    col.AddAttribute(2, "style", ToolbarStyle);
                    // Paste inserts clipboard text at the caret of the input textarea, and Clear
                    // empties inputText.
                    AddClickableText(col, 10, "clickable-text", "margin-right: 0.5rem", OnClick(Paste), PasteIconMarkup, Properties.Resources.PPTEditorPaste);
                    AddClickableText(col, 20, "clickable-text", null, OnClick(Clear), ClearIconMarkup, Properties.Resources.PPTEditorClear);
                    col.CloseElement();
                });
                AddColumn(row, 30, "3", "text-end", "align-items: start;");
                AddColumn(row, 40, "6", "text-start pb-0", content: col =>
                {
                    col.OpenElement(0, "textarea");
                    col.AddAttribute(1, "class", "rounded-3 col-12 mb-1");
                    col.AddAttribute(2, "style", "width:570px; height:200px; font-size: 0.85rem;");
                    // The id is the handle that Paste passes to the JavaScript selection helpers.
                    col.AddAttribute(3, "id", "inputtextsummary");
                    col.AddAttribute(4, "value", BindConverter.FormatValue(inputText));
                    // Hand-written equivalent of @bind on change: the value is formatted for
                    // display, the binder writes inputText when the textarea commits a change, and
                    // SetUpdatesAttributeName tells the renderer that the element changes value on
                    // its own so diffing keeps them in step.
                    col.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => inputText = value), inputText));
                    col.SetUpdatesAttributeName("value");
                    col.CloseElement();
                });
            });

            AddRow(builder, 20, row =>
            {
                AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorOutputFormat));
                AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                {
                    // The option values here are the exact strings compared throughout this class;
                    // BSInput writes the chosen one into outputType through ValueChanged.
                    AddInput(col, 0, InputType.Select, outputType, value => outputType = value, () => outputType, Options(
                        ("summarize", Properties.Resources.SummarizeTextSummarize),
                        ("format", Properties.Resources.FormatTextFormat),
                        ("bullet_points", Properties.Resources.TextGeneratorMakeBulletPoints),
                        ("pick_q_a", Properties.Resources.TextGeneratorPickQA),
                        ("create_q_a", Properties.Resources.TextGeneratorCreateQA),
                        ("make_question", Properties.Resources.TextGeneratorCreateQuestion)));
                });
            });

            AddRow(builder, 30, row =>
            {
                AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.SummarizeLanguage));
                AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                {
                    // The language list comes from RenderLanguageOptions, so the selected value is
                    // the list's value string rather than its display name.
                    AddInput(col, 0, InputType.Select, sourceLang, value => sourceLang = value, () => sourceLang, RenderLanguageOptions);
                });
            });

            // Only three output types get an extra row: summarize (target length), bullet_points
            // (count) and make_question (count, format, choices, difficulty). format, pick_q_a and
            // create_q_a use just the text and language.
            if (outputType == "summarize")
            {
                AddRow(builder, 40, row =>
                {
                    AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.SummarizeTextCharCount));
                    AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                    {
                        // Free numeric input, so any integer the input component accepts reaches
                        // outputTextCount; there is no range check in Valid.
                        AddInput(col, 0, InputType.Number, outputTextCount, value => outputTextCount = value, () => outputTextCount);
                    });
                });
            }
            else if (outputType == "bullet_points")
            {
                AddRow(builder, 50, row =>
                {
                    AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorNumberOfBulletPoints));
                    AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                    {
                        AddInput(col, 0, InputType.Select, bulletPointCount, value => bulletPointCount = value, () => bulletPointCount, NumberOptions(1, 30));
                    });
                });
            }
            else if (outputType == "make_question")
            {
                AddRow(builder, 60, row =>
                {
                    AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorQuestionCount));
                    AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                    {
                        AddInput(col, 0, InputType.Select, questionCount, value => questionCount = value, () => questionCount, NumberOptions(1, 30));
                    });
                });
                AddRow(builder, 70, row =>
                {
                    AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorQuestionFormat));
                    AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                    {
                        AddInput(col, 0, InputType.Select, questionFormat, value => questionFormat = value, () => questionFormat, Options(
                            ("single_choice", Properties.Resources.TextGeneratorQuestionSingleChoice),
                            ("multiple_choice", Properties.Resources.TextGeneratorQuestionMultipleChoice),
                            ("blank", Properties.Resources.TextGeneratorQuestionFillInTheBlank),
                            ("word_select", Properties.Resources.TextGeneratorQuestionWordSelect),
                            ("true_or_false", Properties.Resources.TextGeneratorQuestionTrueFalse)));
                    });
                    // The choice count column is added inside the same row only for the two choice
                    // formats. Switching to another format hides it, but choiceCount keeps its
                    // value.
                    if (questionFormat == "single_choice" || questionFormat == "multiple_choice")
                    {
                        AddColumn(row, 20, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorChoiceCount));
                        AddColumn(row, 30, "2", "text-start pb-0", content: col =>
                        {
                            AddInput(col, 0, InputType.Select, choiceCount, value => choiceCount = value, () => choiceCount, NumberOptions(2, 5));
                        });
                    }
                });
                AddRow(builder, 80, row =>
                {
                    AddColumn(row, 0, "3", "text-end", content: LabelText(Properties.Resources.TextGeneratorQuestionDifficulty));
                    AddColumn(row, 10, "4", "text-start pb-0", content: col =>
                    {
                        AddInput(col, 0, InputType.Select, questionDifficulty, value => questionDifficulty = value, () => questionDifficulty, Options(
                            ("easy", Properties.Resources.TextGeneratorQuestionEasy),
                            ("normal", Properties.Resources.TextGeneratorQuestionNormal),
                            ("hard", Properties.Resources.TextGeneratorQuestionHard)));
                    });
                });
            }

            builder.AddMarkupContent(90, "<hr>");
            AddRow(builder, 91, row =>
            {
                AddColumn(row, 0, "5");
                AddColumn(row, 10, "2", content: col =>
                {
                    // While inputs are disabled, a button with no click handler shows the wait
                    // text in place of Execute.
                    if (disableInputs)
                    {
                        AddButton(col, 0, "popcorn-button w-100", null, Properties.Resources.CommonWait);
                        return;
                    }
                    col.OpenElement(10, "fieldset");
                    col.AddAttribute(11, "class", "w-100");
                    AddButton(col, 12, "popcorn-button w-100", Save, Properties.Resources.CommonExecute);
                    col.CloseElement();
                });
                AddColumn(row, 20, "3", content: col =>
                {
                    // Switches to the result view. The button is disabled while outputText is
                    // empty, that is before any run has produced text.
                    AddButton(col, 0, "popcorn-button-outlined w-100", CheckResult, Properties.Resources.TextGeneratorCheckResult, string.IsNullOrEmpty(outputText));
                });
                AddColumn(row, 30, "2", content: col =>
                {
                    // Close hides the modal and calls closeAction; see Cancel.
                    AddButton(col, 0, "popcorn-button-outlined w-100", Cancel, Properties.Resources.CommonClose);
                });
            });
        }

        /// <summary>
        /// Result view in sequence blocks 200, 210 and 220 to 221: a toolbar, the editable result
        /// textarea and the save, swap and back buttons.
        /// </summary>
        private void RenderOutputArea(RenderTreeBuilder builder)
        {
            AddRow(builder, 200, row =>
            {
                AddColumn(row, 0, "3", "text-start", "align-items: start;", LabelText(outputResult));
                AddColumn(row, 10, "9", "text-end", "display: flex; justify-content: space-between;", col =>
                {
                    col.OpenElement(0, "div");
                    col.AddAttribute(1, "class", "text-end");
                    col.AddAttribute(2, "style", ToolbarStyle);
                    AddClickableText(col, 10, "clickable-text", "margin-right: 0.5rem", OnClick(Copy), CopyIconMarkup, Properties.Resources.PPTEditorCopy);
                    // With no output, Select All and Translate are drawn as plain spans with no
                    // click handler. Translate appears in either state only when
                    // Auth.CanTranslateDocument is true.
                    if (string.IsNullOrEmpty(outputText))
                    {
                        AddClickableText(col, 20, "disabled", DisabledTextStyle, null, null, Properties.Resources.SelectAll);
                        if (Auth.CanTranslateDocument)
                        {
                            AddClickableText(col, 30, "clickable-text disabled", DisabledTextStyle, null, TranslateIconMarkup, Properties.Resources.Translate);
                        }
                    }
                    else
                    {
                        AddClickableText(col, 40, "clickable-text", "margin-right: 0.5rem", OnClick(SelectAll), null, Properties.Resources.SelectAll);
                        if (Auth.CanTranslateDocument)
                        {
                            AddClickableText(col, 50, "clickable-text", "margin-right: 0.5rem", OnClick(ConfirmTranslateText), TranslateIconMarkup, Properties.Resources.Translate);
                        }
                    }
                    col.CloseElement();
                });
            });

            AddRow(builder, 210, row =>
            {
                AddColumn(row, 0, "12", "text-start pb-0", content: col =>
                {
                    col.OpenElement(0, "textarea");
                    col.AddAttribute(1, "class", "rounded-3 col-12 mb-1");
                    col.AddAttribute(2, "style", "width:900px; height:300px; font-size: 0.85rem;");
                    col.AddAttribute(3, "id", "outputtextsummary");
                    col.AddAttribute(4, "value", BindConverter.FormatValue(outputText));
                    // Bound on oninput rather than onchange, so outputText follows every
                    // keystroke. Copy, Save Result, Swap and the translation dialog all work from
                    // the edited text.
                    col.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => outputText = value), outputText));
                    col.SetUpdatesAttributeName("value");
                    col.CloseElement();
                });
            });

            builder.AddMarkupContent(220, "<hr>");
            AddRow(builder, 221, row =>
            {
                AddColumn(row, 0, "2");
                AddColumn(row, 10, "3", content: col =>
                {
                    col.OpenElement(0, "fieldset");
                    col.AddAttribute(1, "class", "w-100 text-end");
                    // Saving is disabled while there is no output; DownloadText handles the file
                    // dialog and overwrite prompt.
                    AddButton(col, 2, "popcorn-button-outlined", DownloadText, Properties.Resources.CommonSaveResult, string.IsNullOrEmpty(outputText));
                    col.CloseElement();
                });
                AddColumn(row, 20, "5", content: col =>
                {
                    col.OpenElement(0, "fieldset");
                    col.AddAttribute(1, "class", "w-100");
                    // Moves the result into the input so another operation can run on it; see
                    // SwapInOut.
                    AddButton(col, 2, "popcorn-button-outlined w-100", SwapInOut, Properties.Resources.TextGeneratorSwapInOut, string.IsNullOrEmpty(outputText));
                    col.CloseElement();
                });
                AddColumn(row, 30, "2", content: col =>
                {
                    // Go Back calls CheckResult, which flips isResult back to the input view
                    // without clearing the output.
                    AddButton(col, 0, "popcorn-button w-100", CheckResult, Properties.Resources.GoBack);
                });
            });
        }

        /// <summary>
        /// Uses sequence and sequence + 1, so callers leave a gap of at least two between rows.
        /// </summary>
        private static void AddRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenComponent<BSRow>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Reserves sequence to sequence + 4 and skips attributes whose argument is null. The
        /// numbers stay fixed whatever is present, which keeps diffing stable when an attribute
        /// comes or goes. Callers therefore space columns 10 apart; for example, a column at 20
        /// uses 20 to 24.
        /// </summary>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, string column, string cssClass = null, string style = null, RenderFragment content = null)
        {
            builder.OpenComponent<BSCol>(sequence);
            builder.AddAttribute(sequence + 1, "Column", column);
            if (cssClass != null)
            {
                builder.AddAttribute(sequence + 2, "Class", cssClass);
            }
            if (style != null)
            {
                builder.AddAttribute(sequence + 3, "style", style);
            }
            if (content != null)
            {
                builder.AddAttribute(sequence + 4, "ChildContent", content);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Reserves sequence to sequence + 4. The onclick attribute is added only for a non-null
        /// handler and IsDisabled only when a value is given, so omitting isDisabled leaves
        /// BSButton's own default.
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, Action onClick, string text, bool? isDisabled = null)
        {
            builder.OpenComponent<BSButton>(sequence);
            builder.AddAttribute(sequence + 1, "Class", cssClass);
            if (onClick != null)
            {
                builder.AddAttribute(sequence + 2, "onclick", OnClick(onClick));
            }
            if (isDisabled.HasValue)
            {
                builder.AddAttribute(sequence + 3, "IsDisabled", isDisabled.Value);
            }
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders a span with optional style, click handler and icon before the text. Passing null
        /// for onClick gives a label that does nothing, which the disabled toolbar entries use.
        /// </summary>
        private static void AddClickableText(RenderTreeBuilder builder, int sequence, string cssClass, string style, EventCallback<MouseEventArgs>? onClick, string iconMarkup, string text)
        {
            builder.OpenElement(sequence, "span");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            if (style != null)
            {
                builder.AddAttribute(sequence + 2, "style", style);
            }
            if (onClick.HasValue)
            {
                builder.AddAttribute(sequence + 3, "onclick", onClick.Value);
            }
            if (iconMarkup != null)
            {
                builder.AddMarkupContent(sequence + 4, iconMarkup);
            }
            builder.AddContent(sequence + 5, text);
            builder.CloseElement();
        }

        private void AddInput<T>(RenderTreeBuilder builder, int sequence, InputType inputType, T value, Action<T> setValue, Expression<Func<T>> valueExpression, RenderFragment options = null)
        {
            builder.OpenComponent<BSInput<T>>(sequence);
            builder.AddAttribute(sequence + 1, "InputType", inputType);
            builder.AddAttribute(sequence + 2, "Value", value);
            builder.AddAttribute(sequence + 3, "ValueChanged", EventCallback.Factory.Create(this, setValue));
            builder.AddAttribute(sequence + 4, "ValueExpression", valueExpression);
            if (options != null)
            {
                builder.AddAttribute(sequence + 5, "ChildContent", options);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Both overloads wrap a handler in an EventCallback whose receiver is this component, so
        /// ComponentBase re-renders after the handler finishes, or after the returned Task
        /// completes for the async form.
        /// </summary>
        private EventCallback<MouseEventArgs> OnClick(Action handler)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, handler);
        }

        private EventCallback<MouseEventArgs> OnClick(Func<Task> handler)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, handler);
        }

        /// <summary>
        /// Label fragment: the text followed by a colon.
        /// </summary>
        private static RenderFragment LabelText(string text)
        {
            return builder =>
            {
                builder.AddContent(0, text);
                builder.AddContent(1, ":");
            };
        }

        /// <summary>
        /// Builds option elements from value and text pairs. Reusing the same sequence numbers
        /// inside the loop is allowed, and without keys the options are matched by position when
        /// diffed.
        /// </summary>
        private static RenderFragment Options(params (string Value, string Text)[] options)
        {
            return builder =>
            {
                foreach (var option in options)
                {
                    builder.OpenElement(0, "option");
                    builder.AddAttribute(1, "value", option.Value);
                    builder.AddContent(2, option.Text);
                    builder.CloseElement();
                }
            };
        }

        /// <summary>
        /// Emits options for every integer from from to to inclusive; for example, (2, 5) gives 2,
        /// 3, 4 and 5. If from is greater than to, nothing is emitted.
        /// </summary>
        private static RenderFragment NumberOptions(int from, int to)
        {
            return builder =>
            {
                for (int i = from; i <= to; i++)
                {
                    builder.OpenElement(0, "option");
                    builder.AddAttribute(1, "value", i);
                    builder.AddContent(2, i);
                    builder.CloseElement();
                }
            };
        }

        /// <summary>
        /// Shows each entry's Key as the visible text and uses its Value as the option value, which
        /// is what sourceLang then holds.
        /// </summary>
        private static void RenderLanguageOptions(RenderTreeBuilder builder)
        {
            foreach (KeyValuePair<string, string> pair in LangAndVoice.AITargetLangs)
            {
                builder.OpenElement(0, "option");
                builder.AddAttribute(1, "value", pair.Value);
                builder.AddContent(2, pair.Key);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Toggles between the input and result views; the input view's Check Result and the result
        /// view's Go Back both use it.
        /// </summary>
        void CheckResult()
        {
            isResult = !isResult;
            StateHasChanged();
        }

        /// <summary>
        /// The starting folder is the loaded file's folder if it still exists, otherwise My
        /// Documents. The re-entry check comes after that and sets disableInputs before any dialog
        /// opens. Task.Run hands straight back to the WPF dispatcher, because OpenFileDialog must
        /// be shown on the UI thread.
        /// </summary>
        private async void SelectTextFile()
        {
            var directory = "";
            if (string.IsNullOrEmpty(selectedInputFile) || !Directory.Exists(Path.GetDirectoryName(selectedInputFile)))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            else
            {
                directory = Path.GetDirectoryName(selectedInputFile);
            }

            if (disableInputs)
            {
                return;
            }
            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var ofd = new Microsoft.Win32.OpenFileDialog()
                    {
                        Title = Properties.Resources.CommonSelectFile.Replace("file", Properties.Resources.CommonTextFile.ToLower()), // "テキストファイルを選択してください。",
                        InitialDirectory = directory,
                        Filter = Properties.Resources.CommonTextFile + "|*.txt"
                    };

                    // ShowDialog returns a nullable bool, so only an explicit true means a file
                    // was chosen; on cancel the current text and file stay as they were.
                    if (ofd.ShowDialog() == true)
                    {
                        selectedInputFile = ofd.FileName;
                        // A file that can't be read is reported, and the inputs are enabled
                        // again below.
                        try
                        {
                            // Every U+FEFF character is removed from the read text, wherever it
                            // appears.
                            inputText = File.ReadAllText(selectedInputFile).Replace("\uFEFF", "");
                        }
                        catch (Exception ex)
                        {
                            Global.Log.Error(ex);
                            // The dialog-showing variant without a dispatcher hop is used here
                            // because this code already runs inside Dispatcher.Invoke.
                            CommonErrorDialog(ex.Message);
                        }
                    }

                    // Runs on every path through the dispatcher callback, so the form is enabled
                    // again whether the user picked a file, cancelled, or the read failed.
                    disableInputs = false;

                });
            });

        }

        /// <summary>
        /// Dispatcher-wrapped form of CommonErrorDialog for callers on background threads, such as
        /// the generation catch blocks and ShowAsync's error path.
        /// </summary>
        private void ShowCommonErrorDialog(string body)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError; //"エラー";
                okDialogProps.Body = body;
                StateHasChanged();
                okDialog.Show();
            });
        }

        /// <summary>
        /// Shows a SaveFileDialog on the WPF UI thread and returns the chosen path, or an empty
        /// string if the user cancels; callers test for empty before writing.
        /// </summary>
        private async Task<string> SaveFile(string filter, string initialDir = null, string initialFileName = null)
        {
            var res = "";
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var sfd = new Microsoft.Win32.SaveFileDialog { Filter = filter };

                    if (initialDir != null)
                    {
                        sfd.InitialDirectory = initialDir;
                    }

                    if (initialFileName != null)
                    {
                        sfd.FileName = initialFileName;
                    }

                    if (sfd.ShowDialog() == true)
                    {
                        res = sfd.FileName;
                    }
                });
            });
            return res;
        }

        /// <summary>
        /// Same steps as ShowCommonErrorDialog but without the dispatcher hop, so the caller must
        /// already be on the UI thread.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Properties.Resources.CommonError; //"エラー";
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }

        /// <summary>
        /// Opens the modal, clears any previous output and fills every option from the arguments or
        /// from saved settings. With text, it stores the settings and starts generation at once;
        /// without text, it clears the input and shows the input view. The caller receives no
        /// result, because exceptions are caught here.
        /// </summary>
        public async void ShowAsync(string lang, string text, int count, string type, int count2 = 0, string q_type = null, string difficulty = null)
        {
            try
            {
                await bsModal.ShowAsync();
                outputText = "";
                StateHasChanged();

                var src_lang = string.IsNullOrEmpty(lang) ? Properties.Settings.Default.SummarizeTextLanguage : lang; // 言語設定が保存されていない場合は日本語
                if (!string.IsNullOrWhiteSpace(src_lang))
                {
                    // Language resolution picks the first list value that starts with src_lang.
                    // For example, a saved value of zh becomes the first entry beginning with zh,
                    // and a value with no match falls back to ja.
                    if (LangAndVoice.AITargetLangs.Any(pair => pair.Value.StartsWith(src_lang)))
                    {
                        src_lang = LangAndVoice.AITargetLangs.Find(pair => pair.Value.StartsWith(src_lang)).Value;
                    }
                    else
                    {
                        src_lang = "ja";
                    }
                    sourceLang = src_lang;
                }
                else
                {
                    sourceLang = "ja";
                }

                // A null type means the saved output type is used; the discard only lets the
                // assignment be written as a conditional.
                _ = type == null ? outputType = Properties.Settings.Default.TextEditorOutputType : outputType = type;

                // count goes to whichever count belongs to the chosen type, and the others reload
                // from settings. The else branch covers every type except summarize and
                // bullet_points, including format, pick_q_a and create_q_a, so there count lands
                // in questionCount.
                if (outputType == "summarize")
                {
                    _ = count == 0 ? outputTextCount = Properties.Settings.Default.SummarizeTextCount : outputTextCount = count;
                    bulletPointCount = Properties.Settings.Default.TextEditorBulletPointCount;
                    questionCount = Properties.Settings.Default.TextEditorQuestionCount;

                }
                else if (outputType == "bullet_points")
                {
                    _ = count == 0 ? bulletPointCount = Properties.Settings.Default.TextEditorBulletPointCount : bulletPointCount = count;
                    outputTextCount = Properties.Settings.Default.SummarizeTextCount;
                    questionCount = Properties.Settings.Default.TextEditorQuestionCount;
                }
                else // MakeQuestion
                {
                    _ = count == 0 ? questionCount = Properties.Settings.Default.TextEditorQuestionCount : questionCount = count;
                    outputTextCount = Properties.Settings.Default.SummarizeTextCount;
                    bulletPointCount = Properties.Settings.Default.TextEditorBulletPointCount;
                }

                // Zero or null arguments mean the saved choice count, question format and
                // difficulty are used.
                _ = count2 == 0 ? choiceCount = Properties.Settings.Default.TextEditorChoiceCount : choiceCount = count2;

                _ = q_type == null ? questionFormat = Properties.Settings.Default.TextEditorQuestionFormat : questionFormat = q_type;

                _ = difficulty == null ? questionDifficulty = Properties.Settings.Default.TextEditorQuestionDifficulty : questionDifficulty = difficulty;

                // When text is supplied, generation starts right away. The settings are stored the
                // same way Save stores them, but Valid is not called, so an empty string reaches
                // the generation calls unchecked.
                if (text != null)
                {
                    inputText = text;

                    {
                        Properties.Settings.Default.SummarizeTextLanguage = sourceLang.Trim();
                        if (outputType == "summarize")
                        {
                            Properties.Settings.Default.SummarizeTextCount = outputTextCount;
                            Application.Current.Resources["SummarizeTextCount"] = outputTextCount.ToString();
                        }
                        else if (outputType == "bullet_points")
                        {
                            Properties.Settings.Default.TextEditorBulletPointCount = bulletPointCount;
                            Application.Current.Resources["TextEditorBulletPointCount"] = bulletPointCount.ToString();
                        }
                        else if (outputType == "make_question")
                        {
                            Properties.Settings.Default.TextEditorQuestionCount = questionCount;
                            Properties.Settings.Default.TextEditorQuestionFormat = questionFormat;
                            Properties.Settings.Default.TextEditorQuestionDifficulty = questionDifficulty;
                            Properties.Settings.Default.TextEditorChoiceCount = choiceCount;

                            Application.Current.Resources["TextEditorQuestionCount"] = questionCount.ToString();
                            Application.Current.Resources["TextEditorQuestionFormat"] = questionFormat;
                            Application.Current.Resources["TextEditorQuestionDifficulty"] = questionDifficulty;
                            Application.Current.Resources["TextEditorChoiceCount"] = choiceCount.ToString();
                        }
                        Properties.Settings.Default.TextEditorOutputType = outputType;
                        Properties.Settings.Default.Save();
                        Application.Current.Resources["SummarizeTextLanguage"] = sourceLang.Trim();
                        Application.Current.Resources["TextEditorOutputType"] = outputType;
                        // Fire-and-forget on the thread pool; ExecTextGeneration shows its own
                        // wait dialog and reports its own errors.
                        _ = Task.Run(() =>
                        {
                            ExecTextGeneration();
                        });
                    }
                }
                else
                {
                    // Without text, the dialog opens on an empty input form. isResult is reset
                    // here and shown by the StateHasChanged after appInfo is fetched.
                    inputText = "";
                    isResult = false;
                }
                appInfo = Auth.GetAppInfo();
                StateHasChanged();
            }
            catch (Exception e)
            {
                // Only a lost session is reported: the parent state is reset, the session cleared
                // and the message shown. Any other exception here is dropped without a message.
                if (!Auth.HasActiveSession)
                {
                    root.NotOnSession = false;
                    root.RefreshState();
                    clearSessionAction();
                    ShowCommonErrorDialog(e.Message);
                }
            }
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// The current output, including edits, becomes the new input and the view returns to the
        /// form. outputText is left as it is, so Check Result still works afterwards.
        /// </summary>
        public void SwapInOut()
        {
            inputText = outputText;
            isResult = false;
            StateHasChanged();
        }

        /// <summary>
        /// Reads the selection offsets of the result textarea through JavaScript helpers and copies
        /// that slice of outputText as plain text. For example, offsets 5 and 12 copy 7 characters.
        /// An empty selection copies nothing; afterwards the same range is selected again in the
        /// textarea.
        /// </summary>
        private async Task Copy()
        {
            var selStart = await JS.InvokeAsync<int>("GetSelectionStart", "outputtextsummary");
            var selEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "outputtextsummary");
            if (selStart == selEnd) return;

            System.Windows.Clipboard.SetData(DataFormats.Text, outputText.Substring(selStart, selEnd - selStart));

            await JS.InvokeVoidAsync("SetSelection", "outputtextsummary", selStart, selEnd);
        }

        /// <summary>
        /// Empties only the input text; the loaded file path and options stay.
        /// </summary>
        private void Clear()
        {
            inputText = "";
            StateHasChanged();
        }

        /// <summary>
        /// Inserts clipboard text at the selection end without replacing the selection. With input
        /// abcdef, selection 2 to 4 and clipboard XY, the result is abcdXYef, and the new selection
        /// 2 to 6 covers the old selection plus the pasted text. Into an empty input the clipboard
        /// text is simply assigned.
        /// </summary>
        private async Task Paste()
        {
            if (Clipboard.ContainsData(DataFormats.Text) && !String.IsNullOrEmpty(Clipboard.GetText()))
            {
                var selStart = await JS.InvokeAsync<int>("GetSelectionStart", "inputtextsummary");
                var selEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "inputtextsummary");
                var selText = Clipboard.GetText();

                if (string.IsNullOrEmpty(inputText))
                {
                    inputText = selText;
                }
                else
                {
                    inputText = inputText.Substring(0, selEnd) + selText + inputText.Substring(selEnd);
                    await JS.InvokeVoidAsync("SetSelection", "inputtextsummary", selStart, selEnd + selText.Length);
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// Asks the JavaScript Undo helper to act on the input textarea, then re-renders.
        /// </summary>
        private async void Undo()
        {
            await JS.InvokeVoidAsync("Undo", "inputtextsummary");
            StateHasChanged();
        }

        /// <summary>
        /// Selects the whole output textarea. Count() counts UTF-16 chars, which match the offsets
        /// the browser uses for textarea selections.
        /// </summary>
        private async void SelectAll()
        {
            if (!string.IsNullOrEmpty(outputText))
            {
                await JS.InvokeVoidAsync("SetSelection", "outputtextsummary", 0, outputText.Count());
                StateHasChanged();
            }
        }

        /// <summary>
        /// Null means the last Valid call passed; otherwise it holds the message Save shows in the
        /// error dialog.
        /// </summary>
        private string errorMessage = null;
        /// <summary>
        /// Checks in order and stops at the first failure: a loaded file must end in .txt
        /// (case-insensitive) and have a valid name, a language must be chosen, and there must be
        /// input text. The finally block re-renders on every path, including the early returns.
        /// </summary>
        private void Valid()
        {
            errorMessage = null;

            try
            {
                if (!string.IsNullOrEmpty(selectedInputFile))
                {
                    if (!selectedInputFile.ToLower().EndsWith(".txt"))
                    {
                        errorMessage = Properties.Resources.CommonInvalidFile; //"ファイルが不正です。";
                        return;
                    }

                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    if (Path.GetFileName(selectedInputFile).IndexOfAny(invalidChars) > 0)
                    {
                        errorMessage = Properties.Resources.CommonRegexError.Replace("filename", Properties.Resources.CommonInputFile) + "<br>/\"<>?[]:｜*, '~$"; //"指定された入力ファイル名は不正です。<br>/\"<>?[]:｜*, '~$";
                        return;
                    }
                }

                if (string.IsNullOrEmpty(sourceLang))
                {
                    errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.PPToVideoVoiceLang); // "言語を指定してください。";
                    return;
                }

                if (string.IsNullOrEmpty(inputText))
                {
                    errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.SummarizeInputText); // "入力テキストを指定してください。";
                    return;
                }

                var inputfilepath = selectedInputFile;
            }
            finally
            {
                StateHasChanged();
            }
        }


        /// <summary>
        /// Appends an ellipsis and shows the wait dialog on the UI thread. Dispatcher.Invoke
        /// returns the async lambda's Task, so awaiting it waits until ShowAsync has finished. The
        /// optional action runs when the user cancels from the dialog.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        /// <summary>
        /// Suggests the loaded file's folder (or My Documents) and InitialSaveTranslatedFileName,
        /// then writes outputText as UTF-8. Both the plain save and the confirmed overwrite end
        /// with a prompt offering to open the saved file.
        /// </summary>
        private async void DownloadText()
        {
            var initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(selectedInputFile))
            {
                initialDir = Path.GetDirectoryName(selectedInputFile);
            }
            var destFilePath = await SaveFile("テキストファイル|*.txt", initialDir, InitialSaveTranslatedFileName);

            if (!string.IsNullOrEmpty(destFilePath))
            {
                if (File.Exists(destFilePath))
                {
                    // ファイルが既存なら確認メッセージを出して、OKのときだけ上書き
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Properties.Resources.CommonOverwrite.Replace("filename", destFilePath),
                        ConfirmedAction = () =>
                        {
                            // On overwrite the text is first written to a temp file, then the
                            // existing file is deleted and the temp file moved into its place, so
                            // the old file is removed only after the new content exists on disk.
                            var tmpFile = Path.GetTempFileName();
                            file_write(outputText, tmpFile);

                            File.Delete(destFilePath);
                            File.Move(tmpFile, destFilePath);
                            ShowSaved();
                        }
                    });
                }
                else
                {
                    file_write(outputText, destFilePath);
                    ShowSaved();
                }

                // Local helper shared by both branches. It runs on the dispatcher and opens the
                // file with Global.ProcessStart only if the user confirms.
                void ShowSaved() => Application.Current.Dispatcher.Invoke(() =>
                {
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Properties.Resources.CommonSaveResultFinished, //"翻訳した結果を保存しました。<br/>今すぐ開きますか",
                        ConfirmedAction = () =>
                        {
                            Global.ProcessStart(destFilePath);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Shows a generic wait dialog whose cancel sets pleaseWaitDialog.Canceled, validates, and
        /// on failure closes the dialog and shows the message. On success it stores the options and
        /// starts ExecTextGeneration, which shows the wait dialog again with text for the chosen
        /// task.
        /// </summary>
        private async void Save()
        {
            await ShowPleaseWaitDialog(Properties.Resources.CommonWait, () => pleaseWaitDialog.Canceled = true);
            // 設定の検証
            Valid();
            if (errorMessage != null)
            {
                await pleaseWaitDialog.CloseAsync();
                ShowCommonErrorDialog(errorMessage);
                return;
            }

            {
                // Only the chosen output type's settings are stored, along with the language and
                // type, and mirrored into Application.Current.Resources under the same names as
                // the settings.
                Properties.Settings.Default.SummarizeTextLanguage = sourceLang.Trim();
                if (outputType == "summarize")
                {
                    Properties.Settings.Default.SummarizeTextCount = outputTextCount;
                    Application.Current.Resources["SummarizeTextCount"] = outputTextCount.ToString();
                }
                else if (outputType == "bullet_points")
                {
                    Properties.Settings.Default.TextEditorBulletPointCount = bulletPointCount;
                    Application.Current.Resources["TextEditorBulletPointCount"] = bulletPointCount.ToString();
                }
                else if (outputType == "make_question")
                {
                    Properties.Settings.Default.TextEditorQuestionCount = questionCount;
                    Properties.Settings.Default.TextEditorQuestionFormat = questionFormat;
                    Properties.Settings.Default.TextEditorQuestionDifficulty = questionDifficulty;
                    Properties.Settings.Default.TextEditorChoiceCount = choiceCount;

                    Application.Current.Resources["TextEditorQuestionCount"] = questionCount.ToString();
                    Application.Current.Resources["TextEditorQuestionFormat"] = questionFormat;
                    Application.Current.Resources["TextEditorQuestionDifficulty"] = questionDifficulty;
                    Application.Current.Resources["TextEditorChoiceCount"] = choiceCount.ToString();
                }
                Properties.Settings.Default.TextEditorOutputType = outputType;
                Properties.Settings.Default.Save();
                Application.Current.Resources["SummarizeTextLanguage"] = sourceLang.Trim();
                Application.Current.Resources["TextEditorOutputType"] = outputType;

                _ = Task.Run(() =>
                {
                    ExecTextGeneration();
                });
            }
        }

        /// <summary>
        /// Asks the server for one result per run. The Auth call for outputType starts a background
        /// job and returns its id, which is polled until it leaves the running state. A watcher on
        /// another task turns the wait dialog's Canceled flag into cancellation. Afterwards,
        /// success or failure, the temp folder is deleted, the result view is shown and, on success
        /// only, a completion dialog appears.
        /// </summary>
        public async void ExecTextGeneration()
        {
            //////// 処理開始 ////////

            var inputfilepath = selectedInputFile;
            var result = "";

            Task task = null;
            var succeed = true;

            // A fresh source per run means a cancellation from an earlier run does not carry over.
            cts = new CancellationTokenSource();
            token = cts.Token;

            var doingString = "";
            if (outputType == "summarize")
            {
                doingString = Properties.Resources.SummarizeTextDoing; // "要約文を生成をしています";
            }
            else if (outputType == "format")
            {
                doingString = Properties.Resources.FormatTextDoing; // "校正を生成をしています";
            }
            else if (outputType == "bullet_points")
            {
                doingString = Properties.Resources.BulletPointsDoing; // "箇条書きを生成をしています";
            }
            else if (outputType == "pick_q_a")
            {
                doingString = Properties.Resources.PickUpQADoing;
            }
            else if (outputType == "create_q_a")
            {
                doingString = Properties.Resources.CreateQADoing;
            }
            else if (outputType == "make_question")
            {
                doingString = Properties.Resources.MakingQuestionDoing;
            }
            // The resource's Doing placeholder is replaced with the text for the chosen type. The
            // cancel action only sets a flag; the watcher loop below acts on it.
            await ShowPleaseWaitDialog(Properties.Resources.CommonNowDoing.Replace("Doing", doingString), () =>
            {
                pleaseWaitDialog.Canceled = true;
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // Inner task that does the network work; the outer task watches it for
                    // completion and cancellation.
                    task = Task.Run(async () =>
                    {
                        string id = "";
                        if (outputType == "summarize")
                        {
                            progressString = Properties.Resources.SummarizeTextNow; // "要約文を生成をしています";
                            // Each branch sets the progress text, which reaches the wait dialog
                            // through the dispatcher, and starts the job with the parameters that
                            // type uses: summarize adds the target length, bullet_points the
                            // count, and make_question the count, format, choice count and
                            // difficulty.
                            id = Auth.SummarizeTextId(inputText, sourceLang, outputTextCount);
                        }
                        else if (outputType == "format")
                        {
                            progressString = Properties.Resources.FormatTextNow; // "校正を生成をしています";
                            id = Auth.FormatTextId(inputText, sourceLang);
                        }
                        else if (outputType == "bullet_points")
                        {
                            progressString = Properties.Resources.BulletPointsNow; // "箇条書きを生成をしています";
                            id = Auth.MakeBulletPointsId(inputText, sourceLang, bulletPointCount);
                        }
                        else if (outputType == "pick_q_a")
                        {
                            progressString = Properties.Resources.PickUpQANow;
                            id = Auth.PickUpQAndAId(inputText, sourceLang);
                        }
                        else if (outputType == "create_q_a")
                        {
                            progressString = Properties.Resources.CreateQANow;
                            id = Auth.MakeQAndAId(inputText, sourceLang);
                        }
                        else if (outputType == "make_question")
                        {
                            progressString = Properties.Resources.MakingQuestionNow;
                            id = Auth.MakeQuestionId(inputText, sourceLang, questionCount, questionFormat, choiceCount, questionDifficulty);
                        }

                        // Status is checked once at once, then after every 30-second wait. A job
                        // that ends at 70 seconds is seen at the fourth check, about 90 seconds
                        // in. Cancellation is checked only after each wait, so a cancelled run can
                        // stay in Task.Delay for up to 30 seconds.
                        var backProResponse = Auth.GetBackProcessText(id);
                        while (backProResponse.status == "running")
                        {
                            await Task.Delay(30000);
                            token.ThrowIfCancellationRequested();
                            backProResponse = Auth.GetBackProcessText(id);
                        }
                        if (backProResponse.status == "success")
                        {
                            // On success the result text is fetched with the same id and the usage
                            // figures are refreshed for infoString1.
                            result = Auth.GetBackProcessTextResult(id).result;
                            appInfo = Auth.GetAppInfo();
                        }
                        else
                        {
                            result = null;
                            // Any final status other than success is turned into an exception that
                            // carries the server's error message, which the catch blocks show to
                            // the user.
                            throw new Exception(backProResponse.ErrorMessage);
                        }

                        // A cancellation requested during the last fetch still ends the task as
                        // cancelled, even if the result arrived.
                        token.ThrowIfCancellationRequested();

                    });

                    // Until the inner task finishes, this loop keeps checking the wait dialog's
                    // Canceled flag. The first time it sees the flag set, it cancels cts so the
                    // inner task stops at its next token check, and throws TaskCanceledException
                    // to the general catch below.
                    while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                    {
                        if (!cts.IsCancellationRequested)
                        {
                            if (pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                    if (task.IsFaulted)
                    {
                        // The inner exception is rethrown so that the catch blocks see the
                        // original type, such as WebException, rather than the AggregateException
                        // wrapper.
                        throw task.Exception.InnerException;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // Network failures close the wait dialog and show the message, without the
                    // session check the general handler makes.
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                catch (Exception ex)
                {
                    // try..conchのcatchがうまく機能しないケースがあるため、ここでも拾う。
                    succeed = false;
                    // Besides closing the wait dialog and showing the message, the general handler
                    // clears the session when Auth reports none active, for example after a
                    // cancellation or a server error.
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                        if (!Auth.HasActiveSession)
                        {
                            clearSessionAction();
                        }
                    });
                    ShowCommonErrorDialog(ex.Message);
                }

                // Runs after the try block whether the run succeeded, failed or was cancelled.
                MyFile.DeleteDirectory(TempDirName);

                // 成功･失敗している場合はメッセージ用
                var title = "";
                var message = "";
                var result_title = "";
                if (outputType == "summarize")
                {
                    title = Properties.Resources.SummarizeTextFinish; // "要約生成の実行が完了しました";
                    message = Properties.Resources.SummarizeTextComplete; // "要約文の生成を行いました。";
                    result_title = Properties.Resources.TextGeneratorSummaryResult; // "要約結果";
                }
                else if (outputType == "format")
                {
                    title = Properties.Resources.FormatTextFinish; // "校正生成の実行が完了しました";
                    message = Properties.Resources.FormatTextComplete; // "校正文の生成を行いました。";
                    result_title = Properties.Resources.TextGeneratorFormatResult; // "校正結果";
                }
                else if (outputType == "bullet_points")
                {
                    title = Properties.Resources.BulletPointsFinish; // "箇条書き生成の実行が完了しました";
                    message = Properties.Resources.BulletPointsComplete; // "箇条書きの生成を行いました。";
                    result_title = Properties.Resources.TextGeneratorBulletPointResult; // "箇条書き結果";
                }
                else if (outputType == "pick_q_a")
                {
                    title = Properties.Resources.PickUpQAFinish;
                    message = Properties.Resources.PickUpQAComplete;
                    result_title = Properties.Resources.TextGeneratorPickUpResult;
                }
                else if (outputType == "create_q_a")
                {
                    title = Properties.Resources.CreateQAFinish;
                    message = Properties.Resources.CreateQAComplete;
                    result_title = Properties.Resources.TextGeneratorCreateQAResult;
                }
                else if (outputType == "make_question")
                {
                    title = Properties.Resources.MakingQuestionFinish;
                    message = Properties.Resources.MakingQuestionComplete;
                    result_title = Properties.Resources.TextGeneratorMakeQuestionResult;
                }

                // On the UI thread the result goes into the output area and the result view opens
                // even after a failure, where result is empty or null. The completion dialog with
                // the type-specific title and message appears only when succeed is still true.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    outputText = result;
                    isResult = true;
                    outputResult = result_title;
                    await pleaseWaitDialog.CloseAsync();

                    if (succeed)
                    {
                        okDialogProps = new OKDialogProps();
                        okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                        okDialogProps.Title = title;
                        okDialogProps.Body = message;
                        StateHasChanged();
                        okDialog.Show();
                    }
                });

                // Runs SelectAll on the component's synchronization context, so a fresh result is
                // selected and ready to copy. With empty output it does nothing.
                await InvokeAsync(SelectAll);
            });
        }

        /// <summary>
        /// Sets canCopy from the output textarea's current selection: true only when start and end
        /// differ.
        /// </summary>
        private async void SelectText()
        {
            var selStart = await JS.InvokeAsync<int>("GetSelectionStart", "outputtextsummary");
            var selEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "outputtextsummary");
            canCopy = selStart != selEnd;
            StateHasChanged();
        }

        /// <summary>
        /// Clears canCopy, as when the output textarea has no usable selection.
        /// </summary>
        private void NotFocus()
        {
            canCopy = false;
            StateHasChanged();
        }

        /// <summary>
        /// UTF-8で、指定したパスにファイルを作成し、テキストを書き込むメソッド
        /// </summary>
        /// <param name="text"></param>
        /// <param name="path"></param>
        private void file_write(string text, string path)
        {
            //一つのstreamWriterオブジェクトを使い回し、streamWriterオブジェクトには出力するファイルのパスを与え、さらに新規作成するか追加書き込みにするかを指定
            System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8);
            // WriteLine adds a line break after the text. Encoding.UTF8 makes StreamWriter write a
            // UTF-8 byte order mark at the start of the new file, and any write error is only
            // printed to the console, so callers still go on to report the file as saved.
            try
            {
                //指定したファイルにtextを書き込む
                streamWriter.WriteLine(text);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
            finally
            {
                //ファイルを閉じる
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Opens the translation dialog on the UI thread. Its confirmation comes back through the
        /// action wired in BuildRenderTree to TranslateText.
        /// </summary>
        public async void ConfirmTranslateText()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmTranslationDialog.ShowAsync();
            });
        }

        /// <summary>
        /// Hides this modal before handing off. It resets the parent's session flag and refreshes
        /// it, then passes the four values unchanged to translateAction.
        /// </summary>
        public async void TranslateText(string text, string srcLang, string dstLang, string engine)
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            translateAction(text, srcLang, dstLang, engine);
        }

        /// <summary>
        /// Close button: hides the modal, resets and refreshes the parent's state, then calls
        /// closeAction. Input, output and options are kept for the next ShowAsync, which reloads
        /// most of them.
        /// </summary>
        private async void Cancel()
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }
    }
}
