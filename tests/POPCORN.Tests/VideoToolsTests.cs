/*
 * Checks the video tools' ffmpeg command lines by running them directly on small clips from
 * TestSetup.MakeClip. Results are measured through FFMpeg.GetDuration, GetMovieInfo or raw sample
 * reads. Each test writes into its own new folder, so outputs never collide between tests. One
 * test also reaches CompressMovieDialog's private validation through reflection.
 */
using System.Globalization;
using System.Reflection;
using Xunit;

namespace POPCORN.Tests
{
    /// <summary>
    /// The video tools' jobs. Their runs reach WPF (dispatcher, wait dialog), so the ffmpeg work is
    /// run here with the command lines the dialogs build, on clips made for each test.
    /// </summary>
    public class VideoToolsTests
    {
        static void Ffmpeg(string arguments) => FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arguments);

        /// <summary>
        /// GetDuration gives a string, parsed with the invariant culture so "1.5" reads the same
        /// under any locale.
        /// </summary>
        static double Seconds(string path) => Convert.ToDouble(FFMpeg.GetDuration(path), CultureInfo.InvariantCulture);

        [Fact]
        public void TrimCutsOutTheSpan()
        {
            var dir = TestSetup.NewDir();
            var src = TestSetup.MakeClip(dir, "src.mp4", 4);
            var dest = Path.Combine(dir, "trimmed.mp4");
            // TrimMovieDialog.Trim, start 1.5 s, end 3 s
            Ffmpeg($"-y -i \"{src}\" -ss {1.5.ToString(CultureInfo.InvariantCulture)} -to 3 -map_metadata 0 \"{dest}\"");
            // The span from 1.5 s to 3 s is 1.5 s long; the range leaves room for small encoder
            // drift.
            Assert.InRange(Seconds(dest), 1.4, 1.7);
        }

        [Fact]
        public void CompressKeepsToTheAskedBitrateAndWidth()
        {
            var dir = TestSetup.NewDir();
            var src = TestSetup.MakeClip(dir, "src.mp4", 3, "640x480");
            var dest = Path.Combine(dir, "src-compress.mp4");
            // CompressMovieDialog.Compress: video 64 kbps, audio 48 kbps, image quality, yuv420p, width 320
            Ffmpeg($"-y -i \"{src}\" -b:v 64k -b:a 48k -r 10 -pix_fmt yuv420p -vf scale=320:-1 \"{dest}\"");
            var info = FFMpeg.GetMovieInfo(dest);
            Assert.Equal("320", info["width"]);
            // The upper bound, 112 000 bits per second, is the asked 64 kbps video plus 48 kbps
            // audio.
            Assert.InRange(Convert.ToInt32(info["bit_rate"]), 1, (64 + 48) * 1000);
            // The compressed file must also come out below the rate of its 640x480 source.
            Assert.True(Convert.ToInt32(info["bit_rate"]) < Convert.ToInt32(FFMpeg.GetMovieInfo(src)["bit_rate"]));

            // CompressMovieDialog.Valid: a cleared video bitrate is an input error, not an exception.
            var dialog = new CompressMovieDialog { _selectedPath = src, _selectedFolder = dir };
            // Reflection clears the private bitrate field and calls Valid; a thrown exception
            // would reach the test wrapped in TargetInvocationException and fail it.
            const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(CompressMovieDialog).GetField("_videoBitrate", own).SetValue(dialog, "");
            typeof(CompressMovieDialog).GetMethod("Valid", own).Invoke(dialog, null);
            Assert.Equal(Properties.Resources.CompressVideoBitrate, typeof(CompressMovieDialog).GetField("errorMessage", own).GetValue(dialog));
        }

        [Fact]
        public void MutedSectionsAreSilent()
        {
            var dir = TestSetup.NewDir();
            var src = TestSetup.MakeClip(dir, "src.mp4", 4);
            var dest = Path.Combine(dir, "src_muted.mp4");
            // MuteMovieDialog.Do with two sections: 1 s for 1 s, 2.5 s for 1 s
            Ffmpeg($"-y -i \"{src}\" -filter_complex \"[0:a]volume=enable='between(t,1,2)':volume=0[a0]; [a0]volume=enable='between(t,2.5,3.5)':volume=0[a1]\" " +
                $"-map \"[a1]\" -map 0:v -c:v copy -copyts -map_metadata 0 \"{dest}\"");
            // The first 0.6 s is before any muted section, so the 440 Hz tone must show clearly.
            Assert.True(Loudest(dest, 0) > 1000);
            // Reading 1.2 s to 1.8 s falls inside the 1–2 s section, and 2.7 s to 3.3 s inside the
            // 2.5–3.5 s one.
            Assert.Equal(0, Loudest(dest, 1.2));
            Assert.Equal(0, Loudest(dest, 2.7));
        }

