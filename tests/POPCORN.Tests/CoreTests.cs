/*
 * Exercises core services outside the UI, each test standing alone: proxy password encryption
 * round-trips, the file logger, culture switching of resource texts, saving and resetting user
 * settings, and FFmpeg reading and trimming a generated clip. The settings and culture tests
 * change process-wide state (Settings.Default, ResourceService.Current).
 */
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    public class CoreTests
    {
        [Fact]
        public void StoredProxyPasswordRoundTrips()
        {
            // The stored form must differ from the plain text, yet decrypt back to it exactly,
            // spaces and symbols included.
            var stored = Global.Encrypt("p@ss word");
            Assert.NotEqual("p@ss word", stored);
            Assert.Equal("p@ss word", Global.Decrypt(stored));
            // An empty stored value must decrypt to an empty string rather than fail.
            Assert.Equal("", Global.Decrypt(""));
        }

        [Fact]
        public void LogKeepsMessageAndException()
        {
            var log = new LoggerImpl("test");
            // The logger is activated at INFO before logging, and the braces in the message must
            // reach the file literally alongside the exception's message.
            log.Activate("INFO");
            log.Error("failed {on purpose}", new InvalidOperationException("inner reason"));
            var text = File.ReadAllText(log.FilePath);
            Assert.Contains("failed {on purpose}", text);
            Assert.Contains("inner reason", text);
        }

        [Fact]
        public void ResourceServiceSwitchesTexts()
        {
            ResourceService.Current.ChangeCulture("en");
            Assert.Equal("Cancel", Resources.CommonCancel);
            // Resources.CommonCancel reads through the culture set on the shared
            // ResourceService.Current, so the same property returns the Japanese text after the
            // switch.
            ResourceService.Current.ChangeCulture("ja");
            Assert.Equal("キャンセル", Resources.CommonCancel);
        }

        [Fact]
        public void SettingsSaveReloadAndReset()
        {
            var settings = Settings.Default;
            settings.ServerAddr = "http://127.0.0.1:1";
            settings.TextEditorQuestionCount = 9;
            settings.Save();
            settings.Reload();
            Assert.Equal("http://127.0.0.1:1", settings.ServerAddr);
            Assert.Equal(9, settings.TextEditorQuestionCount);
            // Reset brings back the defaults, an empty server address and a question count of 5.
            settings.Reset();
            Assert.Equal("", settings.ServerAddr);
            Assert.Equal(5, settings.TextEditorQuestionCount);
        }

        [Fact]
        public void FfmpegReadsAndCutsAClip()
        {
            var dir = TestSetup.NewDir();
            var clip = TestSetup.MakeClip(dir, "clip.mp4", 3);
            var ffmpeg = new MovieInfo(clip, null).GetFFMpeg();
            // The range allows for encoder rounding around the 3-second clip made above.
            Assert.InRange(ffmpeg.Duration.TotalSeconds, 2.9, 3.2);

            var cut = Path.Combine(dir, "cut.mp4");
            ffmpeg.Trim(1, 2, cut);
            // A result of about one second (0.9 to 1.2 s) is expected from Trim(1, 2, ...).
            Assert.InRange(Convert.ToDouble(FFMpeg.GetMovieInfo(cut)["duration"]), 0.9, 1.2);
        }
    }
}
