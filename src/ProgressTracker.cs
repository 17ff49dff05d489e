/*
 * Runs two conversions of a PowerPoint input, one to HTML and one to video, pushing UI work onto
 * the WPF application dispatcher. The HTML path converts into a temporary file, moves it to the
 * final name, reports usage, then starts either an upload or a completion dialog. The video path
 * creates the parent's cancellation source, runs generation on the thread pool, then either writes
 * a Title property to the output or extracts a zip output, and opens the upload modal. Both
 * methods share the same handling: cancellations are logged at info level and show a canceled
 * dialog, other errors either raise the login form or show an error dialog, and the parent's
 * cancellation source is always disposed and cleared at the end.
 */
using BlazorStrap;
using Google.Cloud.Speech.V1;
using log4net;
using Microsoft;
using Microsoft.AspNetCore.Components;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;


namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {

        /// <summary>
        /// The output is written to a temporary name first, so the final file name only changes
        /// once conversion has succeeded.
        /// </summary>
        private async Task ConvertPowerPointToHTML()
        {

            Exception exception = null;

            try
            {


                // The third argument is true only when the parent's output type is exactly
                // "web_html", the same test that picks upload over the completion dialog below.
                this.parent.ConvertToHtml(this.input_path, this.tmpOutputFileName, this.parent.outputFileType == "web_html", this.parent.DisplayNote);
                // Overwrite is true, so an existing file at the final output name is replaced
                // rather than causing an exception.
                MyFile.Move(this.tmpOutputFileName, this.parent.outputFileName, true);

                this.parent.SendFunctionUsage(this.parent.SelectedPPTFilePath);

                if (this.parent.outputFileType == "web_html")
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => Upload2());
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => ShowCompletedDialog2());
                }
            }
            catch (TaskCanceledException ex)
            {
                // TaskCanceledException derives from OperationCanceledException, so this clause
                // must stay before the next one or the code will not compile; only this branch
                // resets the generating UI.
                Global.Log.Info(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(() => ToggleUIForGeneratingProgress(false));

                parent.ShowCanceledDialog();
            }
            catch (OperationCanceledException ex)
            {
                Global.Log.Info(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(() => CallStateHasChanged());
                parent.ShowCanceledDialog();
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                exception = ex;
                await System.Windows.Application.Current.Dispatcher.Invoke(() => ToggleUIForGeneratingProgress(false));

                // Without an active session the login form is raised instead of an error dialog.
                if (!Auth.HasActiveSession)
                {
                    await System.Windows.Application.Current.Dispatcher.Invoke(() => Auth.RaiseLoginForm());
                }
                else
                {
                    parent.ShowCommonErrorDialog(exception.Message);
                }

                exception = null;
            }
            finally
            {
                // This runs on every path, including after a handled exception, so the parent is
                // left with no reference to a disposed source.
                parent.cts.Dispose();
                System.Windows.Application.Current.Dispatcher.Invoke(() => parent.cts = null);
            }
        }

        /// <summary>
        /// Video counterpart of the HTML conversion, using the same cancellation and error
        /// handling.
        /// </summary>
        async Task ConvertPowerPointToVideo()
        {
            Exception exception = null;

            try
            {
                PowerPointToMovie powerPointToMovie = new PowerPointToMovie();
                // The new source is stored on the parent and its token kept in a field, so the
                // worker lambda below reads the same token.
                this.parent.cts = new System.Threading.CancellationTokenSource();
                token = this.parent.cts.Token;
                powerPointToMovie.totalDuration = parent.GetTotalDuration();
                // Generation runs off the calling thread; an exception thrown inside it resurfaces
                // at this await and reaches the catch clauses below.
                await Task.Run(() =>
                {
                    if (powerPointToMovie.isMovieOutput || powerPointToMovie.translateOnly)
                    {
                        powerPointToMovie.Generate(this.token, (!this.AddVttNo && !this.EmbedSubtitle));
                    }
                    else
                    {
                        powerPointToMovie.EmbedSpeech(this.token, false);
                    }
                });

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    string uploadFileName = this.outputFileName;
                    // A zip output is extracted for upload and the uploaded name switches to the
                    // VTT file; any other output gets its shell Title property set instead.
                    if (!this.outputFileName.EndsWith(".zip"))
                    {
                        ShellFile pptxFilename = ShellFile.FromFilePath(this.outputFileName);
                        ShellPropertyWriter writer = pptxFilename.Properties.GetPropertyWriter();
                        writer.WriteProperty(SystemProperties.System.Title, "POPCORN");
                        writer.Close();
                    }
                    else
                    {
                        // This overload does not overwrite, so a same-named file already in the
                        // upload temp directory makes it throw into the general catch.
                        ZipFile.ExtractToDirectory(outputFileName, $"{Global.GetUploadTempDirRoot()}");

                        uploadFileName = this.VttFileName;
                    }
                    this.uploadVideo.showModal(this.outputFileName, uploadFileName, (!this.AddVttNo && !this.EmbedSubtitle), LangAndVoice.GetLangName(this.SelectedVoice), this.ShouldTranslate, powerPointToMovie.translationEngine);
                });

                void ShowCompleteDialog2()
                {
                    // For an integer timeRequired of 3725 seconds this gives 3725/3600 = 1 hour,
                    // 3725%3600/60 = 2 minutes and 3725%60 = 5 seconds.
                    string message = string.Format(Properties.Resources.PPToVideoCompleteReading, powerPointToMovie.timeRequired / 3600, powerPointToMovie.timeRequired % 3600 / 60, powerPointToMovie.timeRequired % 60);

                    // The confirmed action opens a preview window for a zip output and otherwise
                    // starts the output file; the Google flag compares the engine name
                    // case-insensitively through ToLower.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => confirmDialogYesNo.Show(new ConfirmDialogProps { Body = string.Concat(Properties.Resources.PPToVideoCompleteReading, message, "<br>", Properties.Resources.CommonVideoCheckName.Replace("filename", this.outputFileName)), ConfirmedAction = () => { if (outputFileName.EndsWith(".zip")) { new HTMLPreviewWindow(this.outputFileName).Show(); } else { Global.ProcessStart(this.outputFileName); } }, IsGoogleTranslate = powerPointToMovie.translationEngine.ToLower() == "google" }));

                }

                void ShowCompleteDialog3()
                {
                    string message = Properties.Resources.PPToVideoCompleteUploading;

                    // The body joins the completion text, with "doing" replaced by the lower-cased
                    // create-video phrase, then the uploading message, then the output name
                    // substituted for "filename".
                    System.Windows.Application.Current.Dispatcher.Invoke(() => confirmDialogYesNo.Show(new ConfirmDialogProps { Body = string.Concat(Properties.Resources.CommonCompleteDoing.Replace("doing", Properties.Resources.PPToVideoCreateVideo.ToLower()), message, "<br><br>", Properties.Resources.CommonVideoCheckName.Replace("filename", this.outputFileName)), ConfirmedAction = () => { if (outputFileName.EndsWith(".zip")) { new HTMLPreviewWindow(this.outputFileName).Show(); } else { Global.ProcessStart(this.outputFileName); } }, IsGoogleTranslate = powerPointToMovie.translationEngine.ToLower() == "google" }));
                }

            }
            catch (TaskCanceledException ex)
            {
                // Same cancellation handling as the HTML conversion: the generating UI is reset
                // before the canceled dialog appears.
                Global.Log.Info(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(() => ToggleUIForGeneratingProgress(false));
                parent.ShowCanceledDialog();
            }
            catch (OperationCanceledException ex)
            {
                Global.Log.Info(ex);
                await System.Windows.Application.Current.Dispatcher.Invoke(() => CallStateHasChanged());
                parent.ShowCanceledDialog();
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                exception = ex;
                await System.Windows.Application.Current.Dispatcher.Invoke(() => ToggleUIForGeneratingProgress(false));

                if (!Auth.HasActiveSession)
                {
                    await System.Windows.Application.Current.Dispatcher.Invoke(() => Auth.RaiseLoginForm());
                }
                else
                {
                    parent.ShowCommonErrorDialog(exception.Message);
                }

                exception = null;
            }
            finally
            {
                parent.cts.Dispose();
                System.Windows.Application.Current.Dispatcher.Invoke(() => parent.cts = null);
            }
        }
    }
}
