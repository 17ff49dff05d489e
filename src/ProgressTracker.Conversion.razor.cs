/*
 * Edits a slide note in the browser textarea "maintextarea" and turns a PowerPoint file into a
 * video, SCORM package or HTML archive. The editing methods read the selection offsets through JS
 * interop and splice tags or clipboard text into SelectedSlideNoteDest. They write the result back
 * as an undoable edit, then read the textarea value back so the field and the page agree. A
 * conversion starts in _ConvertButtonClicked, which picks the output path, creates the
 * cancellation source, shows the wait dialog and launches a background run; the video branch
 * stores a PowerPointToMovie in the shared field that _Convert and MakeScorm later read.
 * ConvertToHtml and Generate both poll their worker task on the calling thread, copy its
 * progressString into the page, and turn a dialog cancel or a task fault into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POPCORN.Properties;

namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {
        /// <summary>
        /// Shared conversion object: _ConvertButtonClicked or ConvertToHtml assigns a new instance
        /// for each run, _Convert passes it to Generate, and MakeScorm reads its outputFileName.
        /// </summary>
        private PowerPointToMovie powerPointToMovie;
        /// <summary>
        /// A new source is created for each run in _ConvertButtonClicked; the wait dialog's cancel
        /// callback and the polling loops cancel it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Copy of cts.Token taken right after cts is created; the worker calls in ConvertToHtml
        /// and Generate receive this field, so it has to be set before they run.
        /// </summary>
        private CancellationToken token;

        /// <summary>
        /// Status strings the HTML conversion service returns in resp.Status: ConvertToHtml expects
        /// "uploaded" after the first request, then polls until "finished", and throws on "error"
        /// or "aborted".
        /// </summary>
        private const string htmlStateUploaded = "uploaded";
        private const string htmlStateError = "error";
        private const string htmlStateAborted = "aborted";
        private const string htmlStateConverting = "converting";
        private const string htmlStateFinished = "finished";

        // Translateがオフの場合は　SelectedPowerPoint==SelectedPowerPointDest　になる。
        /// <summary>
        /// When ShouldTranslate is off, both get and set go to SelectedPowerPoint, so a write here
        /// replaces the source file. Changing ShouldTranslate changes which field is read; nothing
        /// is copied between them.
        /// </summary>
        private MyPowerPoint SelectedPowerPointDest
        {
            get
            {
                if (ShouldTranslate)
                {
                    return _SelectedPowerPointDest;
                }
                else
                {
                    return SelectedPowerPoint;
                }
            }
            set
            {
                if (ShouldTranslate)
                {
                    _SelectedPowerPointDest = value;
                }
                else
                {
                    SelectedPowerPoint = value;
                }
            }
        }

        public bool SaveButtonEnabled { get; set; }

        /// <summary>
        /// 翻訳ありの場合の方をあつかう変数。（翻訳がオフの場合は　SaveButtonEnabled　を使用する）
        /// </summary>
        public bool SaveButtonEnabledDest { get; set; }

        DialogFragment dialogBreak { get; set; }
        DialogFragment dialogEmphasis { get; set; }
        DialogFragment dialogProsodyRate { get; set; }
        DialogFragment dialogProsodyPitchPlus { get; set; }
        DialogFragment dialogProsodyPitchMinus { get; set; }
        DialogFragment dialogProsodyVolume { get; set; }
        DialogFragment dialogEmotion { get; set; }

        private async void Copy()
        {
            // Both offsets come from the page and are used as indices into SelectedSlideNoteDest,
            // so the field must match the textarea contents for Substring to succeed.
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");

            if (selectionStart == selectionEnd) // 選択部分ガない場合
            {
                return;
            }
            // Copies the selected span through the WPF clipboard; e.g. note "abcdef" with offsets
            // 2 and 4 copies "cd".
            Clipboard.SetData(DataFormats.Text, SelectedSlideNoteDest.Substring(selectionStart, selectionEnd - selectionStart));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd);
        }

        private async void Paste()
        {
            // Returns when the clipboard holds no text or only an empty string, so nothing is
            // inserted and no JS call is made.
            if (!Clipboard.ContainsData(DataFormats.Text) || string.IsNullOrEmpty(Clipboard.GetText()))
            {
                return;
            }

            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");

            // The clipboard text is inserted at selectionEnd and the selected span stays in place;
            // e.g. note "abc" with the caret at 1 and clipboard "XY" becomes "aXYbc".
            string s = Clipboard.GetText();

            // テキストエリア
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionEnd) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            // Selects from the old start to the end of the inserted text; in the example above,
            // offsets 1 to 3 cover "XY".
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            // Reads the edited textarea back so SelectedSlideNoteDest holds exactly what the page
            // shows, which the next Substring-based edit depends on.
            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            // This is an async void handler, so the re-render is requested explicitly once the
            // awaits are done.
            StateHasChanged();
        }

        /// <summary>
        /// textareaの内容をクリアする
        /// </summary>
        private async void Clear()
        {

            // undoable
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", "");
            StateHasChanged();
        }

        private async void Undo()
        {
            await JS.InvokeVoidAsync("Undo", "maintextarea");
            StateHasChanged();
        }

        /// <summary>
        /// 選択場所にbreakを挿入
        /// </summary>
        private async void InsertBreak()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");

            // Builds an SSML break with breakVal in milliseconds; with breakVal 300 the tag is
            // <break time="300ms"></break>, which is 28 characters long.
            string s = "<break time=\"" + breakVal + "ms\"></break>";
            // The tag goes in at selectionEnd, and any selected text is kept in front of it.
            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionEnd) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            // With no selection this selects the inserted tag: a caret at 5 in "Hello" gives a
            // selection from 5 to 33.
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            StateHasChanged();

            // Stores the chosen break length in the application resources under SSMLBreakMsec
            // before Settings.Default.Save() is called.
            Application.Current.Resources["SSMLBreakMsec"] = breakVal;
            Settings.Default.Save();
        }

        /// <summary>
        /// 選択テキストをP要素で囲む
        /// </summary>
        private async void InsertP()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");

            var selectedText = SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart));


            // Refuses a paragraph when CountOf finds more "<s>" than "</s>" in the text before the
            // selection, which means the cursor is inside an unclosed sentence; e.g. "<s>ab"
            // before the cursor gives 1 against 0.
            if (CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "<s>" }) > CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "</s>" }))
            {
                // The message template has two placeholders, and string.Replace is case-sensitive,
                // so "tag1" is filled with the enclosing tag's name and "Tag2" with the tag being
                // inserted.
                CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestSentence.ToLower()).Replace("Tag2", Properties.Resources.TestParagraph));
                return;
            }
            else if (CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "<p>" }) > CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "</p>" }))
            {
                // Same test for an unclosed "<p>", which stops one paragraph from being nested
                // inside another.
                CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestParagraph.ToLower()).Replace("Tag2", Properties.Resources.TestParagraph));
                return;
            }
            else if (SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Length > 0)
            {
                // A non-empty selection that already contains an opening or closing p tag is
                // refused, so a wrap cannot cross or enclose another paragraph boundary.
                if (SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Contains("</p>") || SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Contains("<p>"))
                {
                    CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestParagraph.ToLower()).Replace("Tag2", Properties.Resources.TestParagraph));
                    return;
                }
            }

            // Wraps the selection in place; with note "abcdef" and offsets 2 to 4 the text becomes
            // "ab<p>cd</p>ef". An empty selection inserts an empty "<p></p>" at the caret.
            var s = "<p>" +
                    selectedText +
                    "</p>";

            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionStart) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            StateHasChanged();
        }

        /// <summary>
        /// 選択テキストをS要素で囲む
        /// </summary>
        private async void InsertS()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");

            var selectedText = SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart));

            // Checks run in the same order as in InsertP: an unclosed sentence before the cursor,
            // then an unclosed paragraph, then sentence tags inside the selection. Any hit shows
            // the error and leaves the text unchanged; because of the second check, a sentence
            // cannot be added while the cursor is inside an open <p>.
            if (CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "<s>" }) > CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "</s>" }))
            {
                CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestSentence.ToLower()).Replace("Tag2", Properties.Resources.TestSentence));
                return;
            }
            else if (CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "<p>" }) > CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "</p>" }))
            {
                CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestParagraph.ToLower()).Replace("Tag2", Properties.Resources.TestSentence));
                return;
            }
            else if (SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Length > 0)
            {
                if (SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Contains("</s>") || SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart)).Contains("<s>"))
                {
                    CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestSentence.ToLower()).Replace("Tag2", Properties.Resources.TestSentence));
                    return;
                }
            }

            // Wrapped result, e.g. "ab<s>cd</s>ef" for offsets 2 to 4 in "abcdef".
            var s = "<s>" +
                    selectedText +
                    "</s>";

            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionStart) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            StateHasChanged();
        }

        /// <summary>
        /// 選択テキストをemphasis要素で囲む
        /// </summary>
        private async void InsertEmphasis()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            var selectedText = SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart));

            // No nesting checks are made for emphasis; the level attribute is taken from
            // emphasisVal as it stands, e.g. "strong" gives <emphasis
            // level="strong">cd</emphasis>.
            var s = "<emphasis level=\"" + emphasisVal + "\">" +
                    selectedText +
                    "</emphasis>";


            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionStart) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            // The chosen level is stored under SSMLEmphasis in the application resources, as
            // InsertBreak does for the break length.
            Application.Current.Resources["SSMLEmphasis"] = emphasisVal;
            Settings.Default.Save();

            StateHasChanged();
        }

        /// <summary>
        /// 選択テキストをemotion要素で囲む
        /// </summary>
        private async void InsertEmotion()
        {
            int selectionStart = await JS.InvokeAsync<int>("GetSelectionStart", "maintextarea");
            int selectionEnd = await JS.InvokeAsync<int>("GetSelectionEnd", "maintextarea");
            var selectedText = SelectedSlideNoteDest.Substring(selectionStart, (selectionEnd - selectionStart));

            // The opening pattern leaves out the closing bracket, so tags that carry category and
            // level attributes are counted too; more openings than "</vtml_emotion>" closings
            // before the cursor means the cursor is inside an emotion element.
            if (CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "<vtml_emotion" }) > CountOf(SelectedSlideNoteDest.Substring(0, selectionStart), new[] { "</vtml_emotion>" }))
            {
                // The tag names are written as HTML entities in the message text.
                CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", "&lt;vtml_emotion&gt;").Replace("Tag2", "&lt;vtml_emotion&gt;"));
                return;
            }
            else if (selectedText.Length > 0)
            {
                // A selection that contains an opening or a closing emotion tag is refused, so
                // emotion elements never overlap.
                if (selectedText.Contains("</vtml_emotion>") || selectedText.Contains("<vtml_emotion"))
                {
                    CommonErrorDialog(Properties.Resources.TestSentenceParagraph.Replace("tag1", "&lt;vtml_emotion&gt;").Replace("Tag2", "&lt;vtml_emotion&gt;"));
                    return;
                }
            }

            // Both attributes come from the current emotionType and emotionLevel values, which are
            // also stored in the application resources below.
            var s = "<vtml_emotion category=\"" + emotionType + "\" level=\"" + emotionLevel + "\">" +
                   selectedText +
                   "</vtml_emotion>";


            await JS.InvokeVoidAsync("SetUndoableText", "maintextarea", SelectedSlideNoteDest.Substring(0, selectionStart) + s + SelectedSlideNoteDest.Substring(selectionEnd));
            await JS.InvokeVoidAsync("SetSelection", "maintextarea", selectionStart, selectionEnd + s.Length);

            var val = await JS.InvokeAsync<string>("GetValue", "maintextarea");
            SelectedSlideNoteDest = val;

            Application.Current.Resources["EmotionType"] = emotionType;
            Application.Current.Resources["EmotionLevel"] = emotionLevel;
            Settings.Default.Save();

            StateHasChanged();
        }


        /// <summary>
        /// PowerPointファイルから動画を生成するメソッド
        /// input_path:元となったPowerPointのファイルパス
        /// </summary>
        /// <param name="input_path"></param>
        /// <returns></returns>
        private async Task _ConvertButtonClicked(string input_path)
        {
            // 出力するファイルの形式ごとに条件分け
            string outputFileTypeStr;
            // Picks the save-dialog filter from outputFileType. For MP4 targets the result is a
            // bare .mp4 only when subtitles are added or embedded, otherwise a zip; e.g. ".mp4"
            // with both flags off gives "MP4(zip)|*.zip". An unknown type throws before any file
            // or dialog work.
            switch (outputFileType)
            {
                case ".mp4":
                    outputFileTypeStr = (AddVttNo || EmbedSubtitle) ? "MP4(mp4)|*.mp4" : "MP4(zip)|*.zip";
                    break;
                case ".wmv":
                    outputFileTypeStr = "WMV(wmv)|*.wmv";
                    break;
                case ".scorm.zip":
                    outputFileTypeStr = "SCORM1.2(zip)|*.zip";
                    break;
                case ".html.zip":
                    outputFileTypeStr = "HTML(zip)|*.zip";
                    break;
                case ".pptx":
                    outputFileTypeStr = "PPTX(pptx)|*.pptx";
                    break;
                case "web":
                    outputFileTypeStr = (AddVttNo || EmbedSubtitle) ? "MP4(mp4)|*.mp4" : "MP4(zip)|*.zip";
                    break;
                case "web_html":
                    outputFileTypeStr = "HTML(zip)|*.zip";
                    break;
                default:
                    throw new InvalidOperationException();
            }


            // ファイルダイアログ用
            var outputFileEx = outputFileType;
            // Extension appended to the suggested file name; ".mp4" with both subtitle flags off
            // gives ".mp4.zip", so "deck.pptx" is offered as "deck.mp4.zip".
            switch (outputFileEx)
            {
                case ".mp4":
                    outputFileEx = (AddVttNo || EmbedSubtitle) ? ".mp4" : ".mp4.zip";
                    break;
                case ".wmv":
                    outputFileEx = ".wmv";
                    break;
                case ".scorm.zip":
                    outputFileEx = ".scorm.zip";
                    break;
                case ".html.zip":
                    outputFileEx = ".html.zip";
                    break;
                case ".pptx":
                    outputFileEx = ".pptx";
                    break;
                case "web":
                    outputFileEx = AddVttNo ? ".mp4" : ".zip";
                    break;
                case "web_html":
                    outputFileEx = ".html.zip";
                    break;
                default:
                    throw new InvalidOperationException();
            }

            // WebはTempに1時待避
            if ((outputFileType == "web") || (outputFileType == "web_html"))
            {
                // Web targets write to the upload temp root instead of asking for a path, and the
                // root is cleared first so files from an earlier upload are removed.
                if (Directory.Exists((Global.GetUploadTempDirRoot())))
                {
                    Global.DeleteUploadTempDir();
                }
                if (outputFileType == "web_html")
                {
                    // The name comes from InitialSaveTranslatedFileName without its extension,
                    // e.g. "deck.pptx" gives "deck.zip" for HTML.
                    outputFileName = Path.Combine(Global.GetUploadTempDirRoot(), Path.GetFileNameWithoutExtension(InitialSaveTranslatedFileName) + ".zip");
                }
                else if (AddVttNo || EmbedSubtitle)
                {
                    // Video with subtitles added or embedded is a single .mp4; otherwise the
                    // output is a .zip.
                    outputFileName = Path.Combine(Global.GetUploadTempDirRoot(), Path.GetFileNameWithoutExtension(InitialSaveTranslatedFileName) + ".mp4");
                }
                else
                {
                    outputFileName = Path.Combine(Global.GetUploadTempDirRoot(), Path.GetFileNameWithoutExtension(InitialSaveTranslatedFileName) + ".zip");
                }
            }
            else // WEBじゃない場合はファイルダイアログを開いて出力先を指定する
            {
                // SaveFile receives the filter, the start folder and the suggested name.
                outputFileName = await SaveFile(outputFileTypeStr, InitialSaveDirName, Path.GetFileNameWithoutExtension(InitialSaveTranslatedFileName) + outputFileEx);
            }


            // An empty or null path ends the click before any conversion state is created, and
            // duplicatingBlocks is reset just as the cancel callbacks do.
            if (string.IsNullOrEmpty(outputFileName))
            {
                duplicatingBlocks = false;
                return;
            }

            // Settings are saved only once an output path exists, before the run starts.
            SaveRefSettingFromPPTEditor();    //設定値保存

            // A new source for each run means a cancel from an earlier run does not carry over;
            // token is the copy the worker calls receive.
            cts = new CancellationTokenSource();
            token = cts.Token;

            // Both HTML targets go to ConvertPowerPointToHTML when Auth allows HTML conversion or
            // the user is a debug user; without either flag, control falls through to the video
            // path below.
            if ((outputFileType == ".html.zip") || (outputFileType == "web_html"))
            {
                // HTML出力は動画出力と異なるフロー

                if (Auth.CanConvertToHtml || Auth.DebugUser)
                {
                    // Temporary result path for the HTML run, built from a fresh temp name and the
                    // extension of the chosen output.
                    var tmpOutputFileName = Global.GetPopcornTempFileName() + "." + System.IO.Path.GetExtension(outputFileName);
                    // The callback runs when the wait dialog is cancelled: it resets
                    // duplicatingBlocks, cancels cts and hides the dialogs.
                    await ShowPleaseWaitDialog(Properties.Resources.PPToVideoTranslatingFile, () =>
                    {
                        duplicatingBlocks = false;
                        cts.Cancel();
                        pleaseWaitDialog.HideDialogs();
                    });
                    // The run is started without awaiting it, so the click handler returns while
                    // the dialog stays open.
                    _ = Task.Run(async () =>
                    {
                        // The run ends in the completion step (move, usage, upload or completion dialog).
                        await ConvertPowerPointToHTML(input_path, tmpOutputFileName);
                    });

                    return;
                }
            }

            // Temp path handed to PowerPointToMovie for the translated presentation.
            string tmpTranslatedPowerpointOutputFileName = Global.GetPopcornTempFileName();

            // プログレスバー表示
            await ShowPleaseWaitDialog(Properties.Resources.PPToVideoTranslatingFile, () =>
             {
                 duplicatingBlocks = false;
                 cts.Cancel();
                 pleaseWaitDialog.HideDialogs();
             });

            // powerPointToMovie is built before the run, which ends in the completion step.
            powerPointToMovie = new PowerPointToMovie(input_path, outputFileName, IsMovieOutput, tmpTranslatedPowerpointOutputFileName, null, vttAlign, VttFileName, EmbedSubtitle && !AddVttNo, subtitleSize);
            // Like the HTML branch, this starts the run without awaiting it:
            // ConvertPowerPointToVideo runs on a pool thread and the handler returns at once.
            _ = Task.Run(() =>
            {
                ConvertPowerPointToVideo();
            });
        }

        private void _Convert(bool for_upload)
        {
            // HTML targets return at once without converting; ConvertToHtml handles them.
            if ((outputFileType == ".html.zip") || (outputFileType == "web_html"))
            {
                // _Convert() ではなく ConvertToHtml() で処理を行うべき
                return;
            }

            // The speed and pitch written to the log come from the R variants when IsSpeechCloud
            // is set, otherwise from Speed and Pitch.
            var Speed = _VoiceAndPitchRow.Speed;
            var Pitch = _VoiceAndPitchRow.Pitch;
            if (IsSpeechCloud)
            {
                Speed = _VoiceAndPitchRow.SpeedR;
                Pitch = _VoiceAndPitchRow.PitchR;
            }

            // Logs the voice arguments at info level as a JSON object of strings.
            Global.Log.Info("PPTVoice args" + JsonConvert.SerializeObject(new Dictionary<string, string>() {
                { "VoiceType", SelectedVoice},
                { "Speed", Speed.ToString() },
                { "Pitch", Pitch.ToString() },
                { "Caption", AddVtt.ToString() },
                { "Interval", SlideInterval.ToString() },

            }));

            try
            {
                // Uses the powerPointToMovie field, so it must already be set, as
                // _ConvertButtonClicked does before starting the video run.
                Generate(powerPointToMovie, for_upload);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// PowerPointデータに音声を埋め込み、HTML変換を依頼して結果をzipにまとめる
        /// </summary>
        public void ConvertToHtml(string input_path, string outputPath, bool for_upload, bool display_note)
        {
            // 任意のguid文字列
            var guid = Global.MakeGuid();

            // Each run uses three temp files: the translated presentation, the presentation with
            // embedded speech, and the zip downloaded from the service.
            string tmpTranslatedPowerpointOutputFileName = Global.GetPopcornTempFileName() + "translate.pptx";
            string tmpOutputFileName = Global.GetPopcornTempFileName() + "voice.pptx";
            string downloadPath = Global.GetPopcornTempFileName() + "download.zip";


            // Extraction folder under the temp dir; everything placed in it ends up in the final
            // zip.
            var tempDir = Global.GetPopcornTempDirName();
            var tmpPath = Path.Combine(tempDir, "extract");

            if (Directory.Exists(tmpPath))
            {
                // Editor上で操作した後に再度操作を行うとフォルダ直下が更新される前に参照してしまっているように見える。別のTempフォルダに処理内容を掃かせるようにする
                MyFile.DeleteDirectory(tmpPath);
            }

            // isMovieOutput is false, and the last two arguments turn subtitle embedding off with
            // size 0, because only the speech is needed here.
            bool isMovieOutput = false;
            powerPointToMovie = new PowerPointToMovie(input_path, tmpOutputFileName, isMovieOutput, tmpTranslatedPowerpointOutputFileName, null, vttAlign, VttFileName, false, 0);

            // 音声ファイルだけを生成して、アップロードするまで行う
            Task t = null;
            // Phase one: EmbedSpeech runs on a pool thread with the shared token while this thread
            // polls it below.
            t = Task.Run(() =>
            {
                powerPointToMovie.progressString = Properties.Resources.CommonWait;
                powerPointToMovie.EmbedSpeech(token, true);
            });

            // プログレスカウンターが動く間はループ
            while (!t.IsCompleted && !t.IsFaulted && !t.IsCanceled)//Task state is completed or faulted
            {
                // The dialog's cancel callback may already have cancelled the token; the throw
                // ends the wait either way.
                if (pleaseWaitDialog.Canceled)
                {
                    //処理が完了していない場合、中断指示を送ってタスクを終了させる
                    cts.Cancel();
                    throw new TaskCanceledException();
                }

                // Each pass copies the worker's progress text into the page state.
                progressString = powerPointToMovie.progressString;

                // Rethrows the worker's inner exception so callers see the real error instead of
                // an AggregateException.
                if (t.IsFaulted)    //Faulted:例外でスローされたとき
                {
                    Global.Log.Error(t.Exception);
                    throw t.Exception.InnerException;  //スローされた例外を再度スローするメソッド
                }

            }
            // The loop also ends when the task faults.
            if (t.IsFaulted) throw t.Exception.InnerException;

            string tmpString = "";

            // HTML変換・結果ダウンロードを行う
            t = null;
            // Phase two uploads the voiced presentation, then polls the service until it reports
            // the result ready.
            t = Task.Run(async () =>
            {
                powerPointToMovie.progressString = Resources.HtmlConvertWaiting;
                var apiReq = new MyApiRequest();
                // The guid from Global.MakeGuid identifies this job in every request, so each poll
                // asks about the same conversion. The first request sends tmpOutputFileName and
                // must get "uploaded" back; any other status throws with the response text.
                var resp = apiReq.RequestPPtoHtml(Path.GetFileName(SelectedPPTFilePath), guid, display_note, tmpOutputFileName, null);
                if (resp.Status != htmlStateUploaded)
                {
                    throw new Exception(Resources.UnknownError + ":" + resp);
                }

                tmpString = Resources.HtmlConvertUploaded;
                // The limit of 4,680,000 ms is used up at 15,000 ms per poll, which allows at most
                // 312 polls; the budget is reduced before each wait, including polls that end in a
                // WebException.
                var waitingLimit = 4680 * 1000;//4680 seconds, 78 min

                while (waitingLimit > 0)
                {
                    try
                    {
                        var waitingTime = 15000;//15 sec
                        waitingLimit -= waitingTime;

                        // A cancel during the wait throws from Task.Delay; the bare catch rethrows
                        // it, which leaves the task cancelled.
                        await Task.Delay(waitingTime, token);

                        // Later polls send no file and pass downloadPath, where the result zip is
                        // expected once the status is finished.
                        resp = apiReq.RequestPPtoHtml(Path.GetFileName(SelectedPPTFilePath.Trim()), guid, display_note, null, downloadPath);

                        if (resp.Status == htmlStateConverting)
                        {
                            if (tmpString != Resources.HtmlConvertConverting)
                            {
                                tmpString = Resources.HtmlConvertConverting;
                            }
                            else
                            {
                                tmpString = Resources.CommonWait;
                            }
                        }

                        // "finished" leaves the loop, while "error" and "aborted" throw, which
                        // ends the task as faulted.
                        if (resp.Status == htmlStateFinished)
                        {
                            break;
                        }
                        else if (resp.Status == htmlStateError)
                        {
                            tmpString = Resources.HtmlConvertError;
                            throw new Exception(Resources.HtmlConvertError + resp.Message);
                        }
                        else if (resp.Status == htmlStateAborted)
                        {
                            tmpString = Resources.HtmlConvertAborted;
                            throw new Exception(Resources.HtmlConvertAborted);
                        }
                    }
                    catch (WebException ex)
                    {
                        // Network failures are only logged, so the loop tries again after the next
                        // wait until the limit runs out.
                        Global.Log.Error(ex);
                    }
                    catch
                    {
                        // Every other exception, including the status errors above and a
                        // cancellation, leaves the task.
                        throw;
                    }
                }
                // The limit ran out before the service reported the conversion finished.
                if (resp.Status != htmlStateFinished) throw new TimeoutException();
            });

            // プログレスカウンターが動く間はループ
            while (!t.IsCompleted && !t.IsFaulted && !t.IsCanceled)//Task state is completed or faulted
            {
                // Same polling as in phase one: a dialog cancel cancels cts and throws here at
                // once, without waiting for the task.
                if (pleaseWaitDialog.Canceled)
                {
                    //処理が完了していない場合、中断指示を送ってタスクを終了させる
                    cts.Cancel();
                    throw new TaskCanceledException();
                }

                progressString = powerPointToMovie.progressString;

                if (t.IsFaulted)    //Faulted:例外でスローされたとき
                {
                    Global.Log.Error(t.Exception);
                    throw t.Exception.InnerException;  //スローされた例外を再度スローするメソッド
                }

            }
            // The loop also ends when the task faults, or is cancelled when the token stops a poll.
            if (t.IsFaulted) throw t.Exception.InnerException;
            if (t.IsCanceled) throw new TaskCanceledException();

            // 解凍
            var tmpDownloadedDir = System.IO.Path.Combine(tmpPath, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(outputFileName)));
            // The folder name drops two extensions from the outputFileName field, e.g.
            // "deck.html.zip" gives "deck"; the folder is created before the download is extracted
            // into it.
            MyFile.CreateDirectory(System.IO.Path.Combine(tmpPath, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(outputFileName))));

            // ダウンロードパスから .zip ファイルを解凍して指定のフォルダへ
            System.IO.Compression.ZipFile.ExtractToDirectory(downloadPath, System.IO.Path.Combine(tmpPath, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(outputFileName))));

            // outputDir first points at the extracted folder and later at the place where the
            // thumbnail goes.
            var outputDir = tmpDownloadedDir;
            // もし、index.htmlが見つからない場合は htmlフォルダの中身を直下へ移す
            if (!File.Exists(Path.Combine(outputDir, "index.html")))
            {
                // When the zip keeps its pages under an html folder, that folder is moved out to a
                // temp name, the extracted folder is deleted (Directory.Delete without recursion
                // requires it to be empty), and the html folder is moved back under the original
                // name, so index.html sits directly in outputDir.
                Directory.Move(Path.Combine(outputDir, "html"), Path.Combine(tmpPath, "temp"));
                Directory.Delete(outputDir);
                Directory.Move(Path.Combine(tmpPath, "temp"), outputDir);
            }

            if (for_upload)
            {
                // For uploads, the extract root also gets the presentation's full text in
                // search.txt and slide1.jpg from Global.PowerPointTempPath as thumb.jpg.
                MyFile.WriteAllText(Path.Combine(tmpPath, "search.txt"), powerPointToMovie.fullText);
                MyFile.Copy(Path.Combine(Global.PowerPointTempPath, "slide1.jpg"), Path.Combine(tmpPath, "thumb.jpg"), false);
            }

            // サムネイルファイルは get フォルダがあればその中へ、なければ直下へ配置する
            var hasDirectoryGet = false;

            // The PNG thumbnail goes into a get subfolder of the extracted output when one exists,
            // otherwise into the extract root.
            if (Directory.Exists(Path.Combine(outputDir, "get")))
            {
                outputDir = Path.Combine(outputDir, "get");
                hasDirectoryGet = true;
            }

            if (!hasDirectoryGet)
            {
                outputDir = tmpPath;
            }
            MyFile.Copy(Path.Combine(Global.PowerPointTempPath, "slide1.png"), Path.Combine(outputDir, "thumb.png"), true);

            // Zips the whole extract root, so search.txt and the root thumbnails sit next to the
            // extracted folder in the archive; ZipFile.CreateFromDirectory throws if outputPath
            // already exists.
            System.IO.Compression.ZipFile.CreateFromDirectory(tmpPath, outputPath);
        }

        // 動画出力
        public void Generate(PowerPointToMovie powerPointToMovie, bool for_upload)
        {
            // ループ内でのバラバラの渡し方を一本化
            bool uploadForViewer = for_upload;

            try
            {
                Task t = null;
                // Runs the conversion on a pool thread with the shared token; this thread only
                // watches it.
                t = Task.Run(() => powerPointToMovie.Generate(token));
                // プログレスカウンターが動く間はループ
                while (!t.IsCompleted && !t.IsFaulted && !t.IsCanceled)//Task state is completed or faulted
                {
                    // cts is cancelled once, the first time the dialog reports a cancel.
                    if (!cts.IsCancellationRequested && pleaseWaitDialog.Canceled)
                    {
                        //処理が完了していない場合、中断指示を送ってタスクを終了させる
                        cts.Cancel();
                    }

                    progressString = powerPointToMovie.progressString;

                    if (t.IsFaulted)    //Faulted:例外でスローされたとき
                    {
                        Global.Log.Error(t.Exception);
                        throw t.Exception.InnerException;   //スローされた例外を再度スローするメソッド
                    }

                    // After requesting the cancel, the wait ends at once with
                    // TaskCanceledException rather than waiting for the worker to stop.
                    if (pleaseWaitDialog.Canceled)
                    {
                        throw new TaskCanceledException();  //タスクの実行が完了する前にキャンセル要求
                    }
                }

                // Also covers a fault that happens between the last check and the loop exit.
                if (t.IsFaulted)
                {
                    throw t.Exception.InnerException;
                }

                // SCORM output is repackaged only after the movie run has completed.
                if (outputFileType == ".scorm.zip")
                {
                    MakeScorm();
                }

                // For uploads, only the wait dialog is closed here.
                if (uploadForViewer)
                {
                    //ダイアログ表示など画面を操作する処理はUIスレッドで行う必要がある
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        pleaseWaitDialog.HideDialogs();
                    });
                }
                else
                {
                    if (powerPointToMovie.isMovieOutput)
                    {
                        var message = "";
                        if (ShouldTranslate)
                        {
                            if (powerPointToMovie.translationEngine.ToLower().StartsWith("deepl"))
                            {
                                message = "<br>" + Properties.Resources.CommonDeepL;
                            }
                            else if (powerPointToMovie.translationEngine.ToLower() != "google")
                            {
                                message = "<br>" + Properties.Resources.CommonAI.Replace("Engine", powerPointToMovie.translationEngine);
                            }
                        }
                        //ダイアログ表示など画面を操作する処理はUIスレッドで行う必要がある
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            pleaseWaitDialog.HideDialogs();
                        });
                    }
                    else
                    {
                        var message = "";
                        if (ShouldTranslate)
                        {
                            if (powerPointToMovie.translationEngine.ToLower().StartsWith("deepl"))
                            {
                                message = "<br>" + Properties.Resources.CommonDeepL;
                            }
                            else if (powerPointToMovie.translationEngine.ToLower() != "google")
                            {
                                message = "<br>" + Properties.Resources.CommonAI.Replace("Engine", powerPointToMovie.translationEngine);
                            }
                        }
                        //ダイアログ表示など画面を操作する処理はUIスレッドで行う必要がある
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            pleaseWaitDialog.HideDialogs();
                        });
                    }
                }

            }
            catch (Exception e)
            {
                // なんか他の処理でExceptionが起きてTaskCanceledExceptionが出ているみたいなのでわかりやすく
                if (e.InnerException != null && e.InnerException is OperationCanceledException)
                {
                    // When the error wraps a cancellation, the inner OperationCanceledException is
                    // thrown instead, so callers can tell a cancel from a failure; anything else
                    // is rethrown unchanged.
                    throw e.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// HTMLを出力したデータをSCORM1.2形式のzipファイルに圧縮する
        /// </summary>
        /// <returns></returns>
        public bool MakeScorm()
        {
            // 予め生成しておいた一時ファイルフォルダを圧縮をかけるのでクリアしておく
            if (Directory.Exists(Global.ScormPrevPath))
            {
                // Clears the staging folder left by a previous run; a failed delete is logged and
                // ends the build.
                try
                {
                    MyFile.DeleteDirectory(Global.ScormPrevPath);
                }
                catch (Exception e)
                {
                    Global.Log.Error(e);
                    throw;
                }
            }

            string movieFileName = Path.GetFileNameWithoutExtension(outputFileName) + ".mp4";
            //出力するファイル
            var movieOutputPath = powerPointToMovie.outputFileName;

            // SCORM一時ファイルの出力
            var sampleIndex = Path.Combine(Global.ScormPrevPath, "page0001.html");

            // 字幕付きか
            if (AddVttNo == false)
            {
                movieFileName = "slide.mp4"; // 変更不可　字幕なしはPOPCORN側で固定らしい　通常字幕・字幕なしで分岐する場合は直す
                // SCORM一時ファイルの出力
                ZipFile.ExtractToDirectory(movieOutputPath, Global.ScormPrevPath);
                // The movie output is read as a zip archive and extracted into the staging folder,
                // and its sample.html is renamed to page0001.html, the href the manifest resource
                // points to.
                MyFile.Move(Path.Combine(Global.ScormPrevPath, "sample.html"), sampleIndex, false);
            }
            else
            {
                // SCORM一時ファイルの出力
                ZipFile.ExtractToDirectory(movieOutputPath, Global.ScormPrevPath);
                MyFile.Move(Path.Combine(Global.ScormPrevPath, "sample.html"), sampleIndex, false);
            }

            List<SlideJson> slideJsonList = new List<SlideJson>();
            slideJsonList.Add(new SlideJson
            {
                Subject = "",
                Body = "",
                FileName = movieFileName,
            });

            // manifestファイル編集
            var title = Path.GetFileNameWithoutExtension(outputFileName);

            // The manifest has a single item, It-0001, pointing at resource Rs-0001, with a
            // mastery score of 100.
            var items = "";
            var resources = "";
            // SCORM 1.2 runtime script: it walks up the parent windows to find the LMS API object,
            // records score 0 of 100 and status incomplete on load, and sets score 100 and
            // completed when the video ends. The doubled braces are literal braces in the
            // interpolated string.
            var script = $@"var API;
                for(win = window;win.API==null && win.parent!=null && win.parent!=win; win = win.parent);
                API = win.API;
                API.LMSInitialize('');
                API.LMSSetValue('cmi.core.score.raw', 0);
                API.LMSSetValue('cmi.core.score.max',100);
                API.LMSSetValue('cmi.core.score.min',0);
                API.LMSSetValue('cmi.core.lesson_status', 'incomplete');
                API.LMSFinish('');
                const video = document.querySelector('video');
                video.addEventListener('ended', function (event) {{
                    API.LMSInitialize('');
                    API.LMSSetValue('cmi.core.score.raw', 100);
                    API.LMSSetValue('cmi.core.lesson_status', 'completed');
                    API.LMSFinish('');
                }});";

            // The title is XML-escaped with SecurityElement.Escape, so a name such as "A&B" keeps
            // the manifest well-formed.
            items += "<item identifier=\"It-0001\" identifierref=\"Rs-0001\"><title>" + SecurityElement.Escape(title) + "</title><adlcp:masteryscore>100</adlcp:masteryscore></item>\n";
            resources += "<resource identifier=\"Rs-0001\" type =\"webcontent\" href=\"./page0001.html\" adlcp:scormtype=\"sco\" />\n";

            // ソースコード編集
            var code = File.ReadAllText(sampleIndex);

            // Trims the page and inserts the script before every "</body>" in it.
            code = code.Trim().Replace("</body>", $@"<script>
                        {script}
                    </script>
                </body>");

            MyFile.WriteAllText(sampleIndex, code);

            // A fresh GUID for each build, used as the organization identifier after the "A-"
            // prefix.
            string imsUid = Global.MakeGuid();

            string manifestCode = $@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<manifest
  version=""1.2""
  xmlns=""http://www.imsproject.org/xsd/imscp_rootv1p1p2""
  xmlns:adlcp=""http://www.adlnet.org/xsd/adlcp_rootv1p2""
  xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
  xsi:schemaLocation=""http://www.imsproject.org/xsd/imscp_rootv1p1p2 imscp_rootv1p1p2.xsd http://www.imsglobal.org/xsd/imsmd_rootv1p2p1 imsmd_rootv1p2p1.xsd http://www.adlnet.org/xsd/adlcp_rootv1p2 adlcp_rootv1p2.xsd"">
  <metadata>
    <schema>ADL SCORM</schema>
    <schemaversion>1.2</schemaversion>
  </metadata>
  <organizations>
    <organization identifier=""A-{imsUid}"">
      <title>{SecurityElement.Escape(title)}</title>
    <item identifier=""top"">
      {items}
    </item>
    </organization>
  </organizations>
  <resources>
    {resources}
  </resources>
</manifest>
";

            // imsmanifest.xml at the package root is where SCORM players look for the manifest.
            var manifestPath = Path.Combine(Global.ScormPrevPath, "imsmanifest.xml");
            MyFile.WriteAllText(manifestPath, manifestCode);

            // With AddVttNo set, slide.vtt is removed from the staging folder before zipping.
            if (AddVttNo)
            {
                MyFile.Delete(Path.Combine(Global.ScormPrevPath, "slide.vtt"));
            }

            // Zip圧縮
            MyFile.DeleteFileOrDirectoryIfExists(outputFileName);
            // Anything already at outputFileName is removed on the line above, because
            // ZipFile.CreateFromDirectory does not overwrite an existing file.
            ZipFile.CreateFromDirectory(Global.ScormPrevPath, outputFileName);

            // Every completed build returns true; failures surface as exceptions.
            return true;
        }

        /// <summary>
        /// Reports use of a function for the given file name through Auth; an exception is logged
        /// at info level and shows the cancelled dialog instead of propagating.
        /// </summary>
        private void SendFunctionUsage(string file_name)
        {
            try
            {
                Auth.SendFunctionUsage(file_name);
            }
            catch (Exception ex)
            {
                Global.Log.Info(ex);

                //Dialog表示
                ShowCanceledDialog();
            }
        }
    }
}
