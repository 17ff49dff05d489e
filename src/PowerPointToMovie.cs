using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using POPCORN.Properties;

namespace POPCORN
{
    /// <summary>
    /// The conversion engine of the main screen. It reads the deck's notes through MyPowerPoint,
    /// narrates them with the voice, speed and pitch that the screen saved in Settings just before
    /// the run, and makes the video, captions, SCORM package or narrated deck the output type asks.
    /// A note is read in parts split at "|" (the caption divider); each part is one caption cue.
    /// </summary>
    public class PowerPointToMovie
    {
        /// <summary>What the run is doing now; read by the screen from another thread.</summary>
        public string progressString { get; set; }
        public string translationEngine = "";
        public bool isMovieOutput;
        /// <summary>The ".pptx" output: the (translated) deck itself, no narration.</summary>
        public bool translateOnly;
        /// <summary>Seconds the last run took.</summary>
        public int timeRequired;
        /// <summary>Length in seconds of the video made by the last run.</summary>
        public double totalDuration;
        public string outputFileName;
        /// <summary>The notes of every slide as plain text, for search.</summary>
        public string fullText = "";

        private readonly string inputPptxPath;
        private readonly string tmpTranslatedPptxPath;
        private readonly BackgroundWorker bgWorker;
        private readonly string vttAlign;
        private readonly string vttFileName;
        private readonly bool embedSubtitle;
        private readonly double subtitleSize;
        private readonly string outputFormat = Settings.Default.PowerPointToMovieOutputFormat ?? "";

        /// <summary>Everything from Settings; the paths are left unset.</summary>
        public PowerPointToMovie() : this(null, null, true, null, null, Settings.Default.VttAlign, "", Settings.Default.EmbedSubtitle, Settings.Default.SubtitleSize)
        {
            isMovieOutput = new[] { ".mp4", ".wmv", ".scorm.zip", "web" }.Contains(outputFormat);
        }

        public PowerPointToMovie(string inputPptxPath, string outputFileName, bool isMovieOutput, string tmpTranslatedPptxPath, BackgroundWorker bgWorker, string vttAlign, string vttFileName, bool embedSubtitle, double subtitleSize)
        {
            this.inputPptxPath = inputPptxPath;
            this.outputFileName = outputFileName;
            this.isMovieOutput = isMovieOutput;
            this.tmpTranslatedPptxPath = tmpTranslatedPptxPath;
            this.bgWorker = bgWorker;
            this.vttAlign = vttAlign;
            this.vttFileName = vttFileName;
            this.embedSubtitle = embedSubtitle;
            this.subtitleSize = subtitleSize;
            translateOnly = outputFormat == ".pptx";
            translationEngine = Settings.Default.ComboBoxTranslateEngineSelectedItem ?? "";
        }

