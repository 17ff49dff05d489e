/*
 * Turns an audio file into text through one of three services and returns the text to the caller.
 * The Azure Speech SDK path streams the WAV file through continuous recognition, its event
 * handlers sharing the result string, a running duration and a completion source. The two upload
 * paths send the file through Auth and fetch the text, polling a background job or awaiting a
 * download. Both upload paths can label speakers when diarization is on. Every path writes
 * progressString as it runs, and any exception is logged and rethrown after a session check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using BlazorStrap.Extensions.System;
using Google.Cloud.Speech.V1;
using Microsoft.AspNetCore.Components;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.WindowsAPICodePack.Shell;
using NAudio.Wave;
using Newtonsoft.Json;

namespace POPCORN;

public partial class SpeechToTextDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Picks one of three paths: Speech SDK continuous recognition when setPunctuation is set, an
    /// uploaded AI job when useAI is set, or otherwise upload and download. total is the length in
    /// seconds used as the progress denominator. Returns the text and lets errors through to
    /// ConvertToText, which holds the one wait dialog, cancel and clean-up of the job.
    /// </summary>
    async Task<string> ExecuteConversionAudio(string language, string temp, double total, bool enable_punctuation)
    {
        // Filled by whichever path runs and returned.
        string result = "";
        bool succeed=false;

        // Every path appends to result, so the caller receives whatever the chosen path built.
        try
        {
            if (setPunctuation)
            {
                // Index 0 is used as the subscription key, with newlines stripped, and index 1 as
                // the region.
                string[] credential = Auth.GetAzureSubscriptionKeyAndRegion();

                // Creates an instance of a speech config with specified subscription key and service region.
                var config = SpeechConfig.FromSubscription(credential[0].Replace("\n", ""), credential[1]);
                config.SpeechRecognitionLanguage = language;
                // The Simple format makes Result.Text carry only the display text, which is
                // appended to result unchanged.
                config.OutputFormat = OutputFormat.Simple;

                // Creates a speech recognizer using file as audio input.
                AudioConfig audioConfig = AudioConfig.FromWavFileInput(temp);
                var recognizer = new SpeechRecognizer(config, audioConfig);
                // Completed by cancellation, an error or the session stopping. The Try methods
                // turn any later completion into a no-op, so the first one to fire wins.
                var stopRecognition = new TaskCompletionSource<int>();

                // Captured by both the Recognizing and Recognized handlers. Only Recognized
                // changes it.
                var recognizedDuration = TimeSpan.Zero;

                // Subscribes to events.
                token.ThrowIfCancellationRequested();

                // The handlers below run on SDK callback threads and write the captured result,
                // recognizedDuration and progressString.
                recognizer.Recognizing += (s, e1) =>
                {
                    // A cancel seen here wakes the wait below. The throw comes later, from
                    // token.ThrowIfCancellationRequested after the recognizer has stopped.
                    if (token.IsCancellationRequested == true)
                    {
                        Global.Log.Info("Operation is canceled.");
                        stopRecognition.TrySetResult(0);
                        return;
                    }

                    // Interim results add to a copy of recognizedDuration, so partial hypotheses
                    // move the progress ahead without being counted twice. With 30 s recognized,
                    // a 5 s hypothesis and total 140, this shows 25.0%.
                    var progressDuration = recognizedDuration.Add(e1.Result.Duration);
                    // A total of 0 gives Infinity or NaN text rather than an exception.
                    double progress = progressDuration.TotalSeconds * 100 / total;
                    progressString = POPCORN.Properties.Resources.SpeechToTextConverting + progress.ToString("F1") + "%";
                };

                recognizer.Recognized += (s, e1) =>
                {
                    if (token.IsCancellationRequested == true)
                    {
                        Global.Log.Info("Operation is canceled.");
                        stopRecognition.TrySetResult(0);
                        return;
                    }

                    // Only RecognizedSpeech adds text. NoMatch is logged, and any other reason is
                    // ignored.
                    if (e1.Result.Reason == ResultReason.RecognizedSpeech)
                    {
                        // Segments are joined as returned, with no separator added.
                        result += e1.Result.Text;
                        // Only final results advance recognizedDuration, so it is the summed length
                        // of the recognized segments and the base for later interim progress.
                        recognizedDuration = recognizedDuration.Add(e1.Result.Duration);
                        double progress = recognizedDuration.TotalSeconds * 100 / total;
                        progressString = POPCORN.Properties.Resources.SpeechToTextConverting + progress.ToString("F1") + "%";
                        Global.Log.Info(progress.ToString("F1") + "% RECOGNIZED Text: " + e1.Result.Text);
                    }
                    else if (e1.Result.Reason == ResultReason.NoMatch)
                    {
                        Global.Log.Info("Speech could not be recognized.");
                    }
                };

                // An error completes the source with an exception. An end-of-stream cancel
                // completes it normally.
                recognizer.Canceled += (s, e1) =>
                {
                    Global.Log.Info($"CANCELED: {e1.Reason}");

                    if (e1.Reason == CancellationReason.Error)
                    {
                        Global.Log.Info("CANCELED - ErrorCode: " + e1.ErrorCode.ToString());
                        Global.Log.Info("CANCELED - ErrorDetails: " + e1.ErrorDetails);
                        
                        stopRecognition.TrySetException(new Exception(e1.ErrorDetails));
                    }

                    // After TrySetException this call has no effect, because the task is already
                    // complete.
                    stopRecognition.TrySetResult(0);
                };

                // Normally fires when the SDK reaches the end of the file, which ends the wait.
                recognizer.SessionStopped += (s, e1) =>
                {
                    Global.Log.Info("\n    Session stopped event.");
                    stopRecognition.TrySetResult(0);
                };

                // Starts continuous speech recognition.
                await recognizer.StartContinuousRecognitionAsync();

                // Waits for completion.
                // Use Task.WhenAny to keep the task rooted.
                await Task.WhenAny(stopRecognition.Task);

                // Stops recognition.
                await recognizer.StopContinuousRecognitionAsync();

                // Disposal runs before any error is thrown, so a Canceled error still releases the
                // recognizer on this path.
                recognizer.Dispose();

                // Rethrows the exception carrying the SDK's ErrorDetails, not the
                // AggregateException wrapper.
                if (stopRecognition.Task.IsFaulted) throw stopRecognition.Task.Exception.InnerException;
                // Raises OperationCanceledException if a handler ended the wait because of a user
                // cancel.
                token.ThrowIfCancellationRequested();
            }
            else
            {
                if (useAI)
                {
                    progressString = POPCORN.Properties.Resources.TranslateDocUploadFile;
                    // The returned id is used both to poll the job status and to fetch its result.
                    string uuid = Auth.UploadSoundFileForGemini(language, enableDiarization, temp, speakerCount, useDictionary);
                    token.ThrowIfCancellationRequested();

                    // Puts the conversion text into the resource template by replacing the word
                    // "Doing".
                    progressString = POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertVideo);

                    if (enableDiarization == true)
                    {
                        // Filled inside the background task and read only after the wait loop sees
                        // the task finish.
                        List<DiarizationSoundText> results = new List<DiarizationSoundText>();

                        // Polls every 10 seconds while the status is "running". Any other status
                        // ends the loop, and only "success" is treated as success.
                        var task = Task.Run(async () =>
                        {
                            BackGroundTextResponse resp = Auth.GetBackProcessText(uuid);

                            while (resp.status == "running")
                            {
                                await Task.Delay(10000);
                                token.ThrowIfCancellationRequested();
                                resp = Auth.GetBackProcessText(uuid);
                            }

                            if (resp.status == "success")
                            {
                                BackGroundTextResultResponse resultResp = Auth.GetBackProcessTextResult(uuid);
                                string json = resultResp.result;

                                // The result can come wrapped in a Markdown code fence. The 7
                                // characters of the opening fence and the 3 of the closing fence
                                // are cut off before parsing.
                                if (json.StartsWith("```json"))
                                    json = json.Substring(7, json.Length - 7);

                                if (json.EndsWith("```"))
                                    json = json.Substring(0, json.Length - 3);

                                // Each entry carries a speaker name and its text, kept in the
                                // order the service returned them.
                                var values = JsonConvert.DeserializeObject<List<DiarizationSoundText>>(json);
                                foreach (DiarizationSoundText res in values)
                                {
                                    Global.Log.Info(res.speaker);
                                    results.Add(res);
                                }
                            }
                            else
                            {
                                Global.Log.Info(resp.ErrorMessage);

                                string errorMessage = "";
                                // An empty message and a message containing "400" both map to the
                                // generic unhandled text. Any other message maps to the engine
                                // error text. The raw message always follows on a new line.
                                if (String.IsNullOrEmpty(resp.ErrorMessage) == true || resp.ErrorMessage == "")
                                {
                                    errorMessage = POPCORN.Properties.Resources.UnhandledException;
                                }
                                else if (resp.ErrorMessage.Contains("400"))
                                {
                                    errorMessage = POPCORN.Properties.Resources.UnhandledException;
                                }
                                else
                                {
                                    errorMessage = POPCORN.Properties.Resources.TranslateDocEngineError3 + POPCORN.Properties.Resources.UnhandledException2;
                                }
                                throw new Exception(errorMessage + Environment.NewLine + resp.ErrorMessage);
                            }
                        });
                        // Blocks the calling thread until the task ends in any state, so the
                        // result list is complete before it is read below.
                        while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                        {
                        }

                        // Unwraps the AggregateException so the caller sees the exception thrown
                        // inside the task.
                        if (task.IsFaulted) throw task.Exception.InnerException;
                        // Surfaces a cancel from the polling loop as the token's
                        // OperationCanceledException.
                        if (task.IsCanceled) token.ThrowIfCancellationRequested();

                        // Maps label numbers to the service's speaker names, so a returning
                        // speaker reuses its first number.
                        Dictionary<int, string> speakerDict = new Dictionary<int, string>();
                        // Starts empty, so the first entry opens a labelled line unless its
                        // speaker name is itself empty.
                        string tempSpeaker = "";
                        int speakerNo = 1;

                        // Worked example: for speakers A, A, B, A the output is "Speaker1: " with
                        // both A texts joined, a new line "Speaker2: " with the B text, then a new
                        // line "Speaker1: " with the last A text.
                        foreach (DiarizationSoundText res in results)
                        {
                            // Consecutive entries from the same speaker are joined onto the
                            // current line with no separator.
                            if (res.speaker == tempSpeaker)
                            {
                                result += res.text;
                            }
                            else
                            {
                                if (speakerDict.Values.Contains(res.speaker) == true)
                                {
                                    // Looks up the number already given to this speaker name.
                                    speakerNo = speakerDict.FirstOrDefault(v => v.Value == res.speaker).Key;
                                }
                                else
                                {
                                    // New speakers get one more than the highest number used so
                                    // far, so numbers follow the order of first appearance.
                                    if (speakerDict.Count == 0)
                                        speakerNo = 1;
                                    else
                                        speakerNo = speakerDict.Keys.Max() + 1;

                                    speakerDict.Add(speakerNo, res.speaker);
                                }

                                // The first labelled line gets no leading newline. Every later
                                // speaker change starts a new line.
                                if (String.IsNullOrEmpty(result) == true)
                                {
                                    result += "Speaker" + speakerNo.ToString() + ": " + res.text;
                                }
                                else
                                {
                                    result += Environment.NewLine + "Speaker" + speakerNo.ToString() + ": " + res.text;
                                }

                                tempSpeaker = res.speaker;
                            }
                        }
                    }
                    else
                    {
                        {
                            // Written inside the task and read only after the wait loop below has
                            // seen the task complete.
                            string res_text = "";

                            var task = Task.Run(async () =>
                            {
                                BackGroundTextResponse resp = Auth.GetBackProcessText(uuid);

                                while (resp.status == "running")
                                {
                                    await Task.Delay(10000);
                                    token.ThrowIfCancellationRequested();
                                    resp = Auth.GetBackProcessText(uuid);
                                }

                                if (resp.status == "success")
                                {
                                    BackGroundTextResultResponse resultResp = Auth.GetBackProcessTextResult(uuid);
                                    // This text is used as returned, with no code-fence stripping,
                                    // unlike the diarization branch.
                                    res_text = resultResp.result;
                                }
                                else
                                {
                                    Global.Log.Info(resp.ErrorMessage);

                                    string errorMessage = "";
                                    if (String.IsNullOrEmpty(resp.ErrorMessage) == true || resp.ErrorMessage == "")
                                    {
                                        errorMessage = POPCORN.Properties.Resources.UnhandledException;
                                    }
                                    else if (resp.ErrorMessage.Contains("400"))
                                    {
                                        errorMessage = POPCORN.Properties.Resources.UnhandledException;
                                    }
                                    else
                                    {
                                        errorMessage = POPCORN.Properties.Resources.TranslateDocEngineError3 + POPCORN.Properties.Resources.UnhandledException2;
                                    }
                                    throw new Exception(errorMessage + Environment.NewLine + resp.ErrorMessage);
                                }
                            });
                            while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                            {
                            }

                            if (task.IsFaulted) throw task.Exception.InnerException;
                            if (task.IsCanceled) token.ThrowIfCancellationRequested();

                            result += res_text;
                        }
                    }
                }
                else
                {
                    progressString = POPCORN.Properties.Resources.TranslateDocUploadFile;
                    // Unlike the AI upload, this upload also passes the enable_punctuation
                    // argument.
                    string guid = Auth.UploadSoundFile(language, enable_punctuation, enableDiarization, temp, speakerCount, useDictionary);
                    token.ThrowIfCancellationRequested();

                    progressString = POPCORN.Properties.Resources.CommonNowDoing.Replace("Doing", POPCORN.Properties.Resources.SpeechToTextConvertVideo);

                    if (enableDiarization == true)
                    {
                        // The download is awaited with the token, so it takes the place of the
                        // polling loop used by the AI path.
                        DownloadDiarizationSoundFileResponse downloadedResponse = await Auth.DownloadDiarizationSoundFile(guid, token);
                        // Starts at 0, so the first word opens a labelled line unless its tag is
                        // also 0.
                        int speakerTag = 0;

                        // Only the last element of results is read for the tagged words.
                        foreach (Result resultText in downloadedResponse.results.Last())
                        {
                            // A run of words with the same tag is joined with nothing added
                            // between words. A change of tag starts "SpeakerN: " on a new line,
                            // using the tag number as given.
                            if (resultText.speaker_tag == speakerTag)
                            {
                                result += resultText.word;
                            }
                            else if(String.IsNullOrEmpty(result) == true)
                            {
                                result += "Speaker" + resultText.speaker_tag.ToString() + ": " + resultText.word;
                            }
                            else
                            {
                                result += Environment.NewLine + "Speaker" + resultText.speaker_tag.ToString() + ": " + resultText.word;
                            }

                            speakerTag = resultText.speaker_tag;
                        }
                    }
                    else
                    {
                        var response = await Auth.DownloadSoundFile(guid, token);

                        // The returned strings are joined in order with no separator.
                        foreach (string res in response.results)
                        {
                            result += res;
                        }
                    }
                }
            }
            succeed = true;
        }
        catch (Exception ex)
        {
            // Logs the full exception, including its stack trace, before any session handling.
            Global.Log.Info(ex.ToString());

            // When Auth no longer reports an active session, clearSessionAction runs before the
            // exception is rethrown.
            if (Auth.HasActiveSession == false)
            {
                clearSessionAction.Invoke();
            }
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
        // The account refresh, outputText and the completion dialog that followed here are done
        // once for every job by ShowResult (SpeechToTextDialog.ImageTextAndResult).
        return result;
    }
}
