using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace POPCORN
{
    /// <summary>
    /// What every part of the program shares: the log, temp folders, process start and exit.
    /// </summary>
    public static class Global
    {
        public static LoggerImpl Log { get; } = new LoggerImpl(App.Name);

        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>Opens a file, folder or URL with the program the system assigns to it.</summary>
        public static void ProcessStart(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>Ends the program; the window's close confirmation is not asked again.</summary>
        public static void AppExit()
        {
            Log.Info("AppExit");
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
        }

        // The stored proxy password is kept out of plain sight in the user settings.
        private static byte[] CipherKey => SHA256.HashData(Encoding.UTF8.GetBytes(App.Name + Environment.UserName + Environment.MachineName));

        public static string Encrypt(string plain)
        {
            if (string.IsNullOrEmpty(plain)) { return ""; }
            using var aes = Aes.Create();
            aes.Key = CipherKey;
            var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(data).ToArray());
        }

        public static string Decrypt(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) { return ""; }
            var bytes = Convert.FromBase64String(cipher);
            using var aes = Aes.Create();
            aes.Key = CipherKey;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }

        private static string TempRoot => Path.Combine(Path.GetTempPath(), App.Name);

        private static string CreatedDir(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>The program's working folder for temporary files.</summary>
        public static string GetPopcornTempDirName() => CreatedDir(Path.Combine(TempRoot, "work"));

        /// <summary>A new, unused path in the working folder, to use as a file or a folder name.</summary>
        public static string GetPopcornTempFileName() => Path.Combine(GetPopcornTempDirName(), Path.GetRandomFileName());

        /// <summary>The same path each time for one name, such as FFMpeg's "tmp.mp4"; a new name is the overload above.</summary>
        public static string GetPopcornTempFileName(string suffix) => Path.Combine(GetPopcornTempDirName(), suffix);

        /// <summary>Where a generated video or HTML is laid out before it is uploaded.</summary>
        public static string GetUploadTempDirRoot() => CreatedDir(Path.Combine(TempRoot, "upload"));

        public static void DeleteUploadTempDir() => MyFile.DeleteDirectory(Path.Combine(TempRoot, "upload"));

        public static string MakeGuid() => Guid.NewGuid().ToString("N");

        /// <summary>Where slides are exported and a deck's work files are kept.</summary>
        public static string PowerPointTempPath => CreatedDir(Path.Combine(TempRoot, "ppt"));

        /// <summary>Where a SCORM package is unpacked and edited before it is zipped again.</summary>
        public static string ScormPrevPath => Path.Combine(TempRoot, "scorm");
    }
}
