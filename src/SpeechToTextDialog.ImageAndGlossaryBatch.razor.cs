/*
 * Runs two long jobs for a speech-to-text dialog: turning an image into text, and turning the
 * selected audio files into text that may also be translated. Each job shows a wait dialog and
 * does its remote calls on a thread-pool task. It stops at checkpoints that read the shared
 * cts/token or the dialog's Canceled flag. On success the text is split into lines at sentence
 * punctuation, written to selectedTextFile if one is set, and shown through outputText with a
 * completion dialog. On failure the error is logged, the wait dialog is closed through the WPF
 * dispatcher and ShowCommonErrorDialog reports the message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.WindowsAPICodePack.Net;
using NAudio.Wave;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Intrinsics.Arm;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace POPCORN
{
    public partial class SpeechToTextDialog : ComponentBase, IDisposable
    {

        /// <summary>
        /// Uploads the image at temp with the language code and a model identifier, then polls the
        /// returned job id until the server reports an outcome. The finally block below runs on
        /// every path, including the early returns in the catch clauses, so cleanup and closing the
        /// wait dialog happen whatever the outcome.
        /// </summary>
        private async Task ImageToText(string language, string temp)
        {
            // These locals are captured by the lambdas below. The finally block reads result and
            // succeed after the inner task has set them.
            string result = null;
            bool succeed = true;
            Task task = null;

            // The dialog is shown before any work starts, because the loop below watches its
            // Canceled flag.
            await pleaseWaitDialog.ShowAsync();

            await Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        // Remote calls run on their own task so the surrounding code can watch for
                        // cancellation while they block.
                        task = Task.Run(async () =>
                        {
                            progressString = Properties.Resources.TranslateDocUploadFile;
                            // The returned string is the handle for the background job and is
                            // passed to every later polling call.
                            string pass = Auth.UploadImageFile(language, temp, "google/gemini-2.5-flash");
                            // The token is only checked at these points, so a blocking Auth call
                            // finishes before cancellation can take effect.
                            token.ThrowIfCancellationRequested();
                            progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage);

                            BackGroundTextResponse bRes = Auth.GetBackProcessText(pass);
                            // Any status other than "running" ends the loop, and the check below
                            // then sorts it into success or failure.
                            while (bRes.status == "running")
                            {
                                // Waits 30 seconds between status requests. The token is checked
                                // after each wait.
                                await Task.Delay(30000);
                                token.ThrowIfCancellationRequested();
                                bRes = Auth.GetBackProcessText(pass);
                            }

                            // Only "success" fetches the text. Any other status throws with the
                            // server's ErrorMessage, which faults the task and reaches the generic
                            // catch through the rethrow below.
                            if (bRes.status == "success")
                            {
                                BackGroundTextResultResponse textResult = Auth.GetBackProcessTextResult(pass);
                                result = textResult.result;
                                appInfo = Auth.GetAppInfo();
                            }

                            else
                            {
                                result = null;
                                throw new Exception(bRes.ErrorMessage);
                            }
                        });

                        // Spins without a delay until the inner task ends. This loop is the one
                        // place where the wait dialog's Canceled flag becomes cts.Cancel(). The
                        // IsCancellationRequested test keeps Cancel from being issued twice.
                        while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                        {
                            if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }

                        // A faulted task wraps its error in an AggregateException. Rethrowing
                        // InnerException lets the typed catch clauses below match the real type,
                        // such as WebException.
                        if (task.IsFaulted)
                        {
                            throw task.Exception.InnerException;
                        }
                    }

                    catch (WebException e)
                    {
                        // Clearing succeed makes the finally block skip the file write and the
                        // completion dialog.
                        succeed = false;
                        Global.Log.Error(e);

                        // The wait dialog is closed through the WPF dispatcher because this code
                        // runs on a thread-pool thread.
                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await pleaseWaitDialog.CloseAsync();
                        });

                        ShowCommonErrorDialog(e.Message);

                        // Returning from inside the try still runs the finally block, so the temp
                        // directory is deleted.
                        return;
                    }

                    catch (TaskCanceledException ex)
                    {
                        succeed = false;
                        Global.Log.Error(ex);

                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await pleaseWaitDialog.CloseAsync();
                        });

                        // Removing "doing" from the resource string turns the generic cancel
                        // message into a plain cancelled notice.
                        ShowCommonErrorDialog(Properties.Resources.CommonCancelDoing.Replace("doing", ""));

                        return;
                    }

                    catch (Exception ex)
                    {
                        succeed = false;
                        Global.Log.Error(ex);

                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await pleaseWaitDialog.CloseAsync();
                        });

                        ShowCommonErrorDialog(ex.Message);

                        return;
                    }
                }

                finally
                {
                    // Only a run that produced no exception post-processes and saves the text.
                    if (succeed)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            // Puts a line break after each sentence mark. For example, "Hi. OK?"
                            // becomes "Hi.\r\n OK?\r\n". A null or empty result is left as it is.
                            result = result.Replace("。", "。\r\n").Replace("?", "?\r\n").Replace("!", "!\r\n").Replace(".", ".\r\n");
                        }

                        // A write that fails is reported, and the cleanup below still runs.
                        try
                        {
                            // An empty selectedTextFile means the text is only shown in the dialog
                            // and no file is written.
                            if (!string.IsNullOrEmpty(selectedTextFile))
                            {
                                if (System.IO.File.Exists(selectedTextFile))
                                {
                                    // An existing file is replaced by writing a temp file first
                                    // and then swapping it in. The old file is removed only after
                                    // the new content has been written in full.
                                    string tempTemp = Path.GetTempFileName();
                                    file_write(result, tempTemp);

                                    System.IO.File.Delete(selectedTextFile);
                                    System.IO.File.Move(tempTemp, selectedTextFile);
                                } else
                                {
                                    // A path that does not exist yet is written directly.
                                    file_write(result, selectedTextFile);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            ShowCommonErrorDialog(ex.Message);
                        }
                    }

                    // Runs whether or not the job succeeded, so temporary inputs never outlive the
                    // call.
                    MyFile.DeleteDirectory(TempDirName);

                    // Closes the wait dialog on the UI thread. If the auth session has ended,
                    // clearSessionAction is called.
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                        if (!Auth.HasActiveSession)
                        {
                            clearSessionAction();
                        }
                    });

                    // Cast to Action, the lambda is async void, so InvokeAsync returns once the
                    // lambda reaches its first await. The result is assigned even when null, which
                    // clears outputText after a failure.
                    await InvokeAsync(new Action(async () =>
                    {
                        outputText = result;
                        try
                        {
                            // A failure to refresh appInfo is reported only when it coincides with
                            // a lost session. Otherwise it is silently ignored.
                            appInfo = Auth.GetAppInfo();
                        } catch (Exception ex)
                        {
                            if (!Auth.HasActiveSession)
                            {
                                clearSessionAction();
                                ShowCommonErrorDialog(ex.Message);
                            }
                        }
                        await pleaseWaitDialog.CloseAsync();

                        // The completion dialog appears only if both the conversion and the file
                        // write succeeded.
                        if (succeed)
                        {
                            okDialogProps = new OKDialogProps();
                            okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                            okDialogProps.Title = Properties.Resources.SpeechToTextFinish;
                            okDialogProps.Body = Properties.Resources.SpeechToTextCompleteConversion;
                            StateHasChanged();
                            okDialog.Show();
                        }
                    }));
                }
            });
        }

        /// <summary>
        /// Validates the form, then converts every file in textListAppend on a background task. It
        /// awaits that task and then updates the UI. Each validation failure shows an error dialog
        /// and returns before the wait dialog opens.
        /// </summary>
        private async Task Start()
        {
            // Both languages must be chosen and must differ, and at least one file must be
            // selected. These checks run in that order, and the first one that fails is the only
            // one reported.
            if (string.IsNullOrEmpty(selectedFrom))
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassError;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = string.Format(Properties.Resources.CommonSelectRequreField, Properties.Resources.SpeechToTextFrom);
                StateHasChanged();
                okDialog.Show();
                return;
            }

            if (string.IsNullOrEmpty(selectedTo))
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassError;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = string.Format(Properties.Resources.CommonSelectRequreField, Properties.Resources.SpeechToTextTo);
                StateHasChanged();
                okDialog.Show();
                return;
            }

            if (selectedFrom == selectedTo)
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassError;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.SpeechToTextSameFromTo;
                StateHasChanged();
                okDialog.Show();
                return;
            }

            if (textListAppend == null || textListAppend.Count == 0)
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassError;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.SpeechToTextSelectFile;
                StateHasChanged();
                okDialog.Show();
                return;
            }

            // selectEstAction runs before any work whenever either side of the pair is "et".
            if (selectedFrom == "et" || selectedTo == "et") {
                selectEstAction();
            }

            // Shared with the task below. pass and temp also name remote files that the cleanup in
            // the catch deletes.
            string result = null;
            string pass = null;
            string temp = null;
            bool succeed = true;
            Task task = null;

            await pleaseWaitDialog.ShowAsync();

            // Unlike ImageToText, no cancel-watching loop runs here. Cancellation is checked
            // inside the task, through the dialog flag per file or through the token between
            // remote calls.
            task = Task.Run(async () =>
            {
                try
                {
                    // With no selectedLanguageCode, and the env entry
                    // TEXTTO_REALTIME_AUDIO_API_DISABLE not equal to "true", each file is
                    // recognized directly. Otherwise the batch upload path below is used.
                    if (string.IsNullOrEmpty(selectedLanguageCode) && (!appInfo.Env.FirstOrDefault(x => x.Key == "TEXTTO_REALTIME_AUDIO_API_DISABLE").Value.Equals("true")))
                    {
                        VttParser vttParser = new VttParser();
                        if (textListAppend != null && textListAppend.Count >= 0)
                        {
                            for (int i = 0; i < textListAppend.Count; i++)
                            {
                                // The Canceled flag is checked once before each file, so a cancel
                                // takes effect only between files.
                                if (pleaseWaitDialog.Canceled)
                                {
                                    cts.Cancel();
                                    throw new TaskCanceledException();
                                }
                                // Shows progress with grouped counts, for example "(3/12)", or
                                // "(1,001/1,200)" for large batches.
                                progressString = string.Format("{0}", Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextGettingTxt)) + $" ({(i + 1).ToString("#,0")}/{textListAppend.Count.ToString("#,0")})";

                                // An en-US target keeps the recognized text as it is. Any other
                                // target passes it through translateText from selectedFrom to
                                // selectedTo. Appending to a null result starts from an empty
                                // string. Files are joined with no separator between them.
                                if (selectedToCode == "en-US") {
                                    result += await RecognizeAudioFileAsync((Property.SpeechToTextSelectItem)selectedFrom, textListAppend[i]);
                                    // Music-note marks are stripped after every append, so marks
                                    // from earlier files are also removed.
                                    result = result.Replace("♪", "");
                                }

                                else
                                {
                                    result += await translateText((Property.SpeechToTextSelectItem)selectedFrom, (Property.SpeechToTextSelectItem)selectedTo, await RecognizeAudioFileAsync((Property.SpeechToTextSelectItem)selectedFrom, textListAppend[i]));
                                    result = result.Replace("♪", "");
                                }
                                
                                // The short delay yields between files.
                                await Task.Delay(1);
                            }
                        }
                    }

                    else
                    {
                        try
                        {
                            // Uploads the inputs first. The later Auth calls then work on the
                            // uploaded files.
                            await uploadFilesToGCS(selectedLanguageCode);

                            progressString = string.Format("{0}", Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertVetText));
                            
                            string word = "";
                            // Maps the source language code to a resource string passed with the
                            // upload. A code not listed here leaves word empty.
                            switch (selectedFrom)
                            {
                                case "ja":
                                    word = Properties.Resources.IS_JAPANESE;
                                    break;
                                case "en":
                                    word = Properties.Resources.IS_ENGLISH;
                                    break;
                                case "fr":
                                    word = Properties.Resources.IS_FRENCH;
                                    break;
                                case "ru":
                                    word = Properties.Resources.IS_RUSSIAN;
                                    break;
                                case "es":
                                    word = Properties.Resources.IS_ESPAÑOL;
                                    break;
                                case "de":
                                    word = Properties.Resources.IS_DEUTSCH;
                                    break;
                                case "zh":
                                    word = Properties.Resources.IS_CHINESE;
                                    break;
                                case "ko":
                                    word = Properties.Resources.IS_KOREAN;
                                    break;
                                case "it":
                                    word = Properties.Resources.IS_ITALIAN;
                                    break;
                                case "cs":
                                    word = Properties.Resources.IS_CZECH;
                                    break;
                                case "et":
                                    word = Properties.Resources.IS_ESTONIAN;
                                    break;
                                case "sl":
                                    word = Properties.Resources.IS_SLOVENIAN;
                                    break;
                                case "vi":
                                    word = Properties.Resources.IS_VIETNAMESE;
                                    break;
                                case "pt":
                                    word = Properties.Resources.IS_PORTUGUESE;
                                    break;
                            }

                            // The last argument is the glossary to use: DeepLGlossary for "DeepL
                            // Glossary", GeminiGlossary for "Gemini Glossary", and an empty string
                            // for any other tool.
                            pass = Auth.UploadGcsFiles(selectedLanguageCode, word, "user", (Properties.Settings.Default.TranslateTool == "DeepL Glossary") ? Properties.Settings.Default.DeepLGlossary : (Properties.Settings.Default.TranslateTool == "Gemini Glossary") ? Properties.Settings.Default.GeminiGlossary : "");

                            token.ThrowIfCancellationRequested();

                            BackGroundVetResponse bRes;
                            progressString = Properties.Resources.CommonStandBy;

                            // In the DeepL glossary chain, each call returns a path. The next call
                            // receives only its file name, so each step has to finish before the
                            // next one can be issued.
                            if ((Properties.Settings.Default.TranslateTool == "DeepL Glossary")) {
                                pass = Auth.CreateDeeplGlossaryFile(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;

                                pass = Auth.ConvertTranslationFile(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;

                                pass = Auth.GetTranslationResult(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;

                                bRes = Auth.GetTranslationProcess(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;
                            }

                            else
                            {
                                // In the other chain, conversion is followed by GetTranslation for
                                // "Gemini Glossary" or GetResult for any other tool. GetProcess
                                // then returns the job status.
                                pass = Auth.ConvertFile(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;

                                pass = (string.Equals(Properties.Settings.Default.TranslateTool, "Gemini Glossary")) ? Auth.GetTranslation(Path.GetFileName(pass)) : Auth.GetResult(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;

                                bRes = Auth.GetProcess(Path.GetFileName(pass));
                                token.ThrowIfCancellationRequested();
                                progressString = Properties.Resources.CommonStandBy;
                            }

                            // Polls every 30 seconds, using the same status call that the chosen
                            // chain used above.
                            if (bRes.status == "running")
                            {
                                progressString = Properties.Resources.CommonCountingDown;
                                token.ThrowIfCancellationRequested();
                                while (bRes.status == "running")
                                {
                                    await Task.Delay(30000);
                                    token.ThrowIfCancellationRequested();
                                    if ((Properties.Settings.Default.TranslateTool == "DeepL Glossary"))
                                    {
                                        bRes = Auth.GetTranslationProcess(Path.GetFileName(pass));
                                    }

                                    else
                                    {
                                        bRes = Auth.GetProcess(Path.GetFileName(pass));
                                    }
                                    
                                    token.ThrowIfCancellationRequested();
                                    progressString = Properties.Resources.CommonCountingDown;
                                }
                            }

                            // Any status other than "success" reaches the else branch and throws.
                            if (bRes.status == "success")
                            {
                                progressString = Properties.Resources.CommonCountingDone;
                                token.ThrowIfCancellationRequested();

                                if ((Properties.Settings.Default.TranslateTool == "DeepL Glossary"))
                                {
                                    // The DeepL result passes through several remote files. Each
                                    // step deletes the file it no longer needs. When a step
                                    // returns nothing, result stays null and the leftover file is
                                    // deleted.
                                    temp = Auth.DownloadTranslatedFile(Path.GetFileName(pass));
                                    Auth.DeleteIngestFile(Path.GetFileName(pass));
                                    if (!string.IsNullOrEmpty(temp))
                                    {
                                        pass = Auth.GetDownloadLinkFromDownloadSignedUrl(temp, "ja");
                                        Auth.DeleteExportFile(Path.GetFileName(temp));
                                        if (!string.IsNullOrEmpty(pass))
                                        {
                                            result = Auth.DownloadTranslatedFileFromUrl(pass);
                                        } else
                                        {
                                            result = null;
                                            Auth.DeleteGcsFile(Path.GetFileName(temp));
                                        }
                                    } else
                                    {
                                        result = null;
                                        Auth.DeleteIngestFile(Path.GetFileName(pass));
                                    }
                                }

                                else
                                {
                                    token.ThrowIfCancellationRequested();

                                    // The result is downloaded and then logged in the download
                                    // history with a count of 1.
                                    result = Auth.DownloadResult(Path.GetFileName(pass), "ja");

                                    DownloadHistoryDTO downloadHistoryDTO = new DownloadHistoryDTO(Path.GetFileName(pass), 1);
                                    await Auth.NextDownloadHistoryHandle(downloadHistoryDTO);
                                }

                                token.ThrowIfCancellationRequested();
                                appInfo = Auth.GetAppInfo();
                            }

                            else
                            {
                                // Thrown as a WebException, so the outer WebException catch shows
                                // the server's ErrorMessage.
                                result = null;
                                throw new WebException(bRes.ErrorMessage);
                            }

                            if (!string.IsNullOrEmpty(result)) {
                                result = result.Replace("♪", "");
                            }
                        }

                        catch (Exception ex)
                        {
                            // On any failure after an upload, the remote files named by pass and
                            // temp are deleted. The exception is then rethrown so the outer catch
                            // clauses log and report it.
                            if (!string.IsNullOrEmpty(pass))
                            {
                                Auth.DeleteGcsFile(Path.GetFileName(pass));
                                Auth.DeleteGcsFile(Path.GetFileName(temp));
                            }
                            throw ex;
                        }
                    }
                }

                catch (WebException e)
                {
                    // Each catch clears succeed, closes the wait dialog and shows the error. It
                    // returns from the task, so the save and temp cleanup below are skipped.
                    succeed = false;
                    Global.Log.Error(e);

                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                    });

                    ShowCommonErrorDialog(e.Message);

                    return;
                }

                catch (TaskCanceledException ex)
                {
                    succeed = false;
                    Global.Log.Error(ex);

                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                    });

                    ShowCommonErrorDialog(Properties.Resources.CommonCancelDoing.Replace("doing", ""));

                    return;
                }

                catch (Exception ex)
                {
                    succeed = false;
                    Global.Log.Error(ex);

                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                    });

                    ShowCommonErrorDialog(ex.Message);

                    return;
                }

                // Reached only when the work above did not throw. The text is split into lines and
                // saved exactly as in ImageToText.
                if (succeed)
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result.Replace("。", "。\r\n").Replace("?", "?\r\n").Replace("!", "!\r\n").Replace(".", ".\r\n");
                    }

                    // A write that fails is reported, and the cleanup below still runs.
                    try
                    {
                        if (!string.IsNullOrEmpty(selectedTextFile))
                        {
                            if (System.IO.File.Exists(selectedTextFile))
                            {
                                // Writes a temp file and swaps it in, so an existing output file
                                // is removed only after the new text is fully written.
                                string tempTemp = Path.GetTempFileName();
                                file_write(result, tempTemp);

                                System.IO.File.Delete(selectedTextFile);
                                System.IO.File.Move(tempTemp, selectedTextFile);
                            } else
                            {
                                file_write(result, selectedTextFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write clears succeed, so the text is not displayed and no
                        // completion dialog appears.
                        succeed = false;
                        Global.Log.Error(ex);
                        ShowCommonErrorDialog(ex.Message);
                    }
                }

                // Deletes the local temp directory once the saving step has finished.
                MyFile.DeleteDirectory(TempDirName);

            });

            // The catches inside the task handle the errors from the conversion and the save, so
            // this await is mainly a wait for completion.
            await task;

            // Closes the wait dialog again on every path, including failures whose catch already
            // closed it.
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await pleaseWaitDialog.CloseAsync();
            });

            // On success, the result is displayed and appInfo is refreshed on the component's
            // render context. A refresh failure is reported only when the session has ended.
            await InvokeAsync(new Action(async () =>
            {
                if (succeed)
                {
                    outputText = result;
                    try
                    {
                        appInfo = Auth.GetAppInfo();
                    } catch (Exception ex)
                    {
                        if (!Auth.HasActiveSession)
                        {
                            clearSessionAction();
                            ShowCommonErrorDialog(ex.Message);
                        }
                    }
                    await pleaseWaitDialog.CloseAsync();
                }
            }));

            // Runs on the caller's context after the task. StateHasChanged renders the new props
            // before Show is called.
            if (succeed)
            {
                okDialogProps = new OKDialogProps();
                okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                okDialogProps.Title = Properties.Resources.SpeechToTextFinish;
                okDialogProps.Body = Properties.Resources.SpeechToTextCompleteConversion;
                StateHasChanged();
                okDialog.Show();
            }
        }
    }
}
