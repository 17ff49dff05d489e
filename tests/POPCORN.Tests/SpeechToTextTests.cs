using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace POPCORN.Tests
{
    /// <summary>
    /// SpeechToTextDialog's jobs from ShowAsync to their text. Save and the Convert* methods run on
    /// WPF's dispatcher, so the tests take the steps they run in turn: Valid (ffmpeg makes the
    /// audio), the engine, the dictionary, ShowResult.
    /// </summary>
    [Collection("StubServer")]
    public class SpeechToTextTests : IDisposable
    {
        readonly StubServerFixture server;
        readonly BunitContext ctx = new();

        public SpeechToTextTests(StubServerFixture server)
        {
            this.server = server;
            server.SignIn();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddSingleton(ResourceService.Current);
        }

        public void Dispose() => ctx.Dispose();

        static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);

        static FieldInfo Field(string name) => typeof(SpeechToTextDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Opens the dialog with the engine and dictionary choice saved last time, picks a sound
        /// (tone 0-1 s, silence 1-2 s, tone 2-3 s) and runs Valid, which makes the job's audio.
        /// </summary>
        async Task<IRenderedComponent<SpeechToTextDialog>> OpenWithSound(string engine, bool dictionary)
        {
            Properties.Settings.Default.SpeechToTextLanguage = "ja-JP";
            Properties.Settings.Default.SpeechToTextSelectedEngine = engine;
            Properties.Settings.Default.SpeechToTextUseDictionary = dictionary;
            var cut = ctx.Render<SpeechToTextDialog>();
            await cut.InvokeAsync(cut.Instance.ShowAsync);
            cut.WaitForAssertion(() => Assert.Equal("ja-JP", cut.Instance.sourceLang));

            var dir = TestSetup.NewDir();
            var sound = Path.Combine(dir, "talk.wav");
            FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-y -f lavfi -i \"aevalsrc='if(between(t,1,2),0,0.5*sin(2*PI*440*t))':s=44100:d=3\" \"{sound}\"");
            await cut.InvokeAsync(() =>
            {
                cut.Instance.selectedSoundFile = sound;
                cut.Instance.selectedTextFile = Path.Combine(dir, "talk.txt");
                Field("isSpeechFile").SetValue(cut.Instance, true);
                Call(cut.Instance, "Valid");
            });
            Assert.Null(Field("errorMessage").GetValue(cut.Instance));
            return cut;
        }

        [Fact]
        public async Task SoundToTextOnServer()
        {
            var cut = await OpenWithSound("google", false);
            var flac = Path.Combine(cut.Instance.TempDirName, "sample.flac");

            var text = await (Task<string>)Call(cut.Instance, "ExecuteConversionAudio", "ja-JP", flac, 3.0, true);
            Assert.Equal("[ja-JP] 3.0 s", text);

            await (Task)Call(cut.Instance, "ShowResult", true, text);
            Assert.Equal(text, cut.Find("#outputtextarea").GetAttribute("value"));
        }

        [Fact]
        public async Task SoundToTextWithAzureAndDictionary()
        {
            server.App.Configuration["Dictionary:sound"] = "音声";
            var cut = await OpenWithSound("microsoft", true);
            var wav = Path.Combine(cut.Instance.TempDirName, "sample.wav");

            var text = await (Task<string>)Call(cut.Instance, "ExecuteConversionAudio", "ja-JP", wav, 3.0, true);
            Assert.Equal("[sound 0.00-1.00s][sound 2.00-3.00s]", text);
            Assert.Equal("[音声 0.00-1.00s][音声 2.00-3.00s]", Call(cut.Instance, "ConvertByDictionary", "ja-JP", text));

            // A sound the service can't read is an error, not an empty text.
            File.WriteAllText(wav, "");
            var error = await Assert.ThrowsAsync<Exception>(() => (Task<string>)Call(cut.Instance, "ExecuteConversionAudio", "ja-JP", wav, 3.0, true));
            Assert.Contains(wav, error.Message);
        }

        [Fact]
        public async Task PdfToText()
        {
            var dir = TestSetup.NewDir();
            var pdf = Path.Combine(dir, "plain.pdf");
            var locked = Path.Combine(dir, "locked.pdf");
            // One page showing "Hi. All good!". The locked copy needs the password "right": its streams
            // stay plain (Identity filters), so only /U, the check of "right", is computed.
            var body = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
                + "3 0 obj<</Type/Page/Parent 2 0 R/Resources<</Font<</F1<</Subtype/Type1/BaseFont/Helvetica>>>>>>/Contents 4 0 R>>endobj\n"
                + "4 0 obj<</Length 44>>stream\nBT /F1 12 Tf 10 100 Td (Hi. All good!) Tj ET\nendstream endobj\nxref\n0 0\ntrailer<</Size 5/Root 1 0 R";
            File.WriteAllText(pdf, body + ">>\n%%EOF\n");
            File.WriteAllText(locked, body + "/Encrypt<</Filter/Standard/V 4/R 4/Length 128/CF<</StdCF<</CFM/V2>>>>/StmF/Identity/StrF/Identity/P -4/O<"
                + new string('0', 64) + ">/U<fc9addcb1dc50c5c468c47965316627c>>>>>\n%%EOF\n");
            var cut = ctx.Render<SpeechToTextDialog>();
            var txt = Path.Combine(dir, "plain.txt");
            await cut.InvokeAsync(() => cut.Instance.selectedTextFile = txt);

            // ConvertPdfToText: the upload's text, with sentence breaks, goes to the .txt.
            Call(cut.Instance, "SaveText", Auth.UploadPdfToText("", pdf));
            Assert.Equal("Hi.\r\n All good!\r\n" + Environment.NewLine, File.ReadAllText(txt));

            // A locked PDF, as text and as page images (ConvertPdfImageToText).
            Assert.Equal("Hi. All good!", Auth.UploadPdfToText("right", locked));
            Assert.Equal(Properties.Resources.PdfToTextWrongPassError, Assert.Throws<Exception>(() => Auth.UploadPdfToText("wrong", locked)).Message);
            var e = await Assert.ThrowsAsync<Exception>(() => (Task<string>)Call(cut.Instance, "Start", "wrong", "ja", locked));
            Assert.Equal(Properties.Resources.PdfToTextWrongPassError, e.Message);
            e = await Assert.ThrowsAsync<Exception>(() => (Task<string>)Call(cut.Instance, "Start", "", "ja", locked));
            Assert.Equal(Properties.Resources.PdfToTextNoPassError, e.Message);
        }

        /// <summary>
        /// Each confirm dialog opens with the saved choices, and its button hands them on with the
        /// text to the action the speech dialog gives it.
        /// </summary>
        [Fact]
        public async Task ConfirmDialogsPassOnTheirChoices()
        {
            var settings = Properties.Settings.Default;
            settings.SummarizeTextCount = 300;
            settings.TextEditorBulletPointCount = 5;
            settings.TextEditorQuestionCount = 7;
            settings.TextEditorChoiceCount = 4;
            settings.TextEditorQuestionFormat = "multiple_choice";
            settings.TextEditorQuestionDifficulty = "hard";
            object passed = null;

            var summarize = ctx.Render<ConfirmSummarizeDialog>(p => p.Add(d => d.inputText, "text").Add(d => d.summarizeAction, (t, n) => passed = (t, n)));
            await summarize.InvokeAsync(summarize.Instance.ShowAsync);
            summarize.FindAll("button")[0].Click();
            Assert.Equal(("text", 300), passed);

            var bullets = ctx.Render<ConfirmBulletPointsDialog>(p => p.Add(d => d.inputText, "text").Add(d => d.bulletPointAction, (t, n) => passed = (t, n)));
            await bullets.InvokeAsync(bullets.Instance.ShowAsync);
            bullets.Find("select").Change("9");
            bullets.FindAll("button")[0].Click();
            Assert.Equal(("text", 9), passed);

            var qa = ctx.Render<ConfirmCreateQADialog>(p => p.Add(d => d.inputText, "text").Add(d => d.createQAndAAction, (t, f) => passed = (t, f)));
            await qa.InvokeAsync(qa.Instance.ShowAsync);
            qa.FindAll("button")[0].Click();
            Assert.Equal(("text", "pick_q_a"), passed);

            var question = ctx.Render<ConfirmMakeQuestionDialog>(p => p.Add(d => d.inputText, "text")
                .Add(d => d.makeQuestionAction, (t, n, c, f, d) => passed = (t, n, c, f, d)));
            await question.InvokeAsync(question.Instance.ShowAsync);
            question.FindAll("button")[0].Click();
            Assert.Equal(("text", 7, 4, "multiple_choice", "hard"), passed);

            // The translation dialog picks the source language in the chosen engine's codes.
            settings.FormTranslationDocumentEngine = "deepl";
            var translate = ctx.Render<ConfirmTranslationDialog>(p => p.Add(d => d.inputText, "text").Add(d => d.srcLang, "en-US"));
            await translate.InvokeAsync(translate.Instance.ShowAsync);
            Assert.Equal("EN", translate.Instance.sourceLang);
        }
    }
}