        /// <summary>The loudest 16-bit sample of 0.6 s of the file's sound from the given second.</summary>
        static int Loudest(string path, double from)
        {
            // The start second goes into the name so each read gets its own file, e.g.
            // "src_muted.mp41.2.raw".
            var raw = path + from.ToString(CultureInfo.InvariantCulture) + ".raw";
            // Mono signed 16-bit little-endian output puts one sample in every two bytes.
            Ffmpeg($"-y -ss {from.ToString(CultureInfo.InvariantCulture)} -t 0.6 -i \"{path}\" -vn -f s16le -ac 1 \"{raw}\"");
            var bytes = File.ReadAllBytes(raw);
            // Widening to int before Math.Abs keeps -32768 from overflowing.
            return Enumerable.Range(0, bytes.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(bytes, i * 2)));
        }

        [Fact]
        public void ConcatJoinsClipsAndReencodesWhenTheyDiffer()
        {
            var dir = TestSetup.NewDir();
            var a = TestSetup.MakeClip(dir, "a.mp4", 2);
            var b = TestSetup.MakeClip(dir, "b.mp4", 2);
            var large = TestSetup.MakeClip(dir, "c.mp4", 2, "640x480");
            // Two 320x240 clips made the same way match; the 640x480 one differs in size.
            Assert.False(FFMpeg.NeedReencode(new[] { a, b }));
            Assert.True(FFMpeg.NeedReencode(new[] { a, large }));
            // The same size and sound, another picture codec
            var mpeg4 = Path.Combine(dir, "mpeg4.mp4");
            Ffmpeg($"-y -i \"{a}\" -c:v mpeg4 -c:a copy \"{mpeg4}\"");
            // Only the picture codec differs here, and that alone must call for a re-encode.
            Assert.True(FFMpeg.NeedReencode(new[] { a, mpeg4 }));
            // ConcatMovieDialog.Concat: stream copy for alike clips, its re-encode options for the others
            Assert.InRange(Seconds(Concat(dir, "copied.mp4", "-c copy", a, b)), 3.8, 4.3);
            var reencoded = Concat(dir, "reencoded.mp4", "-ar 22050 -r 15 -c:v libx264 -c:a aac -map 0:v -map 0:a -crf 20", a, large);
            Assert.InRange(Seconds(reencoded), 3.8, 4.3);
            // A 22050 Hz sample rate shows the re-encode options were applied to the output.
            Assert.Equal("22050", FFMpeg.GetMovieInfo(reencoded)["sample_rate"]);
        }

        static string Concat(string dir, string name, string options, params string[] sources)
        {
            var list = Path.Combine(dir, name + ".txt");
            // Each line reads file '<path>'; backslashes are doubled and a quote becomes '\'', so
            // it's becomes it'\''s and the concat demuxer reads the path literally.
            File.WriteAllText(list, string.Concat(sources.Select(s => $"file '{s.Replace("\\", "\\\\").Replace("'", "'\\''")}'" + Environment.NewLine)));
            var dest = Path.Combine(dir, name);
            // -safe 0 lets the list name absolute paths.
            Ffmpeg($"-y -f concat -safe 0 -i \"{list}\" {options} \"{dest}\"");
            return dest;
        }

        [Fact]
        public void CombineTakesThePictureOfTheVideoAndTheSoundOfTheSoundFile()
        {
            var dir = TestSetup.NewDir();
            var movie = TestSetup.MakeClip(dir, "movie.mp4", 2);
            var sound = Path.Combine(dir, "sound.wav");
            Ffmpeg($"-y -f lavfi -i sine=frequency=880:duration=2 -ar 22050 \"{sound}\"");
            var dest = Path.Combine(dir, "combined.mp4");
            // CombineSoundAndMovieDialog.Do
            Ffmpeg($"-y -i \"{movie}\" -i \"{sound}\" -c:v copy -c:a aac -map 0:v:0 -map 1:a:0? \"{dest}\"");
            var info = FFMpeg.GetMovieInfo(dest);
            Assert.Equal("320", info["width"]);
            // The 22050 Hz rate can only have come from the wav file.
            Assert.Equal("22050", info["sample_rate"]);
        }

        [Fact]
        public void ExtractKeepsThePictureOnlyOrTheSoundOnly()
        {
            var dir = TestSetup.NewDir();
            var src = TestSetup.MakeClip(dir, "src.mp4", 2);
            // ExtractFromMovieDialog.Do with the option values of its picture/sound choice
            var picture = Path.Combine(dir, "picture.mp4");
            Ffmpeg($"-y -i \"{src}\" -an -vcodec copy \"{picture}\"");
            var sound = Path.Combine(dir, "sound.mp4");
            Ffmpeg($"-y -i \"{src}\" -vn -acodec copy \"{sound}\"");
            var pictureInfo = FFMpeg.GetMovieInfo(picture);
            var soundInfo = FFMpeg.GetMovieInfo(sound);
            // The picture-only file must have a width and no sample rate, and the sound-only file
            // the reverse.
            Assert.True(pictureInfo.ContainsKey("width") && !pictureInfo.ContainsKey("sample_rate"));
            Assert.True(soundInfo.ContainsKey("sample_rate") && !soundInfo.ContainsKey("width"));
        }

        [Fact]
        public void BitrateListGivesEachVideosOverallBitrate()
        {
            var dir = TestSetup.NewDir();
            var clips = new[] { TestSetup.MakeClip(dir, "a.mp4", 2), TestSetup.MakeClip(dir, "b.mov", 2, "640x480") };
            // VideoInfoDialog.Do lists GetMovieInfo's bit_rate / 1000: the whole file's rate, over every stream
            foreach (var clip in clips)
            {
                var kbps = Convert.ToInt32(FFMpeg.GetMovieInfo(clip)["bit_rate"]) / 1000;
                // The expected rate is size × 8 ÷ seconds ÷ 1000; 50 000 bytes over 2 s gives 200,
                // so 180 to 200 kbps is accepted.
                Assert.InRange(kbps, new FileInfo(clip).Length * 8 / Seconds(clip) / 1000 * 0.9, new FileInfo(clip).Length * 8 / Seconds(clip) / 1000);
            }
        }
    }
}
