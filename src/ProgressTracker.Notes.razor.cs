/*
 * Edits slide notes in a browser text area named "maintextarea" through JS interop. Each Insert
 * method reads the selection offsets, wraps or splices text into SelectedSlideNoteDest, writes the
 * whole string back as an undoable edit, reselects it, and reads the area's value back into
 * SelectedSlideNoteDest. Assigning either note property can raise a save flag from the loaded
 * presentation's Changed state, and the OR of the source and Dest flags is copied to the app-exit
 * dialog. Loading, clearing and saving handle a source presentation and a Dest presentation, with
 * one shared duplicatingBlocks flag so that saves never overlap.
 */
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using POPCORN.Properties;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {
        #region Properties

        #region [resharper] Restyle C# code suggestions

        /// <summary>
        /// Wraps the selection in a prosody rate tag. For the text "Hello world" with selection
        /// 6..11, the target is "world" and the new text is "Hello " followed by the tag around
        /// "world". The offsets come from the text area but index into SelectedSlideNoteDest, so
        /// both must hold the same text when this runs.
        /// </summary>
        private async void InsertProsodyRate()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            // Needs start <= end, both within the string. With an empty selection (start == end),
            // the tag wraps an empty string at the caret.
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "<prosody rate=\"" + prosodyRateVal + "\">" + target + "</prosody>";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) +temp+ SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            // The text is read back from the text area instead of reusing the string built here,
            // so the field holds exactly what the area shows. Assigning through the property also
            // updates the Dest save flag.
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            // Keeps the last-used rate in the WPF application resources, then saves the user
            // settings.
            Application.Current.Resources["SSMLRate"] = prosodyRateVal;
            Properties.Settings.Default.Save();
            this.StateHasChanged();
        }
        /// <summary>
        /// Same splice as InsertProsodyRate, but with a relative pitch raise whose unit depends on
        /// IsSpeechCloud.
        /// </summary>
        private async void InsertProsodyPitchPlus()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "";

            // For a value of 2, the cloud branch writes pitch "+20" (the digit 0 appended) and the
            // other branch writes "+2st", the SSML semitone form.
            if(IsSpeechCloud)
            {
                temp = "<prosody pitch=\"+" + prosodyPitchPlusVal.ToString()+"0\">" + target + "</prosody>";
            }
            else
            {
                temp = "<prosody pitch=\"+" + prosodyPitchPlusVal.ToString()+"st\">" + target + "</prosody>";
            }

            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            Application.Current.Resources["SSMLPitchPlus"] = prosodyPitchPlusVal;
            Properties.Settings.Default.Save();
            StateHasChanged();
        }
        /// <summary>
        /// Mirror of InsertProsodyPitchPlus with a minus sign. For a value of 3, it writes "-30" or
        /// "-3st".
        /// </summary>
        private async void InsertProsodyPitchMinus()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "";

            if (IsSpeechCloud)
            {
                temp = "<prosody pitch=\"-" + prosodyPitchMinusVal.ToString()+"0\">" + target + "</prosody>";
            }
            else
            {
                temp = "<prosody pitch=\"-" + prosodyPitchMinusVal.ToString()+"st\">" + target + "</prosody>";
            }

            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            // Stores the minus value under its own resource key, separate from the plus value, so
            // each keeps its last use.
            Application.Current.Resources["SSMLPitchMinus"] = prosodyPitchMinusVal;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Wraps the selection in a prosody volume tag, then stores prosodyVolumeVal in the
        /// resources and saves settings, as the rate insert does.
        /// </summary>
        private async void InsertVolume()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "<prosody volume=\"" + prosodyVolumeVal + "\">" + target + "</prosody>";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            Application.Current.Resources["SSMLVolume"] = prosodyVolumeVal;
            Properties.Settings.Default.Save();
            StateHasChanged();
        }
        /// <summary>
        /// Wraps the selection in a v2 tag. No resource or setting is stored, since the tag carries
        /// no value.
        /// </summary>
        private async void InsertV2()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "<v2>" + target + "</v2>";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
        }
        /// <summary>
        /// Same as InsertV2 with a v3 tag, followed by a re-render.
        /// </summary>
        private async void InsertV3()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "<v3>" + target + "</v3>";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            StateHasChanged();
        }
        /// <summary>
        /// Wraps the selection in a subtitle tag, which the divider insert below then splits.
        /// </summary>
        private async void InsertSubtitle()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string target = SelectedSlideNoteDest.Substring(start, end - start);
            string temp = "<subtitle>" + target + "</subtitle>";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, start) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            StateHasChanged();
        }
        /// <summary>
        /// Inserts " | " at the selection end and leaves the selected text as it is; start is used
        /// only to reselect. For "abc" with end 3, the result is "abc | ".
        /// </summary>
        private async void InsertSubtitleDivider()
        {
            int start = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int end = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            string temp = " | ";
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, end) + temp + SelectedSlideNoteDest.Substring(end));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", start, end + temp.Length);
            string script = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = script;
            StateHasChanged();
        }
        /// <summary>
        /// 選択されたスライドのノート
        /// </summary>
        private string SelectedSlideNote
        {
            // Returns an empty string while no source presentation is loaded, so the view never
            // reads a stale note.
            get
            {
                if (SelectedPowerPoint != null)
                {
                    return _SelectedSlideNote;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // Writes are dropped entirely while no source presentation is loaded.
                if (SelectedPowerPoint != null)
                {
                    _SelectedSlideNote = value;
                    // The flag is only ever raised here, never cleared. Once true, later writes
                    // leave it alone until ClearSelectedPPT or SavePPT resets it.
                    if (!this.SaveButtonEnabled) 
                    {
                        this.SaveButtonEnabled = SelectedPowerPoint.Changed; 
                        root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
                    }
                }
            }
        }
        /// <summary>
        /// Backs the edited note text that all the Insert methods rewrite.
        /// </summary>
        private string SelectedSlideNoteDest
        {
            get
            {
                return _SelectedSlideNoteDest;
            }
            // Unlike SelectedSlideNote, there is no null guard here. A Dest presentation must
            // therefore be loaded whenever this is assigned while SaveButtonEnabledDest is false,
            // because its Changed value is read.
            set
            {
                _SelectedSlideNoteDest = value;
                if (!this.SaveButtonEnabledDest)
                {
                    this.SaveButtonEnabledDest = SelectedPowerPointDest.Changed;
                    root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
                }
            }
        }
        #endregion

        #endregion

        #region Private methods

        /// <summary>
        /// Reload the currently selected PPT
        /// </summary>
        public async void RefreshSelectedPPTAsync()
        {
            // A blank path skips the reload and only re-renders. Otherwise both presentations are
            // cleared before reloading, because ClearSelectedPPT also drops the Dest presentation.
            if (!string.IsNullOrWhiteSpace(SelectedPPTFilePath))
            {
                ClearSelectedPPT();
                await LoadPPT(SelectedPPTFilePath);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Clear the currently selected PPT
        /// </summary>
        private void ClearSelectedPPT()
        {
            // Clears both presentations' flags before recomputing the exit-dialog flag, so the
            // dialog ends up false.
            SaveButtonEnabled = false;
            SelectedPowerPoint = null;
            ClearSelectedPPTDest();
            root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
        }
        private void ClearSelectedPPTDest()
        {
            SaveButtonEnabledDest = false;
            // Assigns the backing fields directly, so no property setter logic runs during the
            // reset.
            _SelectedPPTFilePathDest = null;
            _SelectedPowerPointDest = null;
            root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Runs on the WPF dispatcher. Invoke returns the async lambda's Task, so awaiting it waits
        /// for the whole sequence. The error dialog is skipped on logout, the session refreshes
        /// only when the login modal is not shown, and the carousel is reset in JS and in state
        /// before both presentations and the path are cleared.
        /// </summary>
        public async Task ClearSession(bool logout = false)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                if (!logout) { ShowSessionErrorDialog(); }
                if (!root.loginModal.Shown) { root.RefreshSessionAsync(); }
                await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                SelectedCarouselIndex = 0;
                StateHasChanged();

                ClearSelectedPPT();
                SelectedPPTFilePath = null;

                StateHasChanged();
            });
        }
        /// <summary>
        /// Shows the wait dialog, opens the file, resets to slide 1 and applies the file's custom
        /// parameters. On any failure, the wait dialog is closed first, the selection is cleared
        /// with an empty path, and a warning dialog is shown.
        /// </summary>
        private async Task LoadPPT(string _PptFilePath)
        {
            pleaseWaitDialog.SetBody(Resources.OpeningPowerPoint + Resources.CommonWait + "...");
            await pleaseWaitDialog.ShowAsync();

            try
            {
                SelectedPowerPoint = new MyPowerPoint(_PptFilePath);
                SelectedSlideNumberValue = 1;
                LoadPptxCustomParams(SelectedPowerPoint.CustomParams);
                StateHasChanged();
                await pleaseWaitDialog.CloseAsync();
            }
            catch (FormatException e)
            {
                await pleaseWaitDialog.CloseAsync();
                SelectedPPTFilePath = "";
                ClearSelectedPPT();
                StateHasChanged();
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Resources.CommonError;
                okDialogProps.Body = e.Message;
                StateHasChanged();
                okDialog.Show();
                return;
            }
            catch (Exception e)
            {
                await pleaseWaitDialog.CloseAsync();
                SelectedPPTFilePath = "";
                ClearSelectedPPT();
                StateHasChanged();
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Resources.CommonError;
                okDialogProps.Body = Resources.CantOpenFile;
                // The string returned by the log call becomes the dialog's detail text.
                okDialogProps.Text = Global.Log.Warn(e);
                StateHasChanged();
                okDialog.Show();
                return;
            }
        }
        #region method for write PowerPoint
        private async void SavePPT()
        {
            // duplicatingBlocks is shared with SavePPTDest, so while either save runs, a click on
            // either save is ignored.
            if (duplicatingBlocks) { return; }
            duplicatingBlocks = true;
            try
            {
                // The save is marshalled back onto the dispatcher thread, so SaveAllNotes itself
                // runs on the UI thread. If it throws, the exception passes through Invoke and the
                // awaited task into the catch below, and SaveButtonEnabled stays true.
                await Task.Run(() => 
                {
                    Application.Current.Dispatcher.Invoke(() => {
                        SelectedPowerPoint.SaveAllNotes(SelectedPPTFilePath); 
                        SaveButtonEnabled = false;
                        root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
                    }
                    );
                });
            }
            catch (Exception e)
            {
                Global.Log.Warn(e);
            }
            finally
            {
                // The flag is reset only after SaveAllNotes has returned or failed, so a second
                // click during the save is dropped.
                duplicatingBlocks = false;
            }
            StateHasChanged();
        }
        /// <summary>
        /// Same guarded save for the Dest presentation, writing to SelectedPPTFilePathDest and
        /// clearing only the Dest flag.
        /// </summary>
        private async void SavePPTDest()
        {
            if (duplicatingBlocks) { return; }
            duplicatingBlocks = true;
            try
            {
                await Task.Run(() => 
                {
                    Application.Current.Dispatcher.Invoke(() => 
                    {
                        SelectedPowerPointDest.SaveAllNotes(SelectedPPTFilePathDest); 
                        SaveButtonEnabledDest = false;
                        root.confirmAppExitDialog.ConfirmCloseWithoutSavePowerPoint = SaveButtonEnabled || SaveButtonEnabledDest;
                    }
                    );
                });
            }
            catch (Exception e)
            {
                Global.Log.Warn(e);
            }
            finally
            {
                duplicatingBlocks = false;
            }
            StateHasChanged();
        }
        
        /// <summary>
        /// Runs the action at once when the source has no unsaved changes. Otherwise it hands the
        /// action to the yes/no dialog as ConfirmedAction, so the action runs only on confirmation.
        /// Only the source flag is checked here.
        /// </summary>
        private void ConfirmCloseWithoutSavePowerPointIfChanged(Action action)
        {
            if (!this.SaveButtonEnabled)
            {
                action.Invoke();
                return;
            }

            confirmDialogYesNo.Show(new ConfirmDialogProps()
            {
                Body = Resources.ConfirmCloseWithoutSavePowerPoint,
                ConfirmedAction = action
            });
        }
        /// <summary>
        /// Dest counterpart, gated only by SaveButtonEnabledDest.
        /// </summary>
        private void ConfirmCloseWithoutSavePowerPointIfChangedDest(Action action)
        {
            if (!this.SaveButtonEnabledDest)
            {
                action.Invoke();
                return;
            }

            confirmDialogYesNo.Show(new ConfirmDialogProps()
            {
                Body = Resources.ConfirmCloseWithoutSavePowerPoint,
                ConfirmedAction = action
            });
        }
        #endregion


        #endregion
    }
}
