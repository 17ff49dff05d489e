using System.IO.Compression;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    public partial class TranslationAndUploadTests
    {
        // A document goes up, is translated on the server and comes down to the file picked.
        [Fact]
        public async Task DocumentTranslatedToFile()
        {
            var dir = TestSetup.NewDir();
            var source = Path.Combine(dir, "report.txt");
            File.WriteAllText(source, "こんにちは");
            var dialog = Render<TranslationDocumentDialog>();
            await dialog.InvokeAsync(() => dialog.Instance.ShowAsync(null, null, "EN-US", "deepl"));

            await Task.Run(() => dialog.Instance.TranslateDocument(source, Path.Combine(dir, "report_EN-US.txt")));

            Assert.Equal("[EN-US] こんにちは", File.ReadAllText(Path.Combine(dir, "report_EN-US.txt")));
        }

        // A text handed over by ConfirmTranslationDialog is translated at once: DeepL answers
        // directly, an AI engine through a background job.
        [Fact]
        public void TextTranslatedByPlainAndAIEngine()
        {
            var dialog = Render<TranslationDocumentDialog>();

            dialog.InvokeAsync(() => dialog.Instance.ShowAsync("Hello", "EN", "JA", "deepl"));
            dialog.WaitForAssertion(() => Assert.Equal("[JA] Hello", dialog.Find("#outputtexttranslation").GetAttribute("value")), TimeSpan.FromSeconds(20));

            dialog.InvokeAsync(() => dialog.Instance.ShowAsync("Hello", "en", "ja", "google/gemini-2.5-flash"));
            dialog.WaitForAssertion(() => Assert.Equal("[ja-JP] Hello", dialog.Find("#outputtexttranslation").GetAttribute("value")), TimeSpan.FromSeconds(20));
        }

        // Two clips picked in order make a SCORM 1.2 package whose manifest names both chapters.
        [Fact]
        public void ScormPackageFromTwoClips()
        {
            var dir = TestSetup.NewDir();
            Settings.Default.ScormOutputDirectory = dir;
            var closed = false;
            var dialog = Render<UploadScormDialog>(p => p.Add(x => x.OnClose, () => closed = true));
            dialog.InvokeAsync(() => dialog.Instance.ShowAsync());
            foreach (var name in new[] { "intro.mp4", "summary.mp4" })
            {
                var clip = File.ReadAllBytes(TestSetup.MakeClip(dir, name, 1));
                dialog.FindComponents<InputFile>().Last().UploadFiles(InputFileContent.CreateFromBinary(clip, name));
            }

            dialog.FindAll("button").Single(b => b.TextContent.Contains(Resources.CreateScormButtonText)).Click();

            // The dialog closes once the package is written.
            Assert.True(SpinWait.SpinUntil(() => closed, 20000));
            using var zip = ZipFile.OpenRead(Path.Combine(dir, "intro.scorm.zip"));
            using var manifest = new StreamReader(zip.GetEntry("imsmanifest.xml").Open());
            var xml = manifest.ReadToEnd();
            Assert.Contains("<title>intro</title>", xml);
            Assert.Contains("<title>summary</title>", xml);
            Assert.NotNull(zip.GetEntry("video_2.mp4"));
        }
    }
}
