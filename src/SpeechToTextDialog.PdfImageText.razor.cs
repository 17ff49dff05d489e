/*
 * Runs a PDF image-to-text conversion behind a wait dialog. A background task uploads the file
 * through Auth, then polls the job every 30 seconds, updating progressString and storing the text
 * in result. The calling code loops until that task ends, and cancels cts if the user cancels the
 * dialog. Errors are logged, close the dialog and are shown. On success the text gets line breaks
 * and is written to selectedTextFile. Cleanup then deletes TempDirName, publishes outputText and
 * appInfo on the dispatcher, shows a finish dialog on success and passes result to OKButton.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNetCore.Components;

namespace POPCORN
{
    public partial class SpeechToTextDialog
    {
        /// <summary>
        /// pass, language and temp go unchanged to Auth.UploadPdfImageToText; a
        /// TaskCanceledException escaping the wait dialog is swallowed at the end, so a cancel
        /// reaches the caller as a normal return.
        /// </summary>
        public async Task Start(string pass, string language, string temp)
        {
            // Any catch below clears succeed; the finally block reads it to decide whether to
            // write the file and show the finish dialog.
            bool succeed = true;
            string result = null;
            Task task = null;

            try
            {
                _ = await pleaseWaitDialog.ShowDialogAsync<bool>(async () =>
                {
                    try
                    {
                        try
                        {
                            task = Task.Run(async () =>
                            {
                                progressString = Properties.Resources.TranslateDocUploadFile;
                                // The returned operation name identifies the job in every later
                                // status request.
                                string operationName = Auth.UploadPdfImageToText(pass, language, temp);

                                // Lets a cancellation made during the upload stop the task before
                                // polling starts.
                                token.ThrowIfCancellationRequested();

                                progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage);
                                UploadPdfImageResultResponse status = Auth.GetUploadPdfImageResult(operationName);
                                // Any status other than "running" ends the loop, and only
                                // "success" is treated as done; every other final status throws
                                // its ErrorMessage.
                                while (status.Status == "running")
                                {
                                    await Task.Delay(30000);

                                    token.ThrowIfCancellationRequested();

                                    status = Auth.GetUploadPdfImageResult(operationName);

                                    // With CurrentPage 3 and MaxPage 10 the progress text ends in
                                    // "3/10".
                                    progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage) + status.CurrentPage.ToString() + "/" + status.MaxPage.ToString();
                                }

                                if (status.Status == "success")
                                {
                                    result = status.Result;
                                    appInfo = Auth.GetAppInfo();
                                }
                                else
                                {
                                    result = null;
                                    throw new Exception(status.ErrorMessage);
                                }
                            });

                            // Each pass checks the wait dialog; once it is cancelled and cts is
                            // not yet cancelled, cts is cancelled and a TaskCanceledException goes
                            // to the matching catch below.
                            while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                            {
                                if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                                {
                                    cts.Cancel();
                                    throw new TaskCanceledException();
                                }
                            }

                            // Rethrowing the inner exception lets the typed catches see the
                            // WebException or other error raised inside Task.Run rather than an
                            // AggregateException.
                            if (task.IsFaulted)
                                throw task.Exception.InnerException;
                        }
                        catch (WebException ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            // Invoke returns the Task of the async lambda, so the dialog is closed
                            // on the dispatcher before the error dialog is shown.
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await pleaseWaitDialog.CloseAsync();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                        catch (TaskCanceledException ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await pleaseWaitDialog.CloseAsync();
                            });
                            // Shows the cancel message with the word "doing" removed.
                            ShowCommonErrorDialog(Properties.Resources.CommonCancelDoing.Replace("doing", ""));
                        }
                        catch (Exception ex)
                        {
                            succeed = false;
                            Global.Log.Error(ex);
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                await pleaseWaitDialog.CloseAsync();
                                // A failure that ended the session also clears the local session
                                // state.
                                if (!Auth.HasActiveSession)
                                    clearSessionAction();
                            });
                            ShowCommonErrorDialog(ex.Message);
                        }
                    }
                    finally
                    {
                        if (succeed)
                        {
                            // Adds CRLF after each sentence mark; "Hi. OK!" becomes "Hi.\r\n
                            // OK!\r\n".
                            if (!String.IsNullOrEmpty(result))
                                result = result.Replace("。", "。\r\n")
                                               .Replace("?", "?\r\n")
                                               .Replace("!", "!\r\n")
                                               .Replace(".", ".\r\n");

                            // A write that fails is reported, and the cleanup below still runs.
                            try
                            {
                                // An empty selectedTextFile skips writing; the text still reaches
                                // outputText.
                                if (!String.IsNullOrEmpty(selectedTextFile))
                                {
                                    if (File.Exists(selectedTextFile))
                                    {
                                        // The text is written to a temporary file first and only
                                        // then swapped in by delete and move, so a failed write
                                        // leaves the existing file untouched.
                                        string tempFile = Path.GetTempFileName();
                                        file_write(result, tempFile);
                                        File.Delete(selectedTextFile);
                                        File.Move(tempFile, selectedTextFile);
                                    }
                                    else
                                        file_write(result, selectedTextFile);
                                }
                            }
                            catch (Exception ex)
                            {
                                succeed = false;
                                Global.Log.Error(ex);
                                ShowCommonErrorDialog(ex.Message);
                            }
                        }

                        // Runs after both success and failure.
                        MyFile.DeleteDirectory(TempDirName);

                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            // After a failed conversion result is null, so outputText is cleared.
                            outputText = result;

                            // A failure here is acted on only when the session is gone; otherwise
                            // the old appInfo stays.
                            try { appInfo = Auth.GetAppInfo(); }
                            catch (Exception ex)
                            {
                                // On authentication errors, log the user out.
                                if (!Auth.HasActiveSession)
                                {
                                    clearSessionAction();
                                    ShowCommonErrorDialog(ex.Message);
                                }
                            }

                            await pleaseWaitDialog.CloseAsync();

                            if (succeed)
                            {
                                okDialogProps = new OKDialogProps();
                                okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                                okDialogProps.Title  = Properties.Resources.SpeechToTextFinish;
                                okDialogProps.Body  = Properties.Resources.SpeechToTextCompleteConversion;
                                // StateHasChanged comes before Show so the dialog renders the new
                                // okDialogProps.
                                StateHasChanged();
                                okDialog.Show();
                            }
                        });

                        // OKButton receives result even after a failure, when it is null or
                        // unsaved text.
                        await InvokeAsync(() => OKButton(result));
                    }
                });
            }
            catch (TaskCanceledException) { }
        }
    }
}
