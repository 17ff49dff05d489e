/*
 * Turns a selected sound or video file, image or PDF into text on a background task while a
 * please-wait dialog stays open, and also hands text from the dialog to editing, translation and
 * confirmation steps. Each conversion copies its settings into locals, makes a fresh
 * CancellationTokenSource in the shared cts and token fields, and shows a cancellable wait dialog.
 * It then runs the job inside a second task that it polls once a second. Every failure path logs,
 * closes the wait dialog and shows an error. A finally block saves the text when nothing failed,
 * deletes TempDirName, closes the dialog and calls ShowResult.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Grpc.Auth;
using Google.Cloud.Speech.V1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using static POPCORN.Global;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Windows;
using log4net.Util;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using NAudio.Wave;

namespace POPCORN
{
    public partial class SpeechToTextDialog
    {
        /// <summary>
        /// Injected by the Blazor component framework when the component is created.
        /// </summary>
        [Inject]
        IJSRuntime JS { get; set; }

        [Inject]
        ResourceService ResourceService { get; set; }

        /// <summary>
        /// Initialised inline, so both props objects exist before the first render.
        /// </summary>
        OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        ConfirmDialogProps confirmDialogProps { get; set; } = new ConfirmDialogProps();

        // The other members of the dialog stand in SpeechToTextDialog.Form and
        // SpeechToTextDialog.razor.cs (its parameters are the ones ToolIndex passes).
        private string _progressString = "";

        /// <summary>
        /// An async void entry point, so the caller gets control back once the background task is
        /// queued, and cannot await the result or catch its exceptions. The audio goes to WAV when
        /// setPunctuation is on and to FLAC otherwise, so that choice also sets the temp file name
        /// used here.
        /// </summary>
        public async void ConvertToText()
        {
            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonWait);
            string ext = Path.GetExtension(selectedSoundFile);
            string temp = Path.Combine(TempDirName, "sample.flac");

            if (setPunctuation)
            {
                temp = Path.Combine(TempDirName, "sample.wav");
            }

            // The shortened code only decides enable_punctuation, and language is reset to
            // sourceLang below. With neither setPunctuation nor useAI, "ja-JP" is looked up as
            // "ja". Chinese keeps its full code, so "zh-TW" is looked up as "zh-TW", because "zh"
            // alone would not tell its variants apart.
            string language = sourceLang;
            if (!setPunctuation && !useAI)
            {
                language = language.Split('-')[0];
                if (language == "zh")
                {
                    language = sourceLang;
                }
            }

            string sourceFilePath = selectedSoundFile;
            string destFilePath = Path.Combine(selectedTextFile.Trim(), "");
            bool enable_punctuation = LangAndVoice.enablePunctuationLanguages.Contains(language);
            language = sourceLang;
            string result = "";
            Task task = null;

            // Each run replaces the shared source and token, so a later conversion rebinds what an
            // earlier one watches.
            cts = new CancellationTokenSource();
            token = cts.Token;

            // The callback only raises the Canceled flag. The polling loop below turns that flag
            // into a real cancellation.
            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertVideo), () =>
            {
                pleaseWaitDialog.Canceled = true;
            });
            string convert;
            // The ffmpeg options here drop any video stream (-vn) and make one channel. They give
            // 16 kHz 16-bit PCM WAV when punctuation is on, and 44.1 kHz FLAC otherwise.
            if (setPunctuation)
            {
                convert = " -vn -ar 16000 -ac 1 -acodec pcm_s16le ";
            }
            else
            {
                convert = " -vn -ar 44100 -ac 1 -acodec flac -f flac ";
            }
            // The -y flag lets ffmpeg overwrite a sample file left from an earlier run. This call
            // runs before the background task, so the conversion holds up the calling thread.
            FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-y -i \"{sourceFilePath}\"{convert}\"{temp}\"");
            // The duration, in seconds, is parsed with the invariant culture, so "125.5" reads as
            // 125.5 on any locale. A missing key or an unparsable value throws here, before any of
            // the catch blocks below can handle it.
            double total = double.Parse(FFMpeg.GetMovieInfo(temp)["duration"], System.Globalization.CultureInfo.InvariantCulture);
            bool succeed = true;

            // The outer task is discarded on purpose. It owns the polling, the error handling and
            // the cleanup, and ConvertToText does not wait for it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1);
                try
                {
                    // Task.Run with an async lambda unwraps the inner task, so task completes only
                    // when ExecuteConversionAudio and any handler below have finished.
                    task = Task.Run(async () =>
                    {
                        try
                        {
                            result = await ExecuteConversionAudio(language, temp, total, enable_punctuation);
                        }
                        catch (WebException ex)
                        {
                            // The flag is shared with the finally block of the outer task. Once it
                            // is false, no billing, dictionary or save step runs.
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            // A timeout is recognised from the message text: "timeout", "time out"
                            // or the Japanese word for it. Such messages get the localized timeout
                            // text, and any other WebException shows its own message.
                            if (ex.Message.Contains("timeout") || ex.Message.Contains("time out") || ex.Message.Contains("タイムアウト"))
                            {
                                ShowCommonErrorDialog(POPCORN.Properties.Resources.SpeechToTextTimeout);
                            }
                            else
                            {
                                ShowCommonErrorDialog(ex.Message);
                            }
                        }
                        catch (TaskCanceledException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                    });

                    // The loop polls once a second until the job ends. If the user has pressed
                    // cancel and cts is not yet cancelled, it cancels cts and throws. The throw
                    // skips straight to the TaskCanceledException handler below, even while the
                    // inner job may still be running.
                    while (!(task.IsCompleted || task.IsFaulted || task.IsCanceled))
                    {
                        await Task.Delay(1000);
                        if (cts.IsCancellationRequested == false)
                        {
                            if (pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                    // The inner lambda catches its own exceptions, so only an exception thrown
                    // from inside one of those handlers faults the task. Its first inner exception
                    // is rethrown here so the same catch blocks handle it.
                    if (task.IsFaulted)
                    {
                        throw task.Exception.InnerException;
                    }
                }
                catch (WebException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    if (ex.Message.Contains("timeout") || ex.Message.Contains("time out") || ex.Message.Contains("タイムアウト"))
                    {
                        ShowCommonErrorDialog(POPCORN.Properties.Resources.SpeechToTextTimeout);
                    }
                    else
                    {
                        ShowCommonErrorDialog(ex.Message);
                    }
                }
                catch (TaskCanceledException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                }
                catch (Exception ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                finally
                {
                    // Billing and saving happen only when no handler cleared succeed. The temp
                    // folder is removed and the dialog is closed on every path.
                    if (succeed)
                    {
                        try
                        {
                            // Usage is reported in hours, so a 5400-second recording is sent as
                            // "1.5".
                            double billingH = total / 3600;
                            Auth.SendSpeechUsage(billingH.ToString(), setPunctuation, useAI);
                        }
                        catch (Exception ex)
                        {
                            if (!Auth.HasActiveSession)
                            {
                                clearSessionAction();
                            }
                            ShowCommonErrorDialog(ex.Message);
                        }

                        // A dictionary or write failure is reported, and the cleanup below still runs.
                        try
                        {
                            result = ConvertByDictionary(language, result);
                            if (!string.IsNullOrEmpty(result))
                            {
                                // Each 。, ?, ! and . gets a CRLF after it, so "Hi. Bye?" becomes
                                // "Hi.\r\n Bye?\r\n".
                                result = result.Replace("。", "。\r\n").Replace("?", "?\r\n").Replace("!", "!\r\n").Replace(".", ".\r\n");
                            }
                            if (!string.IsNullOrEmpty(selectedTextFile))
                            {
                                // An existing file is replaced by writing to a fresh temp file,
                                // deleting the target and moving the temp file into its place. If
                                // the write throws, the old file has not been deleted yet.
                                if (File.Exists(selectedTextFile))
                                {
                                    string tfile = Path.GetTempFileName();
                                    file_write(result, tfile);
                                    File.Delete(selectedTextFile);
                                    File.Move(tfile, selectedTextFile);
                                }
                                else
                                {
                                    file_write(result, selectedTextFile);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike a billing failure, a dictionary or write failure marks the
                            // run as failed, and ShowResult learns of it.
                            succeed = false;
                            Log.Error(ex);
                            ShowCommonErrorDialog(ex.Message);
                        }
                    }
                    // The cleanup order matters: the temp folder goes first, then the dialog
                    // closes. Closing it again after a catch already closed it is part of the
                    // normal path.
                    MyFile.DeleteDirectory(TempDirName);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    // Canceled is set through InvokeAsync, so the change happens on the
                    // component's dispatcher and not on this pool thread.
                    await InvokeAsync(() =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });
                    await ShowResult(succeed, result);
                }
            });
        }

        /// <summary>
        /// The dictionary step of ConvertToText, moved out of its finally unchanged.
        /// </summary>
        private string ConvertByDictionary(string language, string result)
        {
            // The result is returned unchanged unless both setPunctuation and useDictionary are
            // on.
            if (setPunctuation && useDictionary)
            {
                // Language codes are mapped by prefix: "ja-JP" becomes "JA", "en-US" becomes "EN"
                // and "zh-TW" becomes "CH". Any other code is passed through as it is.
                if (language.StartsWith("ja"))
                {
                    language = "JA";
                }
                else if (language.StartsWith("en"))
                {
                    language = "EN";
                }
                else if (language.StartsWith("zh"))
                {
                    language = "CH";
                }
                // Empty or null text is not sent, and comes back as it was.
                if (!string.IsNullOrEmpty(result))
                {
                    result = Auth.DictionaryConvert(language, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the image to TempDirName, keeping its extension, and sends it with the source
        /// language. Unlike ConvertToText, there is no billing or dictionary here.
        /// </summary>
        public async void ConvertImageToText()
        {
            // The flow is the same as ConvertToText, except that the job is ImageToText on a copy
            // of the file.
            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonWait);
            string ext = Path.GetExtension(selectedSoundFile);
            string language = sourceLang;
            string sourceFilePath = selectedSoundFile;
            // The copy keeps the source extension, so "photo.PNG" becomes "sample.PNG" inside
            // TempDirName.
            string temp = Path.Combine(TempDirName, "sample" + ext);
            string destFilePath = Path.Combine(selectedTextFile.Trim(), "");
            string result = "";
            Task task = null;
            bool succeed = true;

            cts = new CancellationTokenSource();
            token = cts.Token;

            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertImage), () =>
            {
                pleaseWaitDialog.Canceled = true;
            });
            // File.Copy is called without the overwrite flag, before the background task. If a
            // file with the temp name already exists, it throws from this async void method
            // instead of reaching the error dialogs.
            File.Copy(sourceFilePath, temp);

            _ = Task.Run(async () =>
            {
                await Task.Delay(1);
                try
                {
                    task = Task.Run(async () =>
                    {
                        try
                        {
                            result = await ImageToText(language, temp);
                        }
                        catch (WebException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                        catch (TaskCanceledException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                    });

                    // This is the same once-a-second cancellation poll as in ConvertToText. A
                    // press of cancel throws into the TaskCanceledException handler below, while
                    // the job itself may keep running.
                    while (!(task.IsCompleted || task.IsFaulted || task.IsCanceled))
                    {
                        await Task.Delay(1000);
                        if (cts.IsCancellationRequested == false)
                        {
                            if (pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                    if (task.IsFaulted)
                    {
                        throw task.Exception.InnerException;
                    }
                }
                catch (WebException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                catch (TaskCanceledException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                }
                catch (Exception ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                finally
                {
                    // TrySaveText gets the text by reference, and its return value decides what
                    // ShowResult is told.
                    if (succeed)
                    {
                        succeed = TrySaveText(ref result);
                    }
                    MyFile.DeleteDirectory(TempDirName);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    await InvokeAsync(() =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });
                    await ShowResult(succeed, result);
                }
            });
        }

        /// <summary>
        /// Sends a copy of the PDF, together with the password captured when the method started, to
        /// Auth.UploadPdfToText. Cancellation, error handling, saving and cleanup follow the same
        /// pattern as ConvertImageToText.
        /// </summary>
        public async void ConvertPdfToText()
        {
            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonWait);
            string pass = pdfPassword;
            string sourceFilePath = selectedSoundFile;
            string temp = Path.Combine(TempDirName, "sample.pdf");
            string destFilePath = Path.Combine(selectedTextFile.Trim(), "");
            string result = "";
            Task task = null;
            bool succeed = true;

            cts = new CancellationTokenSource();
            token = cts.Token;

            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertImage), () =>
            {
                pleaseWaitDialog.Canceled = true;
            });
            // As with images, the copy does not overwrite an existing temp file and runs before
            // any catch block can report a failure.
            File.Copy(sourceFilePath, temp);

            _ = Task.Run(async () =>
            {
                await Task.Delay(1);
                try
                {
                    task = Task.Run(async () =>
                    {
                        try
                        {
                            // UploadPdfToText is called without await, so it holds this pool
                            // thread until it returns. The polling task keeps running on its own
                            // in the meantime.
                            result = Auth.UploadPdfToText(pass, temp);
                        }
                        catch (WebException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                        catch (TaskCanceledException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                    });

                    // The poll here only stops the wait. Whether the upload itself stops is up to
                    // the Auth call.
                    while (!(task.IsCompleted || task.IsFaulted || task.IsCanceled))
                    {
                        await Task.Delay(1000);
                        if (cts.IsCancellationRequested == false)
                        {
                            if (pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                    if (task.IsFaulted)
                    {
                        throw task.Exception.InnerException;
                    }
                }
                catch (WebException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                catch (TaskCanceledException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                }
                catch (Exception ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                finally
                {
                    if (succeed)
                    {
                        // A failed save turns succeed false after the fact, so the result dialog
                        // reports a failure.
                        succeed = TrySaveText(ref result);
                    }
                    MyFile.DeleteDirectory(TempDirName);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    await InvokeAsync(() =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });
                    await ShowResult(succeed, result);
                }
            });
        }

        /// <summary>
        /// Same flow as ConvertPdfToText. It differs only in the job it runs: Start, which
        /// reads the pages as images.
        /// </summary>
        public async void ConvertPdfImageToText()
        {
            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonWait);
            // The password and language are copied before the background work starts, so edits
            // made in the dialog during the run do not reach Start.
            string pass = pdfPassword;
            string language = sourceLang;
            string sourceFilePath = selectedSoundFile;
            string temp = Path.Combine(TempDirName, "sample.pdf");
            string destFilePath = Path.Combine(selectedTextFile.Trim(), "");
            string result = "";
            Task task = null;
            bool succeed = true;

            cts = new CancellationTokenSource();
            token = cts.Token;

            await ShowPleaseWaitDialog(POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertImage), () =>
            {
                pleaseWaitDialog.Canceled = true;
            });
            File.Copy(sourceFilePath, temp);

            _ = Task.Run(async () =>
            {
                await Task.Delay(1);
                try
                {
                    task = Task.Run(async () =>
                    {
                        try
                        {
                            // Start is awaited inside the unwrapped Task.Run, so the poll below
                            // sees the task as done only after Start has finished.
                            result = await Start(pass, language, temp);
                        }
                        catch (WebException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                        catch (TaskCanceledException ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await Task.Delay(1);
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                    });

                    while (!(task.IsCompleted || task.IsFaulted || task.IsCanceled))
                    {
                        await Task.Delay(1000);
                        if (cts.IsCancellationRequested == false)
                        {
                            if (pleaseWaitDialog.Canceled)
                            {
                                cts.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                    if (task.IsFaulted)
                    {
                        throw task.Exception.InnerException;
                    }
                }
                catch (WebException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                catch (TaskCanceledException ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(POPCORN.Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                }
                catch (Exception ex)
                {
                    succeed = false;
                    Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    ShowCommonErrorDialog(ex.Message);
                }
                finally
                {
                    if (succeed)
                    {
                        // This is the same save step as the other non-audio conversions, with no
                        // dictionary or line-break pass.
                        succeed = TrySaveText(ref result);
                    }
                    MyFile.DeleteDirectory(TempDirName);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(1);
                        await pleaseWaitDialog.CloseAsync();
                    });
                    await InvokeAsync(() =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });
                    await ShowResult(succeed, result);
                }
            });
        }

        /// <summary>
        /// Nothing happens when the target file does not exist, for example after a failed or
        /// cancelled run.
        /// </summary>
        public void OpenFile()
        {
            if (File.Exists(selectedTextFile))
            {
                ProcessStart(selectedTextFile);
            }
        }

        /// <summary>
        /// Overwrites path with UTF-8 text, followed by a line break from WriteLine. Only
        /// exceptions from the write itself are caught and printed to the console. A failure to
        /// open the file reaches the caller, which ConvertToText's catch then reports.
        /// </summary>
        private void file_write(string text, string path)
        {
            StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8);

            try
            {
                writer.WriteLine(text);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Closing in finally flushes the buffered text and releases the file, even when
                // the write threw.
                writer.Close();
            }
        }

        /// <summary>
        /// Hides the modal before clearing root.NotOnSession and refreshing root, and only then
        /// calls closeAction.
        /// </summary>
        private async void Cancel()
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }

        /// <summary>
        /// The Confirm methods below all show their dialog through the WPF dispatcher and await the
        /// Task that Invoke returns, so the dialog's ShowAsync runs on the UI thread.
        /// </summary>
        public async void ConfirmSummarizeText()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmSummarizeDialog.ShowAsync();
            });
        }

        public async void ConfirmBulletPoints()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmBulletPointsDialog.ShowAsync();
            });
        }

        public async void ConfirmCreateQA()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmCreateQADialog.ShowAsync();
            });
        }

        public async void ConfirmMakeQuestion()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmMakeQuestionDialog.ShowAsync();
            });
        }

        public async void ConfirmTranslateText()
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await confirmTranslationDialog.ShowAsync();
            });
        }

        /// <summary>
        /// Like the other hand-off methods below, this hides the modal and resets root's session
        /// flag before passing the text on to the owner's action.
        /// </summary>
        public async void TranslateText(string text, string srcLang, string dstLang, string engine)
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            translateAction(text, srcLang, dstLang, engine);
        }

        /// <summary>
        /// The trimmed outputText is sent in "format" mode. Both counts are 0, and format and
        /// difficulty are null.
        /// </summary>
        public async void FormatText()
        {
            string text = outputText.Trim();
            string lang = sourceLang;

            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            // editorAction takes, in order: language, text, count, mode, second count, format and
            // difficulty. The methods below differ only in the mode string and in which of these
            // they fill.
            editorAction(lang, text, 0, "format", 0, null, null);
        }

        /// <summary>
        /// The caller's format string is used as the mode, with no count, format or difficulty.
        /// </summary>
        public async void MakeQAndA(string text, string format)
        {
            string lang = sourceLang;

            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            editorAction(lang, text, 0, format, 0, null, null);
        }

        /// <summary>
        /// count goes in the first count slot with mode "summarize". BulletPointText below does the
        /// same with "bullet_points".
        /// </summary>
        public async void SummarizeText(string text, int count)
        {
            string lang = sourceLang;

            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            editorAction(lang, text, count, "summarize", 0, null, null);
        }

        public async void BulletPointText(string text, int count)
        {
            string lang = sourceLang;

            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            editorAction(lang, text, count, "bullet_points", 0, null, null);
        }

        /// <summary>
        /// This is the only hand-off that fills every slot: both counts, the format and the
        /// difficulty, with mode "make_question".
        /// </summary>
        public async void MakeQuestion(string text, int count, int count2, string format, string difficulty)
        {
            string lang = sourceLang;

            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            editorAction(lang, text, count, "make_question", count2, format, difficulty);
        }
    }
}
