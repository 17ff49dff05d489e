using System.Runtime.CompilerServices;

// Settings, Auth and the log are process-wide, as in the program: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace POPCORN.Tests
{
    internal static class TestSetup
    {
        /// <summary>The program activates its log first thing at start (App.Application_Startup).</summary>
        [ModuleInitializer]
        internal static void Start()
        {
            Global.Log.Activate("INFO");
        }

        /// <summary>A new empty folder for one test's files.</summary>
        internal static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "popcorn-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A clip of the given length with picture and sound, made by the program's ffmpeg.</summary>
        internal static string MakeClip(string dir, string name, double seconds, string size = "320x240")
        {
            var path = Path.Combine(dir, name);
            FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, $"-y -f lavfi -i testsrc=duration={seconds}:size={size}:rate=10 -f lavfi -i sine=frequency=440:duration={seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{path}\"");
            return path;
        }
    }
}
