// Plain stand-in for Microsoft.WindowsAPICodePack.Shell and .Shell.PropertySystem: the shell
// Title property of a video is its container's title tag, read with ffprobe and written with
// ffmpeg, found where the program's FFMpeg class keeps them (Resources folder beside the program).
using System.Diagnostics;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// Stands in for the shell property system with two tools from the Resources folder beside the
    /// program, taking the 64- or 32-bit build by the OS bitness. Each read of Title runs ffprobe
    /// for the container's title tag. A property writer's Close runs ffmpeg with stream copy into a
    /// .tagged file, which then replaces the original. The library instead uses the Windows
    /// property store.
    /// </summary>
    public class ShellFile
    {
        internal string Path { get; private set; }
        public ShellProperties Properties { get; private set; }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            var file = new ShellFile { Path = path };
            file.Properties = new ShellProperties(file);
            return file;
        }

        internal static string Tool(string name) =>
            System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", name + (Environment.Is64BitOperatingSystem ? "64.exe" : "32.exe"));

        internal static string Run(string tool, params string[] args)
        {
            var start = new ProcessStartInfo(Tool(tool)) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(err.Result);
            return output;
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public readonly record struct PropertyKey(string Tag);

    public static class SystemProperties
    {
        public static class System
        {
            public static PropertyKey Title => new PropertyKey("title");
        }
    }

    public class ShellProperty<T>
    {
        readonly Func<T> read;
        internal ShellProperty(Func<T> read) { this.read = read; }
        public T Value => read();
    }

    public class ShellProperties
    {
        readonly ShellFile file;
        internal ShellProperties(ShellFile file) { this.file = file; System = new SystemPropertySet(file); }

        public SystemPropertySet System { get; }

        public ShellPropertyWriter GetPropertyWriter() => new ShellPropertyWriter(file);

        public class SystemPropertySet
        {
            internal SystemPropertySet(ShellFile file)
            {
                Title = new ShellProperty<string>(() => ShellFile.Run("ffprobe", "-v", "error", "-show_entries", "format_tags=title",
                    "-of", "default=noprint_wrappers=1:nokey=1", file.Path).Trim());
            }

            public ShellProperty<string> Title { get; }
        }
    }

    /// <summary>Collects the values written; Close writes them into the file (a stream copy).</summary>
    public class ShellPropertyWriter
    {
        readonly ShellFile file;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        internal ShellPropertyWriter(ShellFile file) { this.file = file; }

        public void WriteProperty(PropertyKey key, object value) => values[key.Tag] = value?.ToString() ?? "";

        public void Close()
        {
            if (values.Count == 0) return;
            var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file.Path)), Path.GetFileNameWithoutExtension(file.Path) + ".tagged" + Path.GetExtension(file.Path));
            var args = new List<string> { "-y", "-v", "error", "-i", file.Path, "-map", "0", "-c", "copy" };
            foreach (var v in values) { args.Add("-metadata"); args.Add(v.Key + "=" + v.Value); }
            args.Add(tmp);
            ShellFile.Run("ffmpeg", args.ToArray());
            File.Move(tmp, file.Path, true);
            values.Clear();
        }
    }
}
