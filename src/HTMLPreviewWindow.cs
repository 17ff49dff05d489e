using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace POPCORN
{
    /// <summary>
    /// Window that shows a page the program generated: an HTML file as it is, or a zip the program
    /// made (HTML output, SCORM package), unpacked into a temp folder. A zip with no page of ours
    /// throws, and the caller reports the file as broken.
    /// </summary>
    public class HTMLPreviewWindow : Window
    {
        public HTMLPreviewWindow(string path)
        {
            var page = path;
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var dir = Path.Combine(Global.GetPopcornTempDirName(), Global.MakeGuid());
                ZipFile.ExtractToDirectory(path, dir);
                page = FindPage(dir) ?? throw new InvalidDataException(Properties.Resources.IsBrokenPOPCORNZipFile);
            }
            Title = Path.GetFileName(path);
            Width = 1024;
            Height = 768;
            Content = new WebView2 { Source = new Uri(Path.GetFullPath(page)) };
        }

        /// <summary>
        /// The page nearest the top: index.html (HTML output, at the root or in its named folder)
        /// or page0001.html (SCORM package). Null when there is neither.
        /// </summary>
        private static string FindPage(string dir)
        {
            return Directory.GetFiles(dir, "*.html", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) is "index.html" or "page0001.html")
                .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar))
                .FirstOrDefault();
        }
    }
}