        /// <summary>
        /// Makes the output named by Settings.PowerPointToMovieOutputFormat at outputFileName: the
        /// video (.mp4, or a .zip of the video and its .vtt when the name ends in .zip or forUpload
        /// is set), a .wmv, a .scorm.zip of sample.html, slide.mp4 and slide.vtt, or for ".pptx"
        /// the deck itself. The captions are burned in when embedSubtitle is set.
        /// </summary>
        public void Generate(CancellationToken token, bool forUpload = false)
        {
            var watch = Stopwatch.StartNew();
            token.ThrowIfCancellationRequested();
            if (translateOnly)
            {
                MyFile.Copy(inputPptxPath, outputFileName, true);
                return;
            }
            var work = WorkDir();
            var deck = OpenDeck(work);
            var size = FFMpeg.GetMovieInfo(Path.Combine(deck.TempDirName, "1.jpg"));
            // PowerPointToMovieSizePx is the video's width; the height keeps the slide's shape.
            int width = Settings.Default.PowerPointToMovieSizePx / 2 * 2;
            int height = (int)Math.Round(width * double.Parse(size["height"]) / double.Parse(size["width"]) / 2) * 2;
            int interval = Settings.Default.PowerPointToMovieInterval;

            var clips = new StringBuilder();
            var vtt = new StringBuilder("WEBVTT" + Environment.NewLine + Environment.NewLine);
            int cueNumber = 0;
            double offset = 0;
            var texts = new List<string>();
            for (int i = 1; i <= deck.Notes.Count; i++)
            {
                Progress(Resources.PPToVideoCreateVideo + " " + i + "/" + deck.Notes.Count, (i - 1) * 100 / deck.Notes.Count);
                var (mp3, cues, seconds) = Narrate(deck.Notes[i], work, i, token);
                texts.Add(string.Join(" ", cues.Select(c => c.Text)));
                // The interval is the pause after the narration; a slide is shown at least 1 s.
                double length = Math.Max(seconds + interval, 1);
                if (mp3 == null)
                {
                    mp3 = Path.Combine(work, $"silent{i:0000}.mp3");
                    Silence(mp3, length);
                }
                token.ThrowIfCancellationRequested();
                var clip = Path.Combine(work, $"clip{i:0000}.mp4");
                FFMpeg.ConvertFromPowerPoint(Path.Combine(deck.TempDirName, i + ".jpg"), mp3, clip, length.ToString(CultureInfo.InvariantCulture), width, height, Settings.Default.PowerPointToMovieFramerate);
                foreach (var cue in cues)
                {
                    vtt.Append(++cueNumber).Append(Environment.NewLine)
                        .Append(Time(offset + cue.Start)).Append(" --> ").Append(Time(offset + cue.End))
                        .Append(string.IsNullOrEmpty(vttAlign) ? "" : " align:" + vttAlign).Append(Environment.NewLine)
                        .Append(cue.Text).Append(Environment.NewLine).Append(Environment.NewLine);
                }
                offset += Seconds(clip);
                clips.Append("file '" + clip.Replace("\\", "\\\\") + "'" + Environment.NewLine);
            }
            fullText = string.Join(Environment.NewLine, texts);
            token.ThrowIfCancellationRequested();
            Progress(Resources.CommonWait, 100);

            var movie = Path.Combine(work, "slide.mp4");
            var vttPath = Path.Combine(work, "slide.vtt");
            MyFile.WriteAllText(Path.Combine(work, "concat.txt"), clips.ToString());
            FFMpeg.Concat(Path.Combine(work, "concat.txt"), movie);
            MyFile.WriteAllText(vttPath, vtt.ToString());
            if (embedSubtitle)
            {
                var burned = Path.Combine(work, "subtitled.mp4");
                FFMpeg.CreateSubtitleEmbededMovie(movie, vttPath, subtitleSize, vttAlign, burned);
                MyFile.Move(burned, movie, true);
            }
            totalDuration = Seconds(movie);
            token.ThrowIfCancellationRequested();

            MyFile.DeleteFileOrDirectoryIfExists(outputFileName);
            if (outputFormat == ".wmv")
            {
                FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-y -i \"{movie}\" \"{outputFileName}\"");
            }
            else if (outputFormat == ".scorm.zip")
            {
                var track = Settings.Default.PowerPointToMovieCaption == 0 ? "<track src=\"slide.vtt\" kind=\"subtitles\" default>" : "";
                MyFile.WriteAllText(Path.Combine(work, "sample.html"), "<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>"
                    + WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(outputFileName)))
                    + "</title></head>\n<body>\n<video src=\"slide.mp4\" controls>" + track + "</video>\n</body>\n</html>\n");
                Zip(outputFileName, Path.Combine(work, "sample.html"), movie, vttPath);
            }
            else if (forUpload || outputFileName.EndsWith(".zip"))
            {
                // The video and its captions keep the captions' file name, which is the name the
                // upload looks for.
                var name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(vttFileName) ? Path.GetFileNameWithoutExtension(outputFileName) : vttFileName);
                MyFile.Move(movie, Path.Combine(work, name + ".mp4"), true);
                MyFile.Move(vttPath, Path.Combine(work, name + ".vtt"), true);
                Zip(outputFileName, Path.Combine(work, name + ".mp4"), Path.Combine(work, name + ".vtt"));
            }
            else
            {
                MyFile.Move(movie, outputFileName, true);
            }
            timeRequired = (int)watch.Elapsed.TotalSeconds;
            progressString = "";
        }

        /// <summary>
        /// Writes at outputFileName a copy of the deck with each slide's narration embedded. For
        /// HTML conversion it also leaves slide1.jpg and slide1.png in Global.PowerPointTempPath,
        /// and with FormPPtoMovieAutoSlideChecked each narrated slide advances after its narration.
        /// </summary>
        public void EmbedSpeech(CancellationToken token, bool forHtml)
        {
            var watch = Stopwatch.StartNew();
            var work = WorkDir();
            var deck = OpenDeck(work);
            // A PowerPoint that was already running is left running.
            bool ownppt = Process.GetProcessesByName("POWERPNT").Length == 0;
            Application app = new ApplicationClass();
            Presentation pptpre = app.Presentations.Open(deck.PowerPointFileName, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
            try
            {
                var texts = new List<string>();
                for (int i = 1; i <= deck.Notes.Count; i++)
                {
                    Progress(Resources.PPToVideoCreateVideo + " " + i + "/" + deck.Notes.Count, (i - 1) * 100 / deck.Notes.Count);
                    var (mp3, cues, seconds) = Narrate(deck.Notes[i], work, i, token);
                    texts.Add(string.Join(" ", cues.Select(c => c.Text)));
                    if (mp3 != null)
                    {
                        pptpre.Slides[i].Shapes.AddMediaObject2(mp3, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0, 1, 1);
                        // "Advance the slides automatically": the slide moves on when its narration ends.
                        if (forHtml && Settings.Default.FormPPtoMovieAutoSlideChecked)
                        {
                            pptpre.Slides[i].SlideShowTransition.AdvanceOnTime = MsoTriState.msoTrue;
                            pptpre.Slides[i].SlideShowTransition.AdvanceTime = (float)seconds;
                        }
                    }
                }
                fullText = string.Join(Environment.NewLine, texts);
                if (forHtml)
                {
                    MyFile.Copy(Path.Combine(deck.TempDirName, "1.jpg"), Path.Combine(Global.PowerPointTempPath, "slide1.jpg"), true);
                    pptpre.Slides[1].Export(Path.Combine(Global.PowerPointTempPath, "slide1.png"), "png", (int)pptpre.PageSetup.SlideWidth, (int)pptpre.PageSetup.SlideHeight);
                }
                token.ThrowIfCancellationRequested();
                MyFile.DeleteFileOrDirectoryIfExists(outputFileName);
                pptpre.SaveAs(outputFileName, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoFalse);
            }
            finally
            {
                pptpre.Close();
                if (ownppt) { app.Quit(); }
            }
            timeRequired = (int)watch.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Makes one part of a note ready to be read: text with markup (e.g. a break, or the voice
        /// tags v2-v8) is wrapped in a speak element, with bare ampersands escaped; plain text is
        /// only trimmed. The voice, speed, pitch and dictionary choice travel in the request's own
        /// fields, so they do not change the text.
        /// </summary>
        public static string FixSSML(string text, string voice, string speedR, string pitchR, bool useVoiceDictionary)
        {
            text = (text ?? "").Trim();
            if (!Regex.IsMatch(text, @"</?[A-Za-z]"))
            {
                return text;
            }
            text = Regex.Replace(text, @"&(?![A-Za-z]+;|#\d+;|#x[0-9A-Fa-f]+;)", "&amp;");
            return text.StartsWith("<speak") ? text : "<speak>" + text + "</speak>";
        }

        /// <summary>
        /// Throws when the markup is not well formed (XmlException), names a voice tag other than
        /// v2-v8, or puts a voice tag anywhere but directly under speak (so voices never nest).
        /// </summary>
        public static void ValidMultiVoice(string ssml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(ssml);
            foreach (XmlElement e in doc.GetElementsByTagName("*"))
            {
                if (!Regex.IsMatch(e.Name, @"^v\d+$"))
                {
                    continue;
                }
                if (!Regex.IsMatch(e.Name, "^v[2-8]$"))
                {
                    throw new Exception(Resources.TestInvalidTagError);
                }
                if (e.ParentNode != doc.DocumentElement)
                {
                    throw new Exception(HttpUtility.HtmlEncode(Resources.TestTagOrder));
                }
            }
        }

        /// <summary>Throws when voice slot vN has no voice set, or one of another engine.</summary>
        public static void ThrowExceptionIfInvaridEngine(string engineName, string voiceType, string slotNumber)
        {
            if (string.IsNullOrEmpty(voiceType) || LangAndVoice.GetSpeechEngineName(voiceType) != engineName)
            {
                throw new Exception(Resources.TestVoiceTypeError + " (v" + slotNumber + ")");
            }
        }

        private void Progress(string text, int percent)
        {
            progressString = text;
            if (bgWorker != null && bgWorker.WorkerReportsProgress)
            {
                bgWorker.ReportProgress(percent, text);
            }
        }

        private static string WorkDir()
        {
            var dir = Global.GetPopcornTempFileName();
            MyFile.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Reads a working copy, so the user's deck is never saved by the run.</summary>
        private MyPowerPoint OpenDeck(string work)
        {
            var copy = Path.ChangeExtension(tmpTranslatedPptxPath ?? Path.Combine(work, "deck"), ".pptx");
            MyFile.Copy(inputPptxPath, copy, true);
            return new MyPowerPoint(copy);
        }

        /// <summary>
        /// Narrates each "|" part of a note that has something to say. Returns the slide's sound
        /// (null when silent), its caption cues in seconds from the slide's start, and its length.
        /// </summary>
        private (string Mp3, List<(double Start, double End, string Text)> Cues, double Seconds) Narrate(string note, string work, int slide, CancellationToken token)
        {
            var s = Settings.Default;
            var voice = s.PowerPointToMovieVoiceType;
            var cues = new List<(double Start, double End, string Text)>();
            var mp3s = new List<string>();
            double at = 0;
            var parts = note.Split('|');
            for (int k = 0; k < parts.Length; k++)
            {
                token.ThrowIfCancellationRequested();
                var text = FixSSML(parts[k], voice, s.PowerPointToMovieSpeedR.ToString(), s.PowerPointToMoviePitchR.ToString(), s.checkBoxUseVoiceDecorationsChecked);
                text = Regex.Replace(text, "<subtitle>.*?</subtitle>", "", RegexOptions.Singleline);
                if (WebUtility.HtmlDecode(Regex.Replace(text, "<.*?>", "")).Trim().Length == 0)
                {
                    continue;
                }
                if (text.StartsWith("<speak"))
                {
                    ValidMultiVoice(text);
                    for (int n = 2; n <= 8; n++)
                    {
                        if (text.Contains("<v" + n + ">")) ThrowExceptionIfInvaridEngine(LangAndVoice.GetSpeechEngineName(voice), (string)s["PowerPointToMovieVoiceType" + n], n.ToString());
                    }
                }
                var mp3 = Path.Combine(work, $"speech{slide:0000}_{k + 1:0000}.mp3");
                Auth.DownloadTextToSpeech(SpeechParams(text), mp3);
                var length = Seconds(mp3);
                var caption = Caption(parts[k]);
                if (caption.Length > 0)
                {
                    cues.Add((at, at + length, caption));
                }
                at += length;
                mp3s.Add(mp3);
            }
            if (mp3s.Count <= 1)
            {
                return (mp3s.FirstOrDefault(), cues, at);
            }
            var list = Path.Combine(work, $"speech{slide:0000}.txt");
            var joined = Path.Combine(work, $"speech{slide:0000}.mp3");
            MyFile.WriteAllText(list, string.Concat(mp3s.Select(m => "file '" + m.Replace("\\", "\\\\") + "'" + Environment.NewLine)));
            FFMpeg.ConcatMP3(list, joined);
            return (joined, cues, at);
        }

        /// <summary>The request the listening test sends, for the voice saved in Settings.</summary>
        private static Dictionary<string, string> SpeechParams(string text)
        {
            var s = Settings.Default;
            var voice = s.PowerPointToMovieVoiceType;
            bool speechCloud = LangAndVoice.IsSpeechCloud(voice);
            var languageCode = Regex.Match(voice, @"^[^\-]+-[^\-]+").Value;
            string speed = s.PowerPointToMovieSpeed.ToString(), pitch = s.PowerPointToMoviePitch.ToString(), name = voice;
            if (speechCloud)
            {
                // SpeechCloud takes the other voices inline and no phoneme tags.
                for (int n = 2; n <= 8; n++)
                {
                    var other = (string)s["PowerPointToMovieVoiceType" + n];
                    if (!string.IsNullOrEmpty(other))
                    {
                        text = text.Replace("<v" + n + ">", "<voice name=\"" + other.Split('-')[2].Replace("DNN", "") + "\">").Replace("</v" + n + ">", "</voice>");
                    }
                }
                text = Regex.Replace(text, "</?phoneme[^<>]*>", "");
                speed = s.PowerPointToMovieSpeedR.ToString();
                pitch = s.PowerPointToMoviePitchR.ToString();
                name = voice.Split('-')[2].Replace("DNN", "-DNN");
                if (languageCode.StartsWith("ja")) { languageCode = "ja_jp"; }
            }
            var param = new Dictionary<string, string>
            {
                { "text", new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim() },
                { "use_ssml", text.StartsWith("<speak") ? "1" : "0" },
                { "language_code", languageCode },
                { "speed", speed },
                { "pitch", pitch },
                { "engine", LangAndVoice.GetSpeechEngineName(voice) },
                { "name", name },
                { "ssml_gender", "NEUTRAL" },
                { "use_conversion", s.checkBoxUseVoiceDecorationsChecked ? "1" : "0" },
            };
            for (int n = 2; n <= 8 && !speechCloud; n++)
            {
                var other = (string)s["PowerPointToMovieVoiceType" + n];
                if (!string.IsNullOrEmpty(other)) { param["v" + n] = other; }
            }
            return param;
        }

        /// <summary>The caption of a note part: its subtitle text if it has any, else its words.</summary>
        private static string Caption(string part)
        {
            var subtitles = Regex.Matches(part, "<subtitle>(.*?)</subtitle>", RegexOptions.Singleline);
            var text = subtitles.Count > 0 ? string.Join(" ", subtitles.Select(m => m.Groups[1].Value)) : part;
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<.*?>", ""));
            return Regex.Replace(text.Trim(), @"\s*\n\s*", "\n");
        }

        /// <summary>Silence in the sound format of the voice's engine, as the listening test makes it.</summary>
        private static void Silence(string path, double seconds)
        {
            var voice = Settings.Default.PowerPointToMovieVoiceType;
            if (LangAndVoice.IsAzure(voice)) { FFMpeg.MakeSilentMp3(path, seconds, 2, 48000); }
            else if (LangAndVoice.IsSpeechCloud(voice)) { FFMpeg.MakeSilentMp3(path, seconds, 1, 22050); }
            else { FFMpeg.MakeSilentMp3(path, seconds, 1, 24000); }
        }

        private static double Seconds(string path) => double.Parse(FFMpeg.GetDuration(path), CultureInfo.InvariantCulture);

        private static string Time(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff");

        private static void Zip(string zipPath, params string[] files)
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }
    }
}
