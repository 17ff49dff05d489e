/*
 * Tests the slide-to-video engine and its note reader on small .pptx decks that MakeDeck writes,
 * with speech from the stub server. The constructor signs in again and resets the voice, speed,
 * interval, size and caption settings before each test; each test then sets its own output format.
 * Generate runs give a .mp4, a zip holding the video with its .vtt captions, or a SCORM zip, and
 * the tests check lengths, frame rate and cue times against the server's rate of 0.1 s of speech a
 * character. Other tests cover writing notes back, slide timings for a narrated deck, cancelling a
 * run, and checking multi-voice SSML.
 */
using Xunit;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using POPCORN.Properties;

namespace POPCORN.Tests
{
    /// <summary>The conversion engine on a deck the test writes, narrated by the stand-in server.</summary>
    [Collection("StubServer")]
    public class PowerPointToMovieTests
    {
        /// <summary>
        /// These notes are 24, 18 and 36 characters long, so they give 2.4, 1.8 and 3.6 s of
        /// speech, 7.8 s in all.
        /// </summary>
        static readonly string[] notes = { "This is the first slide.", "Second slide here.", "The third slide speaks a bit longer." };

        public PowerPointToMovieTests(StubServerFixture server)
        {
            // Other tests in the collection log out or spoil the key, so every test signs in again
            // before it calls the server.
            server.SignIn();
            // The server's speech lasts 0.1 s a character at speed 1.
            Settings.Default.PowerPointToMovieVoiceType = "en-US-Wavenet-F";
            Settings.Default.PowerPointToMovieSpeed = 1;
            Settings.Default.PowerPointToMovieInterval = 0;
            Settings.Default.PowerPointToMovieSizePx = 320;
            Settings.Default.PowerPointToMovieCaption = 0;
        }

        /// <summary>A minimal .pptx: 16:9 slides, each with a notes page holding one note.</summary>
        internal static string MakeDeck(params string[] notes)
        {
            const string ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
            const string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
            const string rt = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            var path = Path.Combine(TestSetup.NewDir(), "deck.pptx");
            // The using declaration disposes the archive when the method returns, so the zip is
            // fully written before a caller opens the path.
            using var z = ZipFile.Open(path, ZipArchiveMode.Create);
            // In Create mode a ZipArchive allows only one open entry stream at a time, so each
            // writer is disposed before the next entry is created.
            void Entry(string name, string text) { using var w = new StreamWriter(z.CreateEntry(name).Open()); w.Write(text); }
            Entry("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/></Types>");
            Entry("_rels/.rels", rels + $"<Relationship Id=\"rId1\" Type=\"{rt}officeDocument\" Target=\"ppt/presentation.xml\"/></Relationships>");
            // Slide ids start at 256, the lowest value PresentationML allows, and each r:id must
            // match a relationship Id in presentation.xml.rels.
            var ids = string.Concat(notes.Select((n, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 1}\"/>"));
            // 12192000 by 6858000 EMU is 13.333 by 7.5 inches, a 16:9 ratio.
            Entry("ppt/presentation.xml", $"<p:presentation {ns}><p:sldIdLst>{ids}</p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/></p:presentation>");
            Entry("ppt/_rels/presentation.xml.rels", rels + string.Concat(notes.Select((n, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rt}slide\" Target=\"slides/slide{i + 1}.xml\"/>")) + "</Relationships>");
            for (int i = 1; i <= notes.Length; i++)
            {
                Entry($"ppt/slides/slide{i}.xml", $"<p:sld {ns}><p:cSld><p:spTree/></p:cSld></p:sld>");
                Entry($"ppt/slides/_rels/slide{i}.xml.rels", rels + $"<Relationship Id=\"rId1\" Type=\"{rt}notesSlide\" Target=\"../notesSlides/notesSlide{i}.xml\"/></Relationships>");
                // The body placeholder (type body, idx 1) is the shape whose text run holds that
                // slide's note.
                Entry($"ppt/notesSlides/notesSlide{i}.xml", $"<p:notes {ns}><p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Notes\"/><p:cNvSpPr/><p:nvPr><p:ph type=\"body\" idx=\"1\"/></p:nvPr></p:nvSpPr><p:spPr/><p:txBody><a:bodyPr/><a:p><a:r><a:t>{notes[i - 1]}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:notes>");
            }
            return path;
        }

        /// <summary>
        /// The zip tests expect entries named captions.mp4 and captions.vtt, so they depend on the
        /// "captions" argument.
        /// </summary>
        static PowerPointToMovie Engine(string deck, string output) =>
            new PowerPointToMovie(deck, output, true, null, null, "", "captions", false, 0);

