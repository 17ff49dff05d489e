/*
 * Runs a listening test of the slide-note text. The text is split on '|' into rows, and each row
 * goes through PowerPointToMovie.FixSSML. SSML rows are checked and reshaped, then each row is
 * synthesised through Auth.DownloadTextToSpeech into its own mp3. The row files are joined in row
 * order with ffmpeg, two seconds of silence is added at each end, and the result is opened. All
 * rows share three pieces of state: error_message, the ordered mp3List and the concat-list text
 * mp3ConcatTxt. An error in most checks stops the loop, and any recorded error stops playback at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ProgressTracker : ComponentBase
    {
        /// <summary>
        /// Works out the target language from SelectedVoice and SelectedEngine through LangAndVoice
        /// on every read, with no caching.
        /// </summary>
        string? SelectedTargetLang
        {
            get
            {
                return LangAndVoice.GetTranslationTargetLang(SelectedVoice, SelectedEngine);
            }
        }
        /// <summary>
        /// Declared async void, so a caller cannot await it or observe when the test has finished.
        /// </summary>
        async void TestTextToSpeech()
        {
            // Collects error text across rows. If it is non-empty after the loop, only a notice is
            // shown and no audio is joined or played.
            string error_message = "";
            // Holds the segment files in playback order. mp3ConcatTxt mirrors it as lines of the
            // form file '<path>' for ffmpeg's concat list, but not every segment is added to both
            // (see the single-segment case below).
            List<string> mp3List = new List<string>();
            string mp3ConcatTxt = "";
            // Whitespace-only or missing input stops the method here, before any temporary file is
            // created.
            if (string.IsNullOrWhiteSpace(SelectedSlideNoteDest))
            {
                // Builds the message by replacing the word "file" in the resource text with the
                // lower-cased name of the text to read.
                CommonNoticeDialog(Properties.Resources.CommonEnterError.Replace("file", Properties.Resources.TestTextToRead.ToLower()));
                return;
            }
            // Only the whole string is trimmed, not each piece. For example, "Hello|World" gives
            // two rows that become test_0001.mp3 and test_0002.mp3.
            string[] rows = SelectedSlideNoteDest.Trim().Split('|');
            // This two-second silence is placed before and after the joined result at the end. The
            // second argument is a duration in seconds, as the break handling below shows, and the
            // other two arguments are chosen per engine.
            var silentMp3Path = Path.Combine(Global.GetPopcornTempDirName(), "silent.mp3");
            if (LangAndVoice.IsAzure(SelectedVoice))
            {
                FFMpeg.MakeSilentMp3(silentMp3Path, 2, 2, 48000);
            }
            else if (LangAndVoice.IsSpeechCloud(SelectedVoice))
            {
                FFMpeg.MakeSilentMp3(silentMp3Path, 2, 1, 22050);
            }
            else
            {
                FFMpeg.MakeSilentMp3(silentMp3Path, 2, 1, 24000);
            }
            // Every error branch inside the loop ends with break, except the outer download catch.
            // So the first failing row normally stops all later rows from being processed.
            for (int i = 0; i < Enumerable.Count(rows); i++)
            {
                var targetStr = rows[i];
                var voice = this.SelectedVoice;
                // The R variants of speed and pitch are passed to FixSSML. The null-forgiving
                // operator assumes _VoiceAndPitchRow has already been set.
                var speedR = this._VoiceAndPitchRow!.SpeedR.ToString();
                var pitchR = this._VoiceAndPitchRow!.PitchR.ToString();
                var text = PowerPointToMovie.FixSSML(targetStr, voice, speedR, pitchR, UseVoiceDictionary);
                // The limit is counted in UTF-8 bytes, not characters. A CJK character usually
                // takes three bytes, so about 1,667 such characters already exceed 5000.
                if (Encoding.UTF8.GetByteCount(text) > 5000)
                {
                    // A single row gets the bare message. With several rows, the message gets the
                    // row position appended, e.g. "… 2/3" for the second of three.
                    if(Enumerable.Count(rows) == 1)
                    {
                        error_message = Properties.Resources.TestByteLimit;
                        break;
                    }
                    error_message = error_message + Properties.Resources.TestByteLimit + " " + (i + 1) + "/" + Enumerable.Count(rows);
                    break;
                }
                this._VoiceAndPitchRow!.MyStateHasChanged();
                // hasSubtitle means the row has speakable text. addSec sums the break durations,
                // which are only used when the row has no speakable text.
                bool hasSubtitle = false;
                double addSec = 0;

                // The engine name is used both by the multi-voice checks below and as the "engine"
                // request parameter.
                string engineName = LangAndVoice.GetSpeechEngineName(this.SelectedVoice);
                // Text starting with <speak is parsed and checked as XML. Anything else is treated
                // as plain text in the else branch.
                if (text.StartsWith("<speak"))
                {
                    try
                    {
                        // ValidMultiVoice runs before parsing. Parse errors surface as
                        // XmlException and are reported with a snippet of the text by the first
                        // catch below.
                        PowerPointToMovie.ValidMultiVoice(text);
                        var xDocument = new XmlDocument();
                        xDocument.LoadXml(text);
                        var root = xDocument.DocumentElement;
                        // Emptying subtitle elements keeps their text out of root.InnerText, so
                        // subtitle-only content does not count as speech.
                        foreach (System.Xml.XmlNode subtitle in root.GetElementsByTagName("subtitle"))
                        {
                            subtitle.RemoveAll();
                        }
                        // The regex matches only a bare "<s>" or "<p>" inside a sentence, with no
                        // attributes. The message is built by filling the tag1/Tag2 placeholders
                        // of one resource string.
                        foreach (System.Xml.XmlNode s in root.GetElementsByTagName("s"))
                        {
                            if (Regex.IsMatch(s.InnerXml, "<s>"))
                            {
                                throw new Exception(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestSentence.ToLower()).Replace("Tag2", Properties.Resources.TestSentence));
                            }
                            if (Regex.IsMatch(s.InnerXml, "<p>"))
                            {
                                throw new Exception(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestSentence.ToLower()).Replace("Tag2", Properties.Resources.TestParagraph));
                            }
                        }
                        foreach (System.Xml.XmlNode p in root.GetElementsByTagName("p"))
                        {
                            if (Regex.IsMatch(p.InnerXml, "<p>"))
                            {
                                throw new Exception(Properties.Resources.TestSentenceParagraph.Replace("tag1", Properties.Resources.TestParagraph.ToLower()).Replace("Tag2", Properties.Resources.TestParagraph));
                            }
                        }
                        // Nested vtml_emotion is rejected. The tag names are HTML-escaped in the
                        // message so they show as text.
                        foreach (System.Xml.XmlNode vtml_emotion in root.GetElementsByTagName("vtml_emotion"))
                        {
                            if (Regex.IsMatch(vtml_emotion.InnerXml, "<vtml_emotion"))
                            {
                                throw new Exception(Properties.Resources.TestSentenceParagraph.Replace("tag1", "&lt;vtml_emotion&gt;").Replace("Tag2", "&lt;vtml_emotion&gt;"));
                            }
                        }
                        // Sums every break time attribute in seconds. "500ms" adds 0.5 and "2s"
                        // adds 2. The "ms" test comes first so that "ms" is never read as seconds.
                        // A value that is not a number makes double.Parse throw, and the generic
                        // catch below reports it.
                        foreach (System.Xml.XmlNode breakNode in root.GetElementsByTagName("break"))
                        {
                            foreach (System.Xml.XmlAttribute attribute in breakNode.Attributes)
                            {
                                if (attribute.Name == "time")
                                {
                                    if (attribute.Value.Contains("ms"))
                                    {
                                        double time = double.Parse(attribute.Value.Replace("ms", "")) / 1000;
                                        addSec += time;
                                    }
                                    else
                                    {
                                        double time = double.Parse(attribute.Value.Replace("s", ""));
                                        addSec += time;
                                    }
                                }
                            }
                        }
                        // Whitespace-only text left after removing subtitles counts as having no
                        // speech.
                        if (!string.IsNullOrEmpty(root.InnerText.Trim()))
                        {
                            hasSubtitle = true;
                        }
                        // Re-serialising from the DOM carries the subtitle removal into text. The
                        // regex then strips any subtitle element still written with separate
                        // opening and closing tags.
                        text = root.OuterXml;
                        text = Regex.Replace(text, "<subtitle>.*?</subtitle>", "");
                        if (hasSubtitle)
                        {
                            // For Google voices, a break placed directly after <speak …> is cut
                            // out and rendered as its own silent file placed before the row's
                            // audio. For example, <speak><break time="500ms"/>Hi</speak> yields
                            // silent_0001.mp3 of 0.5 s and the text <speak>Hi</speak>.
                            if (LangAndVoice.IsGoogle(this.SelectedVoice) && Regex.IsMatch(text, "<speak[^<>]*><break"))
                            {
                                var value = Regex.Matches(text, "<speak[^<>]*><break[^<>]*>");
                                if (Regex.IsMatch(text, "<speak[^<>]*><break[^<>]*>[^<>]*</break>"))
                                {
                                    // Prefers the form that has an explicit </break> close, so
                                    // that the whole element is replaced, not just its opening
                                    // tag.
                                    value = Regex.Matches(text, "<speak[^<>]*><break[^<>]*>[^<>]*</break>");
                                }
                                var matches = Regex.Replace(value[0].Value, "<speak[^<>]*>", "");
                                var speak = Regex.Matches(value[0].Value, "<speak[^<>]*>")[0].Value;
                                // Peels away the tag name, quotes, "ms", ">" and "/" to leave only
                                // the number. For example, time="500ms" becomes "500". A leftover
                                // "s" means the value was in seconds.
                                var breakStr = matches.Replace("<break time=", "").Replace("\"", "").Replace("ms", "").Replace(">", "").Replace("</break", "").Replace("/", "");
                                var silentMp3Path2 = Path.Combine(Global.GetPopcornTempDirName(), string.Format("silent_{0:0000}.mp3", i + 1));
                                if (breakStr.Contains("s"))
                                {
                                    var sec = double.Parse(breakStr.Replace("s", ""));
                                    // This leading-break silence uses fixed arguments (1, 24000)
                                    // because this branch only runs for Google voices.
                                    FFMpeg.MakeSilentMp3(silentMp3Path2, sec, 1, 24000);
                                }
                                else
                                {
                                    var sec = double.Parse(breakStr) / 1000;
                                    FFMpeg.MakeSilentMp3(silentMp3Path2, sec, 1, 24000);
                                }
                                mp3List.Add(silentMp3Path2);
                                // Backslashes are doubled for the concat list. This entry is added
                                // before the row's test file, so the silence plays first.
                                mp3ConcatTxt += "file '" + silentMp3Path2.Replace("\\", "\\\\") + "'" + Environment.NewLine;
                                // Puts back only the bare speak tag, removing the leading break
                                // from the text that is sent.
                                text = text.Replace(value[0].Value, speak);
                            }
                            // A voice tag v2–v8 (or <v>) found below a direct child of <speak> is
                            // rejected. The check is on the child's inner XML, so such tags must
                            // appear as direct children of the root.
                            foreach (System.Xml.XmlNode childNode in root.ChildNodes)
                            {
                                if (Regex.IsMatch(childNode.InnerXml, "<v[2345678>]+"))
                                {
                                    throw new Exception(HttpUtility.HtmlEncode(Properties.Resources.TestTagOrder));
                                }
                            }
                            // For each voice tag present, the voice type configured for that slot
                            // is checked against the selected engine. An incompatible type throws,
                            // and the generic catch reports it.
                            if (root.GetElementsByTagName("v2").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType2, "2");
                            if (root.GetElementsByTagName("v3").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType3, "3");
                            if (root.GetElementsByTagName("v4").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType4, "4");
                            if (root.GetElementsByTagName("v5").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType5, "5");
                            if (root.GetElementsByTagName("v6").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType6, "6");
                            if (root.GetElementsByTagName("v7").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType7, "7");
                            if (root.GetElementsByTagName("v8").Count > 0) PowerPointToMovie.ThrowExceptionIfInvaridEngine(engineName, Properties.Settings.Default.PowerPointToMovieVoiceType8, "8");

                        }

                    }
                    catch (XmlException e)
                    {
                        // Reports the parser message, then a snippet of the failing line: up to 10
                        // characters starting 5 before the error column. For example, at column 3
                        // the start is clamped to 0.
                        var message = Properties.Resources.CommonError + e.Message + Environment.NewLine;

                        Global.Log.Info(e.LineNumber.ToString());
                        // At this point text still holds the FixSSML output, because a failed
                        // LoadXml leaves it unchanged. The 1-based line number indexes the split
                        // lines.
                        var value = text.Split('\n', '\r', '\v')[e.LineNumber - 1];
                        int start = e.LinePosition - 5;
                        if (start < 0)
                        {
                            start = 0;
                        }
                        if (start + 10 < value.Length)
                        {
                            value = value.Substring(start, 10);
                        }
                        else
                        {
                            value = value.Substring(start);
                        }
                        message = message + Properties.Resources.CommonNextError + Environment.NewLine + value;
                        if (Enumerable.Count(rows) == 1)
                        {
                            error_message = message;
                            break;
                        }
                        error_message = error_message + message + " " + (i + 1) + "/" + Enumerable.Count(rows);
                        break;
                    }
                    catch (Exception e)
                    {
                        if (Enumerable.Count(rows) == 1)
                        {
                            error_message = e.Message;
                            break;
                        }
                        error_message = error_message + e.Message + " " + (i + 1) + "/" + Enumerable.Count(rows);
                        break;
                    }

                }
                else
                {
                    // In plain text, subtitle spans are removed, and any remaining character, even
                    // whitespace, counts as speech.
                    text = Regex.Replace(text, "<subtitle>.*?</subtitle>", "");
                    hasSubtitle = !string.IsNullOrEmpty(text);
                }
                // A row with no speech only adds silence equal to its summed breaks. For example,
                // <speak><break time="1s"/></speak> becomes a 1-second silent_NNNN.mp3. A row with
                // no speech and no breaks adds nothing.
                if (!hasSubtitle)
                {
                    if (addSec != 0)
                    {
                        var silentMp3Path2 = Path.Combine(Global.GetPopcornTempDirName(), string.Format("silent_{0:0000}.mp3", i + 1));
                        mp3List.Add(silentMp3Path2);
                        mp3ConcatTxt += "file '" + silentMp3Path2.Replace("\\", "\\\\") + "'" + Environment.NewLine;
                        if (LangAndVoice.IsAzure(SelectedVoice))
                        {
                            FFMpeg.MakeSilentMp3(silentMp3Path2, addSec, 2, 48000);
                        }
                        else if (LangAndVoice.IsSpeechCloud(SelectedVoice))
                        {
                            FFMpeg.MakeSilentMp3(silentMp3Path2, addSec, 1, 22050);
                        }
                        else
                        {
                            FFMpeg.MakeSilentMp3(silentMp3Path2, addSec, 1, 24000);
                        }
                    }

                }
            
                else
                {
                    // Takes the voice name up to its second hyphen, e.g. "en-US-X" gives "en-US".
                    var languageCode = Regex.Match(SelectedVoice, @"^[^\-]+-[^\-]+").Value;
                    string speed = "";
                    string pitch = "";
                    string name = SelectedVoice;
                    string commonLanguageCode = languageCode;
                    // For SpeechCloud, the v2–v8 tags are turned into voice elements and phoneme
                    // tags are dropped. Speed and pitch come from the R variants. The language
                    // code is rewritten for Japanese.
                    if (LangAndVoice.IsSpeechCloud(this.SelectedVoice))
                    {
                        List<string> voiceTypes = new List<string>();
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType2);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType3);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType4);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType5);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType6);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType7);
                        voiceTypes.Add(Properties.Settings.Default.PowerPointToMovieVoiceType8);
                        // Index n from 0 to 6 maps to tags v2 to v8. Unset slots leave their tags
                        // unchanged.
                        for (int n = 0; n <= 6; n++)
                        {
                            if (!string.IsNullOrEmpty(voiceTypes[n]))
                            {
                                // Uses the third hyphen-separated part of the configured voice
                                // type, with "DNN" removed, as the voice name.
                                var voiceName = voiceTypes[n].Split('-')[2].Replace("DNN","");
                                text = text.Replace("<v" + (n + 2) + ">" , "<voice name=\"" + voiceName + "\">").Replace("</v" + (n + 2) + ">" , "</voice>");
                            }
                        }
                        // Removes every opening phoneme tag and every closing one, keeping the
                        // inner text as plain text.
                        foreach (Match match in Regex.Matches(text, @"<phoneme.[^<>]*?>"))
                        {
                            text = text.Replace(match.Value, "");
                            text = text.Replace("</phoneme>" , "");
                        }

                        speed = (this._VoiceAndPitchRow!.SpeedR).ToString();
                        pitch = (this._VoiceAndPitchRow!.PitchR).ToString();
                        // For example, a third part "XDNN" becomes the name "X-DNN". Japanese
                        // codes are replaced by "ja_jp".
                        name = this.SelectedVoice.Split('-')[2].Replace("DNN", "-DNN");
                        if (commonLanguageCode.StartsWith("ja"))
                        {
                            commonLanguageCode = "ja_jp";
                        }
                    }
                    else
                    {
                        // Other engines drop the first vtml_emotion opening tag and every closing
                        // one.
                        var vtmlEmotion = Regex.Match(text, @"<vtml_emotion.*?>");
                        if (vtmlEmotion.Success)
                        {
                            text = text.Replace(vtmlEmotion.Value, "").Replace("</vtml_emotion>", "");
                        }
                        if (LangAndVoice.IsAzure(this.SelectedVoice))
                        {
                            // For Azure, yomigana phonemes are rewritten in sapi form. The
                            // hiragana in ph becomes katakana, "^" becomes "'" and "!" becomes
                            // "+", and the inner text is replaced by the reading without those
                            // marks. For example, ph="あ^い" becomes ph="ア'イ" with the content アイ.
                            foreach (Match match in Regex.Matches(text, @"<phoneme[^<>]*>[^<>]*</phoneme>"))
                            {
                                var phoneme = Regex.Match(match.Value, @"<phoneme[^<>]*>");
                                if (phoneme.Value.Contains("yomigana") || match.Value.Contains("sapi"))
                                {
                                    string repl = phoneme.Value.Replace("yomigana", "sapi");
                                    var ph = Regex.Match(phoneme.Value, "ph=\"[^\"]*\"");
                                    if (ph.Success)
                                    {
                                        var yomigana = ph.Value.Replace("ph=\"", "").Replace("\"", "");
                                        var yomiganaK = Microsoft.International.Converters.KanaConverter.HiraganaToKatakana(yomigana);
                                        yomiganaK = yomiganaK.Replace("^", "'").Replace("!", "+");
                                        var separator = yomiganaK.Replace("'", "").Replace("+", "");
                                        repl = repl.Replace(yomigana, yomiganaK) + separator + "</phoneme>";
                                    }
                                    text = text.Replace(match.Value, repl);
                                }
                            }
                        }
                        else
                        {
                            // For the remaining engines the conversion is reversed: "sapi" becomes
                            // "yomigana", "'" becomes "^" and "+" becomes "!". The element is
                            // rebuilt as the opening tag followed directly by </phoneme>, so the
                            // original inner text is dropped.
                            foreach (Match match in Regex.Matches(text, @"<phoneme[^<>]*>[^<>]*</phoneme>"))
                            {
                                Global.Log.Info(match.Value);
                                var phoneme = Regex.Match(match.Value, @"<phoneme[^<>]*>");
                                Global.Log.Info(phoneme.Value);
                                string repl = phoneme.Value.Replace("sapi", "yomigana");
                                var ph = Regex.Match(phoneme.Value, "ph=\"[^\"]*\"");
                                if (ph.Success)
                                {
                                    Global.Log.Info(ph.Value);
                                    var yomigana = ph.Value.Replace("ph=\"", "").Replace("\"", "");
                                    var yomiganaK = yomigana.Replace("'", "^").Replace("+", "!");
                                    repl = repl.Replace(yomigana, yomiganaK) + "</phoneme>";
                                }
                                text = text.Replace(match.Value, repl);
                                Global.Log.Info(text);
                            }
                        }
                        // Non-SpeechCloud engines are sent Speed and Pitch, not the R variants
                        // used for FixSSML.
                        speed = (this._VoiceAndPitchRow!.Speed).ToString();
                        pitch = (this._VoiceAndPitchRow!.Pitch).ToString();
                    }
                    // Keeps only the listed SSML/VTML tags and v2–v8. Any other tag is removed
                    // from the text, and every occurrence of it is removed, not only the matched
                    // one.
                    Regex rex = new Regex("<.*?>");
                    MatchCollection mc = rex.Matches(text);
                    var tags = new List<string>();
                    foreach (Match m in mc)
                    {
                        if (!Regex.IsMatch(m.Value, @"<vtml_emotion.*?>") && !Regex.IsMatch(m.Value, @"</vtml_emotion>") && !Regex.IsMatch(m.Value, @"<vtml_sentend.*?>") && !Regex.IsMatch(m.Value, @"</vtml_sentend>") && !Regex.IsMatch(m.Value, @"<vtml_accent.*?>") && !Regex.IsMatch(m.Value, @"</vtml_accent>") && !Regex.IsMatch(m.Value, @"<vtml_phoneme.*?>") && !Regex.IsMatch(m.Value, @"</vtml_phoneme>")
                        && !Regex.IsMatch(m.Value, @"<voice.*?>") && !Regex.IsMatch(m.Value, @"</voice>") && !Regex.IsMatch(m.Value, @"<p>") && !Regex.IsMatch(m.Value, @"</p>") && !Regex.IsMatch(m.Value, @"<s>") && !Regex.IsMatch(m.Value, @"</s>") && !Regex.IsMatch(m.Value, @"<prosody .*?>") && !Regex.IsMatch(m.Value, @"</prosody>")
                        && !Regex.IsMatch(m.Value, @"<phoneme .*?>") && !Regex.IsMatch(m.Value, @"</phoneme>") && !Regex.IsMatch(m.Value, @"<break.*?>") && !Regex.IsMatch(m.Value, @"</break>") && !Regex.IsMatch(m.Value, @"<emphasis.*?>") && !Regex.IsMatch(m.Value, @"</emphasis>") && !Regex.IsMatch(m.Value, @"<say-as.*?>") && !Regex.IsMatch(m.Value, @"</say-as>")
                        && !Regex.IsMatch(m.Value, @"<sub .*?>") && !Regex.IsMatch(m.Value, @"<sub>") && !Regex.IsMatch(m.Value, @"</sub>") && !Regex.IsMatch(m.Value, @"<speak.*?>") && !Regex.IsMatch(m.Value, @"</speak>") && !Regex.IsMatch(m.Value, @"<v[2345678>]+") && !Regex.IsMatch(m.Value, @"</v[2345678>]+"))
                        {
                            text = text.Replace(m.Value, "");
                            tags.Add(m.Value);
                        }
                    }

                    // Control characters such as newlines and tabs are stripped from the text
                    // before it is trimmed. use_ssml is decided by the "<speak" prefix, and the
                    // gender is fixed to NEUTRAL.
                    Dictionary<string, string> param = new Dictionary<string, string>
                    {
                        { "text", new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim() },
                        { "use_ssml", text.StartsWith("<speak") ? "1" : "0" },
                        { "language_code", commonLanguageCode },
                        { "speed" , speed },
                        { "pitch" , pitch },
                        { "engine", engineName },
                        { "name", name },
                        { "ssml_gender", "NEUTRAL" },
                        { "use_conversion", UseVoiceDictionary ? "1" : "0" },
                        { "v2", Properties.Settings.Default.PowerPointToMovieVoiceType2 },
                        { "v3", Properties.Settings.Default.PowerPointToMovieVoiceType3 },
                        { "v4", Properties.Settings.Default.PowerPointToMovieVoiceType4 },
                        { "v5", Properties.Settings.Default.PowerPointToMovieVoiceType5 },
                        { "v6", Properties.Settings.Default.PowerPointToMovieVoiceType6 },
                        { "v7", Properties.Settings.Default.PowerPointToMovieVoiceType7 },
                        { "v8", Properties.Settings.Default.PowerPointToMovieVoiceType8 }
                    };

                    List<string> list = new List<string>();
                    list.Add("v2");
                    list.Add("v3");
                    list.Add("v4");
                    list.Add("v5");
                    list.Add("v6");
                    list.Add("v7");
                    list.Add("v8");
                    // Removes the v2–v8 entries for SpeechCloud, because those voices were already
                    // inlined as voice tags, and removes any slot left unset.
                    foreach(var key in list)
                    {
                        if (LangAndVoice.IsSpeechCloud(this.SelectedVoice) || string.IsNullOrEmpty(param[key]))
                        {
                            param.Remove(key);
                        }
                    }

                    // Each spoken row gets test_NNNN.mp3. It is listed before the download, so the
                    // segment order follows the row order.
                    var tmpMp3Path = Path.Combine(Global.GetPopcornTempDirName(), string.Format("test_{0:0000}.mp3", i + 1));
                    mp3List.Add(tmpMp3Path);
                    mp3ConcatTxt += "file '" + Path.Combine(Global.GetPopcornTempDirName(), string.Format("test_{0:0000}.mp3", i + 1)).Replace("\\", "\\\\") + "'" + Environment.NewLine;
                    try
                    {
                        pleaseWaitDialog!.SetBody(Properties.Resources.CommonWait + "...");
                        // Retry loop. An AuthenticationException while the session is gone loops
                        // back, and the next pass takes the session-error branch. Any other
                        // failure is rethrown to the outer catch.
                        while (true)
                        {
                            // Without a session, the dialog is closed, the session error is shown
                            // and the carousel is reset to the first page. The selected
                            // presentation is then cleared and the method returns without joining
                            // any audio. root here is the component member, not the XML element.
                            if (!Auth.HasActiveSession)
                            {
                                if (pleaseWaitDialog.shown)
                                {
                                    await pleaseWaitDialog.CloseAsync();
                                }
                                ShowSessionErrorDialog();
                                if (!root!.loginModal.Shown)
                                {
                                    root.RefreshSessionAsync();
                                }

                                await JS.InvokeVoidAsync("setActiveCarouselIndex", 0);

                                SelectedCarouselIndex = 0;
                                StateHasChanged();
                                ClearSelectedPPT();
                                SelectedPPTFilePath = null;
                                StateHasChanged();
                                return;
                            }

                            if (!pleaseWaitDialog.shown)
                            {
                                await pleaseWaitDialog.ShowAsync();
                            }

                            try
                            {
                                Auth.DownloadTextToSpeech(param, tmpMp3Path);
                                break;
                            }
                            catch (AuthenticationException ex)
                            {
                                if (!Auth.HasActiveSession)
                                {
                                    Global.Log.Warn(ex);
                                    continue;
                                }
                                throw;
                            }
                        }

                        try
                        {
                            // Audio shorter than 0.3 s is treated as a wrong voice type. The
                            // duration string is parsed with the invariant culture.
                            if (Convert.ToDouble(FFMpeg.GetDuration(tmpMp3Path), System.Globalization.CultureInfo.InvariantCulture) < 0.3)
                            {
                                throw new System.Exception(Properties.Resources.TestVoiceTypeError);
                            }
                        }
                        catch (System.IO.InvalidDataException)
                        {
                            if (Enumerable.Count(rows) == 1)
                            {
                                error_message = Properties.Resources.TestInvalidTagError;
                                break;
                            }
                            error_message = error_message + Properties.Resources.TestInvalidTagError + " " + (i + 1) + "/" + Enumerable.Count(rows);
                            break;
                        }
                        catch (System.Exception e)
                        {
                            if (Enumerable.Count(rows) == 1)
                            {
                                error_message = e.Message;
                                break;
                            }
                            error_message = error_message + e.Message + " " + (i + 1) + "/" + Enumerable.Count(rows);
                            break;
                        }
                    }
                    catch (System.Exception e)
                    {
                        Global.Log.Error(e);
                        error_message += e.Message;
                    }
                    finally
                    {
                        // Closes the wait dialog after each spoken row, including when the loop is
                        // left by break or return.
                        await pleaseWaitDialog.CloseAsync();
                    }
                }
            }
            var result3Mp3 = Global.GetPopcornTempFileName() + ".mp3";
            // Any recorded error cancels playback, even if some rows were synthesised.
            if (!string.IsNullOrEmpty(error_message))
            {
                CommonNoticeDialog(error_message);
                return;
            }
            // Reached when no row produced a segment, e.g. rows with only subtitles and no breaks.
            if (!mp3List.Any())
            {
                CommonNoticeDialog(Properties.Resources.CommonNotFound.Replace("File", Properties.Resources.TestTextToRead));
                return;
            }
            // A single segment is moved into place without using mp3ConcatTxt. Several segments
            // are joined in list order through pagemp3concat.txt.
            if (mp3List.Count == 1)
            {
                File.Move(mp3List[0], result3Mp3);
            }
            else
            {
                MyFile.WriteAllText(Path.Combine(Global.GetPopcornTempDirName(), "pagemp3concat.txt"), mp3ConcatTxt);
                FFMpeg.ConcatMP3(Path.Combine(Global.GetPopcornTempDirName(), "pagemp3concat.txt"), result3Mp3);
            }
            // Builds the final order silence, result, silence, which gives two seconds of padding
            // at each end.
            string concat = "file '" + silentMp3Path.Replace("\\", "\\\\") + "'" + Environment.NewLine + "file '" + result3Mp3.Replace("\\", "\\\\") + "'" + Environment.NewLine + "file '" + silentMp3Path.Replace("\\", "\\\\") + "'" + Environment.NewLine;
            MyFile.WriteAllText(Path.Combine(Global.GetPopcornTempDirName(), "concat.txt"), concat);
            // A fresh GUID folder gives each run its own test_result.mp3, so an earlier result is
            // not overwritten.
            var testGuid = Guid.NewGuid();
            var dir = Path.Combine(Global.GetPopcornTempDirName(), testGuid.ToString());
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var result = Path.Combine(dir, "test_result.mp3");
            FFMpeg.ConcatMP3(Path.Combine(Global.GetPopcornTempDirName(), "concat.txt"), result);

            // Opens the finished file through Global.ProcessStart.
            Global.ProcessStart(result);
        }
    }
}
