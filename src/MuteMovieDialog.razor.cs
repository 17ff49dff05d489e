/*
 * Builds a modal dialog with RenderTreeBuilder where the user picks an MP4 file, previews it
 * through a JavaScript module, lists time ranges to silence, and writes a new file with an ffmpeg
 * command. ShowAsync must run first: it imports that module and resets state, and video calls are
 * skipped while the module is null. Row edits change MuteSections in place and re-render. Save
 * runs Valid, resolves the output path, confirms any overwrite, then runs Do on a worker thread.
 * Pickers and the wait dialog run on the WPF dispatcher, and chosen folders are saved in
 * application settings.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Size = BlazorStrap.Size;

namespace POPCORN
{
    /// <summary>
    /// Implements IAsyncDisposable so that DisposeAsync can release the imported JS module, the
    /// video listener and the .NET object reference handed to JavaScript when the component is
    /// removed.
    /// </summary>
    public class MuteMovieDialog : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime JS { get; set; }
        /// <summary>
        /// Imported lazily in ShowAsync and cached. It stays null until the first show, and the
        /// interop paths check it before calling into the video element.
        /// </summary>
        private IJSObjectReference? module;

        /// <summary>
        /// Parent state holder. Valid and Cancel dereference it with ! to set NotOnSession to false
        /// and call RefreshState, so it must be supplied before either runs.
        /// </summary>
        [Parameter]
        public Root? root { get; set; }
        /// <summary>
        /// Parameters for the shared OKDialog. CommonErrorDialog replaces the whole object rather
        /// than editing it, and BuildRenderTree passes its properties down on the next render.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        /// <summary>
        /// Invoked at the end of Cancel, after the modal is hidden. A null value is tolerated by
        /// the ?. call.
        /// </summary>
        [Parameter]
        public Action? closeAction { get; set; }
        /// <summary>
        /// Invoked by Valid when validation fails and Auth reports no active session. It is
        /// dereferenced with !, so a parent that can reach that path must set it.
        /// </summary>
        [Parameter]
        public Action? clearSessionAction { get; set; }

        /// <summary>
        /// Captured during render on the video element, which only exists while MovieSource is
        /// non-empty. Until then its Id is empty, and ResetDialogState checks that before calling
        /// JS.
        /// </summary>
        private  ElementReference videoElementRef;
        /// <summary>
        /// Created once on first render and passed to addVideoTimeUpdateListener so the script can
        /// call UpdateSeekBarFromVideo. It is disposed in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<MuteMovieDialog>? dotNetHelper;

        /// <summary>
        /// Backing field for MovieSource. SelectFile and ResetDialogState write it directly, so the
        /// setter's LoadMovieInfo call does not fire at that moment.
        /// </summary>
        private string _movieSource = "";
        /// <summary>
        /// Starting folder for the next file picker. ResetDialogState loads it from settings and
        /// each successful pick updates it. SelectFile falls back to Documents when it is empty or
        /// missing.
        /// </summary>
        private string _sourceDir = "";
        private string _destDir = "";
        private string _outputName = "";
        /// <summary>
        /// Set by Valid to the message of the first failing check, or null when every check passes.
        /// </summary>
        private string? errorMessage;

        /// <summary>
        /// One silenced range in seconds: Do sets the audio from StartTime to StartTime + Duration
        /// to volume 0. The row inputs change instances in place, so the list holds live references
        /// that the render lambdas share.
        /// </summary>
        public class MuteSection
        {
            public double StartTime { get; set; }
            /// <summary>
            /// Two seconds is the starting length. AddRow and AddRowAtCurrentPosition also use 2
            /// when there is no previous row to copy.
            /// </summary>
            public double Duration { get; set; } = 2;
        }
        /// <summary>
        /// Kept in insertion order except after AddRowAtCurrentPosition, which re-sorts it. Valid
        /// and Do each sort a copy by StartTime, so the list's own order does not change the output
        /// file.
        /// </summary>
        private List<MuteSection> MuteSections { get; set; } = new();

        /// <summary>
        /// Filled by AddComponentReferenceCapture in BuildRenderTree. They are null before the
        /// first render, and callers dereference them with !.
        /// </summary>
        private OKDialog? okDialog { get; set; }
        private BSModal? bsModal { get; set; }
        private ConfirmDialogYesNo? confirmDialogYesNo { get; set; }
        private PleaseWaitDialog? pleaseWaitDialog { get; set; }


        /// <summary>
        /// Semicolon-separated glob list. MovieExtensionList strips the asterisks and empty
        /// entries, so "*.mp4;" becomes the single entry ".mp4" that GetDestinationFullPath uses.
        /// </summary>
        private const string MovieExtensions = "*.mp4;";
        private bool _disableInputs = false;
        /// <summary>
        /// Recomputed on each access. Replace gives ".mp4;", Split gives [".mp4", ""], and FindAll
        /// drops the blank entry, leaving [".mp4"].
        /// </summary>
        private List<string> MovieExtensionList => MovieExtensions
            .Replace("*", "")
            .Split(';')
            .ToList()
            .FindAll(g => !string.IsNullOrWhiteSpace(g));

        /// <summary>
        /// Raw SVG markup inserted with AddMarkupContent, so it reaches the DOM unencoded. The same
        /// plus icon serves both add buttons.
        /// </summary>
        private const string PlusIconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" class=\"bi bi-plus-lg\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M8 2a.5.5 0 0 1 .5.5v5h5a.5.5 0 0 1 0 1h-5v5a.5.5 0 0 1-1 0v-5h-5a.5.5 0 0 1 0-1h5v-5A.5.5 0 0 1 8 2\"></path></svg>";
        private const string PlayIconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" class=\"bi bi-play-fill\" viewBox=\"0 0 16 16\"><path d=\"m11.596 8.697-6.363 3.692c-.54.313-1.233-.066-1.233-.697V4.308c0-.63.692-1.01 1.233-.696l6.363 3.692a.802.802 0 0 1 0 1.393\"></path></svg>";
        private const string TrashIconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" class=\"bi bi-trash-fill\" viewBox=\"0 0 16 16\"><path d=\"M2.5 1a1 1 0 0 0-1 1v1a1 1 0 0 0 1 1H3v9a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2V4h.5a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1H10a1 1 0 0 0-1-1H7a1 1 0 0 0-1 1zm3 4a.5.5 0 0 1 .5.5v7a.5.5 0 0 1-1 0v-7a.5.5 0 0 1 .5-.5M8 5a.5.5 0 0 1 .5.5v7a.5.5 0 0 1-1 0v-7A.5.5 0 0 1 8 5m3 .5v7a.5.5 0 0 1-1 0v-7a.5.5 0 0 1 1 0\"></path></svg>";


        /// <summary>
        /// Every assignment re-renders, so the fieldset's disabled attribute and the Save/Wait
        /// button swap take effect at once. SelectFile and SelectFolder use it as a busy guard so a
        /// second picker cannot open.
        /// </summary>
        private bool disableInputs
        {
            get => _disableInputs;
            set
            {
                _disableInputs = value;
                StateHasChanged();
            }
        }


        /// <summary>
        /// Assigning a new non-empty path starts LoadMovieInfo, which is async void, so the setter
        /// does not wait for it. Assigning empty or null clears the duration and seek position. The
        /// error paths assign null, which takes the reset branch and hides the video row on the
        /// next render. Assigning the same value does nothing, not even a re-render.
        /// </summary>
        public string MovieSource
        {
            get => _movieSource;
            set
            {
                if (_movieSource != value)
                {
                    _movieSource = value;
                    if (!string.IsNullOrEmpty(_movieSource))
                    {
                        LoadMovieInfo();
                    }
                    else
                    {
                        movieDuration = 0;
                        currentSeekBarPosition = 0;
                    }
                    StateHasChanged();
                }
            }
        }
        /// <summary>
        /// The setter re-renders on each write. The read-only text box only changes through
        /// SelectFolder and ResetDialogState, which assign it.
        /// </summary>
        public string DestDir
        {
            get => _destDir;
            set { _destDir = value; StateHasChanged(); }
        }
        /// <summary>
        /// Bound two-way to the output name box through an onchange binder. SelectFile fills it
        /// with the source name plus a _muted suffix.
        /// </summary>
        public string OutputName { get => _outputName; set { _outputName = value; StateHasChanged(); } }

        /// <summary>
        /// Length in seconds, read with FFMpeg.GetDuration in LoadMovieInfo. A value of 0 means
        /// unknown, and Valid then skips the end-of-movie check.
        /// </summary>
        private double movieDuration { get; set; }
        /// <summary>
        /// Last playback time the script reported through UpdateSeekBarFromVideo. It is reset to 0
        /// whenever the source changes.
        /// </summary>
        private double currentSeekBarPosition { get; set; }

        /// <summary>
        /// Emits the main BSModal plus three sibling dialogs (OK, yes/no, please-wait). They stay
        /// mounted so the code can show them on demand through the captured references. Sequence
        /// numbers are literal constants that the diff uses to match frames between renders, so a
        /// new frame needs its own fixed number rather than a computed one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "Class", "tool-dialog");
            builder.AddAttribute(2, "IsCentered", true);
            builder.AddAttribute(3, "IsStaticBackdrop", true);
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(7, "h5");
                header.AddAttribute(8, "class", "modal-title");
                header.AddContent(9, Properties.Resources.VideoMutingParts);
                header.CloseElement();
            }));
            // The body is passed as a method group converted to a fragment, so it runs on each
            // render of the modal and reads the current field values.
            builder.AddAttribute(10, "Content", (RenderFragment)BuildContent);
            builder.AddComponentReferenceCapture(258, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(260);
            // The OK dialog's text and icon come from okDialogProps at render time, so
            // CommonErrorDialog re-renders before it calls Show.
            builder.AddAttribute(261, "Body", okDialogProps.Body);
            builder.AddAttribute(262, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(263, "Title", okDialogProps.Title);
            builder.AddAttribute(264, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(265, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(267);
            builder.AddComponentReferenceCapture(268, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(270);
            builder.AddComponentReferenceCapture(271, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the modal body inside one fieldset whose disabled attribute follows
        /// disableInputs, which disables every native input and button inside at once while a
        /// picker is open. In order it renders the source picker, the video preview (only with a
        /// source), the mute-section table, the destination folder, the output name and the action
        /// buttons.
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(11, "fieldset");
            builder.AddAttribute(12, "disabled", disableInputs);

            builder.OpenComponent<BSRow>(13);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(15);
                row.AddAttribute(16, "Column", "3");
                row.AddAttribute(17, "Class", "text-end th");
                row.AddAttribute(18, "ChildContent", (RenderFragment)(col =>
                {
                    col.AddContent(19, Properties.Resources.CommonVideoFile);
                    col.AddMarkupContent(20, ":");
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(22);
                row.AddAttribute(23, "Column", "7");
                row.AddAttribute(24, "Class", "text-start");
                row.AddAttribute(25, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenElement(26, "input");
                    col.AddAttribute(27, "type", "text");
                    col.AddAttribute(28, "class", "w-100 form-control");
                    col.AddAttribute(29, "style", "cursor:pointer; height: -webkit-fill-available;");
                    col.AddAttribute(30, "value", MovieSource);
                    col.AddAttribute(31, "readonly", "readonly");
                    // The read-only box and the button beside it both open the picker, so the path
                    // text only changes through SelectFile.
                    col.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
                    col.CloseElement();
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(34);
                row.AddAttribute(35, "Column", "2");
                row.AddAttribute(36, "Class", "text-start");
                row.AddAttribute(37, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenComponent<BSButton>(38);
                    col.AddAttribute(39, "Class", "popcorn-button-outlined btn-sm");
                    col.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
                    col.AddAttribute(41, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddContent(42, Properties.Resources.Reference);
                        button.AddMarkupContent(43, "...");
                    }));
                    col.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // The preview row is left out while no source is set, so videoElementRef stays
            // uncaptured and the JS calls that need it are guarded or skipped.
            if (!string.IsNullOrEmpty(MovieSource))
            {
                builder.OpenComponent<BSRow>(44);
                builder.AddAttribute(45, "Class", "mt-2");
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(47);
                    row.AddAttribute(48, "Column", "12");
                    row.AddAttribute(49, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(50, "div");
                        col.AddAttribute(51, "class", "d-flex justify-content-center align-items-end");

                        col.OpenElement(52, "video");
                        col.AddAttribute(53, "controls");
                        col.AddAttribute(54, "style", "max-height: 250px; background-color: black;");
                        // Captures the element so the JS module can attach the byte source, the
                        // time listener and the playback commands to it.
                        col.AddElementReferenceCapture(55, value => videoElementRef = value);
                        col.AddMarkupContent(56, "Your browser does not support the video tag.");
                        col.CloseElement();

                        col.OpenComponent<BSButton>(58);
                        col.AddAttribute(59, "Size", Size.Small);
                        col.AddAttribute(60, "Class", "popcorn-button-outlined btn-sm ms-2");
                        // Adds a row that starts at the player's current time; see
                        // AddRowAtCurrentPosition.
                        col.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRowAtCurrentPosition));
                        col.AddAttribute(62, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddMarkupContent(63, PlusIconSvg + " ( ");
                            button.AddContent(64, Properties.Resources.AddMuteSectionHere);
                            button.AddMarkupContent(65, " )");
                        }));
                        col.CloseComponent();

                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "mute-section-table my-2");

            builder.OpenComponent<BSRow>(68);
            builder.AddAttribute(69, "Class", "fw-bold mute-section-header");
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(71);
                row.AddAttribute(72, "Column", "1");
                row.CloseComponent();

                row.OpenComponent<BSCol>(74);
                row.AddAttribute(75, "Column", "3");
                row.AddAttribute(76, "ChildContent", (RenderFragment)(col => col.AddContent(77, Properties.Resources.TrimVideoStartPoint)));
                row.CloseComponent();

                row.OpenComponent<BSCol>(79);
                row.AddAttribute(80, "Column", "3");
                row.AddAttribute(81, "ChildContent", (RenderFragment)(col => col.AddContent(82, Properties.Resources.SilenceSeconds)));
                row.CloseComponent();

                row.OpenComponent<BSCol>(84);
                row.AddAttribute(85, "Column", "1");
                row.CloseComponent();

                row.OpenComponent<BSCol>(87);
                row.AddAttribute(88, "Column", "1");
                row.CloseComponent();

                row.OpenComponent<BSCol>(90);
                row.AddAttribute(91, "Column", "1");
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(93, "div");
            // Pairs each section with its index. Each foreach iteration gets fresh variables, so
            // each row's lambdas capture their own section and index.
            foreach (var (section, index) in MuteSections.Select((item, i) => (item, i)))
            {
                builder.OpenComponent<BSRow>(94);
                builder.AddAttribute(95, "Class", "mb-1 align-items-center mute-section-row");
                builder.AddAttribute(96, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(97);
                    row.AddAttribute(98, "Column", "1");
                    row.AddAttribute(99, "Class", "text-end d-flex align-items-center");
                    row.AddAttribute(100, "ChildContent", (RenderFragment)(col =>
                    {
                        // Display numbers are 1-based, so the first row shows "1.".
                        col.AddContent(101, index + 1);
                        col.AddContent(102, ".");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(104);
                    row.AddAttribute(105, "Column", "3");
                    row.AddAttribute(106, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSInput<double>>(107);
                        col.AddAttribute(108, "InputType", InputType.Number);
                        col.AddAttribute(109, "size", BlazorStrap.Size.Small);
                        // Step 0.001 matches the three-decimal rounding in
                        // AddRowAtCurrentPosition. Valid still rejects negative starts on Save,
                        // whatever the input allows.
                        col.AddAttribute(110, "step", "0.001");
                        col.AddAttribute(111, "min", "0");
                        col.AddAttribute(112, "Value", section.StartTime);
                        // Writes straight into the live MuteSection. The callback's receiver is
                        // this component, so the dialog re-renders after each change.
                        col.AddAttribute(113, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => section.StartTime = value));
                        col.AddAttribute(114, "ValueExpression", (Expression<Func<double>>)(() => section.StartTime));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(116);
                    row.AddAttribute(117, "Column", "3");
                    row.AddAttribute(118, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSInput<double>>(119);
                        col.AddAttribute(120, "InputType", InputType.Number);
                        col.AddAttribute(121, "size", BlazorStrap.Size.Small);
                        col.AddAttribute(122, "step", "0.001");
                        // A duration must be positive. 0.001 is the smallest allowed value, and
                        // Valid rejects zero or less.
                        col.AddAttribute(123, "min", "0.001");
                        col.AddAttribute(124, "Value", section.Duration);
                        col.AddAttribute(125, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => section.Duration = value));
                        col.AddAttribute(126, "ValueExpression", (Expression<Func<double>>)(() => section.Duration));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(128);
                    row.AddAttribute(129, "Column", "1");
                    row.AddAttribute(130, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(131);
                        col.AddAttribute(132, "Size", Size.Small);
                        col.AddAttribute(133, "Class", "p-1");
                        col.AddAttribute(134, "Color", BSColor.Light);
                        // The lambda captures the section object, so a click plays the row's
                        // current start and duration, including edits made after render.
                        col.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaySection(section)));
                        col.AddAttribute(136, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(137, PlayIconSvg)));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(139);
                    row.AddAttribute(140, "Column", "1");
                    row.AddAttribute(141, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(142);
                        col.AddAttribute(143, "Size", Size.Small);
                        col.AddAttribute(144, "Class", "p-1 button-gray");
                        // Deletes by the index captured at render time. The list re-renders after
                        // every change, so the index matches the row on screen.
                        col.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRow(index)));
                        col.AddAttribute(146, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(147, TrashIconSvg)));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();

                    // Only the last row carries the add button. The other rows get an empty column
                    // of the same width so the grid stays aligned.
                    if (index == MuteSections.Count - 1)
                    {
                        row.OpenComponent<BSCol>(148);
                        row.AddAttribute(149, "Column", "1");
                        row.AddAttribute(150, "ChildContent", (RenderFragment)(col =>
                        {
                            col.OpenComponent<BSButton>(151);
                            col.AddAttribute(152, "Size", Size.Small);
                            col.AddAttribute(153, "Class", "popcorn-button-outlined btn-sm");
                            col.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
                            col.AddAttribute(155, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(156, PlusIconSvg)));
                            col.CloseComponent();
                        }));
                        row.CloseComponent();
                    }
                    else
                    {
                        row.OpenComponent<BSCol>(157);
                        row.AddAttribute(158, "Column", "1");
                        row.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // With no sections, the table shows only an add button. The first row it creates
            // starts at 0 and lasts 2 seconds.
            if (!MuteSections.Any())
            {
                builder.OpenComponent<BSRow>(159);
                builder.AddAttribute(160, "Class", "mb-1 align-items-center");
                builder.AddAttribute(161, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(162);
                    row.AddAttribute(163, "Column", "11");
                    row.AddAttribute(164, "Class", "text-end");
                    row.CloseComponent();

                    row.OpenComponent<BSCol>(166);
                    row.AddAttribute(167, "Column", "1");
                    row.AddAttribute(168, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(169);
                        col.AddAttribute(170, "Size", Size.Small);
                        col.AddAttribute(171, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
                        col.AddAttribute(173, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(174, PlusIconSvg)));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }
            // Closes the rows div first, then the table div opened above it.
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<BSRow>(176);
            builder.AddAttribute(177, "Class", "mt-3");
            builder.AddAttribute(178, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(179);
                row.AddAttribute(180, "Column", "3");
                row.AddAttribute(181, "Class", "text-end th");
                row.AddAttribute(182, "ChildContent", (RenderFragment)(col =>
                {
                    col.AddContent(183, Properties.Resources.CommonDestDir);
                    col.AddMarkupContent(184, ":");
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(186);
                row.AddAttribute(187, "Column", "7");
                row.AddAttribute(188, "Class", "text-start");
                row.AddAttribute(189, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenElement(190, "input");
                    col.AddAttribute(191, "type", "text");
                    col.AddAttribute(192, "class", "w-100 form-control");
                    col.AddAttribute(193, "style", "cursor:pointer; height: -webkit-fill-available;");
                    col.AddAttribute(194, "value", DestDir);
                    col.AddAttribute(195, "readonly", "readonly");
                    col.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
                    col.CloseElement();
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(198);
                row.AddAttribute(199, "Column", "2");
                row.AddAttribute(200, "Class", "text-start");
                row.AddAttribute(201, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenComponent<BSButton>(202);
                    col.AddAttribute(203, "Class", "popcorn-button-outlined btn-sm");
                    col.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
                    col.AddAttribute(205, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddContent(206, Properties.Resources.Reference);
                        button.AddMarkupContent(207, "...");
                    }));
                    col.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(209);
            builder.AddAttribute(210, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(211);
                row.AddAttribute(212, "Column", "3");
                row.AddAttribute(213, "Class", "text-end th");
                row.AddAttribute(214, "ChildContent", (RenderFragment)(col =>
                {
                    col.AddContent(215, Properties.Resources.CommonOutputFilename);
                    col.AddMarkupContent(216, ":");
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(218);
                row.AddAttribute(219, "Column", "7");
                row.AddAttribute(220, "Class", "text-start");
                row.AddAttribute(221, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenElement(222, "input");
                    col.AddAttribute(223, "type", "text");
                    col.AddAttribute(224, "class", "form-control w-100");
                    col.AddAttribute(225, "style", "height: -webkit-fill-available;");
                    // BindConverter and CreateBinder do what @bind does. The value is pushed on
                    // render, and OutputName updates on the change event, which fires when the box
                    // is committed rather than on each keystroke.
                    col.AddAttribute(226, "value", BindConverter.FormatValue(OutputName));
                    col.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => OutputName = value, OutputName));
                    // Tells the renderer that the onchange handler updates value, so the DOM value
                    // stays in step with what the user typed.
                    col.SetUpdatesAttributeName("value");
                    col.CloseElement();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(229);
            builder.AddAttribute(230, "Class", "mt-4");
            builder.AddAttribute(231, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(232);
                row.AddAttribute(233, "Column", "6");
                row.CloseComponent();

                row.OpenComponent<BSCol>(235);
                row.AddAttribute(236, "Column", "3");
                row.AddAttribute(237, "ChildContent", (RenderFragment)(col =>
                {
                    // While busy, a Wait button with no click handler replaces Save, and the early
                    // return skips the Save markup.
                    if (disableInputs)
                    {
                        col.OpenComponent<BSButton>(238);
                        col.AddAttribute(239, "Class", "popcorn-button w-100");
                        col.AddAttribute(240, "ChildContent", (RenderFragment)(button => button.AddContent(241, Properties.Resources.CommonWait)));
                        col.CloseComponent();
                        return;
                    }
                    col.OpenElement(242, "fieldset");
                    col.AddAttribute(243, "class", "w-100");
                    col.OpenComponent<BSButton>(244);
                    col.AddAttribute(245, "Class", "popcorn-button w-100");
                    col.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                    col.AddAttribute(247, "ChildContent", (RenderFragment)(button => button.AddContent(248, Properties.Resources.ExecuteVideoMutingParts)));
                    col.CloseComponent();
                    col.CloseElement();
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(250);
                row.AddAttribute(251, "Column", "3");
                row.AddAttribute(252, "ChildContent", (RenderFragment)(col =>
                {
                    col.OpenComponent<BSButton>(253);
                    col.AddAttribute(254, "Class", "popcorn-button-outlined w-100");
                    col.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                    col.AddAttribute(256, "ChildContent", (RenderFragment)(button => button.AddContent(257, Properties.Resources.CommonCancel)));
                    col.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Must be awaited before any other use. It imports the JS module on the first call only,
        /// clears the previous run's state, then opens the modal. bsModal is captured on the first
        /// render, so the component must have rendered once before this is called.
        /// </summary>
        public async Task ShowAsync()
        {
            if (module == null)
            {
                // The result of this dynamic import is stored in the field, so later calls skip
                // the import.
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/MuteMovieDialog.js");
                this.module = module;
            }
            await ResetDialogState();
            await bsModal!.ShowAsync();
            StateHasChanged();
        }
        /// <summary>
        /// Creates the .NET reference once. After each render with a source set, it calls
        /// addVideoTimeUpdateListener again, so a video element re-created when the preview row
        /// reappears also gets a listener. A JS failure is logged rather than thrown, so rendering
        /// continues.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {

                dotNetHelper = DotNetObjectReference.Create(this);
            }
            if (module != null && !string.IsNullOrEmpty(MovieSource))
            {
                try
                {
                    await module.InvokeVoidAsync("addVideoTimeUpdateListener", videoElementRef, dotNetHelper);
                }
                catch (JSException ex)
                {
                    Global.Log.Error("Failed to add video update listener", ex);
                }
            }
        }

        /// <summary>
        /// Revokes the blob URL and removes the listener first, logging JS errors as warnings. The
        /// finally block disposes the module even if that cleanup failed and sets it to null, so
        /// later code sees no module. The .NET reference is disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (module != null)
            {
                try
                {
                    try
                    {
                        await module.InvokeVoidAsync("revokeVideoBlobUrl", videoElementRef);
                        await module.InvokeVoidAsync("removeVideoTimeUpdateListener", videoElementRef);
                    }
                    catch (JSException ex)
                    {
                        Global.Log.Warn("Failed to clean up JS resources during dispose.", ex);
                    }
                }
                finally
                {
                    await module.DisposeAsync();
                    module = null;
                }
            }
            dotNetHelper?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Opens the WPF file picker through Application.Current.Dispatcher, which runs the dialog
        /// on the WPF UI thread, while Task.Run moves the call off the caller. disableInputs is set
        /// first as a busy flag and cleared whether the user picks a file or cancels.
        /// </summary>
        private async void SelectFile()
        {
            if (disableInputs) return;
            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke<Task>(async () =>
                {
                    string? _initialDir = _sourceDir;

                    if (string.IsNullOrEmpty(_initialDir) || !Directory.Exists(_initialDir))
                    {
                        // Falls back to Documents when the saved folder is unset or no longer
                        // exists.
                        _initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                    // The title replaces the word "file" in the resource text with the lowercased
                    // video-file label. The filter lists only .mp4 files, which matches Valid's
                    // MP4-only rule.
                    var openFileDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = Properties.Resources.CommonSelectFile.Replace("file", Properties.Resources.CommonVideoFile.ToLower()),
                        InitialDirectory = _initialDir,
                        Filter = $"MP4 Video|*.mp4",

                    };

                    if (openFileDialog.ShowDialog() == true)
                    {
                        // Writes the field, not the property, so the setter's LoadMovieInfo does
                        // not run here. The explicit call below loads the file once, after
                        // OutputName is set.
                        _movieSource = openFileDialog.FileName;
                        _sourceDir = Path.GetDirectoryName(_movieSource);
                        // Saved so that the next ResetDialogState starts the picker in this
                        // folder.
                        POPCORN.Properties.Settings.Default.MuteMovieSourceDir = _sourceDir;
                        POPCORN.Properties.Settings.Default.Save();

                        var filenameWithoutExt = Path.GetFileNameWithoutExtension(_movieSource);
                        var ext = Path.GetExtension(_movieSource);
                        // For example, C:\in\clip.mp4 gives the OutputName clip_muted.mp4.
                        OutputName = $"{filenameWithoutExt}_muted{ext}";

                        StateHasChanged();
                        LoadMovieInfo();
                    }
                    disableInputs = false;
                });
            });
        }
        /// <summary>
        /// Reads the duration, then pushes the file into the player. It returns at once for an
        /// empty or missing path. Any failure shows the invalid-file error and sets MovieSource to
        /// null, which zeroes the duration and hides the preview. It is async void, so callers
        /// cannot await it.
        /// </summary>
        private async void LoadMovieInfo()
        {
            if (string.IsNullOrEmpty(MovieSource) || !File.Exists(MovieSource)) return;
            try
            {
                // When GetDuration returns a string, the invariant culture reads it with a dot as
                // the decimal separator under any UI locale, so "93.48" gives 93.48.
                movieDuration = Convert.ToDouble(FFMpeg.GetDuration(MovieSource), System.Globalization.CultureInfo.InvariantCulture);
                currentSeekBarPosition = 0;

                await LoadVideoSource();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Global.Log.Error($"動画情報の取得に失敗しました: {MovieSource}", ex);
                CommonErrorDialog(POPCORN.Properties.Resources.CompressVideoInvalidFile);
                MovieSource = null;
            }
        }

        /// <summary>
        /// Reads the whole file into a byte array and sends it to loadVideoWithBytes with a MIME
        /// type chosen by extension. It does nothing until the module is loaded. Each failure kind
        /// gets its own log entry and dialog, and each one clears MovieSource. A missing file only
        /// logs a warning and leaves the source set.
        /// </summary>
        private async Task LoadVideoSource()
        {
            if (!string.IsNullOrEmpty(MovieSource) && File.Exists(MovieSource) && module != null)
            {
                try
                {
                    byte[] movieBytes = await File.ReadAllBytesAsync(MovieSource);

                    string contentType = "application/octet-stream";
                    // The extension is lowercased before the comparison, so ".MP4" maps to
                    // video/mp4. Unknown extensions keep application/octet-stream.
                    string extension = Path.GetExtension(MovieSource).ToLowerInvariant();
                    if (extension == ".mp4") contentType = "video/mp4";
                    else if (extension == ".webm") contentType = "video/webm";
                    else if (extension == ".ogg") contentType = "video/ogg";
                    Global.Log.Warn($"Could not detect content type for {MovieSource}, falling back to {contentType}");
                    await module.InvokeVoidAsync("loadVideoWithBytes", videoElementRef, movieBytes, contentType);
                }
                catch (FileNotFoundException)
                {
                    Global.Log.Error($"Video file not found: {MovieSource}");
                    CommonErrorDialog(POPCORN.Properties.Resources.CommonNotFound.Replace("File", MovieSource));
                    MovieSource = null;
                }
                catch (IOException ioEx)
                {
                    Global.Log.Error($"Error reading video file: {MovieSource}", ioEx);
                    CommonErrorDialog(ioEx.Message);
                    MovieSource = null;
                }
                catch (JSException jsEx)
                {
                    Global.Log.Error($"JavaScript error calling loadVideoWithBytes", jsEx);
                    CommonErrorDialog("Failed to load video player.");
                    MovieSource = null;
                }
                catch (Exception ex)
                {
                    Global.Log.Error($"Unexpected error loading video source: {MovieSource}", ex);
                    CommonErrorDialog(POPCORN.Properties.Resources.CommonError);
                    MovieSource = null;
                }
            }
            else if (!string.IsNullOrEmpty(MovieSource) && !File.Exists(MovieSource))
            {
                Global.Log.Warn($"Video file does not exist, cannot load: {MovieSource}");
            }
        }


        /// <summary>
        /// Uses the same dispatcher pattern as SelectFile, with a folder picker that the using
        /// block disposes. A picked folder goes into DestDir and into settings, and disableInputs
        /// is cleared whether or not a folder was picked.
        /// </summary>
        private async void SelectFolder()
        {
            if (disableInputs) return;
            disableInputs = true;
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke<Task>(async () =>
                {
                    // Starts from the current destination and falls back to Documents when it is
                    // empty or missing.
                    string? _initialDir = DestDir;

                    if (string.IsNullOrEmpty(_initialDir) || !Directory.Exists(_initialDir))
                    {
                        _initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                    using (var openFileDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
                    {
                        Title = Properties.Resources.SelectFolder,
                        InitialDirectory = _initialDir,
                        IsFolderPicker = true
                    })
                    {
                        if (openFileDialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                        {
                            DestDir = openFileDialog.FileName;
                            POPCORN.Properties.Settings.Default.MuteMovieDestDir = DestDir;
                            POPCORN.Properties.Settings.Default.Save();
                            StateHasChanged();
                        }
                        disableInputs = false;
                    }
                });
            });
        }


        /// <summary>
        /// Appends a copy of the last row's start and duration, or 0 and 2 seconds when the list is
        /// empty. For example, after (12.5, 3) the new row is also (12.5, 3), so Valid reports the
        /// two as overlapping until one is edited.
        /// </summary>
        private void AddRow()
        {
            double startTime = 0;
            double duration = 2;
            if (MuteSections.Any())
            {
                var last = MuteSections.Last();
                startTime = last.StartTime;
                duration = last.Duration;
            }
            MuteSections.Add(new MuteSection { StartTime = startTime, Duration = duration });
            StateHasChanged();
        }

        /// <summary>
        /// Asks the player for its current time, rounds it to milliseconds (12.34567 becomes
        /// 12.346) and reuses the last row's duration, or 2. It then re-sorts the list so the new
        /// row lands in time order. It does nothing until the module is loaded.
        /// </summary>
        private async void AddRowAtCurrentPosition()
        {
            if (module == null) return;
            double currentTime = await module.InvokeAsync<double>("getVideoCurrentTime", videoElementRef);
            double duration = 2;
            if (MuteSections.Any())
            {
                var last = MuteSections.Last();
                duration = last.Duration;
            }
            double startTime = Math.Round(currentTime, 3);
            MuteSections.Add(new MuteSection { StartTime = startTime, Duration = duration });
            // OrderBy is stable, so rows with equal starts keep their relative order. The sorted
            // copy replaces the list, and the rows re-render in the new order.
            MuteSections = MuteSections.OrderBy(s => s.StartTime).ToList();
            StateHasChanged();
        }
        /// <summary>
        /// Ignores indexes outside the list, so a stale index has no effect.
        /// </summary>
        private void DeleteRow(int index)
        {
            if (index >= 0 && index < MuteSections.Count)
            {
                MuteSections.RemoveAt(index);
                StateHasChanged();
            }
        }
        /// <summary>
        /// Seeks to the section's start, plays, waits Duration seconds, then pauses. For example, a
        /// duration of 1.5 waits 1500 ms, and the cast to int drops fractions of a millisecond. JS,
        /// cancellation and other errors are logged only.
        /// </summary>
        private async void PlaySection(MuteSection section)
        {
            if (module != null)
            {
                try
                {
                    await module.InvokeVoidAsync("setVideoTime", videoElementRef, section.StartTime);
                    await module.InvokeVoidAsync("playVideo", videoElementRef);
                    // A duration of zero or less plays without an automatic pause.
                    if (section.Duration > 0)
                    {
                        await Task.Delay((int)(section.Duration * 1000));
                        await module.InvokeVoidAsync("pauseVideo", videoElementRef);
                    }
                }
                catch (JSException jsEx)
                {
                    Global.Log.Error($"Error during PlaySection execution (JS interop)", jsEx);
                }
                catch (TaskCanceledException)
                {
                    Global.Log.Info("PlaySection delay was canceled.");
                }
                catch (Exception ex)
                {
                    Global.Log.Error($"Unexpected error in PlaySection", ex);
                }
            }
        }

        /// <summary>
        /// The script calls this through dotNetHelper as the video reports time updates. Changes of
        /// 0.05 s or less are ignored: from 10.00, a report of 10.03 is dropped and 10.06 is
        /// stored. It does not trigger a re-render.
        /// </summary>
        [JSInvokable]
        public void UpdateSeekBarFromVideo(double currentTime)
        {
            if (Math.Abs(currentSeekBarPosition - currentTime) > 0.05)
            {
                currentSeekBarPosition = currentTime;
            }
        }
        /// <summary>
        /// Replaces the props and re-renders first, so OKDialog has received the new title and body
        /// as parameters before Show is called.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps { IconClass = OKDialogProps.IconClassWarning, Title = Properties.Resources.CommonError, Body = body };
            StateHasChanged();
            okDialog!.Show();
        }
        /// <summary>
        /// Returns the dialog to its empty state for ShowAsync and Cancel. It clears the player
        /// through JS only if the video element was captured, empties the source, name and
        /// sections, and reloads both folders from settings. A saved destination that no longer
        /// exists falls back to Documents, while the source folder is checked later, in SelectFile.
        /// </summary>
        private async Task ResetDialogState()
        {

            if (module != null && !string.IsNullOrEmpty(videoElementRef.Id))
            {
                try
                {
                    await module.InvokeVoidAsync("resetVideoSource", videoElementRef);
                }
                catch (JSException jsEx)
                {
                    Global.Log.Warn("Failed to reset video source via JS during ResetDialogState.", jsEx);
                }
            }

            // Writes the field, so the MovieSource setter and its loading step are bypassed.
            _movieSource = "";
            OutputName = "";
            MuteSections.Clear();
            movieDuration = 0;
            currentSeekBarPosition = 0;
            _destDir = POPCORN.Properties.Settings.Default.MuteMovieDestDir;
            if (string.IsNullOrEmpty(_destDir) || !Directory.Exists(_destDir))
            {
                _destDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            // Assigned through the property so that it re-renders.
            DestDir = _destDir;
            _sourceDir = POPCORN.Properties.Settings.Default.MuteMovieSourceDir;
        }
        /// <summary>
        /// Runs on the WPF dispatcher and awaits the Task the delegate returns, so the wait dialog
        /// is shown before Do builds the command. A trailing ellipsis is added to the body text.
        /// </summary>
        private async Task ShowPleaseWaitDialog(string str, Action? cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke<Task>(async () =>
            {
                pleaseWaitDialog!.SetBody(str + "...", false);
                await pleaseWaitDialog!.ShowAsync(cancelAction);
            });

        }

        /// <summary>
        /// Handler for the run button. It validates, saves the destination folder, stores the three
        /// values in Application.Current.Resources, resolves the target path, then starts Do on the
        /// thread pool. An existing file asks before overwriting, and an existing directory at that
        /// path asks before deleting it. A failed delete shows its error and stops.
        /// </summary>
        private void Save()
        {
            if (!Valid()) return;


            POPCORN.Properties.Settings.Default.MuteMovieDestDir = DestDir ?? "";
            POPCORN.Properties.Settings.Default.Save();

            Application.Current.Resources["MuteMovieSource"] = MovieSource ?? "";
            Application.Current.Resources["MuteMovieDestDir"] = DestDir ?? "";
            Application.Current.Resources["MuteMovieOutputName"] = OutputName ?? "";


            string? destFullPath = GetDestinationFullPath();
            if (string.IsNullOrEmpty(destFullPath))
            {
                CommonErrorDialog(Properties.Resources.CommonNotFound.Replace("File", DestDir));
                return;
            }
            if (File.Exists(destFullPath))
            {
                confirmDialogYesNo!.Show(new ConfirmDialogProps
                {
                    Body = Properties.Resources.CommonOverwrite.Replace("filename", destFullPath),
                    ConfirmedAction = () => { Task.Run(() => Do(destFullPath)); }
                });
                return;
            }
            else if (Directory.Exists(destFullPath))
            {
                confirmDialogYesNo!.Show(new ConfirmDialogProps
                {
                    Body = Properties.Resources.CommonDeleteDir.Replace("dirname", destFullPath),
                    ConfirmedAction = () =>
                    {
                        try
                        {
                            MyFile.DeleteDirectory(destFullPath);
                        }
                        catch (Exception e)
                        {
                            Global.Log.Error(e);
                            CommonErrorDialog(e.Message);
                            return;
                        }
                        Task.Run(() => Do(destFullPath));
                    }
                });
                return;
            }
            // With no conflict, the job starts at once without asking.
            Task.Run(() => Do(destFullPath));
        }

        /// <summary>
        /// Runs the checks in order and keeps the first failing message: source set, existing and
        /// MP4; destination set and existing; name set and free of invalid file name characters;
        /// output path different from the source; at least one section. Per-row range checks
        /// follow, then an overlap check. If any message is set, it shows the error dialog and
        /// returns false.
        /// </summary>
        private bool Valid()
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(MovieSource)) { errorMessage = Properties.Resources.SelectFileText; }
            else if (!File.Exists(MovieSource)) { errorMessage = Properties.Resources.CommonNotFound.Replace("File", MovieSource); }
            else if (!MovieSource.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) { errorMessage = Properties.Resources.CommonInvalidFile + " (MP4 only)"; }

            else if (string.IsNullOrWhiteSpace(DestDir)) { errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.CommonDestDir); }
            else if (!Directory.Exists(DestDir)) { errorMessage = Properties.Resources.CommonNotFound.Replace("File", DestDir); }

            else if (string.IsNullOrWhiteSpace(OutputName)) { errorMessage = Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.CommonOutputFilename); }
            else if (OutputName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { errorMessage = Properties.Resources.CommonRegexError.Replace("filename", Properties.Resources.CommonOutputFilename) + "<br>/\"<>?[]:｜*, '~$"; }

            else if (!string.IsNullOrEmpty(MovieSource) && string.Equals(GetDestinationFullPath(), MovieSource, StringComparison.OrdinalIgnoreCase)) { errorMessage = Properties.Resources.ErrorSourceAndDestIsSameFileName; }

            else if (!MuteSections.Any()) { errorMessage = Properties.Resources.AddMuteSectionPlease ?? "Please add at least one mute section."; }
            else 
            { 
                // The per-row checks use the 1-based row number on screen, so a second row ending
                // at 95 s in a 93.48 s movie reports [2]. The end check is skipped while
                // movieDuration is 0.
                for (int i = 0; i < MuteSections.Count; i++)
                {
                    var section = MuteSections[i];
                    if (section.StartTime < 0) { errorMessage = $"[{i + 1}] {Properties.Resources.TrimVideoStartTimeError}"; break; }
                    if (section.Duration <= 0) { errorMessage = $"[{i + 1}] {Properties.Resources.TrimVideoSpanError}"; break; }
                    if (movieDuration > 0 && (section.StartTime + section.Duration) > movieDuration) { errorMessage = $"[{i + 1}] {Properties.Resources.MuteSectionExceedsDuration}"; break; }
                }
                // Overlap is checked on a sorted copy, so the numbers in this message are
                // positions in start-time order. (10, 2) and (11, 1) overlap because 10 + 2 > 11,
                // while touching ranges such as (10, 2) and (12, 1) pass.
                var sortedSections = MuteSections.OrderBy(s => s.StartTime).ToList();
                for (int i = 0; i < sortedSections.Count - 1; i++)
                {
                    if (sortedSections[i].StartTime + sortedSections[i].Duration > sortedSections[i + 1].StartTime)
                    {
                        errorMessage = string.Format(Properties.Resources.MuteSectionsOverlapError ?? $"[{{0}}] and [{{1}}] Mute sections overlap.", i + 1, i + 2);
                        break;
                    }
                }
            }

            // Auth.GetAppInfo runs after the other checks. If it throws, its message replaces
            // whatever message the checks set.
            try { Auth.GetAppInfo(); } catch (Exception ex) { errorMessage = ex.Message; }
            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);
                // When Auth reports no active session, the parent state and clearSessionAction are
                // also notified before returning false.
                if (!Auth.HasActiveSession) { root!.NotOnSession = false; root.RefreshState(); clearSessionAction!.Invoke(); }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Joins DestDir and OutputName. If the result has no extension, it appends the source's
        /// extension when that is in MovieExtensionList, or .mp4 otherwise. For example, C:\out and
        /// clip with the source a.MP4 give C:\out\clip.MP4. A name that already has an extension is
        /// kept as typed. It returns null when either part is empty.
        /// </summary>
        private string? GetDestinationFullPath()
        {
            if (string.IsNullOrEmpty(DestDir) || string.IsNullOrEmpty(OutputName)) return null;
            var result = Path.Combine(DestDir, OutputName);
            if (string.IsNullOrEmpty(Path.GetExtension(result)))
            {
                if (!string.IsNullOrEmpty(MovieSource))
                {
                    var sourceExt = Path.GetExtension(MovieSource);
                    if (MovieExtensionList.Any(ext => sourceExt.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        result += sourceExt;
                    }
                    else result += ".mp4";
                }
                else result += ".mp4";
            }
            return result;
        }


        /// <summary>
        /// Runs the mute job off the UI thread. It shows the cancellable wait dialog, builds one
        /// ffmpeg audio filter chain, runs the process, then closes the dialog and offers to open
        /// the result. It is async void and started with Task.Run, so its outcome is reported only
        /// through dialogs and the log.
        /// </summary>
        private async void Do(string destFullPath)
        {
            Global.Log.Info("Start - " + Properties.Resources.VideoMutingParts);
            try
            {
                await ShowPleaseWaitDialog(Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.VideoMutingParts),
                    new Action(() => { pleaseWaitDialog!.Canceled = true; })
                    );

                var filterComplex = "";
                var lastStream = "[0:a]";
                // Works on a sorted copy, so the chain applies the ranges in time order whatever
                // the list order is.
                var sortedSections = MuteSections.OrderBy(s => s.StartTime).ToList();

                for (int i = 0; i < sortedSections.Count; i++)
                {
                    var section = sortedSections[i];
                    var start = section.StartTime;
                    var end = start + section.Duration;
                    var outStream = $"[a{i}]";
                    // Each section adds one volume filter that silences its window and labels its
                    // output. The next filter reads that label. With (10, 2) and (30, 1.5) the
                    // chain is [0:a]volume=enable='between(t,10,12)':volume=0[a0];
                    // [a0]volume=enable='between(t,30,31.5)':volume=0[a1]. The invariant culture
                    // keeps a dot as the decimal point in the filter text.
                    filterComplex += $"{lastStream}volume=enable='between(t,{start.ToString(System.Globalization.CultureInfo.InvariantCulture)},{end.ToString(System.Globalization.CultureInfo.InvariantCulture)})':volume=0{outStream}";
                    lastStream = outStream;
                    if (i < sortedSections.Count - 1) filterComplex += "; ";
                }

                string finalAudioStream = lastStream;
                // -y overwrites the target. Only the last audio label and the input's video are
                // mapped. The video is copied without re-encoding, while the filtered audio is
                // encoded again. -copyts keeps the input timestamps, -map_metadata 0 copies the
                // input's global metadata, and the paths are quoted so spaces survive.
                string ffmpegCommand = $"-y -i \"{MovieSource}\" " +
                                       $"-filter_complex \"{filterComplex}\" " +
                                       $"-map \"{finalAudioStream}\" -map 0:v -c:v copy -copyts -map_metadata 0 " +
                                       $"\"{destFullPath}\"";

                Global.Log.Info("Executing FFMpeg: " + ffmpegCommand);

                // Runs the blocking process call on its own task so this method can keep polling
                // the cancel flag.
                var ffmpegTask = Task.Run(() => FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, ffmpegCommand));

                // Polls every 100 ms so the wait dialog's cancel flag is seen while the process
                // task runs. Cancelling only leaves this loop through the TaskCanceledException
                // handler below, after ending ffmpeg through FFMpeg.Processes (as ConcatMovieDialog
                // does) and deleting the partial output once the task has ended.
                while (!ffmpegTask.IsCompleted)
                {
                    if (pleaseWaitDialog!.Canceled)
                    {
                        // The running process is looked up by the same argument string used to
                        // start it.
                        if (FFMpeg.Processes.TryGetValue(ffmpegCommand, out var process)) process.Kill();
                        await ffmpegTask.ContinueWith(_ => MyFile.Delete(destFullPath));
                        throw new TaskCanceledException();
                    }
                    await Task.Delay(100);
                }

                // Rethrows the inner exception so that the general handler below shows the process
                // error rather than the AggregateException wrapper.
                if (ffmpegTask.IsFaulted) { throw ffmpegTask.Exception!.InnerException!; }

                // UI work goes back to the dispatcher: the wait dialog is closed first, then the
                // user is asked whether to open the new file.
                await Application.Current.Dispatcher.Invoke(async () =>
                {

                    await pleaseWaitDialog!.CloseAsync();

                    confirmDialogYesNo!.Show(new ConfirmDialogProps
                    {
                        Body = Properties.Resources.CommonCompleteDoing.Replace("doing", Properties.Resources.VideoMutingParts) + "<br><br>" + Properties.Resources.CommonVideoCheck,
                        ConfirmedAction = () =>
                        {
                            // UseShellExecute opens the file with the system's default application
                            // for its type.
                            try { Process.Start(new ProcessStartInfo(destFullPath) { UseShellExecute = true }); }
                            catch (Exception ex) { Global.Log.Error(ex); CommonErrorDialog(Properties.Resources.CantOpenFile); }
                        }
                    });
                });
            }
            catch (TaskCanceledException)
            {
                Global.Log.Info("Muting operation canceled.");
                // A cancelled run only closes the wait dialog and shows no error.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog!.CloseAsync();
                });
                return;
            }
            catch (Exception ex)
            {
                Global.Log.Error("Muting failed", ex);
                // Any other failure closes the wait dialog and shows the exception message.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog!.CloseAsync();
                    CommonErrorDialog(ex.Message);
                });
                return;
            }
            finally { Global.Log.Info("End - " + Properties.Resources.VideoMutingParts); }
        }

        /// <summary>
        /// Resets state, hides the modal, sets root's NotOnSession to false and refreshes it, then
        /// notifies the parent through closeAction.
        /// </summary>
        private async void Cancel()
        {
            await ResetDialogState();
            await bsModal!.HideAsync();
            root!.NotOnSession = false;
            root.RefreshState();
            closeAction?.Invoke();
        }
    }

}