        [Fact]
        public void MyPowerPointReadsTheNotesAndWritesAnEditedNoteBack()
        {
            var deck = MakeDeck(notes);
            var ppt = new MyPowerPoint(deck);
            // Ordering by key puts the notes back in deck order before comparing them with the
            // array.
            Assert.Equal(notes, ppt.Notes.OrderBy(n => n.Key).Select(n => n.Value));

            // The edited note contains a newline, which must survive the write and the later read.
            ppt.Notes[2] = "Edited\nnote";
            Assert.True(ppt.Changed);
            ppt.SaveAllNotes();

            Assert.False(ppt.Changed);
            // A fresh MyPowerPoint on the same path shows that SaveAllNotes wrote to the deck
            // file, not just to memory.
            Assert.Equal("Edited\nnote", new MyPowerPoint(deck).Notes[2]);
        }

        [Fact]
        public void GenerateMakesAVideoAsLongAsTheNarrationWithOneCuePerSlide()
        {
            Settings.Default.PowerPointToMovieOutputFormat = ".mp4";
            // The ".mp4.zip" path is read back as a zip, with the video and captions as separate
            // entries.
            var output = Path.Combine(TestSetup.NewDir(), "out.mp4.zip");
            Engine(MakeDeck(notes), output).Generate(CancellationToken.None);

            var dir = TestSetup.NewDir();
            ZipFile.ExtractToDirectory(output, dir);
            var seconds = double.Parse(FFMpeg.GetDuration(Path.Combine(dir, "captions.mp4")), System.Globalization.CultureInfo.InvariantCulture);
            // The 78 characters give 7.8 s, and the range allows 7.5 to 8.3 s.
            Assert.InRange(seconds, notes.Sum(n => n.Length) * 0.1 - 0.3, notes.Sum(n => n.Length) * 0.1 + 0.5);
            // Each match captures a cue's start, end and text line; group 3 is the text.
            var cues = Regex.Matches(File.ReadAllText(Path.Combine(dir, "captions.vtt")), @"(\S+) --> (\S+)\r?\n(.*)\r?\n");
            Assert.Equal(notes, cues.Select(c => c.Groups[3].Value));
            // The second cue starts after the first note's 24 characters, 2.4 s with interval 0,
            // checked within 2.3 to 2.6 s.
            Assert.InRange(TimeSpan.Parse(cues[1].Groups[1].Value).TotalSeconds, 2.3, 2.6);
        }

        [Fact]
        public void AnEmptySlideNarratedWithAnAzureVoiceKeepsSoundAndPictureInStepAtTheSavedFrameRate()
        {
            Settings.Default.PowerPointToMovieOutputFormat = ".mp4";
            Settings.Default.PowerPointToMovieVoiceType = "en-US-JennyNeural";
            Settings.Default.PowerPointToMovieFramerate = 10;
            var output = Path.Combine(TestSetup.NewDir(), "out.mp4");
            Engine(MakeDeck(notes[0], ""), output).Generate(CancellationToken.None);

            // The picture's frame rate and length, and the length of the sound as it decodes.
            var picture = FFMpeg.ExecuteProcess(Path.Combine(Path.GetDirectoryName(FFMpeg.FfmpegPath), "ffprobe64.exe"), $"-v error -select_streams v -show_entries stream=r_frame_rate,duration -of csv=p=0 \"{output}\"").Trim().Split(',');
            var sound = Path.Combine(Path.GetDirectoryName(output), "sound.wav");
            // The sound is decoded to a WAV so its length can be measured apart from the picture.
            FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-i \"{output}\" -vn \"{sound}\"");
            Assert.Equal("10/1", picture[0]);
            double seconds = double.Parse(picture[1], System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(double.Parse(FFMpeg.GetDuration(sound), System.Globalization.CultureInfo.InvariantCulture) - seconds, -0.1, 0.1);
            // With 24 characters the bound runs from 3.4 to 3.7 s, the first note's 2.4 s plus 1
            // to 1.3 s.
            Assert.InRange(seconds, notes[0].Length * 0.1 + 1, notes[0].Length * 0.1 + 1.3);
        }

