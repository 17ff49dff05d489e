/*
 * Runs a multi-step wizard, shown as a carousel, that takes a PowerPoint file, optionally
 * translates its notes into a separate copy, and converts the result. It also keeps the settings
 * used for that conversion. Chained StepNEnabled properties decide which carousel index can be
 * reached. CarouselAvailable and SetActiveCarouselItem apply those gates, and
 * SetActiveCarouselItem builds the translated copy the first time index 3 is entered. Setters for
 * engine, language and the translate switch go through ConfirmDiscardPPTIf, so unsaved notes edits
 * are confirmed before the destination copy is dropped. ConvertButtonClicked opens the chosen file
 * through PowerPoint COM, saves a temporary copy, checks whether any slide has notes and then
 * hands off to _ConvertButtonClicked. The duplicatingBlocks flag is shared by the navigation and
 * convert paths, and work on background threads is marshalled through the WPF dispatcher or
 * InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Office.Core;
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using System.Windows.Input;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BlazorStrap;

namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {
        /// <summary>
        /// One-shot timer created by OnVttFileNameChanged to hide the warning tooltip; it is null
        /// whenever no hide is pending, and the callback disposes it and sets it back to null.
        /// </summary>
        private System.Threading.Timer hideTooltipTimer;
        private BSTooltip vttFileNameWarningTooltip;
        /// <summary>
        /// Path of the translated copy, used only while ShouldTranslate is true;
        /// SelectedPPTFilePathDest reads it in that case and the source path otherwise.
        /// </summary>
        private string _SelectedPPTFilePathDest;
        private string _InitialSaveDirName;
        private string _InitialSaveDirNameDest;

        [Parameter]
        public Root root { get; set; }

        /// <summary>
        /// Busy flag shared by SetActiveCarouselItem and ConvertButtonClicked; while it is true,
        /// SetActiveCarouselItem returns at once and ConvertButtonClicked stops before converting.
        /// Every exit path of SetActiveCarouselItem clears it, including the No branch of the
        /// confirm dialog.
        /// </summary>
        private bool duplicatingBlocks = false;

        private MyPowerPoint SelectedPowerPoint;
        /// <summary>
        /// Translated presentation; it stays null until CreateDestTranslatedPPT finishes, and
        /// Step5Enabled plus the index-3 branch of SetActiveCarouselItem test it for null to decide
        /// whether translation is still needed.
        /// </summary>
        private MyPowerPoint _SelectedPowerPointDest;

        [Parameter]
        public bool NotOnSession { get; set; }

        private OKDialog okDialog { get; set; }
        private ConfirmDialog confirmDialog { get; set; }
        private ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        private PleaseWaitDialog pleaseWaitDialog { get; set; }
        private VoiceAndPitchRow _VoiceAndPitchRow { get; set; }
        private UploadVideo uploadVideo { get; set; }
        private UploadHtml uploadHtml { get; set; }
        private bool showError { get; set; }
        public bool DisplayBackDrop { get; set; }
        private SelectVoices selectVoices { get; set; }
        public SelectLang SelectLang { get; set; }
        public SelectVoice SelectVoice { get; set; }

        private string SelectedEngine
        {
            get => _SelectedEngine;
            // While translating, the new engine is applied only inside the callback, so it changes
            // only if there are no unsaved edits or the user confirms discarding them. Answering
            // No leaves the old engine in place.
            set
            {
                if (ShouldTranslate)
                {
                    ConfirmDiscardPPTIf(SaveButtonEnabled || SaveButtonEnabledDest, () =>
                    {
                        if (_SelectedEngine != value)
                        {
                            // The destination path is saved before ClearSelectedPPTDest and
                            // restored after it, so the translated content is dropped but the
                            // chosen output path is kept for the next translation.
                            string pathDest = _SelectedPPTFilePathDest;
                            ClearSelectedPPTDest();
                            _SelectedPPTFilePathDest = pathDest;
                        }

                        _SelectedEngine = value;
                        StateHasChanged();
                    });
                }
                else
                {
                    // With translation off the engine has no effect on any copy, so it is stored
                    // without a confirmation.
                    _SelectedEngine = value;
                }
            }
        }

        private string SelectedLang
        {
            get => _SelectedLang;
            set
            {
                // Same confirmation flow as SelectedEngine, except that a changed language does
                // not restore the destination path after clearing.
                if (ShouldTranslate)
                {
                    ConfirmDiscardPPTIf(SaveButtonEnabled || SaveButtonEnabledDest, () =>
                    {
                        if (_SelectedLang != value)
                        {
                            ClearSelectedPPTDest();
                        }

                        _SelectedLang = value;
                        StateHasChanged();
                    });
                }
                else
                {
                    _SelectedLang = value;
                }
            }
        }

        private bool IsSpeechCloud
        {
            get
            {
                return LangAndVoice.IsSpeechCloud(SelectedVoice);
            }
            set
            {
                // The value is derived from SelectedVoice, so an assignment has no effect.
            }
        }

        private SelectEngine SelectEngine { get; set; }

        private bool ShouldTranslate
        {
            // The stored flag is ANDed with Auth.CanTranslate, so without that permission the
            // component behaves as untranslated even if _ShouldTranslate is true.
            get => Auth.CanTranslate && _ShouldTranslate;
            set
            {
                // Every assignment goes through the confirmation and clears the destination, even
                // when the value does not change.
                ConfirmDiscardPPTIf(SaveButtonEnabled || SaveButtonEnabledDest, () =>
                {
                    ClearSelectedPPTDest();
                    _ShouldTranslate = value;
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Copies the source file over the destination path, opens the copy and translates its
        /// notes. It then saves the notes and shows slide 1. Called from SetActiveCarouselItem when
        /// index 3 is entered with no translated copy yet.
        /// </summary>
        private async Task CreateDestTranslatedPPT()
        {
            string ByReplaced = "";
            // The wait text gets an attribution line for the engine in use: DeepL has its own
            // resource, Google gets none, and any other name is inserted into the ByAI text by
            // replacing "Engine". For example, an engine named X yields the ByAI text with X in
            // place of "Engine".
            if (SelectedEngine == "DeepL")
            {
                ByReplaced = "<br /><br />" + Properties.Resources.ByDeepL;
            }
            else if (SelectedEngine != "Google")
            {
                ByReplaced = "<br /><br />" + Properties.Resources.ByAI.Replace("Engine", SelectedEngine);
            }

            pleaseWaitDialog.SetBody(Properties.Resources.TranslatingPowerPoint + Properties.Resources.CommonWait + "..." + ByReplaced,
                SelectedEngine == "Google");
            // The third argument allows overwriting, so a destination file left by an earlier run
            // is replaced by a fresh copy of the source.
            MyFile.Copy(SelectedPPTFilePath, _SelectedPPTFilePathDest, true);
            SelectedPowerPointDest = new MyPowerPoint(_SelectedPPTFilePathDest);
            try
            {
                await TranslateNotes(SelectedPowerPointDest);
            }
            catch
            {
                // The backing field is cleared before rethrowing so Step5Enabled stays false and
                // the next move to index 3 tries the translation again; the caller's catch shows
                // the error.
                _SelectedPowerPointDest = null;
                throw;
            }
            SelectedPowerPointDest.SaveAllNotes();
            SelectedSlideNumberValueDest = 1;
        }

        private string _SelectedPPTFilePath { get; set; }

        private string SelectedPPTFilePath
        {
            get => _SelectedPPTFilePath;
            set
            {
                _SelectedPPTFilePath = value;
                // A new source path also resets the caption file name to its base name, so
                // choosing C:\docs\deck.pptx sets VttFileName to "deck"; a null path gives a null
                // name.
                VttFileName = System.IO.Path.GetFileNameWithoutExtension(_SelectedPPTFilePath);
            }
        }

        private string SelectedPPTFilePathDest
        {
            // When not translating, source and destination are the same file, so reads and writes
            // of this property are forwarded to SelectedPPTFilePath.
            get
            {
                if (ShouldTranslate)
                {
                    return _SelectedPPTFilePathDest;
                }
                return SelectedPPTFilePath;
            }
            set
            {
                if (ShouldTranslate)
                {
                    _SelectedPPTFilePathDest = value;
                }
                else
                {
                    SelectedPPTFilePath = value;
                }
            }
        }

        private string _VttFileName { get; set; }

        private string VttFileName
        {
            get
            {
                // With AddVtt equal to 1 the getter returns null whatever name is stored; the
                // stored name comes back once AddVtt changes again.
                if (AddVttNo)
                {
                    return null;
                }
                else
                {
                    return _VttFileName;
                }
            }
            set
            {
                _VttFileName = value;
            }
        }
        private string SlideInterval
        {
            get => _SlideInterval;
            // Clamps the slide interval text into range. Empty or null becomes "0", a parsed value
            // above 99999 becomes "99999", and other parseable text is stored as entered, so "-5"
            // is kept as "-5".
            set
            {
                try
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        _SlideInterval = "0";
                    }
                    else if (int.Parse(value) > 99999)
                    {
                        _SlideInterval = "99999";
                    }
                    else
                    {
                        _SlideInterval = value;
                    }
                }
                catch (Exception ex)
                {
                    // Reached when int.Parse fails. "-" or "-x" becomes "0", while "abc" or an
                    // out-of-range number such as "99999999999" becomes "99999"; the parse message
                    // is logged at info level.
                    if (value.StartsWith("-"))
                    {
                        _SlideInterval = "0";
                    }
                    else
                    {
                        _SlideInterval = "99999";
                    }
                    Global.Log.Info(ex.Message);
                }
            }
        }
        public string InitialSaveDirName
        {
            get
            {
                try
                {
                    // Base name of the source file, such as "deck" for C:\docs\deck.pptx; if the
                    // path cannot be processed the getter returns an empty string instead of
                    // throwing.
                    return System.IO.Path.GetFileNameWithoutExtension(SelectedPPTFilePath);
                }
                catch
                {
                    return "";
                }
            }
            set
            {
                _InitialSaveDirName = value;
            }
        }
        public string InitialSaveDirNameDest
        {
            get
            {
                // Folder of the source file, so a save dialog for the translated copy starts next
                // to the original.
                return System.IO.Path.GetDirectoryName(SelectedPPTFilePath);
            }
            set
            {
                _InitialSaveDirNameDest = value;
            }
        }
        public string InitialSaveTranslatedFileName
        {
            get
            {
                try
                {
                    if (ShouldTranslate)
                    {
                        // Builds the suggested name for the translated copy from the base name,
                        // the target language code and ".pptx"; for deck.pptx and target X this
                        // gives "deck_X.pptx", and a null target gives "deck_translated.pptx".
                        return System.IO.Path.GetFileNameWithoutExtension(SelectedPPTFilePath) + "_" + (LangAndVoice.GetTranslationTargetLang(SelectedVoice, SelectedEngine) ?? "translated") + ".pptx";
                    }
                    else
                    {
                        // Without translation the full source path is returned, not just a file
                        // name.
                        return SelectedPPTFilePath;
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        private bool AddVttYES
        {
            get
            {
                // AddVtt uses 0 for yes and 1 for no; any other value makes both AddVttYES and
                // AddVttNo false.
                return AddVtt == 0;
            }
        }

        private bool AddVttNo
        {
            get
            {
                return AddVtt == 1;
            }
        }
        private string DisabledIfFileNotChosen
        {
            get
            {
                // Returns the attribute text "disabled" or null; Blazor leaves out an attribute
                // whose value is null, so controls become enabled once a file is chosen.
                if (!FileSelected)
                {
                    return "disabled";
                }
                return null;
            }
        }

        private bool FileSelected
        {
            get
            {
                return !string.IsNullOrWhiteSpace(SelectedPPTFilePath);
            }
        }

        private string FadeIfFileChosen
        {
            get
            {
                if (!FileSelected)
                {
                    // CSS class pair used for showing and hiding: "my-fade" hides the block and
                    // "my-fade in" shows it. The other Fade* properties follow the same pattern.
                    return "my-fade";
                }
                return "my-fade in";
            }
        }

        private bool IsMovieOutput
        {
            // Movie outputs include .wmv, while IsMP4Output below leaves .wmv out; the
            // slide-interval check in Step2Enabled uses this wider list.
            get =>
                outputFileType == ".mp4" ||
                outputFileType == ".wmv" ||
                outputFileType == ".scorm.zip" ||
                outputFileType == "web";
        }

        private string FadeIfMovieOutput
        {
            get
            {
                if (!IsMovieOutput)
                {
                    return "my-fade";
                }
                return "my-fade in";
            }
        }

        private bool IsMP4Output
        {
            get =>
                outputFileType == ".mp4" ||
                outputFileType == ".scorm.zip" ||
                outputFileType == "web";
        }

        private string FadeIfMP4Output
        {
            get
            {
                if (!IsMP4Output)
                {
                    return "my-fade";
                }
                return "my-fade in";
            }
        }

        private string DisabledIfNotTranslation
        {
            get
            {
                // Also checks Auth.CanTranslate directly, although ShouldTranslate already
                // includes that check.
                if (!Auth.CanTranslate || !ShouldTranslate)
                {
                    return "disabled";
                }
                return null;
            }
        }

        private bool CanSetSlideMethod
        {
            // The slide method can be chosen only for the two HTML output types.
            get =>
                    outputFileType == ".html.zip" || outputFileType == "web_html";
        }

        private string FadeCanSetSlideMethod
        {
            get
            {
                if (!CanSetSlideMethod)
                {
                    return "my-fade";
                }
                return "my-fade in";
            }
        }

        private void ShowSelectVoices()
        {
            // Marks the root as off-session and re-renders it before opening the voice picker;
            // ShowAsync is not awaited.
            root.NotOnSession = true;
            root.RefreshState();
            selectVoices.ShowAsync(SelectedVoice);
        }

        private async Task<int> GetActiveCarouselIndex()
        {
            // Maps the id of the active carousel element, read through JavaScript, to the index
            // used by SetActiveCarouselItem. The two step-4 panes map to 3 and 4, and any unknown
            // id maps to 0.
            string id = await JS.InvokeAsync<string>("getActiveCarouselId");
            switch (id)
            {
                case "carousel-item-5":
                    return 5;
                case "carousel-item-4-2":
                    return 4;
                case "carousel-item-4-1":
                    return 3;
                case "carousel-item-3":
                    return 2;
                case "carousel-item-2":
                    return 1;
                default:
                    return 0;
            }
        }

        private int SelectedCarouselIndex { get; set; }

        private bool Step2Enabled
        {
            get
            {
                // Step 2 needs a file. For movie outputs the interval must also parse to a value
                // of 0 or more; for example, ".mp4" with "-5" disables it. Short-circuiting means
                // non-movie outputs never parse the interval.
                return
                    FileSelected
                    && (
                        !(
                            outputFileType == ".mp4" ||
                            outputFileType == ".wmv" ||
                            outputFileType == ".scorm.zip" ||
                            outputFileType == "web"
                        )
                        || int.Parse(SlideInterval) >= 0
                    );
            }
        }

        private bool Step3Enabled
        {
            get
            {
                if (!Step2Enabled)
                {
                    return false;
                }

                if (!ShouldTranslate)
                {
                    return true;
                }
                else
                {
                    // When translating, step 3 also needs a destination path.
                    if (!string.IsNullOrEmpty(SelectedPPTFilePathDest))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        private bool Step4Enabled
        {
            get
            {
                return Step3Enabled;
            }
        }

        private bool Step5Enabled
        {
            get
            {
                if (!Step4Enabled)
                {
                    return false;
                }

                if (!ShouldTranslate)
                {
                    return true;
                }
                else
                {
                    // When translating, step 5 needs the translated presentation to exist, not
                    // just its path, so it opens only after CreateDestTranslatedPPT has finished.
                    if (_SelectedPowerPointDest != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        void OnVttFileNameChanged(ChangeEventArgs e)
        {
            string str = e.Value.ToString();
            // Matches the characters Windows forbids in file names. "a:b?c" becomes "abc", and the
            // cleaned text is pushed back into the input element through JavaScript so the field
            // shows what was stored.
            var rep = new Regex(@"[\\/:*?""<>|]");
            if (rep.IsMatch(str))
            {
                VttFileName = rep.Replace(str, "");
                JS.InvokeVoidAsync("setValueInJavaScript", "VttFileName", VttFileName);
                vttFileNameWarningTooltip.ShowAsync();
                InvokeAsync(() => { StateHasChanged(); });

                // Only one hide timer exists at a time. Further invalid input while one is pending
                // does not restart it, so the tooltip hides 3000 ms after the first warning; a
                // period of -1 makes the timer fire once.
                if (hideTooltipTimer == null)
                {
                    hideTooltipTimer = new System.Threading.Timer((state) => {
                        vttFileNameWarningTooltip.HideAsync();
                        // The timer fires on a thread-pool thread, so rendering goes through
                        // InvokeAsync rather than a direct StateHasChanged call.
                        InvokeAsync(() => { StateHasChanged(); });
                        hideTooltipTimer.Dispose();
                        hideTooltipTimer = null;
                    }, null, 3000, -1);
                }
            }
        }

        async void SetActiveCarouselItem(int index)
        {
            // Ignores clicks while another step change or a conversion is running; from here on,
            // every return path must clear the flag.
            if (duplicatingBlocks)
            {
                return;
            }
            duplicatingBlocks = true;

            // Each target index requires the earlier steps. For example, asking for index 3 with
            // no file fails Step2Enabled and returns at once, and CarouselAvailable checks the
            // target step itself later, inside action.
            if (index > 1 && !Step2Enabled)
            {
                duplicatingBlocks = false;
                return;
            }

            if (index > 2 && !Step3Enabled)
            {
                duplicatingBlocks = false;
                return;
            }

            if (index > 3 && !Step4Enabled)
            {
                duplicatingBlocks = false;
                return;
            }

            if (index > 5 && !Step5Enabled)
            {
                duplicatingBlocks = false;
                return;
            }

            if (index == 3)
            {
                // Entering index 3 while translating with no translated copy runs the translation
                // behind the wait dialog. A successful run closes the dialog only if it is still
                // shown.
                if (ShouldTranslate && _SelectedPowerPointDest == null)
                {
                    await pleaseWaitDialog.ShowAsync();

                    try
                    {
                        await CreateDestTranslatedPPT();
                        if (pleaseWaitDialog.shown)
                        {
                            await pleaseWaitDialog.CloseAsync();
                        }
                    }
                    catch (Exception e)
                    {
                        duplicatingBlocks = false;
                        await pleaseWaitDialog.CloseAsync();

                        // If the failure came with a lost session, the error is shown, the session
                        // is refreshed unless the login modal is already open, and the wizard
                        // returns to index 0 with the selection cleared.
                        if (!Auth.HasActiveSession)
                        {
                            ShowSessionErrorDialog();
                            if (!root.loginModal.Shown)
                            {
                                root.RefreshSessionAsync();
                            }
                            await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                            SelectedCarouselIndex = 0;
                            StateHasChanged();

                            ClearSelectedPPT();
                            SelectedPPTFilePath = null;
                            StateHasChanged();
                            return;
                        }

                        // Other failures show a warning whose detail is the text returned by
                        // Global.Log.Warn for the exception. Navigation stops at the current step.
                        okDialogProps = new OKDialogProps();
                        okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                        okDialogProps.Title = Properties.Resources.CommonError;
                        okDialogProps.Body = Properties.Resources.CantOpenFile;
                        okDialogProps.Text = Global.Log.Warn(e);
                        StateHasChanged();
                        okDialog.Show();
                        return;
                    }
                }
            }

            // The move is wrapped in a delegate so it can run at once or be handed to the confirm
            // dialog. Even when CarouselAvailable rejects the index, the component re-renders and
            // the busy flag is cleared.
            Action action = async () =>
            {
                if (CarouselAvailable(index))
                {
                    await JS.InvokeVoidAsync("setActiveCarouselIndex", index);
                    SelectedCarouselIndex = index;
                }
                StateHasChanged();
                duplicatingBlocks = false;
            };

            // Leaving index 3 with unsaved source notes, or index 4 with unsaved translated notes,
            // asks first. Answering No only clears the busy flag and keeps the current step.
            if (SelectedCarouselIndex == 3 && SaveButtonEnabled)
            {
                ConfirmStepWithoutSaving(index, action, () =>
                {
                    duplicatingBlocks = false;
                });
            }
            else if (SelectedCarouselIndex == 4 && SaveButtonEnabledDest)
            {
                ConfirmStepWithoutSaving(index, action, () =>
                {
                    duplicatingBlocks = false;
                });
            }
            else
            {
                action();
            }
        }

        private bool CarouselAvailable(int index)
        {
            // Indices 3 and 4 are the two panes of step 4, so both depend on Step4Enabled; any
            // index outside 0 to 5 is refused.
            switch (index)
            {
                case 0:
                    return true;
                case 1:
                    return Step2Enabled;
                case 2:
                    return Step3Enabled;
                case 3:
                    return Step4Enabled;
                case 4:
                    return Step4Enabled;
                case 5:
                    return Step5Enabled;
                default:
                    return false;
            }
        }

        private void ConfirmStepWithoutSaving(int index, Action action, Action noAction)
        {
            // The answer is handled only by the supplied delegates: Yes runs action, and No runs
            // noAction.
            confirmDialogYesNo.Show(new ConfirmDialogProps()
            {
                Body = Properties.Resources.ConfirmSteppingWithNotSavingPPT,
                ConfirmedAction = action,
                NoAction = noAction
            });
        }

        public void ConfirmDiscardPPTIf(bool changed, Action yesAction, Action noAction = null)
        {
            // With unsaved changes the user must confirm. Yes runs yesAction, then rolls back the
            // source presentation's notes and re-renders, and No runs noAction, which may be null.
            // Without changes yesAction runs at once, with no rollback and no extra render.
            if (changed)
            {
                confirmDialogYesNo.Show(new ConfirmDialogProps()
                {
                    Body = Properties.Resources.ConfirmCloseWithoutSavePowerPoint,
                    ConfirmedAction = () =>
                    {
                        yesAction();
                        if (SelectedPowerPoint != null)
                        {
                            SelectedPowerPoint.RollbackNotes();
                        }
                        StateHasChanged();
                    },
                    NoAction = noAction
                });
            }
            else
            {
                yesAction();
            }
        }

        private async Task<string> SaveFile(string filter, string initialDir = null, string initialFileName = null)
        {
            string res = "";

            // dispatcher!
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                    saveFileDialog.Filter = filter;
                    if (initialDir != null)
                    {
                        saveFileDialog.InitialDirectory = initialDir;
                    }
                    if (initialFileName != null)
                    {
                        saveFileDialog.FileName = initialFileName;
                    }

                    if (saveFileDialog.ShowDialog() == true)
                    {
                        res = saveFileDialog.FileName;
                    }
                });
            });
            // Returns an empty string when the user cancels the dialog.
            return res;
        }

        private string outputFileName { get; set; }

        private Dictionary<string, Object> SettingParamsPartial
        {
            get
            {
                // Builds a new dictionary on every read, keyed by application setting names. The
                // keys must match entries in Properties.Settings for SaveRefSettingFromPPTEditor
                // to store them, and the interval is parsed with int.Parse when the dictionary is
                // built.
                return new Dictionary<string, Object>
                {
                    { "FormPPtoMovieToDir", System.IO.Path.GetDirectoryName(outputFileName) },
                    { "PowerPointToMovieSpeed", _VoiceAndPitchRow.Speed },
                    { "PowerPointToMoviePitch", _VoiceAndPitchRow.Pitch },
                    { "PowerPointToMovieSpeedR", _VoiceAndPitchRow.SpeedR },
                    { "PowerPointToMoviePitchR", _VoiceAndPitchRow.PitchR },
                    { "PowerPointToMovieVoiceType", SelectedVoice },
                    { "ComboBoxTranslateEngineSelectedItem", SelectedEngine },
                    { "checkBoxUseDictionaryChecked", UseTranslationDictionary },
                    { "checkBoxUseVoiceDecorationsChecked", UseVoiceDictionary },
                    { "PowerPointToMovieCaption", AddVtt },
                    { "PowerPointToMovieTranslation", ShouldTranslate },
                    { "PowerPointToMovieInterval", int.Parse(SlideInterval) },
                    { "PowerPointToMovieSizePx", resolution },
                    { "PowerPointToMovieFramerate", framerate },
                    { "FormPPtoMovieAutoSlideChecked", SlideMethod },
                    { "PowerPointToMovieOutputFormat", outputFileType },
                    { "PowerPointToMovieOutFrame", VttOutFrame },
                    { "PowerPointToMovieDisplayNote", DisplayNote },
                    { "VttAlign", vttAlign },
                    { "EmbedSubtitle", EmbedSubtitle },
                    { "SubtitleSize", subtitleSize },
                    { "PowerPointToMovieSourceLang", sourceLang }
                };
            }
        }

        public void SaveRefSettingFromPPTEditor()
        {
            // Each value is converted to the declared type of its setting and written both to the
            // user settings and to Application.Current.Resources. A null value becomes "" for
            // string settings, and settings of any other type are skipped without a message.
            foreach (var keyValue in SettingParamsPartial)
            {
                try {
                    if (Properties.Settings.Default.Properties[keyValue.Key].PropertyType == typeof(string))
                    {
                        Properties.Settings.Default[keyValue.Key] = keyValue.Value == null ? "" : keyValue.Value.ToString();
                        Application.Current.Resources[keyValue.Key] = keyValue.Value == null ? "" : keyValue.Value.ToString();
                    }
                    else if (Properties.Settings.Default.Properties[keyValue.Key].PropertyType == typeof(int))
                    {
                        Properties.Settings.Default[keyValue.Key] = Convert.ToInt32(keyValue.Value);
                        Application.Current.Resources[keyValue.Key] = Convert.ToInt32(keyValue.Value);
                    }
                    else if (Properties.Settings.Default.Properties[keyValue.Key].PropertyType == typeof(double))
                    {
                        Properties.Settings.Default[keyValue.Key] = Convert.ToDouble(keyValue.Value);
                        Application.Current.Resources[keyValue.Key] = Convert.ToDouble(keyValue.Value);
                    }
                    else if (Properties.Settings.Default.Properties[keyValue.Key].PropertyType == typeof(bool))
                    {
                        Properties.Settings.Default[keyValue.Key] = Convert.ToBoolean(keyValue.Value);
                        Application.Current.Resources[keyValue.Key] = Convert.ToBoolean(keyValue.Value);
                    }
                    else if (Properties.Settings.Default.Properties[keyValue.Key].PropertyType == typeof(decimal))
                    {
                        Properties.Settings.Default[keyValue.Key] = Convert.ToDecimal(keyValue.Value);
                        Application.Current.Resources[keyValue.Key] = Convert.ToDecimal(keyValue.Value);
                    }
                } catch (Exception e) {
                    // A missing key or a failed conversion is logged and skipped, so one bad entry
                    // does not stop the others; everything is saved once after the loop.
                    Global.Log.Warn("Failed to save setting " + keyValue.Key + ": " + e.Message);
                }
            }

            Properties.Settings.Default.Save();
        }

        private void ShowSessionErrorDialog()
        {
            // Joins three session error texts, with a blank line before the third one.
            string str = Properties.Resources.ErrorSession + Environment.NewLine +
                    Properties.Resources.ErrorSession2 + Environment.NewLine + Environment.NewLine +
                    Properties.Resources.ErrorSession3;
            ShowCommonErrorDialog(str);
        }

        private void ShowCommonErrorDialog(string body)
        {
            // Runs on the WPF dispatcher so it can be called from background threads; the props
            // are replaced before rendering so the dialog shows the new text.
            Application.Current.Dispatcher.Invoke(() =>
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = body;
                StateHasChanged();
                okDialog.Show();
            });
        }

        private void ShowCanceledDialog()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = null;
                // The cancel message is shown with the word "doing" removed and no title.
                okDialogProps.Body = Properties.Resources.CommonCancelDoing.Replace("doing", "");
                StateHasChanged();
                okDialog.Show();
            });
        }

        private async Task ShowPleaseWaitDialog(string str, Action cancelAction = null)
        {
            // Dispatcher.Invoke returns the Task of the async lambda, so awaiting it waits until
            // the wait dialog has been shown; "..." is appended to the text.
            await Application.Current.Dispatcher.Invoke(async () => 
            {
                pleaseWaitDialog.SetBody(str + "...", false);
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });
        }

        private void StateHasChangedDispatcher()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StateHasChanged();
            });
        }

        private string progressString
        {
            get => _progressString;
            set
            {
                _progressString = value;
                // Each assignment pushes the new text into the wait dialog synchronously on the UI
                // thread, so progress can be reported from worker code.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString, false);
                });
            }
        }

        //bgWorker Invoke (Error)や例外のほとんどは発生しない （_ConvertButtonClickedの該当箇所にはtry-catch入っている）
        private async void ConvertButtonClicked()
        {

            // Without an active session the wizard resets exactly as on a session failure in
            // SetActiveCarouselItem, except that the error dialog and refresh are skipped while
            // the login modal is open.
            if (!Auth.HasActiveSession)
            {
                if (!root.loginModal.Shown)
                {
                    ShowSessionErrorDialog();
                    root.RefreshSessionAsync();
                }
                await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                SelectedCarouselIndex = 0;
                StateHasChanged();

                ClearSelectedPPT();
                SelectedPPTFilePath = null;
                StateHasChanged();
                return;
            }

            Global.Log.Info("OUTPUT FILE TYPE: " + outputFileType);

            Microsoft.Office.Interop.PowerPoint.Application pptApplication = null;
            Microsoft.Office.Interop.PowerPoint.Presentations pptPresentations = null;
            Microsoft.Office.Interop.PowerPoint.Presentation pptPresentation = null;
            // Set only when this method started PowerPoint itself; it decides whether PowerPoint
            // is quit after the notes check.
            bool newPowerPointFlag = false;

            //pptPresentationは、PowerPointから開いたファイル 指定したpptxを開いているわけではない

            try
            {  //PowerPointの起動
                Global.Log.Info("TRY POWERPOINT BOOTING");
                // First tries to attach to a running PowerPoint. When that lookup throws, the
                // catch below creates a new instance and marks it as started here.
                pptApplication = (Microsoft.Office.Interop.PowerPoint.Application)Microsoft.VisualBasic.Interaction.GetObject(null, "PowerPoint.Application");
                if (pptApplication == null)
                {
                    pptApplication = new Microsoft.Office.Interop.PowerPoint.ApplicationClass();

                    // A null result also creates an instance, but it counts as started here only
                    // if no POWERPNT process existed.
                    if (Process.GetProcessesByName("POWERPNT").Length == 0)
                    {
                        newPowerPointFlag = true;
                    }
                }

            }
            catch (System.Exception)
            {
                Global.Log.Info("ALREADY POWERPOINT EXISTED");
                pptApplication = new Microsoft.Office.Interop.PowerPoint.ApplicationClass();
                //closeしてはいけない：newするとpptApplicationが占有される？
                newPowerPointFlag = true;
            }

            pptPresentations = pptApplication.Presentations;

            try
            {
                Global.Log.Info("Presentation Open");

                // The arguments open the file read-only, untitled and without a window, so the
                // user's file is not locked for editing or shown.
                pptPresentation = unchecked(pptPresentations.Open(
                    SelectedPPTFilePathDest,
                    MsoTriState.msoTrue,
                    MsoTriState.msoTrue,
                    MsoTriState.msoFalse));

                string inputTmpFilename = Global.GetPopcornTempFileName() + "." + System.IO.Path.GetExtension(SelectedPPTFilePathDest);

                //開いたPPTXのパスワードを空に設定
                pptPresentation.Password = "";

                // Saving a copy to a temp name and reopening it means the rest of the conversion
                // works on that copy, with the password cleared, never on the selected file.
                Global.Log.Info("Temp Presentation Save");
                pptPresentation.SaveAs(inputTmpFilename, Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoFalse);

                Global.Log.Info("Presentation Close");
                pptPresentation.Close();
                Global.Log.Info("Temp Presentation Open");
                pptPresentation = unchecked(pptPresentations.Open(
                    inputTmpFilename,
                    MsoTriState.msoTrue,
                    MsoTriState.msoTrue,
                    MsoTriState.msoFalse));

                int slidesCount = pptPresentation.Slides.Count;

                string str = "";
                // Slides are numbered from 1. For each slide, the text of the last notes
                // placeholder that has text is kept, and those texts are joined, so str is empty
                // only when no slide has notes text.
                for (int i = 1; i <= slidesCount; i++)
                {
                    string pptslidetext = "";
                    Microsoft.Office.Interop.PowerPoint.Placeholders pptPlaceholders = pptPresentation.Slides[i].NotesPage.Shapes.Placeholders;
                    for (int k = 1, loopTo = pptPlaceholders.Count; k <= loopTo; k++)
                    {
                        if (pptPlaceholders[k].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            if (pptPlaceholders[k].TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                pptslidetext = pptPlaceholders[k].TextFrame.TextRange.Text;
                            }
                        }
                    }

                    str += pptslidetext;
                }

                try
                {
                    //PowerPoint for Macでpptxを開いたままだと、Quitしてもexeファイルが消えないので
                    Global.Log.Info("CLOSING pptpre");
                    pptPresentation.Close();
                    Global.Log.Info("CLOSING pptpre END");
                    Global.Log.Info("ReleaseComObject pptpre");
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pptPresentation);
                    Global.Log.Info("ReleaseComObject pptpre END");
                    // PowerPoint is quit and released only if this method started it, so an
                    // instance the user already had open stays running.
                    if (newPowerPointFlag)
                    {
                        Global.Log.Info("QUITING ppt");
                        pptApplication.Quit();
                        Global.Log.Info("QUITING ppt END");
                        Global.Log.Info("ReleaseComObject ppt");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pptApplication);
                        Global.Log.Info("ReleaseComObject ppt END");
                    }
                    
                }
                catch (Exception e)
                {
                    Global.Log.Warn(e.Message);
                }



                // Stops here if a conversion was started meanwhile, after PowerPoint has already
                // been closed.
                if (duplicatingBlocks)
                {
                    return;
                }

                if (str == "")//pptxファイルにノートがない場合
                {
                    
                    // If no slide has notes, the user is asked whether to continue. Yes marks the
                    // component busy and converts the temp copy, and No does nothing.
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = Properties.Resources.PowerPointNoNote,
                        ConfirmedAction = async () =>
                        {
                            duplicatingBlocks = true;
                            await _ConvertButtonClicked(inputTmpFilename);
                        },
                        NoAction = () =>
                        {
                        }
                    });
                }
                else//ノートあり
                {
                    // Sets the flag before awaiting the conversion so further clicks are ignored
                    // while it runs.
                    duplicatingBlocks = true;
                    await _ConvertButtonClicked(inputTmpFilename);
                }
            }
            catch (Exception ex)//pptxに合わせる
            {
                Global.Log.Info(ex.Message);
                // Any failure while opening, saving or reading the presentation shows the
                // cannot-open error; the exception message is logged at info level.
                ShowCommonErrorDialog(Properties.Resources.PptCantOpenError);
            }

        }



    }
}
