/*
 * Shows a modal form that compresses one video file, or every video file directly inside a folder,
 * with ffmpeg. ShowAsync opens the modal and fills the fields from the saved settings. Each option
 * property's setter calls StateHasChanged, so the form tracks edits right away. Save runs Valid,
 * stores the options in Properties.Settings and Application.Current.Resources, asks before
 * overwriting existing outputs, and then starts Compress on a pool thread. Compress builds one
 * ffmpeg option string and runs ffmpeg once per entry of SourceMovieFiles, writing to the matching
 * entry of DestMovieFiles. The file and folder pickers run on the WPF dispatcher, and
 * disableInputs keeps a second picker from opening while one is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Win32;
using System.ComponentModel;

namespace POPCORN
{
    /// <summary>
    /// Builds its markup in code through BuildRenderTree, not a Razor template. The child dialogs
    /// are reached through references captured during rendering, so those fields hold nothing until
    /// the component has rendered once.
    /// </summary>
    public class CompressMovieDialog : ComponentBase
    {
        #region Fields
        /// <summary>
        /// A semicolon-separated wildcard list used in two ways: as the filter pattern of the file
        /// picker after the caption and a bar, and, with the asterisks stripped, as
        /// MovieExtensionList for folder scans.
        /// </summary>
        const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;";
        #endregion Fields

        #region Properties
        /// <summary>
        /// Save, on a validation error with no active session, and Cancel both set its NotOnSession
        /// to false and call RefreshState.
        /// </summary>
        [Parameter] 
        public Root root { get; set; }

        /// <summary>
        /// Called by Cancel after the modal has finished hiding.
        /// </summary>
        [Parameter]
        public Action closeAction { get; set; }

        /// <summary>
        /// Called by Save only when validation fails and Auth.HasActiveSession is false.
        /// </summary>
        [Parameter]
        public Action clearSessionAction { get; set; }

        [Inject]
        IJSRuntime JS { get; set; }

        /// <summary>
        /// Captured in BuildRenderTree. CommonErrorDialog shows it after filling okDialogProps.
        /// </summary>
        OKDialog okDialog { get; set; }

        /// <summary>
        /// CommonErrorDialog replaces this with a new instance. Its values reach OKDialog only when
        /// BuildRenderTree runs again, because they are passed there as attributes.
        /// </summary>
        OKDialogProps okDialogProps { get; set; } = new ();

        /// <summary>
        /// The main modal. ShowAsync opens it and Cancel hides it.
        /// </summary>
        BSModal bsModal { get; set; }

        ConfirmDialog confirmDialog { get; set; }

        ConfirmDialogProps confirmDialogProps { get; set; } = new ();

        /// <summary>
        /// Used for every overwrite, directory-delete and completion question. Each call passes
        /// fresh props that carry the action to run on yes.
        /// </summary>
        ConfirmDialogYesNo confirmDialogYesNo { get; set; }

        /// <summary>
        /// Shows progress while Compress runs. Its Canceled flag is set by the cancel action that
        /// Compress passes in, and the polling loop in Compress watches that flag.
        /// </summary>
        PleaseWaitDialog pleaseWaitDialog { get; set; }

        /// <summary>
        /// Recomputed on every read. The constant gives eight entries, .mp4 through .mts. The empty
        /// string left after the final semicolon is removed, because path.EndsWith("") is true and
        /// would otherwise let every file in a folder through.
        /// </summary>
        List<string> MovieExtensionList => MovieExtensions.Replace("*", "").Split(';').ToList().FindAll(g => string.IsNullOrWhiteSpace(g) == false);

        ElementReference suffixInput;

        /// <summary>
        /// Backing field of disableInputs. It is true while a picker is open.
        /// </summary>
        bool _disableInputs = false;

        /// <summary>
        /// The setter calls StateHasChanged so that the fieldset's disabled attribute and the wait
        /// button update at once. The pickers set it before opening and clear it inside their
        /// dispatcher call.
        /// </summary>
        bool disableInputs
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

        /// <summary>
        /// The source path, either a single video file or a folder. SourceMovieFiles checks the
        /// disk on each read to decide which it is.
        /// </summary>
        public string selectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                _selectedPath = value;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Public alongside the property, so a write to this field skips the rerender that the
        /// setter triggers.
        /// </summary>
        public string _selectedPath;

        /// <summary>
        /// The destination folder. Outputs are named in it as the source name, a dash, suffix, a
        /// dot and outputType.
        /// </summary>
        public string selectedFolder
        {
            get
            {
                return _selectedFolder;
            }
            set
            {
                _selectedFolder = value;
                StateHasChanged();
            }
        }
        public string _selectedFolder;

        /// <summary>
        /// Inserted between the source name and the new extension. With the defaults, movie.avi
        /// becomes movie-compress.mp4.
        /// </summary>
        public string suffix
        {
            get
            {
                return _suffix;
            }
            set
            {
                _suffix = value;
                StateHasChanged();
            }
        }
        string _suffix = "compress";

        /// <summary>
        /// Used as the output extension. No -f option is passed, so ffmpeg picks the container from
        /// this extension. The form offers mp4 and wmv.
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
        string _outputType = "mp4";

        /// <summary>
        /// Holds the value attribute of the chosen option, not its localized caption.
        /// comboBoxDirectiveOption and isFrameRateDirectives read it to decide the -r option.
        /// </summary>
        public string directive
        {
            get
            {
                return _directive;
            }
            set
            {
                _directive = value;
                StateHasChanged();
            }
        }
        string _directive = "Focus on image quality";

        ElementReference sourceInput, destInput;

        /// <summary>
        /// The text typed into the frame-rate box. It is used only when directive is Specify
        /// framerate, and then fpsInvalidMessage requires a whole number of at least 1. Save stores
        /// it in every case.
        /// </summary>
        public string fps
        {
            get
            {
                return _fps;
            }
            set
            {
                _fps = value;
                StateHasChanged();
            }
        }
        string _fps;

        /// <summary>
        /// Kbps, held as text. Valid requires it to parse as an int and, together with
        /// audioBitrate, to stay within 600.
        /// </summary>
        public string videoBitrate
        {
            get
            {
                return _videoBitrate;
            }
            set
            {
                _videoBitrate = value;
                StateHasChanged();
            }
        }
        private string _videoBitrate = "320";

        ElementReference bitrateInput;

        /// <summary>
        /// Set to 48 or 96 by the select. Valid converts it with Convert.ToInt32.
        /// </summary>
        public string audioBitrate
        {
            get
            {
                return _audioBitrate;
            }
            set
            {
                _audioBitrate = value;
                StateHasChanged();
            }
        }
        private string _audioBitrate = "48";

        /// <summary>
        /// None adds nothing to the command, and yuv420p adds -pix_fmt yuv420p. ShowAsync reads the
        /// stored copy of this setting to decide whether any saved options should be restored.
        /// </summary>
        public string pixelFormat
        {
            get
            {
                return _pixelFormat;
            }
            set
            {
                _pixelFormat = value;
                StateHasChanged();
            }
        }
        public string _pixelFormat = "None";

        /// <summary>
        /// Auto, or a width in pixels. A numeric width becomes -vf scale=width:-1, where -1 lets
        /// ffmpeg derive the height from the aspect ratio.
        /// </summary>
        public string movieWidth
        {
            get
            {
                return _movieWidth;
            }
            set
            {
                _movieWidth = value;
                StateHasChanged();
            }
        }
        public string _movieWidth = "Auto";

        ElementReference fpsInput;

        /// <summary>
        /// Set by Valid. It is null when every check passes, and otherwise holds the message of the
        /// first check that failed.
        /// </summary>
        string errorMessage;
        #endregion Properties

        #region Methods

        /// <summary>
        /// Renders the main modal and four sibling dialogs. The sequence numbers are fixed literals
        /// so the renderer can match frames between renders. OKDialog gets its attributes from
        /// okDialogProps on each render, while the other dialogs are driven through method calls on
        /// their captured references.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "high-density-dialog tool-dialog");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(0, "h5");
                header.AddAttribute(1, "class", "modal-title");
                header.AddContent(2, POPCORN.Properties.Resources.MainMenuCompressVideo);
                header.CloseElement();
            }));
            // Content is a RenderFragment over BuildContent, so the form body is rebuilt from the
            // current property values each time the modal renders.
            builder.AddAttribute(7, "Content", (RenderFragment)BuildContent);
            builder.AddComponentReferenceCapture(8, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            // These attributes are read from okDialogProps at render time, so a change to
            // okDialogProps needs a render before OKDialog sees it.
            builder.OpenComponent<OKDialog>(9);
            builder.AddAttribute(10, "Body", okDialogProps.Body);
            builder.AddAttribute(11, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(12, "Title", okDialogProps.Title);
            builder.AddAttribute(13, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(14, value => okDialog = (OKDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialog>(15);
            builder.AddComponentReferenceCapture(16, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmDialogYesNo>(17);
            builder.AddComponentReferenceCapture(18, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();

            builder.OpenComponent<PleaseWaitDialog>(19);
            builder.AddComponentReferenceCapture(20, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays the form out as BSRow and BSCol rows inside one fieldset whose disabled attribute
        /// follows disableInputs, so opening a picker disables every control together. AddRow wraps
        /// each row in its own region, so the sequence numbers inside each row lambda can restart
        /// at 0 without clashing.
        /// </summary>
        void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "disabled", disableInputs);

            // A spacer row: neither column has content.
            AddRow(builder, 2, row =>
            {
                AddColumn(row, 0, "8");
                AddColumn(row, 1, "4", "text-start");
            });

            AddRow(builder, 3, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.CompressVideoSourceFile);
                // The path box is read-only. Clicking it opens the same file picker as the button
                // next to it.
                AddColumn(row, 1, "5", "text-start", col => AddPathInput(col, 0, selectedPath, SelectFile, value => sourceInput = value));
                AddColumn(row, 2, "4", "text-start", col => AddButton(col, 0, "popcorn-button-outlined btn-sm mb-2", SelectFile, POPCORN.Properties.Resources.CompressMovieDialogFileSelectionButtonText + "..."));
                AddColumnBreak(row, 3);
                AddColumn(row, 4, "1", "text-end");
                AddColumn(row, 5, "7", "text-start", col => AddSmall(col, 0, POPCORN.Properties.Resources.FolderRefInfo));
                // The folder button also writes into selectedPath, which makes a whole folder the
                // source.
                AddColumn(row, 6, "4", "text-start", col => AddButton(col, 0, "popcorn-button-outlined  btn-sm", SelectFolder, POPCORN.Properties.Resources.CompressMovieDialogFolderSelectionButtonText + "..."));
            });

            AddRow(builder, 4, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.CommonDestDir);
                // Clicking the destination box opens the destination folder picker, the same as
                // its button.
                AddColumn(row, 1, "5", "text-start", col => AddPathInput(col, 0, selectedFolder, SelectFolderDest, value => destInput = value));
                AddColumn(row, 2, "2", "text-start", col => AddButton(col, 0, "popcorn-button-outlined btn-sm", SelectFolderDest, POPCORN.Properties.Resources.Reference + "..."));
            });

            AddRow(builder, 5, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.CommonSuffix);
                AddColumn(row, 1, "4", "text-start", col =>
                {
                    col.OpenElement(0, "input");
                    col.AddAttribute(1, "type", "text");
                    col.AddAttribute(2, "class", "form-control w-100");
                    col.AddAttribute(3, "style", "height: -webkit-fill-available;");
                    // These lines do what @bind would: value is formatted from suffix, onchange
                    // writes back through a binder, and SetUpdatesAttributeName tells the renderer
                    // that this event changes value, so the DOM value and the field stay in step.
                    col.AddAttribute(4, "value", BindConverter.FormatValue(suffix));
                    col.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => suffix = value, suffix));
                    col.SetUpdatesAttributeName("value");
                    col.AddElementReferenceCapture(6, value => suffixInput = value);
                    col.CloseElement();
                });
                AddColumn(row, 2, "4", "text-start");
            });

            AddRow(builder, 6, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.OutputType);
                // AddSelect binds through BSInput, so choosing an option calls the outputType
                // setter through ValueChanged.
                AddColumn(row, 1, "4", "text-start pb-0", col => AddSelect(col, 0, outputType, value => outputType = value, () => outputType, options =>
                {
                    AddOption(options, 0, "mp4", "mp4");
                    AddOption(options, 1, "wmv", "wmv");
                }));
                AddColumnBreak(row, 2);
                AddColumn(row, 3, "2");
                AddColumn(row, 4, "10", content: col => AddSmall(col, 0, POPCORN.Properties.Resources.SuffixInfo));
            });

            builder.AddMarkupContent(7, "<hr>");

            AddRow(builder, 8, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.MovieWidth);
                // Each option value is the width that ffmpeg receives, and the captions only add
                // px. Auto leaves out the scale filter.
                AddColumn(row, 1, "4", "text-start pb-0", col => AddSelect(col, 0, movieWidth, value => movieWidth = value, () => movieWidth, options =>
                {
                    AddOption(options, 0, "Auto", POPCORN.Properties.Resources.CommonAuto);
                    AddOption(options, 1, "160", "160px");
                    AddOption(options, 2, "320", "320px");
                    AddOption(options, 3, "480", "480px");
                    AddOption(options, 4, "640", "640px");
                    AddOption(options, 5, "768", "768px");
                    AddOption(options, 6, "800", "800px");
                    AddOption(options, 7, "1024", "1024px");
                    AddOption(options, 8, "1280", "1280px");
                    AddOption(options, 9, "1600", "1600px");
                    AddOption(options, 10, "1920", "1920px");
                    AddOption(options, 11, "2048", "2048px");
                    AddOption(options, 12, "2560", "2560px");
                    AddOption(options, 13, "3200", "3200px");
                    AddOption(options, 14, "3840", "3840px");
                }));
            });

            AddRow(builder, 9, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.DirectiveOption);
                // The option values are the English strings that isFrameRateDirectives compares
                // against; only the captions are localized.
                AddColumn(row, 1, "3", "text-start pb-0", col => AddSelect(col, 0, directive, value => directive = value, () => directive, options =>
                {
                    AddOption(options, 0, "Focus on image quality", POPCORN.Properties.Resources.DirectiveOptionFocusImage);
                    AddOption(options, 1, "Focus on smoothness", POPCORN.Properties.Resources.DirectiveOptionFocusSmooth);
                    AddOption(options, 2, "Specify framerate", POPCORN.Properties.Resources.DirectiveOptionSpecifyFramerate);
                }));
                AddLabelColumn(row, 2, POPCORN.Properties.Resources.FrameRate);
                AddColumn(row, 3, "2", "text-start pe-1", col =>
                {
                    col.OpenElement(0, "fieldset");
                    // The frame-rate box can be edited only while Specify framerate is chosen. The
                    // directive setter calls StateHasChanged, so this disabled state updates as
                    // soon as the choice changes.
                    col.AddAttribute(1, "disabled", directive != "Specify framerate");
                    col.OpenElement(2, "input");
                    col.AddAttribute(3, "type", "text");
                    col.AddAttribute(4, "class", "form-control w-100");
                    col.AddAttribute(5, "style", "height: -webkit-fill-available;");
                    col.AddAttribute(6, "value", BindConverter.FormatValue(fps));
                    col.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => fps = value, fps));
                    col.SetUpdatesAttributeName("value");
                    col.AddElementReferenceCapture(8, value => fpsInput = value);
                    col.CloseElement();
                    col.CloseElement();
                });
                AddColumn(row, 4, "1", "pt-2 ps-0 text-start", col => col.AddContent(0, "fps"));
                AddColumnBreak(row, 5);
                AddColumn(row, 6, "6", "text-end");
                AddColumn(row, 7, "6", "text-end", col => AddSmall(col, 0, POPCORN.Properties.Resources.FrameRateNote));
            });

            AddRow(builder, 10, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.VideoBitrate);
                AddColumn(row, 1, "4", "text-start pb-0", col =>
                {
                    col.OpenElement(0, "input");
                    // A number input still hands over text. An empty or non-integer entry is
                    // caught later by int.TryParse in Valid.
                    col.AddAttribute(1, "type", "number");
                    col.AddAttribute(2, "class", "w-80 form-control");
                    col.AddAttribute(3, "style", "cursor:pointer; height: -webkit-fill-available;");
                    col.AddAttribute(4, "placeholder", "");
                    col.AddAttribute(5, "value", BindConverter.FormatValue(videoBitrate, CultureInfo.InvariantCulture));
                    col.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => videoBitrate = value, videoBitrate, CultureInfo.InvariantCulture));
                    col.SetUpdatesAttributeName("value");
                    col.AddElementReferenceCapture(7, value => bitrateInput = value);
                    col.CloseElement();
                });
                AddColumn(row, 2, "3", "text-start", col => col.AddContent(0, "kbps"), "justify-content: start;");
            });

            AddRow(builder, 11, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.AudioBitrate);
                // Only 48 or 96 can be picked, so the 600 kbps total in Valid leaves at most 552
                // or 504 kbps for video.
                AddColumn(row, 1, "3", "text-start pb-0", col => AddSelect(col, 0, audioBitrate, value => audioBitrate = value, () => audioBitrate, options =>
                {
                    AddOption(options, 0, "48", "48");
                    AddOption(options, 1, "96", "96");
                }));
                AddColumn(row, 2, "3", "text-start", col => col.AddContent(0, "kbps"), "justify-content: start;");
            });

            AddRow(builder, 12, row =>
            {
                AddLabelColumn(row, 0, POPCORN.Properties.Resources.PixelFormat);
                AddColumn(row, 1, "4", "text-start pb-0", col => AddSelect(col, 0, pixelFormat, value => pixelFormat = value, () => pixelFormat, options =>
                {
                    AddOption(options, 0, "None", POPCORN.Properties.Resources.PixelFormatNone);
                    AddOption(options, 1, "yuv420p", "yuv420p");
                }));
            });

            AddRow(builder, 13, row =>
            {
                AddColumn(row, 0, "6");
                AddColumn(row, 1, "3", content: col =>
                {
                    // While a picker is open, this slot shows a wait button with no click handler,
                    // so Save cannot start from it.
                    if (disableInputs)
                    {
                        AddButton(col, 0, "popcorn-button w-100", null, POPCORN.Properties.Resources.CommonWait);
                        return;
                    }

                    // The sequence numbers 1 to 3 differ from the 0 used by the wait button, so
                    // the two branches never share a frame position.
                    col.OpenElement(1, "fieldset");
                    col.AddAttribute(2, "class", "w-100");
                    AddButton(col, 3, "popcorn-button w-100", Save, POPCORN.Properties.Resources.CompressMovie);
                    col.CloseElement();
                });
                AddColumn(row, 2, "3", content: col => AddButton(col, 0, "popcorn-button-outlined w-100", Cancel, POPCORN.Properties.Resources.CommonCancel));
            });

            builder.CloseElement();
        }

        /// <summary>
        /// Opens a region so the caller's content uses its own sequence numbering. The outer
        /// sequence only has to be unique among the sibling calls in the enclosing builder.
        /// </summary>
        static void AddRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Each attribute is added only when it is given, so a column without content renders empty
        /// and serves as spacing. column is the width in BlazorStrap's 12-part grid; the 3 + 5 + 4
        /// split of the source row fills one line.
        /// </summary>
        static void AddColumn(RenderTreeBuilder builder, int sequence, string column, string cssClass = null, RenderFragment content = null, string style = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSCol>(0);
            builder.AddAttribute(1, "Column", column);
            if (cssClass != null)
            {
                builder.AddAttribute(2, "Class", cssClass);
            }
            if (style != null)
            {
                builder.AddAttribute(3, "style", style);
            }
            if (content != null)
            {
                builder.AddAttribute(4, "ChildContent", content);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every label takes 3 grid units, right-aligned, with a colon added after the text. That
        /// leaves 9 units in the row for inputs.
        /// </summary>
        static void AddLabelColumn(RenderTreeBuilder builder, int sequence, string text)
        {
            AddColumn(builder, sequence, "3", "text-end th", col =>
            {
                col.AddContent(0, text);
                col.AddContent(1, ":");
            });
        }

        /// <summary>
        /// Emits a BSColBreak so the following columns start a new line within the same row. Unlike
        /// the other helpers, it opens no region and uses the caller's sequence number directly.
        /// </summary>
        static void AddColumnBreak(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<BSColBreak>(sequence);
            builder.CloseComponent();
        }

        static void AddSmall(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "small");
            builder.AddContent(1, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// value is what the bound property receives; text is only the caption the user sees.
        /// </summary>
        static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// A null onClick leaves the button without a handler, which the wait button relies on. The
        /// handler is created with this as the receiver, so the component rerenders after the
        /// click.
        /// </summary>
        void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, Action onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSButton>(0);
            builder.AddAttribute(1, "Class", cssClass);
            if (onClick != null)
            {
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            }
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a read-only text box that acts as a button. The user cannot type a path, and a
        /// click runs onClick to open a picker. captureReference stores the element reference for
        /// the caller.
        /// </summary>
        void AddPathInput(RenderTreeBuilder builder, int sequence, string value, Action onClick, Action<ElementReference> captureReference)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            builder.AddAttribute(2, "class", "w-100 form-control");
            builder.AddAttribute(3, "style", "cursor:pointer; height: -webkit-fill-available;");
            builder.AddAttribute(4, "value", value);
            builder.AddAttribute(5, "placeholder", "");
            builder.AddAttribute(6, "readonly", "readonly");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddElementReferenceCapture(8, captureReference);
            builder.CloseElement();
            builder.CloseRegion();
        }

        void AddSelect(RenderTreeBuilder builder, int sequence, string value, Action<string> setValue, Expression<Func<string>> valueExpression, RenderFragment options)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSInput<string>>(0);
            builder.AddAttribute(1, "InputType", InputType.Select);
            builder.AddAttribute(2, "Value", value);
            builder.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddAttribute(4, "ValueExpression", valueExpression);
            builder.AddAttribute(5, "ChildContent", options);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// A click handler declared async void. It sets disableInputs first, so a second click
        /// returns early. WPF windows need the application's UI thread, and Task.Run does not
        /// provide it, so the dialog is opened through Application.Current.Dispatcher.
        /// </summary>
        private async void SelectFile()
        {
            if (disableInputs) return;

            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Starts in the folder of the current file, or in the current folder if the
                    // path is a folder, and otherwise in My Documents. File.Exists and
                    // Directory.Exists return false for null, so the first visit falls through to
                    // My Documents.
                    OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        Title = POPCORN.Properties.Resources.CommonSelectFile.Replace("file", POPCORN.Properties.Resources.CommonVideoFile.ToLower()),
                        InitialDirectory = (File.Exists(selectedPath) == true) ? Path.GetDirectoryName(selectedPath) : (Directory.Exists(selectedPath) == true ? selectedPath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                        Filter = POPCORN.Properties.Resources.CommonVideoFile + "|" + MovieExtensions
                    };

                    // ShowDialog returns bool?, so comparing with true treats both false and null
                    // as a cancel that keeps the old path.
                    if (openFileDialog.ShowDialog() == true)
                    {
                        selectedPath = openFileDialog.FileName;
                    }

                    // Cleared whether or not a file was chosen, which re-enables the form.
                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// Follows the same pattern as SelectFile but uses the Code Pack folder picker. The chosen
        /// folder goes into selectedPath, so SourceMovieFiles will then scan that folder.
        /// </summary>
        private async void SelectFolder()
        {
            if (disableInputs) return;

            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // using var disposes the picker when the dispatcher lambda ends.
                    using var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
                    {
                        Title = POPCORN.Properties.Resources.SelectFolder,
                        InitialDirectory = (File.Exists(selectedPath) == true) ? Path.GetDirectoryName(selectedPath) : (Directory.Exists(selectedPath) == true ? selectedPath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                        IsFolderPicker = true
                    };

                    if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                    {
                        selectedPath = dialog.FileName;
                    }

                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// Chooses the destination and stores it in selectedFolder. The picker starts from
        /// selectedFolder only if that folder still exists.
        /// </summary>
        private async void SelectFolderDest()
        {
            if (disableInputs) return;

            disableInputs = true;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    using var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
                    {
                        Title = POPCORN.Properties.Resources.SelectFolder,
                        InitialDirectory =  (Directory.Exists(selectedFolder) == true) ?  selectedFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        IsFolderPicker = true
                    };

                    if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                    {
                        selectedFolder = dialog.FileName;
                    }

                    disableInputs = false;
                });
            });
        }

        /// <summary>
        /// Builds a fresh warning props object and calls StateHasChanged, which queues the render
        /// that passes the new title and body to OKDialog. Then it calls Show on the captured
        /// instance.
        /// </summary>
        private void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
            okDialogProps.Body = body;

            StateHasChanged();
            okDialog.Show();
        }

        /// <summary>
        /// The name ends in Async, but the method returns void and does not await
        /// bsModal.ShowAsync. It starts opening the modal and fills the fields at the same time.
        /// </summary>
        public void ShowAsync()
        {
            bsModal.ShowAsync();

            // All stored options are restored together only when the stored pixel format is
            // non-empty. Save writes that value along with the others.
            if (string.IsNullOrEmpty(Properties.Settings.Default.CompressMoviePixelFormat) == false)
            {
                selectedPath = Properties.Settings.Default.CompressMovieSource;
                suffix = Properties.Settings.Default.CompressMovieSuffix;
                outputType = Properties.Settings.Default.CompressMovieEnc;
                movieWidth = Properties.Settings.Default.CompressMovieResolution;
                directive = Properties.Settings.Default.CompressMovieDirective;
                fps = Properties.Settings.Default.fps;
                videoBitrate = Properties.Settings.Default.CompressMovieMovieBitrate;
                audioBitrate = Properties.Settings.Default.CompressMovieAudioBitrate;
                pixelFormat = Properties.Settings.Default.CompressMoviePixelFormat;
            }

            // The destination falls back to My Documents when the stored folder is blank or no
            // longer exists, so the form does not open with a folder that is already gone.
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.CompressMovieDestFolderPath) == false && Directory.Exists(Properties.Settings.Default.CompressMovieDestFolderPath) == true)
            {
                selectedFolder = Properties.Settings.Default.CompressMovieDestFolderPath;
            }
            else
            {
                selectedFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            StateHasChanged();
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Dispatcher.Invoke with an async lambda returns that lambda's Task, and awaiting it means
        /// the caller continues only after the wait dialog's ShowAsync has finished. The text is
        /// shown with an ellipsis added.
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
        /// The steps run in order: validate, store the settings, then check for existing outputs.
        /// Each branch that finds something to overwrite shows a yes/no dialog and returns, and
        /// compression starts only from that dialog's ConfirmedAction; the empty NoAction leaves
        /// the form as it is. Compress is started through Task.Run, so Save returns to the UI
        /// before encoding begins.
        /// </summary>
        void Save()
        {
            Valid();

            if (errorMessage != null)
            {
                CommonErrorDialog(errorMessage);

                // After a validation error, the session is checked. If there is no active session,
                // the root is refreshed and the owner's clearSessionAction runs.
                if (Auth.HasActiveSession == false)
                {
                    root.NotOnSession = false;
                    root.RefreshState();

                    clearSessionAction();
                }

                return;
            }

            // Settings are written before any overwrite question, so they are kept even if the
            // user then says no.
            Properties.Settings.Default.CompressMovieSource = selectedPath;
            Properties.Settings.Default.CompressMovieDestFolderPath = selectedFolder;
            Properties.Settings.Default.CompressMovieSuffix = suffix;
            Properties.Settings.Default.CompressMovieEnc = outputType;
            Properties.Settings.Default.CompressMovieResolution = movieWidth;
            Properties.Settings.Default.CompressMovieDirective = directive;
            Properties.Settings.Default.fps = fps;
            Properties.Settings.Default.CompressMovieMovieBitrate = videoBitrate;
            Properties.Settings.Default.CompressMovieAudioBitrate = audioBitrate;
            Properties.Settings.Default.CompressMoviePixelFormat = pixelFormat;
            Properties.Settings.Default.Save();

            // The same values are also stored in the application resources, under the same names
            // as the settings.
            Application.Current.Resources["CompressMovieSource"] = selectedPath;
            Application.Current.Resources["CompressMovieDestFolderPath"] = selectedFolder;
            Application.Current.Resources["CompressMovieSuffix"] = suffix;
            Application.Current.Resources["CompressMovieEnc"] = outputType;
            Application.Current.Resources["CompressMovieResolution"] = movieWidth;
            Application.Current.Resources["CompressMovieDirective"] = directive;
            Application.Current.Resources["fps"] = fps;
            Application.Current.Resources["CompressMovieMovieBitrate"] = videoBitrate;
            Application.Current.Resources["CompressMovieAudioBitrate"] = audioBitrate;
            Application.Current.Resources["CompressMoviePixelFormat"] = pixelFormat;

            // One source asks about its output; several ask once, listing every output that
            // exists.
            if (SourceMovieFiles.Count == 1)
            {
                foreach (var destFile in DestMovieFiles)
                {
                    if (File.Exists(destFile))
                    {
                        // In the single-source case, the existing output is deleted before
                        // compressing. The ffmpeg command also passes -y, which overwrites without
                        // asking.
                        confirmDialogYesNo.Show(new ConfirmDialogProps()
                        {
                            Body = POPCORN.Properties.Resources.CommonOverwrite.Replace("filename", destFile),
                            ConfirmedAction = () =>
                            {
                                MyFile.Delete(destFile);
                                Task.Run(() =>
                                {
                                    Compress();
                                });
                            },
                            NoAction = () =>
                            {
                            }
                        });
                        return;
                    }
                }
            }
            else
            {
                string message = "";
                foreach (var destFile in DestMovieFiles)
                {
                    if (File.Exists(destFile))
                    {
                        // Each name is listed relative to selectedFolder by removing the folder
                        // text and any leading separators. For example, C:\out\a-compress.mp4 with
                        // C:\out as the folder becomes a-compress.mp4.
                        message += destFile.Replace(selectedFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "\r\n";
                    }
                }
                if (message != "")
                {
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = POPCORN.Properties.Resources.CompressVideoOverwriteFiles + "<br><br>" + message,
                        ConfirmedAction = () =>
                        {
                            // DestMovieFiles is read again when the user confirms, and only the
                            // paths that exist at that moment are deleted.
                            foreach (var destFile in DestMovieFiles)
                            {
                                if (File.Exists(destFile))
                                {
                                    MyFile.Delete(destFile);
                                }
                            }
                            Task.Run(() =>
                            {
                                Compress();
                            });
                        },
                        NoAction = () =>
                        {
                        }
                    });
                    return;
                }
            }

            // Reached only when none of the DestMovieFiles exist. destPath is built from
            // selectedPath with a regex that replaces the extension at the end. C:\v\clip.avi
            // becomes clip-compress.mp4 in selectedFolder. A folder source has no extension, so
            // the pattern is just $, and C:\v\films becomes films-compress.mp4.
            string extension = System.IO.Path.GetExtension(selectedPath);
            string fileName = selectedPath;
            string destPath = System.IO.Path.Combine(selectedFolder.Trim(), System.IO.Path.GetFileName(Regex.Replace(fileName, extension + "$", "-" + suffix + "." + outputType)));

            // A file with that name is not deleted here. Compression starts after confirmation,
            // and ffmpeg's -y overwrites the file.
            if (File.Exists(destPath))
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = POPCORN.Properties.Resources.CommonOverwrite.Replace("filename", destPath),
                    ConfirmedAction = () =>
                    {
                        Task.Run(() =>
                        {
                            Compress();
                        });
                    },
                    NoAction = () =>
                    {
                    }
                });

                return;
            }
            else if (Directory.Exists(destPath))
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = POPCORN.Properties.Resources.CommonDeleteDir.Replace("dirname", destPath),
                    ConfirmedAction = () =>
                    {
                        try
                        {
                            MyFile.DeleteDirectory(destPath);
                        }
                        catch (Exception e)
                        {
                            Global.Log.Error(e);
                            CommonErrorDialog(e.Message);
                            return;
                        }
                        Task.Run(() =>
                        {
                            Compress();
                        });
                    },
                    NoAction = () =>
                    {
                    }
                });

                return;
            }

            Task.Run(() =>
            {
                Compress();
            });
        }

        /// <summary>
        /// Declared async void and started from Save through Task.Run, so it begins off the UI
        /// thread; all dialog work is sent through Application.Current.Dispatcher. It logs every
        /// option, shows the wait dialog with a cancel action, and runs ffmpeg for each source on a
        /// second task while this method polls.
        /// </summary>
        async void Compress()
        {
            Global.Log.Info("start - " + POPCORN.Properties.Resources.CompressVideoTitle);
            Global.Log.Info("source - " + selectedPath);
            Global.Log.Info("dest - " + selectedFolder);
            Global.Log.Info("suffix - " + suffix);
            Global.Log.Info("enc - " + outputType);
            Global.Log.Info("resolution - " + movieWidth);
            Global.Log.Info("directive - " + directive);
            Global.Log.Info("fps - " + fps);
            Global.Log.Info("videoBitrate - " + videoBitrate);
            Global.Log.Info("audioBitrate - " + audioBitrate);
            Global.Log.Info("pixelFormat - " + pixelFormat);

            try
            {
                // The cancel action only sets a flag; the polling loop below acts on it.
                await ShowPleaseWaitDialog(POPCORN.Properties.Resources.PPToVideoTranslatingFile,
                    () =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });

                Task task = null;
                // Setting progressString also pushes the text into the wait dialog through the
                // dispatcher.
                progressString = "";

                // Built once and used for all files. With the default bitrates it starts -b:v 320k
                // -b:a 48k, followed by whatever comboBoxDirectiveOption returns. yuv420p adds
                // -pix_fmt yuv420p, and width 640 adds -vf scale=640:-1. Each piece ends in a
                // space so the quoted output path can follow directly.
                string optionString = "-b:v " + videoBitrate + "k -b:a " + audioBitrate + "k " +
                    comboBoxDirectiveOption() + ((pixelFormat == "yuv420p") ? "-pix_fmt yuv420p " : "") +
                    ((movieWidth != "Auto") ? "-vf scale=" + movieWidth + ":-1 " : "");

                // DestMovieFiles maps SourceMovieFiles one entry at a time, so sources[i] pairs
                // with dest[i]. Both lists are read once here and are not rescanned during the
                // loop.
                List<string> sources = SourceMovieFiles;
                List<string> dest = DestMovieFiles;
                string arguments = "";
                // The loop task and the cancel branch share i and arguments. The cancel branch
                // uses arguments to find the running process and i to know how many outputs had
                // been started.
                int i = 0;
                task = Task.Run(() =>
                 {
                     // Compress コマンド
                     for (i = 0; i < sources.Count; i++)
                     {
                         // Replaces Count and All in the resource text with the 1-based index and
                         // the total. The second of five files gives 2 and 5.
                         progressString = POPCORN.Properties.Resources.ProgressCompress.Replace("Count", (i + 1).ToString()).Replace("All", sources.Count.ToString());
                         // Each call is built as -y, -i with the quoted source, the options, and
                         // the quoted destination. The quotes keep paths with spaces in one
                         // argument. The same string is the key the cancel branch looks up in
                         // FFMpeg.Processes.
                         arguments = @"-y -i """ + sources[i] + @""" " + optionString + @"""" + dest[i] + @"""";
                         FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arguments);
                     }
                 });

                // Polls on this thread until the compression task finishes or the user cancels.
                // Cancelling throws, so the catch below closes the wait dialog and shows the
                // message. Before that, ffmpeg is ended through FFMpeg.Processes, as
                // ConcatMovieDialog does, and once the task has ended the outputs this run wrote
                // (dest[0] to dest[i]) are deleted.
                while (task.IsCompleted == false && task.IsFaulted == false && task.IsCanceled == false)
                {
                    if (pleaseWaitDialog.Canceled)
                    {
                        if (FFMpeg.Processes.TryGetValue(arguments, out var process)) process.Kill();
                        await task.ContinueWith(_ => dest.Take(i + 1).ToList().ForEach(MyFile.Delete));
                        throw new TaskCanceledException();
                    }

                    if (task.IsFaulted)
                    {
                        Global.Log.Error(task.Exception);
                        throw (task.Exception.InnerException);
                    }
                }
                // The loop also ends when the task faults.
                if (task.IsFaulted) throw task.Exception.InnerException;

                // The completion UI runs on the dispatcher. The wait dialog closes first, and then
                // a yes/no question offers to open the result.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();

                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = POPCORN.Properties.Resources.CompressVideoComplete + "\r\n" + POPCORN.Properties.Resources.CommonVideoCheck,
                        ConfirmedAction = () =>
                        {
                            try
                            {
                                // DestMovieFiles is recomputed from the current fields and disk.
                                // More than one output opens the destination folder in Explorer. A
                                // single output is opened through the shell with its associated
                                // program.
                                if (DestMovieFiles.Count != 1)
                                {
                                    Process.Start("explorer.exe", @"""" + selectedFolder + @"""");
                                }
                                else
                                {
                                    System.Diagnostics.Process.Start(new ProcessStartInfo(@"""" + DestMovieFiles[0] + @"""")
                                    {
                                        UseShellExecute = true
                                    });
                                }
                            }
                            catch (Win32Exception ex)
                            {
                                Global.Log.Error(ex);

                                CommonErrorDialog(POPCORN.Properties.Resources.CantOpenFile);
                            }

                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();

                    CommonErrorDialog(ex.Message);
                });
            }

            // Logged after both success and failure, because the catch does not rethrow.
            Global.Log.Info("End - " + POPCORN.Properties.Resources.CompressVideoTitle + outputType);
        }

        /// <summary>
        /// Waits until the modal is hidden, then resets the root's session flag and calls
        /// closeAction. A running compression is not stopped here.
        /// </summary>
        async void Cancel()
        {
            await bsModal.HideAsync();

            root.NotOnSession = false;
            root.RefreshState();

            closeAction();
        }

        /// <summary>
        /// The setter is called from the ffmpeg loop task, off the UI thread, so it updates the
        /// wait dialog through Dispatcher.Invoke. Invoke blocks the loop until the text has been
        /// set.
        /// </summary>
        string progressString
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
        string _progressString = "";

        /// <summary>
        /// Maps the directive to ffmpeg's -r output option. It returns 10 fps when directive equals
        /// the CompressVideoImageQuality resource text, and the typed fps when Specify framerate is
        /// chosen; for example, fps 24 gives -r 24 followed by a space. In any other case it
        /// returns an empty string and no rate is forced.
        /// </summary>
        string comboBoxDirectiveOption()
        {
            if (directive == POPCORN.Properties.Resources.CompressVideoImageQuality)
            {
                return "-r 10 ";
            }
            else if (isFrameRateDirectives)
            {
                return "-r " + fps + " ";
            }

            return "";
        }

        /// <summary>
        /// Compares against the option value, not the localized caption, so the result does not
        /// depend on the UI language.
        /// </summary>
        bool isFrameRateDirectives
        {
            get
            {
                return directive == "Specify framerate";
            }
        }

        /// <summary>
        /// Rebuilt from disk on every read, so callers that read it inside a loop rescan each time.
        /// A file path gives just that file, whatever its extension. A folder gives its direct
        /// files whose lowercased names end in a listed extension, so Clip.MP4 is kept and
        /// notes.txt is not; subfolders are not searched. A blank or missing path gives an empty
        /// list.
        /// </summary>
        List<string> SourceMovieFiles
        {
            get
            {
                if (string.IsNullOrWhiteSpace(selectedPath)) return new List<string>();

                if (File.Exists(selectedPath)) return new List<string>() { selectedPath };

                if (Directory.Exists(selectedPath))
                {
                    List<string> ret = new List<string>();
                    foreach (var path in Directory.GetFiles(selectedPath))
                    {
                        if (MovieExtensionList.Exists(g => path.ToLower().EndsWith(g)))
                        {
                            ret.Add(path);
                        }
                    }

                    return ret;
                }

                return new List<string>();
            }
        }

        /// <summary>
        /// Gives one output per source, in the same order: selectedFolder, then the source name
        /// without its extension, a dash, suffix, a dot and outputType. C:\in\a.avi with suffix
        /// compress and type mp4 gives a-compress.mp4 in selectedFolder.
        /// </summary>
        List<string> DestMovieFiles
        {
            get
            {
                if (!SourceMovieFiles.Any()) return new List<string>();

                return SourceMovieFiles.Select(g =>
                {
                    return Path.Combine(selectedFolder, Path.GetFileNameWithoutExtension(g) + "-" + suffix + "." + outputType);
                }).ToList();
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, leaving its message in
        /// errorMessage. The checks are: a source is chosen, it exists, it contains at least one
        /// video, the destination exists, the frame rate, the bitrates, the width, no output equals
        /// a source, and finally Auth.GetAppInfo.
        /// </summary>
        void Valid()
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                errorMessage = POPCORN.Properties.Resources.SelectFileText;
                return;
            }

            if (File.Exists(selectedPath) == false && Directory.Exists(selectedPath) == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", POPCORN.Properties.Resources.CompressVideoSourceFile);
                return;
            }

            // A folder with no matching videos fails here with the same not-found text as a
            // missing path.
            if (SourceMovieFiles.Any() == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", POPCORN.Properties.Resources.CompressVideoSourceFile);
                return;
            }

            if (Directory.Exists(selectedFolder) == false)
            {
                errorMessage = POPCORN.Properties.Resources.CommonNotFound.Replace("File", POPCORN.Properties.Resources.CommonOutputPath);
                return;
            }

            // fpsInvalidMessage has no side effects, so calling it a second time returns the same
            // text.
            if (fpsInvalidMessage() != "")
            {
                errorMessage = fpsInvalidMessage();
                return;
            }

            // The video bitrate must be a whole number, and the combined video and audio bitrate
            // may not exceed 600 kbps. The defaults, 320 + 48 = 368, pass. 560 + 96 = 656 is
            // rejected.
            if (!int.TryParse(videoBitrate, out int videoKbps) || Convert.ToInt32(audioBitrate) + videoKbps > 600)
            {
                errorMessage = POPCORN.Properties.Resources.CompressVideoBitrate;
                return;
            }

            // A null or empty width can come from restored settings, because ShowAsync copies them
            // without checking.
            if (string.IsNullOrEmpty(movieWidth))
            {
                errorMessage = POPCORN.Properties.Resources.CompressVideoResNotEnter;
                return;
            }
            else if (movieWidth.All(char.IsDigit))
            {
                var count = SourceMovieFiles.Count;

                int resolutionInt;

                // TryParse can still fail on an all-digit string that overflows int, such as
                // 99999999999.
                if (!int.TryParse(movieWidth, out resolutionInt))
                {
                    errorMessage = POPCORN.Properties.Resources.CompressVideoResolution.ToLower();
                    return;
                }
                else if (movieWidth != "0" && resolutionInt == 0)
                {
                    errorMessage = POPCORN.Properties.Resources.CommonSingleByte.Replace("thing", POPCORN.Properties.Resources.CompressVideoResolution.ToLower());
                    return;
                }
                else if (resolutionInt % 2 == 1)
                {
                    errorMessage = POPCORN.Properties.Resources.CompressVideoEvenResolution;
                    return;
                }

                // Each source is probed with FFMpeg.GetMovieInfo, and any exception from it marks
                // the file as invalid.
                for (int i = 0; i < SourceMovieFiles.Count; i++)
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    try
                    {
                        dict = FFMpeg.GetMovieInfo(SourceMovieFiles[i]);
                    }
                    catch (Exception)
                    {
                        errorMessage = POPCORN.Properties.Resources.CompressVideoInvalidFile;
                        return;
                    }

                    // Files whose info has no coded_height are not size-checked.
                    if (dict.ContainsKey("coded_height"))
                    {
                        int height = Convert.ToInt32(dict["coded_height"]);
                        int width = Convert.ToInt32(dict["coded_width"]);

                        // Coded sizes of 0 fall back to the height and width entries. If those are
                        // also 0, the file is rejected.
                        if (height == 0 && width == 0)
                        {
                            height = Convert.ToInt32(dict["height"]);
                            width = Convert.ToInt32(dict["width"]);
                        }

                        if (height == 0 && width == 0)
                        {
                            errorMessage = POPCORN.Properties.Resources.CompressVideoInvalidFile;
                            return;
                        }

                        // Predicts the scaled height with integer division and rejects odd
                        // results. A 1920x1080 source at width 640 gives 1080 * 640 / 1920 = 360,
                        // which passes. A 720x480 source at width 320 gives 153600 / 720 = 213,
                        // which is rejected.
                        int changeHeight = height * resolutionInt / width;

                        if (changeHeight % 2 == 1)
                        {
                            errorMessage = POPCORN.Properties.Resources.CompressVideoAnotherResolution;
                            return;
                        }
                    }
                }
            }
            else if (movieWidth != "Auto")
            {
                // Anything that is neither Auto nor all digits, such as 640px, is rejected.
                errorMessage = POPCORN.Properties.Resources.CompressVideoResInteger;
                return;
            }

            if (SourceMovieFiles.Count != 0)
            {
                string message = "";
                foreach (var destPath in DestMovieFiles)
                {
                    // Rejects any output path that is string-equal to one of the source paths.
                    if (SourceMovieFiles.Contains(destPath))
                    {
                        errorMessage = POPCORN.Properties.Resources.CommonNotSameError.Replace("Filename1", POPCORN.Properties.Resources.CommonOutputFilename).Replace("filename2", POPCORN.Properties.Resources.CompressVideoSourceFilename.ToLower()) + "\r\n" + POPCORN.Properties.Resources.CommonChangeFilename.Replace("filename", POPCORN.Properties.Resources.CommonSuffix.ToLower());
                        return;
                    }
                    else if (File.Exists(destPath))
                    {
                        message += destPath.Replace(selectedFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "\r\n";
                    }
                }
            }

            if (SourceMovieFiles.Count > 0)
            {
                foreach (var destPath in DestMovieFiles)
                {
                    if (File.Exists(destPath) && SourceMovieFiles.Contains(destPath))
                    {
                        errorMessage = POPCORN.Properties.Resources.CommonNotSameError.Replace("Filename1", POPCORN.Properties.Resources.CommonOutputFilename).Replace("filename2", POPCORN.Properties.Resources.CompressVideoSourceFilename.ToLower()) + "\r\n" + POPCORN.Properties.Resources.CommonChangeFilename.Replace("filename", POPCORN.Properties.Resources.CommonSuffix.ToLower());
                        return;
                    }
                }
            }

            // Auth.GetAppInfo runs last. Any exception it throws becomes the error message, so a
            // failure there blocks Save even when every field is valid.
            try
            {
                Auth.GetAppInfo();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Returns an empty string when the frame rate is acceptable or not in use; nothing is
        /// checked unless Specify framerate is chosen. Text that is not an int, such as 29.97, gets
        /// the CommonSingleByte message, and 0 or a negative number gets the natural-number
        /// message.
        /// </summary>
        private string fpsInvalidMessage()
        {
            int fpsInput;

            if (isFrameRateDirectives == false)
            {
                return "";
            }
            else if (int.TryParse(fps, out fpsInput) == false)
            {
                return POPCORN.Properties.Resources.CommonSingleByte.Replace("thing", POPCORN.Properties.Resources.CompressVideoFramerate.ToLower());
            }
            else if (fpsInput < 1)
            {
                return POPCORN.Properties.Resources.CompressVideoNaturalNumber;
            }

            return "";
        }
        #endregion Methods
    }
}
