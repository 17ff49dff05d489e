using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace POPCORN
{
    /// <summary>
    /// What the image and PDF jobs need from SpeechToTextDialog.ImageAndGlossaryBatch (ImageToText),
    /// .PdfText and .PdfImageText (Start), which stay out of the build: their cores, and the end
    /// they each had around them. The one wait dialog, cancel and clean-up of a job is
    /// ConvertImageToText / ConvertPdfImageToText (SpeechToTextDialog.Conversions).
    /// </summary>
    public partial class SpeechToTextDialog
    {
        /// <summary>
        /// Uploads the image for the given language, polls the background job until it leaves
        /// "running" and returns its text (from .ImageAndGlossaryBatch).
        /// </summary>
        private async Task<string> ImageToText(string language, string temp)
        {
            progressString = Properties.Resources.TranslateDocUploadFile;
            string pass = Auth.UploadImageFile(language, temp, "google/gemini-2.5-flash");
            // Stops before polling starts if cancel was requested during the
            // upload.
            token.ThrowIfCancellationRequested();
            progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage);

            BackGroundTextResponse bRes = Auth.GetBackProcessText(pass);
            // Polls every 30 s while the job reports "running". The delay takes no
            // token, so a cancel is noticed only when the current 30 s wait ends.
            while (bRes.status == "running")
            {
                await Task.Delay(30000);
                token.ThrowIfCancellationRequested();
                bRes = Auth.GetBackProcessText(pass);
            }

            // Any status other than "running" or "success" is a failure carrying
            // the server's ErrorMessage.
            if (bRes.status == "success")
            {
                return Auth.GetBackProcessTextResult(pass).result;
            }
            throw new Exception(bRes.ErrorMessage);
        }

        /// <summary>
        /// Uploads the PDF to be read as images, polls the job with its page count and returns
        /// its text (from .PdfImageText).
        /// </summary>
        public async Task<string> Start(string pass, string language, string temp)
        {
            progressString = Properties.Resources.TranslateDocUploadFile;
            string operationName = Auth.UploadPdfImageToText(pass, language, temp);

            token.ThrowIfCancellationRequested();

            // Fills the "Doing" placeholder with the name of the current step.
            progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage);
            UploadPdfImageResultResponse status = Auth.GetUploadPdfImageResult(operationName);
            while (status.Status == "running")
            {
                // Waits 30 seconds between status checks, so a cancel is
                // noticed only after the wait ends.
                await Task.Delay(30000);

                token.ThrowIfCancellationRequested();

                status = Auth.GetUploadPdfImageResult(operationName);

                // Adds the page count to the message, e.g. "3/10".
                progressString = Properties.Resources.CommonNowDoing.Replace("Doing", Properties.Resources.SpeechToTextConvertImage) + status.CurrentPage.ToString() + "/" + status.MaxPage.ToString();
            }

            if (status.Status == "success")
            {
                return status.Result;
            }
            throw new Exception(status.ErrorMessage);
        }

        /// <summary>
        /// Puts a line break after each sentence mark and writes the text to the chosen .txt, as
        /// .ImageAndGlossaryBatch, .PdfText and .PdfImageText each did when their job succeeded.
        /// Returns the text with the breaks.
        /// </summary>
        private string SaveText(string result)
        {
            if (!string.IsNullOrEmpty(result))
            {
                result = result.Replace("。", "。\r\n").Replace("?", "?\r\n").Replace("!", "!\r\n").Replace(".", ".\r\n");
            }

            if (!string.IsNullOrEmpty(selectedTextFile))
            {
                // When the target already exists, the text goes to a temp file first
                // and replaces the target afterwards. If file_write throws, the
                // existing file is left as it was.
                if (File.Exists(selectedTextFile))
                {
                    string tempTemp = Path.GetTempFileName();
                    file_write(result, tempTemp);

                    File.Delete(selectedTextFile);
                    File.Move(tempTemp, selectedTextFile);
                }
                else
                {
                    file_write(result, selectedTextFile);
                }
            }
            return result;
        }

        /// <summary>
        /// SaveText for a job's last step: a write that fails (locked file, full disk) is reported
        /// and gives false, so the job's cleanup after it still runs.
        /// </summary>
        private bool TrySaveText(ref string result)
        {
            try
            {
                result = SaveText(result);
                return true;
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                ShowCommonErrorDialog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The end of every job, after the wait dialog has closed (as .SoundToText,
        /// .ImageAndGlossaryBatch, .PdfText and .PdfImageText each had it): the text goes to the
        /// output box, the quota lines are read again and, on success, the completion dialog is
        /// shown.
        /// </summary>
        private Task ShowResult(bool succeed, string result)
        {
            return InvokeAsync(() =>
            {
                outputText = result;
                try
                {
                    // If refreshing appInfo fails, the error is shown only when the
                    // session has also been lost. Otherwise it is ignored.
                    appInfo = Auth.GetAppInfo();
                }
                catch (Exception ex)
                {
                    if (!Auth.HasActiveSession)
                    {
                        clearSessionAction();
                        ShowCommonErrorDialog(ex.Message);
                    }
                }

                if (succeed)
                {
                    okDialogProps = new OKDialogProps();
                    okDialogProps.IconClass = OKDialogProps.IconClassInfo;
                    okDialogProps.Title = Properties.Resources.SpeechToTextFinish;
                    okDialogProps.Body = Properties.Resources.SpeechToTextCompleteConversion;
                    StateHasChanged();
                    okDialog.Show();
                }
            });
        }
    }
}
