/*
 * Collects a main title, an ordered list of mp4 videos and an output location in a Blazor modal,
 * then builds a SCORM 1.2 zip package from them. Each file chosen in a row goes through
 * HandleFileSelected: a plain video is copied to a temp file, while ProcessZipFile extracts a zip
 * and puts one chapter row in place of the zip row for each mp4 inside.
 * UpdateCreateButtonDisabledState re-checks the inputs after each edit. CreateScormPackage writes
 * HTML pages, imsmanifest.xml and metadata.xml into a temp build folder and zips it. Every temp
 * path goes into TempFileOrDirPathsToDelete, and CleanUpTempFiles deletes them on close, after a
 * build attempt and on dispose. The shared IsProcessing flag disables the form and makes new file
 * selections a no-op.
 */
namespace POPCORN;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Models;
using POPCORN.Properties;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security; 
using System.Text;
using System.Windows;

/// <summary>
/// Implements IAsyncDisposable so that temp files recorded during a session are also removed when
/// the component is torn down without going through CloseDialog.
/// </summary>
public class UploadScormDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The four child component references are filled by AddComponentReferenceCapture in
    /// BuildRenderTree, so they stay null until the first render has happened.
    /// </summary>
    private BSModal bsModal = default!;
    private OKDialog okDialog = default!;
    /// <summary>
    /// A single props object is reused for every message: ShowOkDialog overwrites its fields, and
    /// BuildRenderTree passes them to OKDialog as parameters on the next render.
    /// </summary>
    private OKDialogProps okDialogProps = new OKDialogProps();
    private ConfirmDialogYesNo confirmDialogYesNo = default!;
    private PleaseWaitDialog pleaseWaitDialog = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Used only by CloseDialog, which clears its NotOnSession flag and asks it to refresh when it
    /// is not null.
    /// </summary>
    [Parameter] public Root? root { get; set; }
    [Parameter] public Action? OnClose { get; set; }
    /// <summary>
    /// Invoked with the null-forgiving operator when Auth.GetAppInfo throws in ValidateInputAsync,
    /// so the parent must supply it for that path.
    /// </summary>
    [Parameter] public Action? clearSessionAction { get; set; }

    private string ScormMainTitle { get; set; } = "";
    /// <summary>
    /// Row order here is the chapter order of the package. Rows with an empty FileName are
    /// file-input slots, and the code tries to keep one spare empty row, normally at the end.
    /// </summary>
    private List<VideoChapter> SelectedVideos { get; set; } = new List<VideoChapter>();

    /// <summary>
    /// Seeded from Settings.Default.ScormOutputDirectory and written back there whenever the folder
    /// picker returns a choice.
    /// </summary>
    private string OutputDirectory { get; set; } = "";
    private string OutputFileName { get; set; } = "";
    private bool IsProcessing { get; set; } = false;
    private bool IsCreateButtonDisabled { get; set; } = true;
    /// <summary>
    /// Holds every temp file and temp directory created for this session. Each path is added before
    /// it is written, so a half-written file is still removed.
    /// </summary>
    private List<string> TempFileOrDirPathsToDelete { get; set; } = new List<string>();

    /// <summary>
    /// The render tree is built by hand, and the sequence numbers are fixed per source position
    /// because Blazor diffs on them. New elements need numbers not used elsewhere in this class.
    /// The modal body comes from BuildDialogContent, while the message, confirm and wait dialogs
    /// are siblings outside the modal.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BSModal>(0);
        builder.AddAttribute(1, "Class", "tool-dialog");
        builder.AddAttribute(2, "IsCentered", true);
        builder.AddAttribute(3, "IsStaticBackdrop", true);
        builder.AddAttribute(4, "DataId", "uploadScormModal");
        builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
        builder.AddAttribute(6, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(7, "h5");
            header.AddAttribute(8, "class", "modal-title");
            header.AddContent(9, Properties.Resources.UploadScormDialogTitle);
            header.CloseElement();
        }));
        builder.AddAttribute(10, "Content", (RenderFragment)BuildDialogContent);
        builder.AddComponentReferenceCapture(223, value => bsModal = (BSModal)value);
        builder.CloseComponent();

        builder.OpenComponent<OKDialog>(225);
        builder.AddAttribute(226, "Body", okDialogProps.Body);
        builder.AddAttribute(227, "IconClass", okDialogProps.IconClass);
        builder.AddAttribute(228, "Title", okDialogProps.Title);
        builder.AddAttribute(229, "Text", okDialogProps.Text);
        builder.AddComponentReferenceCapture(230, value => okDialog = (OKDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialogYesNo>(232);
        builder.AddComponentReferenceCapture(233, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
        builder.CloseComponent();

        builder.OpenComponent<PleaseWaitDialog>(235);
        builder.AddComponentReferenceCapture(236, value => pleaseWaitDialog = (PleaseWaitDialog)value);
        builder.CloseComponent();
    }

    // ダイアログ本体
    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "fieldset");
        // A bool attribute is emitted only when true, so the whole fieldset and every control
        // inside it are disabled while IsProcessing is set.
        builder.AddAttribute(12, "disabled", IsProcessing);

        // メインタイトル
        builder.OpenComponent<BSRow>(13);
        builder.AddAttribute(14, "Class", "mb-2");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<BSCol>(16);
            row.AddAttribute(17, "Column", "3");
            row.AddAttribute(18, "Class", "text-end th");
            row.AddAttribute(19, "ChildContent", (RenderFragment)(col =>
            {
                col.AddContent(20, Properties.Resources.ScormMainTitleLabel);
                col.AddMarkupContent(21, ":");
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(23);
            row.AddAttribute(24, "Column", "9");
            row.AddAttribute(25, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSInput<string>>(26);
                col.AddAttribute(27, "InputType", InputType.Text);
                // BSInput writes the new text through ValueChanged. This extra onchange handler
                // re-runs the create-button check so the button follows the title field.
                col.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
                {
                    UpdateCreateButtonDisabledState();
                    StateHasChanged();
                }));
                col.AddAttribute(29, "Value", ScormMainTitle);
                col.AddAttribute(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ScormMainTitle = value));
                col.AddAttribute(31, "ValueExpression", (Expression<Func<string>>)(() => ScormMainTitle));
                col.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        // 動画ファイル一覧
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "video-selection-area my-2 p-2 border rounded");
        builder.OpenElement(35, "h6");
        builder.AddContent(36, Properties.Resources.VideoFilesLabel);
        builder.CloseElement();
        // The header row shows only when the list has more than two rows. With the spare empty row
        // at the end, that means at least two chosen videos. For example, two videos plus the
        // spare row gives 3 rows and shows the header, while one video plus the spare gives 2 rows
        // and shows none. BuildVideoRow uses the same test to decide whether to show chapter-title
        // inputs.
        if (SelectedVideos.Any())
        {
            if (SelectedVideos.Count > 2)
            {
                builder.OpenComponent<BSRow>(37);
                builder.AddAttribute(38, "Class", "mb-2 fw-bold");
                builder.AddAttribute(39, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(40);
                    row.AddAttribute(41, "Column", "1");
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(43);
                    row.AddAttribute(44, "Column", "1");
                    row.AddAttribute(45, "ChildContent", (RenderFragment)(col => col.AddContent(46, "No.")));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(48);
                    row.AddAttribute(49, "Column", "5");
                    row.AddAttribute(50, "ChildContent", (RenderFragment)(col => col.AddContent(51, Properties.Resources.VideoFilesLabel)));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(53);
                    row.AddAttribute(54, "Column", "4");
                    row.AddAttribute(55, "ChildContent", (RenderFragment)(col => col.AddContent(56, Properties.Resources.ChapterTitle)));
                    row.CloseComponent();
                    row.OpenComponent<BSCol>(58);
                    row.AddAttribute(59, "Column", "1");
                    row.AddAttribute(60, "ChildContent", (RenderFragment)(col => col.AddContent(61, "\u00A0")));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Pairing each item with its position gives every row lambda its own video and index.
            // The index is fixed at render time, so handlers built here act on the position the
            // row had when it was last rendered.
            foreach (var (video, index) in SelectedVideos.Select((item, i) => (item, i)))
            {
                builder.OpenComponent<BSRow>(62);
                builder.AddAttribute(63, "Class", "mb-2 align-items-center video-chapter-row");
                builder.AddAttribute(64, "data-id", video.Id);
                builder.AddAttribute(65, "ChildContent", (RenderFragment)(row => BuildVideoRow(row, video, index)));
                // Keying rows by video.Id lets Blazor move existing row components when rows are
                // reordered or removed instead of re-creating them. Blazor throws on duplicate
                // keys among siblings, so Ids must be distinct within the list.
                builder.SetKey(video.Id);
                builder.CloseComponent();
            }
        }
        builder.AddMarkupContent(141, "<p class=\"mt-2 mb-0\"><small>*ファイルはmp4,あるいはmp4が入ったzipからご選択ください</small></p>");
        builder.CloseElement();

        // 出力先フォルダ
        builder.OpenComponent<BSRow>(143);
        builder.AddAttribute(144, "Class", "mt-3");
        builder.AddAttribute(145, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<BSCol>(146);
            row.AddAttribute(147, "Column", "3");
            row.AddAttribute(148, "Class", "text-end th");
            row.AddAttribute(149, "ChildContent", (RenderFragment)(col =>
            {
                col.AddContent(150, Properties.Resources.CommonDestDir);
                col.AddMarkupContent(151, ":");
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(153);
            row.AddAttribute(154, "Column", "7");
            row.AddAttribute(155, "ChildContent", (RenderFragment)(col =>
            {
                // The text box is read-only and only shows the folder. Clicking it opens the same
                // folder picker as the reference button next to it.
                col.OpenElement(156, "input");
                col.AddAttribute(157, "type", "text");
                col.AddAttribute(158, "class", "form-control form-control-sm");
                col.AddAttribute(159, "style", "cursor:pointer;");
                col.AddAttribute(160, "value", OutputDirectory);
                col.AddAttribute(161, "readonly", "readonly");
                col.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectOutputFolder));
                col.CloseElement();
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(164);
            row.AddAttribute(165, "Column", "2");
            row.AddAttribute(166, "Class", "text-start");
            row.AddAttribute(167, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSButton>(168);
                col.AddAttribute(169, "Class", "popcorn-button-outlined btn-sm");
                col.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectOutputFolder));
                col.AddAttribute(171, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(172, Properties.Resources.Reference);
                    button.AddMarkupContent(173, "...");
                }));
                col.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        // 出力ファイル名
        builder.OpenComponent<BSRow>(175);
        builder.AddAttribute(176, "Class", "mt-2");
        builder.AddAttribute(177, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<BSCol>(178);
            row.AddAttribute(179, "Column", "3");
            row.AddAttribute(180, "Class", "text-end th");
            row.AddAttribute(181, "ChildContent", (RenderFragment)(col =>
            {
                col.AddContent(182, Properties.Resources.CommonOutputFilename);
                col.AddMarkupContent(183, ":");
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(185);
            row.AddAttribute(186, "Column", "9");
            row.AddAttribute(187, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSInput<string>>(188);
                col.AddAttribute(189, "InputType", InputType.Text);
                col.AddAttribute(190, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
                {
                    UpdateCreateButtonDisabledState();
                    StateHasChanged();
                }));
                col.AddAttribute(191, "Size", BlazorStrap.Size.Small);
                col.AddAttribute(192, "Value", OutputFileName);
                col.AddAttribute(193, "ValueChanged", EventCallback.Factory.Create<string>(this, value => OutputFileName = value));
                col.AddAttribute(194, "ValueExpression", (Expression<Func<string>>)(() => OutputFileName));
                col.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        // 作成・キャンセルボタン
        builder.OpenComponent<BSRow>(196);
        builder.AddAttribute(197, "Class", "mt-4");
        builder.AddAttribute(198, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<BSCol>(199);
            row.AddAttribute(200, "Column", "4");
            row.CloseComponent();
            row.OpenComponent<BSCol>(202);
            row.AddAttribute(203, "Column", "5");
            row.AddAttribute(204, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSButton>(205);
                col.AddAttribute(206, "Class", "popcorn-button w-100");
                col.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateScormPackage));
                // Both flags feed the button: IsProcessing blocks clicks during a build or upload,
                // and IsCreateButtonDisabled holds the result of the last input check.
                col.AddAttribute(208, "disabled", IsProcessing || IsCreateButtonDisabled);
                col.AddAttribute(209, "ChildContent", (RenderFragment)(button =>
                {
                    // While processing, a spinner with the processing text replaces the normal
                    // label, and the early return skips the create text.
                    if (IsProcessing)
                    {
                        button.AddMarkupContent(210, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
                        button.AddContent(211, Properties.Resources.CommonProcessing);
                        return;
                    }
                    button.AddContent(212, Properties.Resources.CreateScormButtonText);
                }));
                col.CloseComponent();
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(214);
            row.AddAttribute(215, "Column", "3");
            row.AddAttribute(216, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSButton>(217);
                col.AddAttribute(218, "Class", "popcorn-button-outlined w-100");
                col.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDialog));
                col.AddAttribute(220, "disabled", IsProcessing);
                col.AddAttribute(221, "ChildContent", (RenderFragment)(button => button.AddContent(222, Properties.Resources.CommonCancel)));
                col.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    // 動画1件分の行
    private void BuildVideoRow(RenderTreeBuilder row, VideoChapter video, int index)
    {
        // 並べ替えボタン
        row.OpenComponent<BSCol>(66);
        row.AddAttribute(67, "Column", "1");
        row.AddAttribute(68, "Class", "d-flex flex-column align-items-center justify-content-center");
        row.AddAttribute(69, "ChildContent", (RenderFragment)(col =>
        {
            // Reorder buttons appear only on rows that hold a file. An empty input row gets a
            // fixed-size spacer so its height lines up with the other rows.
            if (!string.IsNullOrEmpty(video.FileName))
            {
                col.OpenComponent<BSButton>(70);
                col.AddAttribute(71, "Size", BlazorStrap.Size.ExtraSmall);
                col.AddAttribute(72, "Class", "p-1 button-gray mb-1");
                // The captured index can be stale if the list changed since the last render, so
                // MoveVideoUp checks CanMoveUp again before it moves anything.
                col.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveVideoUp(index)));
                col.AddAttribute(74, "disabled", !CanMoveUp(index));
                col.AddAttribute(75, "title", "上に移動");
                col.AddAttribute(76, "ChildContent", (RenderFragment)(button =>
                    button.AddMarkupContent(77, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" viewBox=\"0 0 384 512\"><path d=\"M214.6 41.4c-12.5-12.5-32.8-12.5-45.3 0l-160 160c-12.5 12.5-12.5 32.8 0 45.3s32.8 12.5 45.3 0L160 141.2 160 448c0 17.7 14.3 32 32 32s32-14.3 32-32l0-306.7L329.4 246.6c12.5 12.5 32.8 12.5 45.3 0s12.5-32.8 0-45.3l-160-160z\"></path></svg>")));
                col.CloseComponent();
                col.OpenComponent<BSButton>(79);
                col.AddAttribute(80, "Size", BlazorStrap.Size.ExtraSmall);
                col.AddAttribute(81, "Class", "p-1 button-gray");
                col.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveVideoDown(index)));
                col.AddAttribute(83, "disabled", !CanMoveDown(index));
                col.AddAttribute(84, "title", "下に移動");
                col.AddAttribute(85, "ChildContent", (RenderFragment)(button =>
                    button.AddMarkupContent(86, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" viewBox=\"0 0 384 512\"><path d=\"M169.4 470.6c12.5 12.5 32.8 12.5 45.3 0l160-160c12.5-12.5 12.5-32.8 0-45.3s-32.8-12.5-45.3 0L224 370.8 224 64c0-17.7-14.3-32-32-32s-32 14.3-32 32l0 306.7L54.6 265.4c-12.5-12.5-32.8-12.5-45.3 0s-12.5 32.8 0 45.3l160 160z\"></path></svg>")));
                col.CloseComponent();
                return;
            }
            col.AddMarkupContent(87, "<div style=\"width: 30px; height: 58px;\"></div>");
        }));
        row.CloseComponent();

        // 番号
        row.OpenComponent<BSCol>(89);
        row.AddAttribute(90, "Column", "1");
        row.AddAttribute(91, "Class", "text-end d-flex align-items-center");
        row.AddAttribute(92, "ChildContent", (RenderFragment)(col =>
        {
            // Shows the row position as 1-based, so the first row reads "1.".
            col.AddContent(93, index + 1);
            col.AddContent(94, ".");
        }));
        row.CloseComponent();

        // Empty rows show a file input. The accept filter only narrows the browser's picker, and
        // HandleFileSelected decides between zip and video by the .zip extension alone.
        if (string.IsNullOrEmpty(video.FileName))
        {
            // ファイル未選択の行
            row.OpenComponent<BSCol>(95);
            row.AddAttribute(96, "Column", "9");
            row.AddAttribute(97, "Class", "d-flex align-items-center");
            row.AddAttribute(98, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<InputFile>(99);
                col.AddAttribute(100, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => HandleFileSelected(index, e)));
                col.AddAttribute(101, "accept", ".mp4,.zip");
                col.AddAttribute(102, "class", "form-control form-control-sm");
                col.CloseComponent();
            }));
            row.CloseComponent();
        }
        else if (SelectedVideos.Count > 2)
        {
            // 複数チャプター: ファイル名とチャプタータイトル
            row.OpenComponent<BSCol>(103);
            row.AddAttribute(104, "Column", "5");
            row.AddAttribute(105, "Class", "d-flex align-items-center");
            row.AddAttribute(106, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenElement(107, "span");
                col.AddAttribute(108, "title", video.FileName);
                // The visible name is shortened to 30 characters, and the full name stays in the
                // title tooltip.
                col.AddContent(109, TruncateFileName(video.FileName, 30));
                col.CloseElement();
            }));
            row.CloseComponent();
            row.OpenComponent<BSCol>(111);
            row.AddAttribute(112, "Column", "4");
            row.AddAttribute(113, "Class", "d-flex align-items-center");
            row.AddAttribute(114, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSInput<string>>(115);
                col.AddAttribute(116, "InputType", InputType.Text);
                col.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
                {
                    UpdateCreateButtonDisabledState();
                    StateHasChanged();
                }));
                col.AddAttribute(118, "placeholder", Properties.Resources.ChapterTitlePlaceholder);
                col.AddAttribute(119, "Size", BlazorStrap.Size.Small);
                col.AddAttribute(120, "Value", video.ChapterTitle);
                // Edits are written straight into the VideoChapter object, so a chapter title
                // stays with its video when rows are moved.
                col.AddAttribute(121, "ValueChanged", EventCallback.Factory.Create<string>(this, value => video.ChapterTitle = value));
                col.AddAttribute(122, "ValueExpression", (Expression<Func<string>>)(() => video.ChapterTitle));
                col.CloseComponent();
            }));
            row.CloseComponent();
        }
        else
        {
            // 単一動画: ファイル名のみ
            row.OpenComponent<BSCol>(123);
            row.AddAttribute(124, "Column", "9");
            row.AddAttribute(125, "Class", "d-flex align-items-center");
            row.AddAttribute(126, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenElement(127, "span");
                col.AddAttribute(128, "title", video.FileName);
                col.AddContent(129, TruncateFileName(video.FileName, 30));
                col.CloseElement();
            }));
            row.CloseComponent();
        }

        // 削除ボタン
        row.OpenComponent<BSCol>(130);
        row.AddAttribute(131, "Column", "1");
        row.AddAttribute(132, "Class", "d-flex align-items-center");
        row.AddAttribute(133, "ChildContent", (RenderFragment)(col =>
        {
            if (!string.IsNullOrEmpty(video.FileName))
            {
                col.OpenComponent<BSButton>(134);
                col.AddAttribute(135, "Size", BlazorStrap.Size.Small);
                col.AddAttribute(136, "Class", "p-1 button-gray");
                // The remove button is offered only on rows with a file, so the spare input row
                // cannot be deleted from the UI.
                col.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveVideo(index)));
                col.AddAttribute(138, "title", Properties.Resources.CommonCancel);
                col.AddAttribute(139, "ChildContent", (RenderFragment)(button =>
                    button.AddMarkupContent(140, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" class=\"bi bi-x-lg\" viewBox=\"0 0 16 16\"><path d=\"M2.146 2.854a.5.5 0 1 1 .708-.708L8 7.293l5.146-5.147a.5.5 0 0 1 .708.708L8.707 8l5.147 5.146a.5.5 0 0 1-.708.708L8 8.707l-5.146 5.147a.5.5 0 0 1-.708-.708L7.293 8 2.146 2.854Z\"></path></svg>")));
                col.CloseComponent();
            }
        }));
        row.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The ?? fallback applies only when the saved setting is null. Any other saved value,
        // including a blank one, is used as is and then checked by
        // UpdateCreateButtonDisabledState.
        OutputDirectory = Settings.Default.ScormOutputDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Seeds the single spare row so the form opens with a file input.
        if (!SelectedVideos.Any()) // 初回起動時
        {
            SelectedVideos.Add(new VideoChapter());
        }
        UpdateCreateButtonDisabledState();
        await base.OnInitializedAsync();
    }

    // 作成ボタンの有効/無効を更新
    private void UpdateCreateButtonDisabledState()
    {
        // A row counts as a usable video only if it has a name and either a browser file or a temp
        // file that still exists on disk. The disk is checked on every call, so deleted temp files
        // make rows stop counting.
        bool hasValidVideoChoice = SelectedVideos.Any(v => !string.IsNullOrEmpty(v.FileName) && (v.BrowserFile != null || (!string.IsNullOrEmpty(v.TempFilePath) && File.Exists(v.TempFilePath))));

        bool hasEmptyTitleWhenMultiple = false;
        // Chapter titles are required only when more than one row holds a file. For example, with
        // two videos and one blank title the button stays disabled, while a single video needs no
        // chapter title.
        var validVideoChoices = SelectedVideos.Where(v => !string.IsNullOrEmpty(v.FileName)).ToList();
        if (validVideoChoices.Count > 1) // 複数チャプターの場合のみチェック
        {
            if (validVideoChoices.Any(v => string.IsNullOrWhiteSpace(v.ChapterTitle)))
            {
                hasEmptyTitleWhenMultiple = true;
            }
        }

        // The button is enabled only when the main title, at least one usable video, the output
        // folder and the file name are all present and no required chapter title is blank.
        IsCreateButtonDisabled = (string.IsNullOrWhiteSpace(ScormMainTitle) ||
                                  !hasValidVideoChoice ||
                                  string.IsNullOrWhiteSpace(OutputDirectory) ||
                                  string.IsNullOrWhiteSpace(OutputFileName) || hasEmptyTitleWhenMultiple);

        // Callers often call StateHasChanged again after this. The call here makes sure the button
        // state renders even when the caller does not.
        StateHasChanged();
    }

    // ファイル名を30文字に省略する
    private string TruncateFileName(string fileName, int maxLength = 30)
    {
        if (string.IsNullOrEmpty(fileName)) return "";
        // Names at or under the limit are returned unchanged.
        if (fileName.Length <= maxLength) return fileName;
        
        // 拡張子を見せるかどうかは仕様によるが、ここでは単純に先頭を省略しない
        return fileName.Substring(0, maxLength - 3) + "...";
    }

    // ファイルが選択されたときの処理
    private async Task HandleFileSelected(int index, InputFileChangeEventArgs e)
    {
        // A stale row index or a second selection during processing is ignored.
        if (IsProcessing || index < 0 || index >= SelectedVideos.Count ) return; // 他の処理中は何もしない

        IBrowserFile? browserFileInstance = e.File;
        if (browserFileInstance is null) return;

        IsProcessing = true;
        StateHasChanged();

        // 最初の空行に対してのファイル選択、かつタイトルが未入力ならファイル名から補完 (オプション)
        if (SelectedVideos.Count(v => !string.IsNullOrEmpty(v.FileName)) == 0 && index == 0)
        {
            string defaultTitleCandidate = Path.GetFileNameWithoutExtension(browserFileInstance.Name);
            if (string.IsNullOrWhiteSpace(ScormMainTitle))
            {
                ScormMainTitle = defaultTitleCandidate;
            }
             if (string.IsNullOrWhiteSpace(OutputFileName)) // 出力ファイル名も同様に
            {
                OutputFileName = defaultTitleCandidate;
            }
        }


        // The chosen row is reused: its name is set first, and any earlier temp path or browser
        // file is cleared before the new source is read.
        VideoChapter currentVideoSource = SelectedVideos[index];
        currentVideoSource.FileName = browserFileInstance.Name;
        currentVideoSource.TempFilePath = string.Empty; // まずクリア
        currentVideoSource.BrowserFile = null; // まずクリア

        // The extension test ignores case, so ".ZIP" also goes to ProcessZipFile. That method may
        // remove this row from the list and insert chapter rows in its place.
        if (browserFileInstance.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            currentVideoSource.IsZipSource = true;
            currentVideoSource.OriginalZipFileName = browserFileInstance.Name;
            await ProcessZipFile(currentVideoSource, browserFileInstance);
        }
        else
        {
            currentVideoSource.IsZipSource = false;
            // Each upload gets a unique temp name with its original extension. The path is
            // registered for cleanup before the copy starts, so a failed partial copy is still
            // deleted.
            string tempVideoPath = Path.Combine(Path.GetTempPath(), $"SCORM_Upload_{Guid.NewGuid()}{Path.GetExtension(browserFileInstance.Name)}");
            TempFileOrDirPathsToDelete.Add(tempVideoPath);
            try
            {
                // The read limit is 2 GiB, which is 2,147,483,648 bytes. The final long factor
                // makes the multiplication widen to long at the last step instead of overflowing
                // int. The stream throws for larger files, and the catch below handles that.
                await using (var stream = browserFileInstance.OpenReadStream(2 * 1024 * 1024 * 1024L))
                await using (var fs = new FileStream(tempVideoPath, FileMode.Create))
                {
                    await stream.CopyToAsync(fs);
                }
                currentVideoSource.TempFilePath = tempVideoPath;
            }
            catch (Exception ex)
            {
                Global.Log.Error($"MP4ファイルの一時保存に失敗: {browserFileInstance.Name}", ex);
                // The message is looked up by resource key, with built-in text used when the key
                // is missing.
                var errorMessage = Properties.Resources.ResourceManager.GetString("FileProcessingFailedError") ?? "ファイルの処理に失敗しました";
                ShowOkDialog(Properties.Resources.CommonError, $"{errorMessage}: {ex.Message}");
                IsProcessing = false;
                UpdateCreateButtonDisabledState();
                StateHasChanged();
                return;
            }
            // タイトルが未入力なら、ファイル名をデフォルトタイトルとして設定 (オプション)
            if (string.IsNullOrEmpty(currentVideoSource.ChapterTitle))
            {
                currentVideoSource.ChapterTitle = Path.GetFileNameWithoutExtension(browserFileInstance.Name);
            }
        }

        // 空行がなくなったら、次のファイル用の入力行を追加する
        if (SelectedVideos.LastOrDefault(v => !string.IsNullOrEmpty(v.FileName)) is not null &&
            !SelectedVideos.Any(v => string.IsNullOrEmpty(v.FileName)))
        {
            AddNewFileChoice();
        }

        // The first re-render shows the added row. The button check then runs on the updated list
        // and renders again.
        IsProcessing = false;
        StateHasChanged(); // これがないと新しい入力行が表示されない
        UpdateCreateButtonDisabledState();
        StateHasChanged();
    }

    // ZIPファイルを展開し、中のmp4をチャプターとして取り込む
    private async Task ProcessZipFile(VideoChapter chapterZipSource, IBrowserFile zipFile)
    {
        // The uploaded zip and its extraction folder both get unique temp paths. The zip is
        // deleted in the finally block, while the folder must survive because the extracted mp4s
        // become the chapters' TempFilePath until the package is built.
        string tempZipUploadPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
        string tempExtractDirPath = Path.Combine(Path.GetTempPath(), $"SCORM_Unzip_{Guid.NewGuid()}");
        TempFileOrDirPathsToDelete.Add(tempZipUploadPath);
        TempFileOrDirPathsToDelete.Add(tempExtractDirPath);

        try
        {
            Directory.CreateDirectory(tempExtractDirPath);
            await using (var stream = zipFile.OpenReadStream(2 * 1024 * 1024 * 1024L))
            await using (var fs = new FileStream(tempZipUploadPath, FileMode.Create))
            {
                await stream.CopyToAsync(fs);
            }
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZipUploadPath, tempExtractDirPath);

            // Finds mp4 files at any depth, sorted by full path with the default string comparer.
            // Folder names therefore affect chapter order: a file under folder "a" comes before
            // one under folder "b" whatever the file names are.
            var mp4FilesInZip = Directory.EnumerateFiles(tempExtractDirPath, "*.mp4", SearchOption.AllDirectories)
                                         .OrderBy(f => f)
                                         .ToList();

            // このZIPから生成されたVideoChapterを現在のchapterZipSourceの場所に挿入/更新
            int zipSourceListIndex = SelectedVideos.IndexOf(chapterZipSource);
            if (zipSourceListIndex == -1) // 元のZIP選択行が見つからない場合（通常は起こらない）
            {
                 IsProcessing = false; // 状態リセット
                 StateHasChanged();
                 return;
            }

            // Puts one chapter per mp4 in place of the zip row, at the same position. For example,
            // a zip row at index 1 holding three mp4s becomes rows 1 to 3, and rows after it shift
            // down by two.
            if (mp4FilesInZip.Any())
            {
                // 既存のZIPエントリ(chapterZipSource)は削除して新しいリストで置き換える
                SelectedVideos.RemoveAt(zipSourceListIndex); // 元のZIP選択行を削除
                int insertIndex = zipSourceListIndex;
                foreach (var mp4Path in mp4FilesInZip)
                {
                    // Each chapter points directly at its extracted file and takes its file name
                    // without extension as the default chapter title.
                    var newChapterFromZip = new VideoChapter
                    {
                        FileName = Path.GetFileName(mp4Path),
                        TempFilePath = mp4Path,
                        ChapterTitle = Path.GetFileNameWithoutExtension(mp4Path),
                        IsZipSource = true,
                        OriginalZipFileName = zipFile.Name
                    };
                    SelectedVideos.Insert(insertIndex++, newChapterFromZip);
                }
            }
            else
            {
                ShowOkDialog(Properties.Resources.CommonError, Properties.Resources.NoVideosInZipError);
                // 選択行を元に戻す
                chapterZipSource.FileName = "";
                chapterZipSource.BrowserFile = null;
            }
        }
        catch (Exception ex)
        {
            Global.Log.Error($"ZIPファイルの処理に失敗: {zipFile.Name}", ex);
            ShowOkDialog(Properties.Resources.CommonError, $"{Properties.Resources.ZipProcessingFailedError}: {ex.Message}");   
            // エラー時は選択行を元に戻す
            if (SelectedVideos.Contains(chapterZipSource)) {
                chapterZipSource.FileName = "";
                chapterZipSource.BrowserFile = null;
            }
        }
        finally
        {
            // Only the uploaded zip is deleted here. The extraction folder is removed later
            // through the cleanup list.
            if (File.Exists(tempZipUploadPath)) File.Delete(tempZipUploadPath);
             // tempExtractDirPath は TempFileOrDirPathsToDelete 経由でフォルダ全体を削除
        }
    }

    // 新しいファイル選択肢（予備の空行）を追加する
    private void AddNewFileChoice()
    {
        // A spare row is added only when none exists, so repeated calls never stack up empty rows.
        if (!SelectedVideos.Any(v => string.IsNullOrEmpty(v.FileName)))
        {
            SelectedVideos.Add(new VideoChapter());
            StateHasChanged();
        }
    }

    // ファイル選択肢（VideoChapter）を削除するメソッド
    private void RemoveVideo(int index)
    {
        if (index >= 0 && index < SelectedVideos.Count)
        {
            // After removal a spare row is added again if the list is empty or every row holds a
            // file. For example, removing "a" from [a, b] leaves [b] and adds a spare row, while
            // removing it from [a, b, spare] adds nothing.
            SelectedVideos.RemoveAt(index);
            // 全てのファイル選択が削除されたら、予備の行がなければ追加
            if (!SelectedVideos.Any() || SelectedVideos.All(v => !string.IsNullOrEmpty(v.FileName)))
            {
                SelectedVideos.Add(new VideoChapter());
            }
        }
        UpdateCreateButtonDisabledState();
        StateHasChanged();
    }
    
    private async void SelectOutputFolder()
    {
        if (IsProcessing) return;
        // The folder dialog is shown through the WPF Application dispatcher, so it opens on the
        // desktop UI thread rather than on the Blazor render thread.
        await Task.Run(() =>
        {
            Application.Current.Dispatcher.Invoke(async () =>
            {
                string initialDir = OutputDirectory;
                // A missing or blank current folder falls back to My Documents as the starting
                // location.
                if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir))
                {
                    initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                using var folderDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
                {
                    Title = Properties.Resources.SelectFolder,
                    InitialDirectory = initialDir,
                    IsFolderPicker = true
                };
                if (folderDialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                {
                    // The chosen folder is saved to application settings at once, so it becomes
                    // the default for the next session.
                    OutputDirectory = folderDialog.FileName;
                    Settings.Default.ScormOutputDirectory = OutputDirectory;
                    Settings.Default.Save();
                    StateHasChanged();
                }
            });
        });
    }

    private async Task CreateScormPackage()
    {
        // Validation shows its own error dialog, so the method can simply return when it fails.
        if (!ValidateInputAsync()) return;

        IsProcessing = true;
        StateHasChanged(); // ボタンを「処理中」表示にするなど

        await pleaseWaitDialog.ShowAsync(); // ここでモーダル表示

        // Normalizes the name to end in ".scorm.zip". For example, "course" becomes
        // "course.scorm.zip", "course.zip" becomes "course.scorm.zip", "x.SCORM.ZIP" is kept as
        // is, and "my.course" loses its last extension and becomes "my.scorm.zip".
        string finalOutputFileName = OutputFileName.EndsWith(".scorm.zip", StringComparison.OrdinalIgnoreCase)
                                     ? OutputFileName
                                     : (string.IsNullOrEmpty(Path.GetExtension(OutputFileName)) ? OutputFileName + ".scorm.zip" : Path.GetFileNameWithoutExtension(OutputFileName) + ".scorm.zip");
        string outputFullPath = Path.Combine(OutputDirectory, finalOutputFileName);

        if (File.Exists(outputFullPath))
        {
            // The wait dialog is already open while the overwrite question is asked. Answering no
            // closes it and resets processing before returning.
            if (!await ShowConfirmDialog(Properties.Resources.CompressVideoOverwriteFilesCommonOverwrite, Properties.Resources.ConfirmOverwriteMessage.Replace("{0}", outputFullPath)))
            {
                await pleaseWaitDialog.CloseAsync(); // モーダルを閉じる
                IsProcessing = false;
                StateHasChanged();
                return;
            }
        }

        // The package is assembled in its own unique temp folder, and the whole folder is zipped
        // afterwards.
        string tempScormBuildDir = Path.Combine(Path.GetTempPath(), "Popcorn_SCORM_Build_" + Guid.NewGuid());
        Directory.CreateDirectory(tempScormBuildDir);
        TempFileOrDirPathsToDelete.Add(tempScormBuildDir);

        try
        {
            string manifestItemsXml = "";
            string manifestResourcesXml = "";
            
            // Uses the same usable-video test as the button check. Videos keep their list order,
            // so the reorder buttons decide chapter numbering.
            var validVideos = SelectedVideos.Where(v => !string.IsNullOrEmpty(v.FileName) && 
                                                   (v.BrowserFile != null || (!string.IsNullOrEmpty(v.TempFilePath) && File.Exists(v.TempFilePath)))).ToList();

            // Exactly one video gives a single page. Any other count goes to the chapter branch.
            if (validVideos.Count == 1) // 単一動画モード
            {
                var singleVideo = validVideos.First();
                // 単一動画時もScormMainTitleを使用
                string videoFileNameInPackage = "video.mp4"; // パッケージ内の動画ファイル名は固定 "video.mp4"
                
                string htmlFileName = "index.html";
                string indexPageContent = GenerateSingleVideoHtml(ScormMainTitle, videoFileNameInPackage);
                await File.WriteAllTextAsync(Path.Combine(tempScormBuildDir, htmlFileName), indexPageContent); // index.htmlとして保存

                await CopyVideoToPackageAsync(singleVideo, tempScormBuildDir, videoFileNameInPackage);
                
                // One item links to one SCO resource made of the page and the video. The title is
                // escaped with SecurityElement.Escape because it is placed into XML text.
                manifestItemsXml = $"<item identifier=\"ITEM-1\" identifierref=\"RESOURCE-1\"><title>{SecurityElement.Escape(ScormMainTitle)}</title><adlcp:masteryscore>100</adlcp:masteryscore></item>";
                manifestResourcesXml = $"<resource identifier=\"RESOURCE-1\" type=\"webcontent\" adlcp:scormtype=\"sco\" href=\"{htmlFileName}\"><file href=\"{htmlFileName}\"/><file href=\"{videoFileNameInPackage}\"/></resource>";
            }
            else // 複数チャプターモード
            {
                string htmlFileName = "";
                for (int i = 0; i < validVideos.Count; i++)
                {
                    var video = validVideos[i];
                    // チャプタータイトルはChapterTitleから取得（未入力ならファイル名）
                    string chapterTitle = string.IsNullOrEmpty(video.ChapterTitle) ? Path.GetFileNameWithoutExtension(video.FileName) : video.ChapterTitle;
                    // File names are numbered by position among the valid videos, not by row
                    // index. The third valid video becomes video_3.mp4 on page_3.html.
                    string videoFileNameInPackage = $"video_{i + 1}.mp4"; // パッケージ内の動画ファイル名
                    string chapterHtmlFileName = $"page_{i + 1}.html";

                    // チャプターページ作成
                    string chapterPageContent = GenerateSingleVideoHtml(chapterTitle, videoFileNameInPackage);
                    await File.WriteAllTextAsync(Path.Combine(tempScormBuildDir, chapterHtmlFileName), chapterPageContent);

                    // 動画コピー
                    await CopyVideoToPackageAsync(video, tempScormBuildDir, videoFileNameInPackage);

                    // メインページの内容
                    htmlFileName += $"<li><a href=\"{chapterHtmlFileName}\" target=\"content_frame\">{SecurityElement.Escape(chapterTitle)}</a></li>";
                    manifestItemsXml += $"<item identifier=\"ITEM-{i + 1}\" identifierref=\"RESOURCE-{i + 1}\"><title>{SecurityElement.Escape(chapterTitle)}</title><adlcp:masteryscore>100</adlcp:masteryscore></item>";
                    manifestResourcesXml += $"<resource identifier=\"RESOURCE-{i + 1}\" type=\"webcontent\" adlcp:scormtype=\"sco\" href=\"{chapterHtmlFileName}\"><file href=\"{chapterHtmlFileName}\"/><file href=\"{videoFileNameInPackage}\"/></resource>";
                }
                // The list items are wrapped in a ul, and page_1.html is set as the iframe's first
                // page.
                string indexHtml = GenerateIndexHtml(ScormMainTitle, $"<ul>{htmlFileName}</ul>", "page_1.html");
                await File.WriteAllTextAsync(Path.Combine(tempScormBuildDir, "index.html"), indexHtml);

                // The chapter items are nested under one aggregation item carrying the main title.
                // That item has no identifierref, so it only groups the chapters.
                manifestItemsXml = $"<item identifier=\"AGGREGATION-1\"><title>{SecurityElement.Escape(ScormMainTitle)}</title>{manifestItemsXml}</item>";
                // index.html is declared as an asset resource so the package lists it, but no item
                // points to it.
                manifestResourcesXml += $"<resource identifier=\"RESOURCE_INDEX\" type=\"webcontent\" adlcp:scormtype=\"asset\" href=\"index.html\"><file href=\"index.html\"/></resource>";
            }
            
            // 共通ファイル生成
            string imsManifestContent = GenerateImsManifest(ScormMainTitle, manifestItemsXml, manifestResourcesXml);
            await File.WriteAllTextAsync(Path.Combine(tempScormBuildDir, "imsmanifest.xml"), imsManifestContent);
            // A minimal empty lom document is written, which the manifest points to through
            // adlcp:location.
            await File.WriteAllTextAsync(Path.Combine(tempScormBuildDir, "metadata.xml"), "<?xml version=\"1.0\"?><lom xmlns=\"http://www.imsglobal.org/xsd/imsmd_rootv1p2p1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.imsglobal.org/xsd/imsmd_rootv1p2p1 imsmd_rootv1p2p1.xsd\"></lom>");
            
            // Zip化
            if (File.Exists(outputFullPath)) File.Delete(outputFullPath);
            // This overload does not include the base folder, so imsmanifest.xml and the pages sit
            // at the root of the archive.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempScormBuildDir, outputFullPath);

            await pleaseWaitDialog.CloseAsync(); // モーダルを閉じる
            ShowOkDialog(Properties.Resources.CommonFinished, Properties.Resources.ScormCreationSuccessMessage.Replace("{0}", outputFullPath));
            // On success the dialog closes, and CloseDialog runs cleanup. The cleanup in finally
            // then finds an empty list.
            CloseDialog();
        }
        catch (Exception ex)
        {
            Global.Log.Error($"SCORMパッケージの作成に失敗しました。", ex);
            await pleaseWaitDialog.CloseAsync(); // モーダルを閉じる
            ShowOkDialog(Properties.Resources.CommonError, $"{Properties.Resources.ScormCreationFailedError}: {ex.Message}");
        }
        finally
        {
            CleanUpTempFiles();
            IsProcessing = false;
            StateHasChanged();
        }
    }

    private async Task CopyVideoToPackageAsync(VideoChapter video, string packageDir, string destinationFileName)
    {
        string destinationPath = Path.Combine(packageDir, destinationFileName);
        // A temp file on disk takes priority. A browser file is streamed with the same 2 GiB
        // limit, and a row with neither throws so that CreateScormPackage reports the error.
        if (!string.IsNullOrEmpty(video.TempFilePath) && File.Exists(video.TempFilePath))
        {
            File.Copy(video.TempFilePath, destinationPath, true); // 上書きコピー
        }
        else if (video.BrowserFile != null)
        {
                await using var stream = video.BrowserFile.OpenReadStream(2 * 1024 * 1024 * 1024L);
                await using var fs = new FileStream(destinationPath, FileMode.Create);
                await stream.CopyToAsync(fs);
        }
        else throw new FileNotFoundException("Video source not found for " + video.FileName);
    }

    private string GenerateSingleVideoHtml(string title, string videoSrc)
    {
        // In this interpolated verbatim string, doubled braces produce literal CSS and JavaScript
        // braces and doubled quotes produce quotes. The script walks up parent windows until one
        // exposes the SCORM 1.2 API object. It marks the lesson incomplete on load, and when the
        // video ends it records completed with a raw score of 100, commits and finishes. Only the
        // title is escaped, while videoSrc is inserted as given by callers.
        return $@"
<!DOCTYPE html>
<html lang=""ja"">
<head>
    <meta charset=""UTF-8"">
    <title>{SecurityElement.Escape(title)}</title>
    <style>
        body, html {{ margin: 0; padding: 0; height: 100%; overflow: hidden; background-color: #000; display: flex; justify-content: center; align-items: center; }}
        video {{ max-width: 100%; max-height: 100%; object-fit: contain; }}
    </style>
    <script>
        var API = null;
        function findAPI(win) {{
            try {{
                while ((win.API == null || win.API === undefined) && (win.parent != null) && (win.parent != win)) {{
                    win = win.parent;
                }}
                API = win.API;
            }} catch (e) {{ console.error('Error finding API:', e); API = null; }}
        }}
        function initScorm() {{
            findAPI(window);
            if (API != null) {{
                try {{
                    API.LMSInitialize('');
                    API.LMSSetValue('cmi.core.lesson_status', 'incomplete');
                    API.LMSCommit('');
                }} catch (e) {{ console.error('Error in initScorm:', e); }}
            }} else {{ console.warn('SCORM API not found.'); }}
        }}
        function setComplete() {{
            if (API != null) {{
                try {{
                    API.LMSSetValue('cmi.core.lesson_status', 'completed');
                    API.LMSSetValue('cmi.core.score.raw', '100');
                    API.LMSCommit('');
                    API.LMSFinish('');
                }} catch (e) {{ console.error('Error in setComplete:', e); }}
            }}
        }}
        window.addEventListener('load', initScorm);
    </script>
</head>
<body>
    <video src=""{videoSrc}"" controls autoplay onended=""setComplete()"">
        お使いのブラウザはビデオタグをサポートしていません。
    </video>
</body>
</html>";
    }

    private string GenerateIndexHtml(string mainTitle, string tocHtml, string firstPageSrc)
    {
        // tocHtml is inserted without escaping, so callers must escape titles themselves, as
        // CreateScormPackage does. On load the script initializes the API, marks the first nav
        // link active and loads its page into the iframe. Each click then moves the active class
        // to the clicked link.
        return $@"
<!DOCTYPE html>
<html lang=""ja"">
<head>
    <meta charset=""UTF-8"">
    <title>{SecurityElement.Escape(mainTitle)}</title>
    <style>
        body {{ font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, ""Helvetica Neue"", Arial, sans-serif; margin: 0; display: flex; flex-direction: column; height: 100vh; }}
        header {{ background-color: #f8f9fa; padding: 0.75rem 1.25rem; border-bottom: 1px solid #dee2e6; text-align: center; }}
        header h1 {{ margin: 0; font-size: 1.5rem; }}
        .container {{ display: flex; flex: 1; overflow: hidden; }}
        nav {{ width: 280px; border-right: 1px solid #dee2e6; padding: 1rem; overflow-y: auto; background-color: #fff; }}
        nav ul {{ list-style: none; padding: 0; margin: 0; }}
        nav li a {{ text-decoration: none; color: #007bff; display: block; padding: 0.5rem 0.75rem; border-radius: 0.25rem; margin-bottom: 0.25rem; }}
        nav li a:hover, nav li a.active {{ background-color: #e9ecef; color: #0056b3; }}
        main {{ flex: 1; overflow: hidden; background-color: #f0f0f0; }}
        iframe {{ width: 100%; height: 100%; border: none; }}
    </style>
    <script>
        var API = null;
        function findAPI(win) {{
            try {{
                while ((win.API == null || win.API === undefined) && (win.parent != null) && (win.parent != win)) {{
                    win = win.parent;
                }}
                API = win.API;
            }} catch (e) {{ console.error('Error finding API:', e); API = null; }}
        }}
        function initScorm() {{
            findAPI(window);
            if (API != null) {{
                try {{
                    API.LMSInitialize('');
                    API.LMSCommit('');
                }} catch (e) {{ console.error('Error in initScorm for index page:', e); }}
            }} else {{ console.warn('SCORM API not found on index page.'); }}
        }}
        window.addEventListener('load', function() {{
            initScorm();
            var links = document.querySelectorAll('nav a');
            var iframe = document.querySelector('iframe[name=""content_frame""]');
            if (links.length > 0 && iframe) {{
                links[0].classList.add('active');
                iframe.src = links[0].getAttribute('href');
            }}
            links.forEach(function(link) {{
                link.addEventListener('click', function(e) {{
                    links.forEach(function(l) {{ l.classList.remove('active'); }});
                    e.target.classList.add('active');
                }});
            }});
        }});
    </script>
</head>
<body>
    <header><h1>{SecurityElement.Escape(mainTitle)}</h1></header>
    <div class=""container"">
        <nav>{tocHtml}</nav>
        <main><iframe name=""content_frame"" src=""{SecurityElement.Escape(firstPageSrc)}""></iframe></main>
    </div>
</body>
</html>";
    }

    private string GenerateImsManifest(string mainTitle, string itemsXml, string resourcesXml)
    {
        // New identifiers are generated on every build, so two packages made from the same inputs
        // differ in their manifest and organization ids.
        string escapedMainTitle = SecurityElement.Escape(mainTitle);
        string orgIdentifier = "ORG-" + Guid.NewGuid().ToString();
        string manifestIdentifier = "MANIFEST-" + Guid.NewGuid().ToString();
        // The default organization points to the one just generated. itemsXml and resourcesXml are
        // inserted raw, so they must already be well-formed and escaped.
        return $@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>
<manifest identifier=""{manifestIdentifier}"" version=""1.2""
    xmlns=""http://www.imsproject.org/xsd/imscp_rootv1p1p2""
    xmlns:adlcp=""http://www.adlnet.org/xsd/adlcp_rootv1p2""
    xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
    xsi:schemaLocation=""http://www.imsproject.org/xsd/imscp_rootv1p1p2 imscp_rootv1p1p2.xsd http://www.adlnet.org/xsd/adlcp_rootv1p2 adlcp_rootv1p2.xsd"">

    <metadata>
        <schema>ADL SCORM</schema>
        <schemaversion>1.2</schemaversion>
        <adlcp:location>metadata.xml</adlcp:location>
    </metadata>

    <organizations default=""{orgIdentifier}"">
        <organization identifier=""{orgIdentifier}"">
            <title>{escapedMainTitle}</title>
        {itemsXml}
        </organization>
    </organizations>

    <resources>
    {resourcesXml}
    </resources>
</manifest>";
    }

    /// <summary>
    /// Runs synchronously despite its name. It checks that the folder exists and that the output
    /// name has no characters invalid in file names, then calls Auth.GetAppInfo. If that call
    /// throws, its message is shown and clearSessionAction is invoked.
    /// </summary>
    private bool ValidateInputAsync()
    {
        if (!Directory.Exists(OutputDirectory))
        {
            ShowOkDialog(Properties.Resources.CommonError, Properties.Resources.OutputDirectoryNotFoundError.Replace("{0}", OutputDirectory));
            return false;
        }
        if (OutputFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ShowOkDialog(Properties.Resources.CommonError, Properties.Resources.InvalidOutputFileNameError);
            return false;
        }

        try
        {
            Auth.GetAppInfo();
        }
        catch (Exception ex)
        {
            ShowOkDialog(Properties.Resources.CommonError, ex.Message);
            clearSessionAction!();
            return false;
        }
        return true;
    }

    private void ShowOkDialog(string title, string body, string? text = null)
    {
        okDialogProps.Title = title;
        okDialogProps.Body = body;
        // The optional third value becomes the dialog's Text. Re-rendering is what hands the
        // updated props to OKDialog.
        okDialogProps.Text = text;
        okDialog.Show();
        StateHasChanged();
    }

    private async Task<bool> ShowConfirmDialog(string title, string body)
    {
        // Turns the dialog's callbacks into an awaitable result. TrySetResult ignores a second
        // answer instead of throwing, and the await waits until one callback runs.
        var tcs = new TaskCompletionSource<bool>();
        confirmDialogYesNo.Show(new ConfirmDialogProps
        {
            Body = body,
            ConfirmedAction = () => tcs.TrySetResult(true),
            NoAction = () => tcs.TrySetResult(false)
        });
        return await tcs.Task;
    }

    /// <summary>
    /// The public entry point resets every input before showing the modal. Clearing the temp list
    /// only forgets paths; deletion happens only in CleanUpTempFiles.
    /// </summary>
    public async Task ShowAsync()
    {
        ScormMainTitle = "";
        SelectedVideos.Clear();
        SelectedVideos.Add(new VideoChapter());
        OutputFileName = "";
        OutputDirectory = Settings.Default.ScormOutputDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        IsProcessing = false; // 念のため初期化
        TempFileOrDirPathsToDelete.Clear();

        await bsModal.ShowAsync();
        StateHasChanged();
    }

    private void CloseDialog()
    {
        // Temp files are removed before hiding, so closing through cancel or after success leaves
        // no recorded temp paths.
        CleanUpTempFiles();
        bsModal.HideAsync();
        OnClose?.Invoke();
        // The parent root, when present, gets NotOnSession set to false and is asked to refresh
        // its state.
        if (root is not null)
        {
            root.NotOnSession = false;
            root.RefreshState();
        }
    }

    private void CancelDialog()
    {
        CloseDialog();
    }

    private void CleanUpTempFiles()
    {
        // Iterates over a copy of the list. Files and directories are told apart at run time, and
        // a directory is deleted with all its contents.
        foreach (var path in TempFileOrDirPathsToDelete.ToList())
        {
            try
            {
                if (File.Exists(path)) { File.Delete(path); Global.Log.Info($"一時ファイル削除: {path}"); }
                else if (Directory.Exists(path)) { Directory.Delete(path, true); Global.Log.Info($"一時ディレクトリ削除: {path}"); }
            }
            catch (Exception ex) { Global.Log.Warn($"一時ファイルのクリーンアップに失敗: {path}", ex); }
        }
        TempFileOrDirPathsToDelete.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        CleanUpTempFiles();
        await Task.CompletedTask;
    }

    // 上に移動可能かで判定
    private bool CanMoveUp(int index)
    {
        // Rows without a file or with an out-of-range index cannot move.
        if (index < 0 || index >= SelectedVideos.Count || string.IsNullOrEmpty(SelectedVideos[index].FileName))
        {
            return false;
        }

        // A row can move up only if a filled row sits above it. In [a, b, spare], CanMoveUp is
        // false for a and true for b.
        int firstVideoIndex = SelectedVideos.FindIndex(v => !string.IsNullOrEmpty(v.FileName));
        return index > firstVideoIndex;
    }

    private bool CanMoveDown(int index)
    {
        if (index < 0 || index >= SelectedVideos.Count || string.IsNullOrEmpty(SelectedVideos[index].FileName))
        {
            return false;
        }
        // A row can move down only if a filled row sits below it. In [a, b, spare], b cannot move
        // down, so a video never swaps with the spare row.
        int lastVideoIndex = SelectedVideos.FindLastIndex(v => !string.IsNullOrEmpty(v.FileName));
        return index < lastVideoIndex;
    }

    private void MoveVideoUp(int index)
    {
        if (!CanMoveUp(index))
        { 
             return;
        }
        if (index > 0)
        {
            // Moving a row is done by removing it and inserting it one place earlier, which swaps
            // it with the row above. The button state is then re-checked.
            var item = SelectedVideos[index];
            SelectedVideos.RemoveAt(index);
            SelectedVideos.Insert(index - 1, item);
            UpdateCreateButtonDisabledState();
        }
    }

    private void MoveVideoDown(int index)
    {
        if (!CanMoveDown(index))
        { 
            return;
        }
        if (index < SelectedVideos.Count - 1)
        {
            // The mirror of MoveVideoUp: the row is reinserted one place later, which swaps it
            // with the row below.
            var item = SelectedVideos[index];
            SelectedVideos.RemoveAt(index);
            SelectedVideos.Insert(index + 1, item);
            UpdateCreateButtonDisabledState();
        }
    }
}
