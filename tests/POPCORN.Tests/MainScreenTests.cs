/*
 * Drives the main screen with bunit: the constructor clears saved settings, signs in through the
 * server fixture shared by the "StubServer" collection, registers services, renders
 * ProgressTracker with a Root holding a rendered exit dialog, and makes a two-slide deck.
 * ChooseDeck feeds that deck as the file picker would and waits until the first note fills the
 * text area. Each test then clicks through the carousel and checks markup, JS interop calls,
 * written files or audio length.
 */
using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    /// <summary>The main screen (ProgressTracker) rendered with bunit, signed in to the stand-in server.</summary>
    [Collection("StubServer")]
    public class MainScreenTests : BunitContext
    {
        readonly IRenderedComponent<ProgressTracker> cut;
        readonly string deck;

        public MainScreenTests(StubServerFixture server)
        {
            // Reset first so choices saved by other tests don't change which steps are open.
            Settings.Default.Reset();
            server.SignIn();
            // Loose mode lets JS calls without a setup return defaults instead of throwing.
            JSInterop.Mode = JSRuntimeMode.Loose;
            Services.AddSingleton(ResourceService.Current);
            Services.AddSingleton<WindowStateService>();
            var root = new Root { confirmAppExitDialog = Render<ConfirmAppExitDialog>().Instance };
            cut = Render<ProgressTracker>(p => p.Add(c => c.root, root));
            deck = PowerPointToMovieTests.MakeDeck("Hello world", "Second slide.");
        }

        /// <summary>Chooses the deck as PPTFileSelectRow does once the file dialog returns it.</summary>
        void ChooseDeck()
        {
            // Wait() makes sure the path is stored before the refresh reads it.
            cut.InvokeAsync(() => cut.FindComponent<PPTFileSelectRow>().Instance.ValueChanged.InvokeAsync(deck)).Wait();
            // Not awaited; the assertion below polls for up to 10 s until the first slide's note
            // appears.
            cut.InvokeAsync(() => cut.Instance.RefreshSelectedPPTAsync());
            cut.WaitForAssertion(() => Assert.Equal("Hello world", cut.Find("#maintextarea").GetAttribute("value")), TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void TheScreenOpensOnTheFileStepAndItsGatesFollowTheFileAndOutputType()
        {
            Assert.Contains("active", cut.Find("#carousel-item-1").ClassName);
            // Next stays disabled until a file is chosen.
            Assert.True(cut.Find("#next-1").HasAttribute("disabled"));

            ChooseDeck();
            Assert.False(cut.Find("#next-1").HasAttribute("disabled"));
            cut.Find("#next-1").Click();
            cut.WaitForAssertion(() => Assert.Contains("active", cut.Find("#carousel-item-2").ClassName));

            // A negative interval stops a video at step 2; an HTML output has no interval.
            cut.Find("#SlideInterval").Change("-5");
            Assert.True(cut.Find("#next-2").HasAttribute("disabled"));
            cut.Find("#outputFileType").Change(".html.zip");
            Assert.False(cut.Find("#next-2").HasAttribute("disabled"));
        }

        [Fact]
        public void TheSsmlToolbarWrapsTheSelectionAndRefusesANestedSentence()
        {
            ChooseDeck();
            // The selection always reads 0 to 5, "Hello" in the original note.
            JSInterop.Setup<int>("GetSelectionStart", _ => true).SetResult(0);
            JSInterop.Setup<int>("GetSelectionEnd", _ => true).SetResult(5);
            // GetValue returns the text after the first wrap, so the text area shows what the wrap
            // produced.
            JSInterop.Setup<string>("GetValue", _ => true).SetResult("<s>Hello</s> world");

            cut.FindAll("#ssml-toolbar button").Single(b => b.TextContent == "<s>").Click();
            cut.WaitForAssertion(() => Assert.Equal("<s>Hello</s> world", cut.Find("#maintextarea").GetAttribute("value")));
            // The second argument of SetUndoableText carries the new text.
            Assert.Equal("<s>Hello</s> world", JSInterop.Invocations["SetUndoableText"].Single().Arguments[1]);

            // The same selection now holds "<s>He": a sentence is not put inside another.
            cut.FindAll("#ssml-toolbar button").Single(b => b.TextContent == "<s>").Click();
            // The expected message is the resource template with tag1 and Tag2 replaced by the
            // sentence tag's name.
            cut.WaitForAssertion(() => Assert.Contains(Resources.TestSentenceParagraph.Replace("tag1", Resources.TestSentence.ToLower()).Replace("Tag2", Resources.TestSentence), cut.Markup));
            // Still one call: the refused wrap changed nothing.
            Assert.Single(JSInterop.Invocations["SetUndoableText"]);
        }

        [Fact]
        public void EnteringTheEditorWithTranslationWritesTheTranslatedDeck()
        {
            ChooseDeck();
            cut.Find("#ShouldTranslate").Change(true);
            var dest = Path.Combine(Path.GetDirectoryName(deck), "deck_ja.pptx");
            // The private destination field is set by reflection so the translated deck lands
            // beside the test deck; Wait() makes it take effect before the click.
            cut.InvokeAsync(() => typeof(ProgressTracker).GetField("_SelectedPPTFilePathDest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cut.Instance, dest)).Wait();

            cut.Find("#next-3").Click();
            cut.WaitForAssertion(() => Assert.Contains("active", cut.Find("#carousel-item-4-1").ClassName), TimeSpan.FromSeconds(10));
            // The stand-in server marks a translation with its target language.
            Assert.Equal(new[] { "[JA] Hello world", "[JA] Second slide." }, new MyPowerPoint(dest).Notes.Values);
            Assert.Equal("[JA] Hello world", cut.Find("#maintextarea").GetAttribute("value"));
        }

        [Fact]
        public void TheListeningTestJoinsTheSpeechBetweenTwoSecondsOfSilence()
        {
            ChooseDeck();
            // Files last written before this moment are ignored, so a test_result.mp3 left in the
            // temp folder by an earlier run can't pass the check.
            var start = DateTime.Now;
            cut.Find("#listen").Click();

            // The server speaks 0.1 s a character: "Hello world" lasts 1.1 s. No render follows the
            // result, so the folder is watched.
            double seconds = 0;
            // At most 150 polls of 200 ms, about 30 s, ending early once the length reaches 4.8 s.
            for (int i = 0; i < 150 && seconds < 4.8; i++)
            {
                Thread.Sleep(200);
                var result = Directory.GetFiles(Global.GetPopcornTempDirName(), "test_result.mp3", SearchOption.AllDirectories).FirstOrDefault(f => File.GetLastWriteTime(f) >= start);
                // The duration comes back as text and is parsed with the invariant culture; a
                // failed parse sets seconds to 0 and polling goes on.
                if (result != null) { double.TryParse(FFMpeg.GetDuration(result), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds); }
            }
            // 2 s + 1.1 s + 2 s gives 5.1 s; the range leaves room for encoding slack.
            Assert.InRange(seconds, 4.8, 5.6);
        }
    }
}
