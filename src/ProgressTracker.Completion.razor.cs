/*
 * Runs a PowerPoint conversion off the UI thread behind a wait dialog, then reports the result.
 * OnConvertBtnClickAsync starts OnConvertAsync on the thread pool and waits for it to end.
 * OnConvertAsync builds a PowerPointToMovie from the component's fields, converts, opens the
 * upload modal and sets convertCompleted only on success. The click handler reads that flag to
 * decide whether to show the completion dialog. All dialog and carousel changes go through the WPF
 * dispatcher.
 */
using BlazorStrap;
using Google.Cloud.Speech.V1;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using static POPCORN.Global;
using static POPCORN.ProgressTracker;

namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {
        /// <summary>
        /// Reset at the start of OnConvertAsync and set at its successful end; the click handler
        /// reads it after the task finishes.
        /// </summary>
        private bool convertCompleted;

        private async Task OnConvertBtnClickAsync()
        {
            // OnConvertAsync's finally block turns preview back on.
            PreviewDisabled = true;

            Task t = Task.Run(() => OnConvertAsync());
            try
            {
                // 処理中ダイアログの表示
                await pleaseWaitDialog.Show();

                // WhenAny ends when the task ends without rethrowing; errors and cancellation are
                // already shown inside OnConvertAsync, so an unset flag means nothing is left to
                // report.
                await Task.WhenAny(t);
                if (!convertCompleted) return;

                // Invoke returns the async lambda's Task, so awaiting it waits for the UI work;
                // OnConvertAsync's finally has already reset the carousel to slide 0 by now.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();

                    // 完了通知
                    string msgbody = "";
                    // Translated runs get an engine note: a name starting with deepl (any case)
                    // adds the DeepL text, google adds none but sets IsGoogleTranslate, and any
                    // other name, e.g. X, adds the AI text with Engine replaced by X.
                    if (ShouldTranslate)
                    {
                        if (powerPointToMovie.translationEngine.ToLower().StartsWith("deepl"))
                        {
                            msgbody = "<br>" + Properties.Resources.CommonDeepL;
                        }
                        else if (powerPointToMovie.translationEngine.ToLower() != "google")
                        {
                            msgbody = "<br>" + Properties.Resources.CommonAI.Replace("Engine", powerPointToMovie.translationEngine);
                        }
                    }
                    confirmDialogYesNo.Show(new ConfirmDialogProps()
                    {
                        Body = (Properties.Resources.HtmlConvertFinished + msgbody),
                        IsGoogleTranslate = (powerPointToMovie.translationEngine.ToLower() == "google"),
                        ConfirmedAction = () =>
                        {
                            // On confirmation, moves to slide 1 in both the page script and
                            // SelectedCarouselIndex so they agree.
                            SendDownloadPageView(HTMLUploadSenderName.Text, HTMLUploadReceiverCombo.Text);
                            _ = JS.InvokeVoidAsync("setActiveCarouselIndex", 1);
                            SelectedCarouselIndex = 1;
                            StateHasChanged();
                            _ = ConvertStoryboardTipsPanel.CollapseAsync();
                        }
                    });
                });

                // The task is already complete, so this returns at once unless it faulted, in
                // which case the handlers below receive its exception.
                await t;
            }
            catch (TaskCanceledException e)
            {
                Global.Log.Info(e)
                ;
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                ShowCanceledDialog();
            }
            catch (OperationCanceledException e)
            {
                // TaskCanceledException derives from OperationCanceledException, so the catch
                // above takes that subtype first; both handle cancellation the same way.
                Global.Log.Info(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                ShowCanceledDialog();
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                // Without an active session the failure is treated as a session problem: prompt
                // for login, refresh unless the login modal is open, and return to slide 0 with no
                // file selected.
                if (!Auth.HasActiveSession)
                {
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        ShowSessionErrorDialog();
                        if (!root.loginModal.Shown)
                            _ = root.RefreshSessionAsync();
                        await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                        SelectedCarouselIndex = 0;
                        StateHasChanged();

                        ClearSelectedPPT();
                        SelectedPPTFilePath = null;
                        StateHasChanged();
                    });
                }
                else
                {
                    ShowCommonErrorDialog(e.Message);
                }
            }
        }

        private async Task OnConvertAsync()
        {
            try
            {
                // Cleared first so a failure in any later step leaves it false.
                convertCompleted = false;
                // Subtitles are embedded only when EmbedSubtitle is on and AddVttNo is off.
                powerPointToMovie = new PowerPointToMovie(input_path,outputFileName,false, tmpTranslatedPowerpointOutputFileName,null, vttAlign, VttFileName, EmbedSubtitle && !AddVttNo, subtitleSize);
                // Runs synchronously on this worker thread.
                _Convert(outputFileType == "web");
                
                SendFunctionUsage(SelectedPPTFilePath);

                // ダイアログを閉じる
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    uploadHtml.showModal(outputFileName, ShouldTranslate, powerPointToMovie.translationEngine);
                });
                // Set only after the upload modal opens, so any exception above suppresses the
                // completion dialog.
                convertCompleted = true;
            }
            catch (TaskCanceledException e)
            {
                Global.Log.Info(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                ShowCanceledDialog();
            }
            catch (OperationCanceledException e)
            {
                Global.Log.Info(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                ShowCanceledDialog();
            }
            catch (Exception e)
            {
                Global.Log.Error(e);
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });
                if (!Auth.HasActiveSession)
                {
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        ShowSessionErrorDialog();
                        if (!root.loginModal.Shown)
                            _ = root.RefreshSessionAsync();
                        await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                        SelectedCarouselIndex = 0;
                        StateHasChanged();

                        ClearSelectedPPT();
                        SelectedPPTFilePath = null;
                        StateHasChanged();
                    });
                }
                else
                {
                    ShowCommonErrorDialog(e.Message);
                }
            }
            finally
            {
                // The cancellation source is disposed after every run, whether it succeeds or
                // fails.
                cts.Dispose();
                // Synchronous Invoke blocks this worker until the UI thread resets to slide 0,
                // clears the file and re-enables preview, before the click handler shows its
                // dialog.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _ = JS.InvokeVoidAsync("setActiveCarouselIndex", 0);
                    SelectedCarouselIndex = 0;
                    StateHasChanged();

                    ClearSelectedPPT();
                    SelectedPPTFilePath = null;
                    StateHasChanged();

                    PreviewDisabled = false;
                });
            }
        }
    }
}