        [Fact]
        public void TwoRunsInARowOfTheZipOutputBothSucceed()
        {
            Settings.Default.PowerPointToMovieOutputFormat = ".mp4";
            var output = Path.Combine(TestSetup.NewDir(), "out.mp4.zip");
            // Both runs write to the same path, so the second must replace the first zip.
            foreach (var note in new[] { "One.", "Two." })
            {
                Engine(MakeDeck(note), output).Generate(CancellationToken.None);
                // The using declarations end with each pass, so the zip is closed before the next
                // Generate writes that path.
                using var zip = ZipFile.OpenRead(output);
                using var vtt = new StreamReader(zip.GetEntry("captions.vtt").Open());
                // Checking the end of the captions shows the file holds this run's note, not the
                // previous one.
                Assert.EndsWith(note, vtt.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void TheNarratedDeckForHtmlAdvancesEachNarratedSlideWhenItsNarrationEnds()
        {
            Settings.Default.FormPPtoMovieAutoSlideChecked = true;
            var output = Path.Combine(TestSetup.NewDir(), "voice.pptx");
            new PowerPointToMovie(MakeDeck(notes[0], ""), output, false, null, null, "", "", false, 0).EmbedSpeech(CancellationToken.None, true);

            using var zip = ZipFile.OpenRead(output);
            string Slide(int n) { using var r = new StreamReader(zip.GetEntry($"ppt/slides/slide{n}.xml").Open()); return r.ReadToEnd(); }
            // advTm is in milliseconds: 24 characters give 2400, and the check accepts 2300 to
            // 2700.
            var advance = int.Parse(Regex.Match(Slide(1), "<p:transition advTm=\"(\\d+)\"").Groups[1].Value);
            Assert.InRange(advance, notes[0].Length * 100 - 100, notes[0].Length * 100 + 300);
            // The second slide's note is empty, so it gets no timed transition.
            Assert.DoesNotContain("transition", Slide(2));
        }

        [Fact]
        public void AScormRunLeavesAZipOfThePageTheVideoAndTheCaptions()
        {
            Settings.Default.PowerPointToMovieOutputFormat = ".scorm.zip";
            var output = Path.Combine(TestSetup.NewDir(), "out.scorm.zip");
            Engine(MakeDeck("Only one slide."), output).Generate(CancellationToken.None);

            using var zip = ZipFile.OpenRead(output);
            // Order() sorts the names, so the check needs exactly these three entries and no
            // others.
            Assert.Equal(new[] { "sample.html", "slide.mp4", "slide.vtt" }, zip.Entries.Select(e => e.FullName).Order());
            using var page = new StreamReader(zip.GetEntry("sample.html").Open());
            Assert.Contains("</body>", page.ReadToEnd());
        }

        [Fact]
        public void CancellingTheTokenStopsARun()
        {
            Settings.Default.PowerPointToMovieOutputFormat = ".mp4";
            var output = Path.Combine(TestSetup.NewDir(), "out.mp4");
            var engine = Engine(MakeDeck(notes), output);
            using var cts = new CancellationTokenSource();
            var run = Task.Run(() => engine.Generate(cts.Token));
            // The cancel waits until a progress string appears, so the run has started. SpinUntil
            // gives up after 10 s and the test goes on anyway.
            SpinWait.SpinUntil(() => engine.progressString != null, 10000);
            cts.Cancel();

            // GetAwaiter().GetResult() rethrows the task's own exception instead of an
            // AggregateException.
            Assert.ThrowsAny<OperationCanceledException>(() => run.GetAwaiter().GetResult());
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void FixSSMLAndValidMultiVoiceAcceptAGoodMultiVoiceTextAndRejectBadOnes()
        {
            // The input is trimmed, & is escaped, and the text is wrapped in speak because it has
            // a voice tag. Text without tags comes back unchanged.
            var good = PowerPointToMovie.FixSSML(" Hello & <v2>world</v2> ", "en-US-Wavenet-F", "100", "100", false);
            Assert.Equal("<speak>Hello &amp; <v2>world</v2></speak>", good);
            PowerPointToMovie.ValidMultiVoice(good);
            Assert.Equal("plain text", PowerPointToMovie.FixSSML("plain text", "en-US-Wavenet-F", "100", "100", false));

            Assert.Throws<XmlException>(() => PowerPointToMovie.ValidMultiVoice(PowerPointToMovie.FixSSML("<v2>open", "", "", "", false)));
            // Assert.Throws needs the exact type Exception, so a subclass would fail these two
            // checks.
            Assert.Throws<Exception>(() => PowerPointToMovie.ValidMultiVoice("<speak><v2>a<v3>b</v3></v2></speak>"));
            Assert.Throws<Exception>(() => PowerPointToMovie.ValidMultiVoice("<speak><v9>a</v9></speak>"));
        }
    }
}
