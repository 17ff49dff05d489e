/*
 * Builds a tools menu as a hand-written Blazor render tree: a card of text-tool buttons gated by
 * Auth permission flags, a row of movie-tool buttons, and one always-rendered instance of every
 * tool dialog plus a shared OK dialog. Each button calls a Show method that takes the disabled
 * lock, marks root as not on session, checks the session by fetching app info, and then opens the
 * dialog captured by reference during rendering. Dialogs get Enable as their close callback to
 * release the lock, and clearSession for session loss. Some dialogs chain into others through
 * passed-in actions that forward text, which lets them open while the lock is held.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Windows;

namespace POPCORN
{
    /// <summary>
    /// Code-only component: the dialog fields below are filled by reference capture in
    /// BuildRenderTree, so they stay null until the first render has run, and every Show method
    /// depends on that.
    /// </summary>
    public class ToolIndex : ComponentBase
    {
        /// <summary>
        /// Read at each render into the OKDialog attributes; ShowCommonErrorDialog swaps in a new
        /// instance, so new error text only reaches the dialog through a re-render.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        /// <summary>
        /// Each Show method writes root.NotOnSession and calls root.RefreshState, and clearSession
        /// reads root.loginModal, so this must be set before any button is clicked.
        /// </summary>
        [Parameter] public Root root { get; set; }
        /// <summary>
        /// Only read in AddToolButton, where true gives every tool button tabindex -1 and takes it
        /// out of the keyboard tab order.
        /// </summary>
        [Parameter] public bool NotOnSession { get; set; }
        public TranslationDocumentDialog translationDocumentDialog { get; set; }
        public SpeechToTextDialog speechToTextDialog { get; set; }
        public RealtimeSTTDialog realtimeSttDialog { get; set; }
        public AITextEditorDialog aiTextEditorDialog { get; set; }
        public CompressMovieDialog compressMovieDialog { get; set; }
        public TrimMovieDialog trimMovieDialog { get; set; }
        public ConcatMovieDialog concatMovieDialog { get; set; }
        public CombineSoundAndMovieDialog combineSoundAndMovieDialog { get; set; }
        public ExtractFromMovieDialog extractFromMovieDialog { get; set; }
        public VideoInfoDialog videoInfoDialog { get; set; }
        public MuteMovieDialog muteMovieDialog { get; set; }

        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Captured from the OKDialog rendered at the end of BuildRenderTree and used by
        /// ShowCommonErrorDialog to show session errors.
        /// </summary>
        private OKDialog okDialog { get; set; }

        public UploadScormDialog uploadScormDialog { get; set; }
        public FormatDocumentDialog formatDocumentDialog { get; set; }

        /// <summary>
        /// Serves twice: it is bound to the fieldset that wraps both button areas, and it is the
        /// lock checked at the start of each Show method. Only Enable sets it back to false.
        /// </summary>
        public bool disabled { get; set; } = false;
        /// <summary>
        /// Heading for the text-tool section, built from permission flags and joined with "・". For
        /// example, CanTranslate plus CanUseAITextProcess gives three entries, translation,
        /// summarize and format, joined into one string; with no flags the list is empty and Join
        /// returns an empty string.
        /// </summary>
        public string ToolBoxStr
        {
            get
            {
                List<string> str = new List<string>();

                if (Auth.CanTranslate || Auth.CanTranslateDocument)
                    str.Add(Properties.Resources.ToolTranslation);
                if (Auth.CanSpeechToText || Auth.CanUseRealtimeSTT)
                    str.Add(Properties.Resources.ToolSpeechToText);     
                // One permission adds two entries, because the AI text-process flag backs both the
                // editor and the format buttons.
                if (Auth.CanUseAITextProcess)
                {
                    str.Add(Properties.Resources.ToolSummarize);
                    str.Add(Properties.Resources.ToolFormat);
                }

                if (str.Count == 1) return str[0];
                else
                    return string.Join("・", str);
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position so the Blazor diff can match nodes
        /// between renders. The three CloseElement calls after the movie row close the card body,
        /// the card and the fieldset. Because of that, all dialogs after that point sit outside the
        /// fieldset and are not disabled by the lock.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            // A bool attribute value makes Blazor emit the attribute when true and drop it when
            // false. A disabled fieldset disables the buttons inside it.
            builder.AddAttribute(1, "disabled", disabled);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tool-index card w-100 pb-1 border-0");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-header");
            builder.OpenElement(6, "h2");
            builder.AddAttribute(7, "class", "menu-color");
            builder.AddAttribute(8, "style", "font-weight: 600;margin-bottom: 0.2rem;");
            builder.AddMarkupContent(9, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1em\" viewBox=\"0 0 512 512\"><path d=\"M331.8 224.1c28.29 0 54.88 10.99 74.86 30.97l19.59 19.59c40.01-17.74 71.25-53.3 81.62-96.65c5.725-23.92 5.34-47.08 .2148-68.4c-2.613-10.88-16.43-14.51-24.34-6.604l-68.9 68.9h-75.6V97.2l68.9-68.9c7.912-7.912 4.275-21.73-6.604-24.34c-21.32-5.125-44.48-5.51-68.4 .2148c-55.3 13.23-98.39 60.22-107.2 116.4C224.5 128.9 224.2 137 224.3 145l82.78 82.86C315.2 225.1 323.5 224.1 331.8 224.1zM384 278.6c-23.16-23.16-57.57-27.57-85.39-13.9L191.1 158L191.1 95.99l-127.1-95.99L0 63.1l96 127.1l62.04 .0077l106.7 106.6c-13.67 27.820-9.251 62.23 13.91 85.39l117 117.1c14.62 14.5 38.21 14.5 52.71-.0016l52.75-52.75c14.5-14.5 14.5-38.08-.0016-52.71L384 278.6zM227.9 307L168.7 247.9l-148.9 148.9c-26.37 26.37-26.37 69.08 0 95.45C32.96 505.4 50.21 512 67.5 512s34.54-6.592 47.72-19.780l119.1-119.1C225.5 352.3 222.6 329.4 227.9 307zM64 472c-13.25 0-24-10.75-24-24c0-13.26 10.75-24 24-24S88 434.7 88 448C88 461.3 77.25 472 64 472z\"></path></svg>\n                ");
            builder.AddContent(10, Properties.Resources.MainMenuTool);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n        ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card-body pt-3");

            // The outer check and the inner ones differ. A user whose only permission is
            // CanUseRealtimeSTT, CanUseAITextProcess or CanUseOcr gets no text-tool section at
            // all, because this block is skipped before the inner checks run.
            if (Auth.CanTranslateDocument || Auth.CanSpeechToText)
            {
                builder.OpenComponent<BSCol>(14);
                builder.AddAttribute(15, "Column", "12");
                builder.AddAttribute(16, "Class", "h4 ps-5");
                builder.AddAttribute(17, "style", "justify-content: start;");
                // The fragment gets its own builder, so its sequence 19 is counted separately from
                // the outer one.
                builder.AddAttribute(18, "ChildContent", (RenderFragment)(title => title.AddContent(19, ToolBoxStr)));
                builder.CloseComponent();
                builder.AddMarkupContent(20, "\n                ");
                builder.OpenComponent<BSRow>(21);
                // The starting numbers 23, 42, 69, 88 and 91 are spaced apart because
                // AddToolButton uses its given number and the next two in this builder.
                builder.AddAttribute(22, "ChildContent", (RenderFragment)(row =>
                {
                    // Needs both flags, while the heading lists translation when either flag is
                    // set.
                    if (Auth.CanTranslate && Auth.CanTranslateDocument)
                    {
                        // Opens the dialog empty. Since text is null, the disabled lock is applied
                        // as usual.
                        AddToolButton(row, 23, () => ShowTranslationDocumentDialog(null, null, null, null),
                            ToolImage("/images/translatetool.svg"), ToolLabel(Properties.Resources.MainMenuTranslateDoc));
                    }

                    // The button is drawn when either speech or OCR is allowed. The image then
                    // depends on those two flags, and the label also takes the PDF flag into
                    // account.
                    if (Auth.CanSpeechToText || Auth.CanUseOcr)
                    {
                        // Each branch uses its own sequence number (0, 1, 2), so a change of
                        // permission is diffed as a different node rather than a changed one.
                        RenderFragment sttImage = image =>
                        {
                            if (Auth.CanSpeechToText && Auth.CanUseOcr)
                                image.AddMarkupContent(0, "<img width=\"60\" height=\"60\" src=\"/images/sound_or_image_to_text.svg\">");
                            else if (Auth.CanSpeechToText)
                                image.AddMarkupContent(1, "<img width=\"60\" height=\"60\" src=\"/images/stt.svg\">");
                            else
                                image.AddMarkupContent(2, "<img width=\"60\" height=\"60\" src=\"/images/image_to_text.svg\">");
                        };

                        // Branches go from the most capabilities to the fewest. For example, with
                        // speech off and both OCR and PDF on, the fourth branch picks the
                        // image-or-PDF label. The final else is only reached with OCR on, speech
                        // off and PDF off.
                        RenderFragment sttLabel = label =>
                        {
                            if (Auth.CanSpeechToText && Auth.CanUseOcr && Auth.CanUsePdfToText)
                                label.AddContent(0, Properties.Resources.MainMenuImageOrSoundOrPdfToText);
                            else if (Auth.CanSpeechToText && Auth.CanUseOcr)
                                label.AddContent(1, Properties.Resources.MainMenuImageOrSoundToText);
                            else if (Auth.CanSpeechToText && Auth.CanUsePdfToText)
                                label.AddContent(2, Properties.Resources.MainMenuSoundOrPdfToText);
                            else if (Auth.CanUseOcr && Auth.CanUsePdfToText)
                                label.AddContent(3, Properties.Resources.MainMenuImageOrPdfToText);
                            else if (Auth.CanSpeechToText)
                                label.AddContent(4, Properties.Resources.MainMenuSTT);
                            else if (Auth.CanUsePdfToText)
                                label.AddContent(5, Properties.Resources.MainMenuPdfToText);
                            else
                                label.AddContent(6, Properties.Resources.MainMenuImageToText);
                        };

                        // The same dialog opens for any mix of speech, OCR and PDF, because only
                        // the image and label change.
                        AddToolButton(row, 42, ShowSpeechToTextDialog, sttImage, sttLabel);
                    }

                    if (Auth.CanUseRealtimeSTT)
                    {
                        AddToolButton(row, 69, ShowRealtimeSTTDialog,
                            ToolImage("/images/realtime_stt.svg"), ToolLabel(Properties.Resources.RealtimeStt));
                    }

                    if (Auth.CanUseAITextProcess)
                    {
                        // Nulls and zeros open the editor with no text and no question settings,
                        // so the lock check applies.
                        AddToolButton(row, 88, () => ShowAITextEditorDialog(null, null, 0, null, 0, null, null),
                            ToolImage("/images/text_editor.svg"), ToolLabel(Properties.Resources.MainMenuTextGeneratorTool));
                        // Shares the editor's image; only the label tells the two buttons apart.
                        AddToolButton(row, 91, ShowFormatDocumentDialog,
                            ToolImage("/images/text_editor.svg"), ToolLabel(Properties.Resources.MainMenuFormatText));
                    }
                }));
                builder.CloseComponent();
            }

            // No permission check here, so the movie tools are shown to every user.
            builder.OpenComponent<BSRow>(107);
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(109);
                row.AddAttribute(110, "Column", "12");
                row.AddAttribute(111, "Class", "h4 ps-5");
                row.AddAttribute(112, "style", "justify-content: start;");
                // ToolLabel is reused as the heading fragment of the row.
                row.AddAttribute(113, "ChildContent", ToolLabel(Properties.Resources.MovieTool));
                row.CloseComponent();
                row.AddMarkupContent(115, "\n                ");
                // Starting numbers step by 20 (116, 136, ...), leaving room for the three numbers
                // AddToolButton uses plus the markup between buttons.
                AddToolButton(row, 116, ShowCompressMovieDialog,
                    ToolImage("/images/compress.svg"), ToolLabel(Properties.Resources.MainMenuCompressVideo));
                row.AddMarkupContent(135, "\n                ");
                AddToolButton(row, 136, ShowTrimMovieDialog,
                    ToolImage("/images/clip.svg"), ToolLabel(Properties.Resources.MainMenuCutoutVideo));
                row.AddMarkupContent(155, "\n                ");
                AddToolButton(row, 156, ShowConcatMovieDialog,
                    ToolImage("/images/concat.svg"), ToolLabel(Properties.Resources.MainMenuCombineVideos));
                row.AddMarkupContent(175, "\n                ");
                AddToolButton(row, 176, ShowExtractFromMovieDialog,
                    ToolImage("/images/extract.svg"), ToolLabel(Properties.Resources.ExtractFromVideo));
                row.AddMarkupContent(195, "                \n                ");
                AddToolButton(row, 196, ShowCombineSoundAndMovieDialog,
                    ToolImage("/images/sync.svg"), ToolLabel(Properties.Resources.MainMenuCombineSoundAndImage));
                row.AddMarkupContent(215, "\n                ");
                AddToolButton(row, 216, ShowVideoInfoDialog,
                    ToolImage("/images/list.svg"), ToolLabel(Properties.Resources.MainMenuVideoInfo));
                row.AddMarkupContent(235, "\n                ");
                AddToolButton(row, 236, ShowMuteMovieDialog,
                    ToolImage("/images/muting_parts.svg"), ToolLabel(Properties.Resources.VideoMutingParts));
                row.AddMarkupContent(255, "\n                ");
                AddToolButton(row, 256, ShowUploadScormDialog,
                    ToolImage("/images/videos_to_scorm.svg"), ToolLabel(Properties.Resources.UploadScormDialogTitle));
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(275, "\n\n");

            // Attribute values are copied from okDialogProps at this render, so a later change to
            // the props needs a re-render before the dialog sees it.
            builder.OpenComponent<OKDialog>(276);
            builder.AddAttribute(277, "Body", okDialogProps.Body);
            builder.AddAttribute(278, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(279, "Title", okDialogProps.Title);
            builder.AddAttribute(280, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(281, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(282, "\n");

            // Each dialog gets the same wiring: root, clearSession for session loss, and Enable to
            // release the lock when it closes. The dialog stays mounted and is only shown through
            // its ShowAsync.
            builder.OpenComponent<TranslationDocumentDialog>(283);
            builder.AddAttribute(284, "root", root);
            builder.AddAttribute(285, "clearSessionAction", (Action)clearSession);
            builder.AddAttribute(286, "closeAction", (Action)Enable);
            builder.AddComponentReferenceCapture(287, value => translationDocumentDialog = (TranslationDocumentDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(288, "\n");

            builder.OpenComponent<SpeechToTextDialog>(289);
            builder.AddAttribute(290, "root", root);
            builder.AddAttribute(291, "closeAction", (Action)Enable);
            // This lets the speech dialog open the AI editor with its text. Non-empty text skips
            // the lock check in ShowAITextEditorDialog, which is what lets it open while the
            // speech dialog still holds the lock.
            builder.AddAttribute(292, "editorAction", new Action<string, string, int, string, int, string, string>(ShowAITextEditorDialog));
            builder.AddAttribute(293, "clearSessionAction", (Action)clearSession);
            // Forwarded text skips the lock check in ShowTranslationDocumentDialog in the same
            // way.
            builder.AddAttribute(294, "translateAction", new Action<string, string, string, string>(ShowTranslationDocumentDialog));
            builder.AddComponentReferenceCapture(295, value => speechToTextDialog = (SpeechToTextDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(296, "\n");

            builder.OpenComponent<CompressMovieDialog>(297);
            builder.AddAttribute(298, "root", root);
            builder.AddAttribute(299, "closeAction", (Action)Enable);
            builder.AddAttribute(300, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(301, value => compressMovieDialog = (CompressMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(302, "\n");

            builder.OpenComponent<TrimMovieDialog>(303);
            builder.AddAttribute(304, "root", root);
            builder.AddAttribute(305, "closeAction", (Action)Enable);
            builder.AddAttribute(306, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(307, value => trimMovieDialog = (TrimMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(308, "\n");

            builder.OpenComponent<ConcatMovieDialog>(309);
            builder.AddAttribute(310, "root", root);
            builder.AddAttribute(311, "closeAction", (Action)Enable);
            builder.AddAttribute(312, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(313, value => concatMovieDialog = (ConcatMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(314, "\n");

            builder.OpenComponent<CombineSoundAndMovieDialog>(315);
            builder.AddAttribute(316, "root", root);
            builder.AddAttribute(317, "closeAction", (Action)Enable);
            builder.AddAttribute(318, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(319, value => combineSoundAndMovieDialog = (CombineSoundAndMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(320, "\n");

            builder.OpenComponent<ExtractFromMovieDialog>(321);
            builder.AddAttribute(322, "root", root);
            builder.AddAttribute(323, "closeAction", (Action)Enable);
            builder.AddAttribute(324, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(325, value => extractFromMovieDialog = (ExtractFromMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(326, "\n");

            builder.OpenComponent<VideoInfoDialog>(327);
            builder.AddAttribute(328, "root", root);
            builder.AddAttribute(329, "closeAction", (Action)Enable);
            builder.AddAttribute(330, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(331, value => videoInfoDialog = (VideoInfoDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(332, "\n");

            builder.OpenComponent<RealtimeSTTDialog>(333);
            builder.AddAttribute(334, "root", root);
            builder.AddAttribute(335, "closeAction", (Action)Enable);
            builder.AddAttribute(336, "clearSessionAction", (Action)clearSession);
            // Same editor hand-off as the speech dialog, with the same skip of the lock check when
            // text is given.
            builder.AddAttribute(337, "editorAction", new Action<string, string, int, string, int, string, string>(ShowAITextEditorDialog));
            // The realtime dialog hands its text on to translation too.
            builder.AddAttribute(337, "translateAction", new Action<string, string, string, string>(ShowTranslationDocumentDialog));
            builder.AddComponentReferenceCapture(338, value => realtimeSttDialog = (RealtimeSTTDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(339, "\n");

            builder.OpenComponent<AITextEditorDialog>(340);
            builder.AddAttribute(341, "root", root);
            builder.AddAttribute(342, "closeAction", (Action)Enable);
            builder.AddAttribute(343, "clearSessionAction", (Action)clearSession);
            // The editor can pass its text on to translation, reopening the lock path with
            // non-empty text.
            builder.AddAttribute(344, "translateAction", new Action<string, string, string, string>(ShowTranslationDocumentDialog));
            builder.AddComponentReferenceCapture(345, value => aiTextEditorDialog = (AITextEditorDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(346, "\n");

            builder.OpenComponent<MuteMovieDialog>(347);
            builder.AddAttribute(348, "root", root);
            builder.AddAttribute(349, "closeAction", (Action)Enable);
            builder.AddAttribute(350, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(351, value => muteMovieDialog = (MuteMovieDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(352, "\n");

            builder.OpenComponent<UploadScormDialog>(353);
            builder.AddAttribute(354, "root", root);
            // This dialog takes its close callback under the parameter name OnClose rather than
            // closeAction, but it is still wired to Enable.
            builder.AddAttribute(355, "OnClose", (Action)Enable);
            builder.AddAttribute(356, "clearSessionAction", (Action)clearSession);
            builder.AddComponentReferenceCapture(357, value => uploadScormDialog = (UploadScormDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(358, "\n");

            // The format dialog hands its text on to the AI editor's summary.
            builder.OpenComponent<FormatDocumentDialog>(359);
            builder.AddAttribute(360, "root", root);
            builder.AddAttribute(361, "closeAction", (Action)Enable);
            builder.AddAttribute(362, "clearSessionAction", (Action)clearSession);
            // Maps three values onto the editor's seven. For example, ("en", text, 5) calls
            // ShowAITextEditorDialog("en", text, 5, "summarize", 0, null, null).
            builder.AddAttribute(363, "summaryAction", new Action<string, string, int>((lang, text, count) => ShowAITextEditorDialog(lang, text, count, "summarize")));
            builder.AddComponentReferenceCapture(364, value => formatDocumentDialog = (FormatDocumentDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a two-column button to the caller's builder and uses sequence, sequence+1 and
        /// sequence+2 there, so callers must space their starting numbers. The inner fragments
        /// restart at 0 because each has its own builder. Creating the EventCallback with this as
        /// receiver makes Blazor re-render this component after the click handler runs.
        /// </summary>
        private void AddToolButton(RenderTreeBuilder builder, int sequence, Action onClick, RenderFragment image, RenderFragment label)
        {
            builder.OpenComponent<BSCol>(sequence);
            builder.AddAttribute(sequence + 1, "Column", "2");
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<BSButton>(0);
                column.AddAttribute(1, "Class", "btn-img");
                column.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
                // Keeps the buttons out of the tab order while NotOnSession is true, on top of the
                // fieldset lock.
                column.AddAttribute(3, "tabindex", NotOnSession ? "-1" : "0");
                column.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<BSCol>(0);
                    button.AddAttribute(1, "Column", "12");
                    button.AddAttribute(2, "Class", "text-center pt-2 pb-1");
                    button.AddAttribute(3, "ChildContent", image);
                    button.CloseComponent();
                    button.AddMarkupContent(4, "\n                        ");
                    button.OpenComponent<BSCol>(5);
                    button.AddAttribute(6, "Column", "12");
                    button.AddAttribute(7, "Class", "text-center h6");
                    button.AddAttribute(8, "ChildContent", label);
                    button.CloseComponent();
                }));
                column.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps src in a fixed 60×60 img tag as raw markup. For example, "/images/clip.svg"
        /// becomes an img whose src is "/images/clip.svg".
        /// </summary>
        private static RenderFragment ToolImage(string src)
        {
            return image => image.AddMarkupContent(0, "<img width=\"60\" height=\"60\" src=\"" + src + "\">");
        }

        /// <summary>
        /// AddContent renders the string as a text node, so resource text is shown literally and
        /// not parsed as markup.
        /// </summary>
        private static RenderFragment ToolLabel(string text)
        {
            return label => label.AddContent(0, text);
        }

        /// <summary>
        /// Opening steps shared by all Show methods: take the lock, set root.NotOnSession, refresh
        /// root, then check the session. The lock check here only applies when text is null or
        /// empty. For example, a button click with a null text returns while another dialog is
        /// open, but text forwarded from a speech or editor dialog goes through.
        /// </summary>
        public void ShowTranslationDocumentDialog(string text = null, string srcLang = null, string dstLang = null, string engine = null)
        {
            if (string.IsNullOrEmpty(text) && disabled == true)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                // An exception alone does not stop the dialog: only a lost session clears state
                // and aborts. Otherwise the error is logged and the dialog still opens.
                if (!Auth.HasActiveSession)
                {
                    // clearSession calls Enable, so the lock taken above is released before the
                    // error dialog is shown.
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            translationDocumentDialog.ShowAsync(text, srcLang, dstLang, engine);
        }

        /// <summary>
        /// Same steps as the translation opener, but the lock is checked without exception, so a
        /// second click while a dialog is open does nothing.
        /// </summary>
        public void ShowSpeechToTextDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            speechToTextDialog.ShowAsync();

        }

        /// <summary>
        /// Same lock and session steps, then opens the realtime speech dialog.
        /// </summary>
        public void ShowRealtimeSTTDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            realtimeSttDialog.ShowAsync();
        }

        /// <summary>
        /// Takes the same steps as the translation opener and skips the lock when text is
        /// non-empty. All seven values pass unchanged to the editor; the counts default to 0 and
        /// the strings to null.
        /// </summary>
        public void ShowAITextEditorDialog(string lang = null, string text = null, int count = 0, string type = null, int count2 = 0,
            string format = null, string difficulty = null)
        {
            if (string.IsNullOrEmpty(text) && disabled == true)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            // The question settings chosen in the speech dialogs go on with the text.
            aiTextEditorDialog.ShowAsync(lang, text, count, type, count2, format, difficulty);
        }

        /// <summary>
        /// Same lock and session steps, then opens the format dialog with two nulls, that is, with
        /// no input given.
        /// </summary>
        public void ShowFormatDocumentDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            formatDocumentDialog.ShowAsync(null, null);
        }

        /// <summary>
        /// Same lock and session steps, then opens the compress dialog.
        /// </summary>
        public void ShowCompressMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            compressMovieDialog.ShowAsync();

        }

        /// <summary>
        /// Same lock and session steps, then opens the concat dialog.
        /// </summary>
        public void ShowConcatMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            concatMovieDialog.ShowAsync();
        }

        /// <summary>
        /// Same steps, but async void and awaiting ShowAsync. The lock stays held after the await
        /// finishes and is only released when the dialog calls Enable.
        /// </summary>
        public async void ShowTrimMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            await trimMovieDialog.ShowAsync();
        }

        /// <summary>
        /// Same lock and session steps, then opens the sound-and-movie dialog.
        /// </summary>
        public void ShowCombineSoundAndMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            combineSoundAndMovieDialog.ShowAsync();

        }

        /// <summary>
        /// Same lock and session steps, then opens the extract dialog.
        /// </summary>
        public void ShowExtractFromMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            extractFromMovieDialog.ShowAsync();

        }

        /// <summary>
        /// Same lock and session steps, then opens the video info dialog.
        /// </summary>
        public void ShowVideoInfoDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            videoInfoDialog.ShowAsync();
        }

        /// <summary>
        /// Same awaited pattern as the trim opener; the lock is released only through the dialog's
        /// closeAction.
        /// </summary>
        public async void ShowMuteMovieDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            await muteMovieDialog.ShowAsync();
        }

        /// <summary>
        /// Same awaited pattern; this dialog releases the lock through its OnClose parameter.
        /// </summary>
        public async void ShowUploadScormDialog()
        {
            if (disabled)
                return;

            disabled = true;
            root.NotOnSession = true;
            root.RefreshState();

            try
            {
                checkSession();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSession();
                    ShowSessionErrorDialog();
                    return;
                }
                Global.Log.Error(ex);
            }

            await uploadScormDialog.ShowAsync();

        }

        /// <summary>
        /// Undoes the three opening steps of a Show method. StateHasChanged re-renders this
        /// component so the fieldset drops its disabled attribute. It is called by dialogs when
        /// they close and by clearSession.
        /// </summary>
        public void Enable()
        {
            disabled = false;
            root.NotOnSession = false;
            root.RefreshState();

            StateHasChanged();
        }

        /// <summary>
        /// Starts a session refresh on root without awaiting it, unless the login modal is already
        /// shown. It then runs Enable through the WPF application dispatcher; Invoke blocks until
        /// Enable has finished on that thread.
        /// </summary>
        public void clearSession()
        {
            // loginしていないときは再ログインする.

            if (!root.loginModal.Shown)
                root.RefreshSessionAsync();

            // エディターを開いているときもあるので、
            // こちらも有効にする.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Enable();
            });
            
        }

        /// <summary>
        /// Joins three resource strings: the first two on separate lines, then a blank line before
        /// the third.
        /// </summary>
        private void ShowSessionErrorDialog()
        {
            string msg = Properties.Resources.ErrorSession + Environment.NewLine + Properties.Resources.ErrorSession2 +
                Environment.NewLine + Environment.NewLine + Properties.Resources.ErrorSession3;

            ShowCommonErrorDialog(msg);
        }

        /// <summary>
        /// Runs on the application dispatcher. It replaces the props instead of editing them, so
        /// Text is left at its default. It calls StateHasChanged to push the new values into the
        /// OKDialog attributes, then shows the dialog.
        /// </summary>
        private void ShowCommonErrorDialog(string body)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                okDialogProps = new OKDialogProps();

                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = body;

                this.StateHasChanged();

                okDialog.Show();
            });
        }

        /// <summary>
        /// Fetches app info only to find out whether the call throws; the result is discarded. Any
        /// exception reaches the caller's catch, where Auth.HasActiveSession decides between
        /// aborting and logging.
        /// </summary>
        private void checkSession()
        {
            try
            {
                var appInfo = Auth.GetAppInfo();
            }
            catch
            {
                // A bare throw rethrows the same exception with its stack trace intact.
                throw;
            }
        }
    }
}
