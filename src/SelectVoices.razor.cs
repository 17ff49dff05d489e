/*
 * Shows a modal dialog where the user picks up to eight language and voice pairs, fills them in
 * from saved settings when opened, and writes them back when OK is pressed. BuildRenderTree emits
 * the modal and an OKDialog, and BuildContent fills the modal with eight rows from BuildVoiceRow.
 * Each row captures its SelectLang and SelectVoice child components into fields and copies their
 * selected values back into the SelectedLang and SelectedVoice properties. ShowAsync calls methods
 * on those captured components, so it needs a finished first render. Save persists the choices,
 * updates root's progress tracker and closes the dialog; Cancel closes it without saving.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BlazorStrap;
using POPCORN.Properties;

namespace POPCORN
{
    public class SelectVoices : ComponentBase, IDisposable
    {
        /// <summary>
        /// Bound to the footer fieldset's disabled attribute, so setting it true disables both the
        /// OK and Cancel buttons together.
        /// </summary>
        private bool disableInputs { get; set; } = false;

        /// <summary>
        /// Captured by AddComponentReferenceCapture in BuildRenderTree; it stays null until the
        /// first render has run.
        /// </summary>
        private OKDialog okDialog { get; set; }
        private BSModal bsModal { get; set; }
        
        /// <summary>
        /// Save and Cancel both clear its NotOnSession flag and call RefreshState; Save also drives
        /// its progressTracker selectors.
        /// </summary>
        [Parameter]
        public Root root { get; set; }

        [Parameter]
        public ProgressTracker progressTracker { get; set; }

        /// <summary>
        /// Set by the reference captures in BuildVoiceRow. Row 1 uses the unsuffixed name and rows
        /// 2 to 8 use the numbered ones; ShowAsync presets each of them.
        /// </summary>
        SelectLang SelectLang { get; set; }
        SelectLang SelectLang2 { get; set; }
        SelectLang SelectLang3 { get; set; }
        SelectLang SelectLang4 { get; set; }
        SelectLang SelectLang5 { get; set; }
        SelectLang SelectLang6 { get; set; }
        SelectLang SelectLang7 { get; set; }
        SelectLang SelectLang8 { get; set; }

        /// <summary>
        /// Captured per row like the SelectLang fields; ShowAsync pushes the initial voice into
        /// each one.
        /// </summary>
        SelectVoice SelectVoice { get; set; }
        SelectVoice SelectVoice2 { get; set; }
        SelectVoice SelectVoice3 { get; set; }
        SelectVoice SelectVoice4 { get; set; }
        SelectVoice SelectVoice5 { get; set; }
        SelectVoice SelectVoice6 { get; set; }
        SelectVoice SelectVoice7 { get; set; }
        SelectVoice SelectVoice8 { get; set; }

        /// <summary>
        /// Updated through each row's SelectedValueChanged callback. In Save, an empty value in
        /// rows 2 to 8 means that row's voice is stored as an empty string.
        /// </summary>
        string SelectedLang { get; set; }
        string SelectedLang2 { get; set; }
        string SelectedLang3 { get; set; }
        string SelectedLang4 { get; set; }
        string SelectedLang5 { get; set; }
        string SelectedLang6 { get; set; }
        string SelectedLang7 { get; set; }
        string SelectedLang8 { get; set; }

        /// <summary>
        /// Updated from each SelectVoice; Save reads them to build the persisted settings.
        /// </summary>
        public string SelectedVoice { get; set; }
        public string SelectedVoice2 { get; set; }
        public string SelectedVoice3 { get; set; }
        public string SelectedVoice4 { get; set; }
        public string SelectedVoice5 { get; set; }
        public string SelectedVoice6 { get; set; }
        public string SelectedVoice7 { get; set; }
        public string SelectedVoice8 { get; set; }

        /// <summary>
        /// The sequence numbers are fixed literals, so the renderer can match frames between
        /// renders. The OKDialog attributes are re-read from okDialogProps on every render, so
        /// changes to those props show only after a re-render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)BuildHeader);
            builder.AddAttribute(7, "Content", (RenderFragment)BuildContent);
            // The footer fragment ignores the modal instance it is given and always renders
            // BuildFooter.
            builder.AddAttribute(8, "Footer", (RenderFragment<BSModal>)(modal => BuildFooter));
            builder.AddComponentReferenceCapture(9, value => bsModal = (BSModal)value);
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\n");
            builder.OpenComponent<OKDialog>(11);
            builder.AddAttribute(12, "Body", okDialogProps.Body);
            builder.AddAttribute(13, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(14, "Title", okDialogProps.Title);
            builder.AddAttribute(15, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(16, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
        }

        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h5");
            builder.AddAttribute(1, "class", "modal-title");
            builder.AddContent(2, POPCORN.Properties.Resources.PPToVideoMultiVoiceButton);
            builder.CloseElement();
        }

        /// <summary>
        /// Row sequences are the even numbers 0 to 14 and the separators take the odd ones. Only
        /// the first row is marked main and labelled with a bare ":". Voices are passed as a
        /// delegate, so each row reads the list from its own captured SelectLang when the voice
        /// column renders, not when BuildContent runs.
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            BuildVoiceRow(builder, 0, ":", true,
                SelectedLang, value => SelectedLang = value, value => SelectLang = value, () => SelectLang.Voices,
                SelectedVoice, value => SelectedVoice = value, value => SelectVoice = value);
            builder.AddMarkupContent(1, "\n\n");
            BuildVoiceRow(builder, 2, " (<v2>):", false,
                SelectedLang2, value => SelectedLang2 = value, value => SelectLang2 = value, () => SelectLang2.Voices,
                SelectedVoice2, value => SelectedVoice2 = value, value => SelectVoice2 = value);
            builder.AddMarkupContent(3, "\n\n");
            BuildVoiceRow(builder, 4, " (<v3>):", false,
                SelectedLang3, value => SelectedLang3 = value, value => SelectLang3 = value, () => SelectLang3.Voices,
                SelectedVoice3, value => SelectedVoice3 = value, value => SelectVoice3 = value);
            builder.AddMarkupContent(5, "\n\n");
            BuildVoiceRow(builder, 6, " (<v4>):", false,
                SelectedLang4, value => SelectedLang4 = value, value => SelectLang4 = value, () => SelectLang4.Voices,
                SelectedVoice4, value => SelectedVoice4 = value, value => SelectVoice4 = value);
            builder.AddMarkupContent(7, "\n\n");
            BuildVoiceRow(builder, 8, " (<v5>):", false,
                SelectedLang5, value => SelectedLang5 = value, value => SelectLang5 = value, () => SelectLang5.Voices,
                SelectedVoice5, value => SelectedVoice5 = value, value => SelectVoice5 = value);
            builder.AddMarkupContent(9, "\n\n");
            BuildVoiceRow(builder, 10, " (<v6>):", false,
                SelectedLang6, value => SelectedLang6 = value, value => SelectLang6 = value, () => SelectLang6.Voices,
                SelectedVoice6, value => SelectedVoice6 = value, value => SelectVoice6 = value);
            builder.AddMarkupContent(11, "\n\n");
            BuildVoiceRow(builder, 12, " (<v7>):", false,
                SelectedLang7, value => SelectedLang7 = value, value => SelectLang7 = value, () => SelectLang7.Voices,
                SelectedVoice7, value => SelectedVoice7 = value, value => SelectVoice7 = value);
            builder.AddMarkupContent(13, "\n\n");
            BuildVoiceRow(builder, 14, " (<v8>):", false,
                SelectedLang8, value => SelectedLang8 = value, value => SelectLang8 = value, () => SelectLang8.Voices,
                SelectedVoice8, value => SelectedVoice8 = value, value => SelectVoice8 = value);
        }

        /// <summary>
        /// Builds one BSRow with five columns: reading-type label, language label, language
        /// selector, voice label and voice selector. Their widths are 3 + 2 + 3 + 2 + 2 = 12, which
        /// fills one Bootstrap grid row. The setter and capture actions let one method write into
        /// whichever numbered row's fields the caller chose.
        /// </summary>
        private void BuildVoiceRow(RenderTreeBuilder builder, int sequence, string readingTypeSuffix, bool isMain,
            string selectedLang, Action<string> setSelectedLang, Action<SelectLang> captureSelectLang,
            Func<List<KeyValuePair<string, string>>> getVoices,
            string selectedVoice, Action<string> setSelectedVoice, Action<SelectVoice> captureSelectVoice)
        {
            // The region gives this row its own sequence space, so the inner numbers 0 to 30 can
            // repeat in all eight rows without clashing.
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "Align", Align.Center);
            builder.AddAttribute(2, "Justify", Justify.Start);
            builder.AddAttribute(3, "MarginBottom", Margins.Three);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                BuildLabelColumn(rowBuilder, 5, "3", POPCORN.Properties.Resources.ReadingType, readingTypeSuffix);
                rowBuilder.AddMarkupContent(6, "\n");
                BuildLabelColumn(rowBuilder, 7, "2", POPCORN.Properties.Resources.PPToVideoVoiceLang, ":");
                rowBuilder.AddMarkupContent(8, "\n");

                rowBuilder.OpenComponent<BSCol>(9);
                rowBuilder.AddAttribute(10, "Column", "3");
                rowBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<SelectLang>(12);
                    colBuilder.AddAttribute(13, "IsMain", isMain);
                    colBuilder.AddAttribute(14, "IsValid", true);
                    colBuilder.AddAttribute(15, "SelectedValue", selectedLang);
                    // Creating the callback with this as receiver re-renders this component after
                    // the setter runs, so the new value flows back in as SelectedValue.
                    colBuilder.AddAttribute(16, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, setSelectedLang));
                    // Hands the live component to the caller's action, which stores it in the
                    // matching SelectLang field.
                    colBuilder.AddComponentReferenceCapture(17, value => captureSelectLang((SelectLang)value));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
                rowBuilder.AddMarkupContent(18, "\n");

                BuildLabelColumn(rowBuilder, 19, "2", POPCORN.Properties.Resources.PPToVideoVoiceType, ":");
                rowBuilder.AddMarkupContent(20, "\n");

                rowBuilder.OpenComponent<BSCol>(21);
                rowBuilder.AddAttribute(22, "Column", "2");
                rowBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<SelectVoice>(24);
                    colBuilder.AddAttribute(25, "IsMain", isMain);
                    colBuilder.AddAttribute(26, "IsValid", true);
                    // Evaluated during rendering, so the voice list follows the current state of
                    // the paired language selector.
                    colBuilder.AddAttribute(27, "Voices", getVoices());
                    colBuilder.AddAttribute(28, "SelectedValue", selectedVoice);
                    colBuilder.AddAttribute(29, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, setSelectedVoice));
                    colBuilder.AddComponentReferenceCapture(30, value => captureSelectVoice((SelectVoice)value));
                    colBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a right-aligned label column whose text is the resource string followed by the
        /// suffix, for example ReadingType then " (&lt;v2&gt;):". It is static because it reads no
        /// instance state.
        /// </summary>
        private static void BuildLabelColumn(RenderTreeBuilder builder, int sequence, string column, string text, string suffix)
        {
            // Regions let this helper reuse sequence numbers 0 to 9 on every call.
            builder.OpenRegion(sequence);
            builder.OpenComponent<BSCol>(0);
            builder.AddAttribute(1, "Column", column);
            builder.AddAttribute(2, "Align", Align.End);
            builder.AddAttribute(3, "Class", "text-end");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(colBuilder =>
            {
                colBuilder.OpenComponent<BSLabel>(5);
                colBuilder.AddAttribute(6, "MarginBottom", Margins.Zero);
                colBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(8, text);
                    labelBuilder.AddContent(9, suffix);
                }));
                colBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps both buttons in one fieldset so that disableInputs can disable them together. The
        /// OK caption is literal text, while the Cancel caption comes from resources.
        /// </summary>
        private void BuildFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "disabled", disableInputs);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row justify-content-end");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-auto");
            builder.OpenComponent<BSButton>(6);
            builder.AddAttribute(7, "Class", "btn-sm");
            builder.AddAttribute(8, "PaddingLeftAndRight", Padding.Five);
            builder.AddAttribute(9, "Color", BSColor.Primary);
            // Save is async void, so this callback finishes at Save's first await; any failure is
            // handled inside Save, not by the caller.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent(12, "\n                        OK\n                    ");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(13, "\n");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-auto");
            builder.OpenComponent<BSButton>(16);
            builder.AddAttribute(17, "Class", "btn-sm");
            builder.AddAttribute(18, "Color", BSColor.Secondary);
            builder.AddAttribute(19, "PaddingLeftAndRight", Padding.Three);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(22, POPCORN.Properties.Resources.CommonCancel);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Must run after the first render, because every selector reference is captured then. Row
        /// 1 is seeded from the argument and rows 2 to 8 from the saved settings. Each language is
        /// derived from its voice through LangAndVoice.GetLangName, and all languages are set
        /// before any voice. The modal's ShowAsync task is not awaited, so this method returns
        /// before the dialog finishes opening.
        /// </summary>
        public void ShowAsync(string _SelectedVoice)
        {
            SelectLang.SetSelectedValue(LangAndVoice.GetLangName(_SelectedVoice));
            SelectLang2.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType2));
            SelectLang3.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType3));
            SelectLang4.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType4));
            SelectLang5.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType5));
            SelectLang6.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType6));
            SelectLang7.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType7));
            SelectLang8.SetSelectedValue(LangAndVoice.GetLangName(Settings.Default.PowerPointToMovieVoiceType8));

            SelectVoice.SetSelectedValue(_SelectedVoice);
            SelectVoice2.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType2);
            SelectVoice3.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType3);
            SelectVoice4.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType4);
            SelectVoice5.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType5);
            SelectVoice6.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType6);
            SelectVoice7.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType7);
            SelectVoice8.SetSelectedValue(Settings.Default.PowerPointToMovieVoiceType8);

            bsModal.ShowAsync();
        }

        /// <summary>
        /// Holds no resources; the method only satisfies IDisposable.
        /// </summary>
        public void Dispose()
        {
        }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        /// <summary>
        /// A mutable holder that BuildRenderTree reads for the OKDialog attributes; Save's error
        /// path fills it before showing the dialog.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        private async void Save()
        {
            try
            {
                Settings.Default.PowerPointToMovieVoiceType = SelectedVoice;
                Settings.Default.PowerPointToMovieVoiceType2 = (string.IsNullOrEmpty(SelectedLang2)) ? "" : SelectedVoice2;
                Settings.Default.PowerPointToMovieVoiceType3 = (string.IsNullOrEmpty(SelectedLang3)) ? "" : SelectedVoice3;
                Settings.Default.PowerPointToMovieVoiceType4 = (string.IsNullOrEmpty(SelectedLang4)) ? "" : SelectedVoice4;
                Settings.Default.PowerPointToMovieVoiceType5 = (string.IsNullOrEmpty(SelectedLang5)) ? "" : SelectedVoice5;
                Settings.Default.PowerPointToMovieVoiceType6 = (string.IsNullOrEmpty(SelectedLang6)) ? "" : SelectedVoice6;
                Settings.Default.PowerPointToMovieVoiceType7 = (string.IsNullOrEmpty(SelectedLang7)) ? "" : SelectedVoice7;
                Settings.Default.PowerPointToMovieVoiceType8 = (string.IsNullOrEmpty(SelectedLang8)) ? "" : SelectedVoice8;
                Settings.Default.Save();
                // Mirrors the same values into the WPF application resource dictionary under the
                // same keys as the settings, using the same empty-language rule.
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType"] = SelectedVoice;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType2"] = (string.IsNullOrEmpty(SelectedLang2)) ? "" : SelectedVoice2;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType3"] = (string.IsNullOrEmpty(SelectedLang3)) ? "" : SelectedVoice3;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType4"] = (string.IsNullOrEmpty(SelectedLang4)) ? "" : SelectedVoice4;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType5"] = (string.IsNullOrEmpty(SelectedLang5)) ? "" : SelectedVoice5;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType6"] = (string.IsNullOrEmpty(SelectedLang6)) ? "" : SelectedVoice6;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType7"] = (string.IsNullOrEmpty(SelectedLang7)) ? "" : SelectedVoice7;
                System.Windows.Application.Current.Resources["PowerPointToMovieVoiceType8"] = (string.IsNullOrEmpty(SelectedLang8)) ? "" : SelectedVoice8;

                // Syncs the tracker's own language and voice selectors with the new main voice,
                // deriving the language the same way ShowAsync does.
                root.progressTracker.SelectLang.SetSelectedValue(LangAndVoice.GetLangName(SelectedVoice));
                root.progressTracker.SelectVoice.SetSelectedValue(SelectedVoice);

                // Clears the flag and refreshes root before the modal is hidden.
                root.NotOnSession = false;

                root.RefreshState();
                await bsModal.HideAsync();

            }
            catch (Exception e)
            {
                // Any exception in the try block, not only a network one, ends up here and shows
                // the network-error body with a warning icon.
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.LoginNetError;

                Global.Log.Warn(e);

                // Queues a re-render so the updated okDialogProps values reach the OKDialog
                // component as new attributes before it is shown.
                StateHasChanged();

                okDialog.Show();
            }
        }

        /// <summary>
        /// Closes the dialog without touching settings. The edited fields keep their values until
        /// the next ShowAsync presets the selectors again. HideAsync is started but not awaited.
        /// </summary>
        private void Cancel()
        {
            root.NotOnSession = false;

            root.RefreshState();
            bsModal.HideAsync();
        }
    }
}
