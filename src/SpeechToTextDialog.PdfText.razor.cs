/*
 * Runs a PDF-to-text conversion on a background task, lets the user cancel it through the
 * please-wait dialog, and then formats the text and saves it to a file if one is selected.
 * StartAsync reads password, selectedTextFile, cts and pleaseWaitDialog, and on success leaves its
 * results in outputText, appInfo and okDialog. Errors are logged and reported through
 * ShowCommonErrorDialog, and the temporary directory is removed in the finally block whatever the
 * outcome. UI work is routed through the WPF Dispatcher or Blazor's InvokeAsync, because most of
 * the method runs on thread-pool threads.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace POPCORN;

public partial class SpeechToTextDialog
{
    /// <summary>
    /// The result comes from Auth.UploadPdfToText, and succeed decides whether the text is
    /// formatted, saved and announced. Each failure path sets succeed to false before returning.
    /// </summary>
    private async Task StartAsync()
    {
        string pass = "";
        string language = "ja";
        string temp = "";

        bool succeed = true;
        string result = "";
        // The inner task checks this token, so a cancel triggered by the polling loop below is
        // seen once the upload call returns.
        token = cts.Token;

        System.Threading.Tasks.Task task;

        // A password made only of whitespace is sent as an empty string. Any other password is
        // passed as typed, untrimmed; for example, " ab " stays " ab ".
        if (password.Trim().Length == 0)
        {
            pass = "";
        }
        else
        {
            pass = password;
        }

        if (IsSelectTextFile && string.IsNullOrEmpty(selectedTextFile))
        {
            // テキストファイル出力する時だけ、出力先の指定が必須
            ShowCommonErrorDialog(Properties.Resources.TranslateDocNoOutputFile);
            succeed = false;
            return;
        }

        Language = "jp-ja";
        LanguageSell("ja-jp", ref language);

        //テンポラリーディレクトリの作成
        TempDirName = Directory_CreateTempDirectry();
        // The upload call receives this log path. It is removed along with TempDirName in the
        // finally block.
        temp = TempDirName + "/temp.log";

        pleaseWaitDialog.Percentage = 0;
        progressString = string.Format(Properties.Resources.CommonNowPreparingDoing, Properties.Resources.TranslateDocMerge);

        await Task.Run(async () =>
        {
            try
            {
                task = Task.Run(async () =>
                {
                    progressString = Properties.Resources.TranslateDocUploadFile;
                    result = Auth.UploadPdfToText(pass, temp);
                    token.ThrowIfCancellationRequested();
                    progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage);
                });
                // Polls the inner task until it ends. If the dialog reports Canceled, cts is
                // cancelled once and TaskCanceledException jumps to its catch block.
                while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                    {
                        cts.Cancel();
                        throw new TaskCanceledException();
                    }
                }
                if (task.IsFaulted)
                {
                    // Rethrowing the inner exception, rather than the AggregateException, lets a
                    // WebException reach its own catch block.
                    throw task.Exception.InnerException;
                }
            }
            catch (System.Net.WebException ex)
            {
                // Each catch sets succeed to false, so the finally block skips formatting and
                // saving but still deletes the temp directory and closes the dialog.
                succeed = false;
                Global.Log.Error(ex);

                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                });
                ShowCommonErrorDialog(ex.Message);
                return;
            }
            catch (TaskCanceledException ex)
            {
                succeed = false;
                Global.Log.Error(ex);

                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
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

                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                });

                ShowCommonErrorDialog(ex.Message);
                return;
            }
            finally
            {
                // Also runs after the return statements in the catch blocks.
                if (succeed == true)
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Adds a line break after each sentence-ending mark; for example, "a.b!c"
                        // becomes "a.\r\nb!\r\nc".
                        result = result.Replace("。", "。\r\n");
                        result = result.Replace("?", "?\r\n");
                        result = result.Replace("!", "!\r\n");
                        result = result.Replace(".", ".\r\n");
                    }

                    // The file is written whenever a path is set, even if IsSelectTextFile is
                    // false.
                    if (!string.IsNullOrEmpty(selectedTextFile))
                    {
                        // If writing the temp file throws, the existing output file is left
                        // untouched. A write that fails is reported, and the cleanup below
                        // still runs.
                        try
                        {
                            if (File.Exists(selectedTextFile))
                            {
                                string tmp = Path.GetTempFileName();
                                file_write(result, tmp);
                                // File.Move with two arguments does not overwrite, so the old file
                                // is deleted first.
                                File.Delete(selectedTextFile);
                                File.Move(tmp, selectedTextFile);
                            }
                            else
                            {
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
                }

                // Runs on success and on failure alike.
                MyFile.DeleteDirectory(TempDirName);

                await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                {
                    await pleaseWaitDialog.CloseAsync();
                    // If the call left Auth without an active session, clearSessionAction is
                    // invoked.
                    if (!Auth.HasActiveSession)
                    {
                        clearSessionAction.Invoke();
                    }
                });

                // StateHasChanged must run on the component's renderer context, not the
                // thread-pool thread running this block.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        });

        // By this point succeed may also be false because the output file could not be written.
        if (succeed == true)
        {
            progressString = Properties.Resources.CommonProcessCompleted;
        }

        await InvokeAsync(async () =>
        {
            // Assigned even on failure, when result may still be the initial "".
            outputText = result;

            try
            {
                // Refreshes appInfo after the conversion. A failure is shown only if the session
                // has ended, and is otherwise ignored.
                appInfo = Auth.GetAppInfo();
            }
            catch (Exception ex)
            {
                if (!Auth.HasActiveSession)
                {
                    clearSessionAction.Invoke();
                    ShowCommonErrorDialog(ex.Message);
                }
            }
            await pleaseWaitDialog.CloseAsync();

            if (succeed == true)
            {
                // Text that is empty or only whitespace gets the "nothing converted" message. Any
                // other text is logged and gets the normal completion message.
                if (string.IsNullOrEmpty(result.Trim()) || result.Trim() == "")
                {
                    okDialogProps = new OKDialogProps();
                    okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                    okDialogProps.Title = Properties.Resources.SpeechToTextFinish;
                    okDialogProps.Body = Properties.Resources.SpeechToTextCompleteConversionNull;
                    // Re-renders first so the dialog shows the new props when it opens.
                    StateHasChanged();
                    okDialog.Show();
                }
                else
                {
                    Global.Log.Info("RESULT:" + result);

                    okDialogProps = new OKDialogProps();
                    okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                    okDialogProps.Title = Properties.Resources.SpeechToTextFinish;
                    okDialogProps.Body = Properties.Resources.SpeechToTextCompleteConversion;
                    StateHasChanged();
                    okDialog.Show();
                }
            }
        });
    }
}
