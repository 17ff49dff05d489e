using Microsoft.AspNetCore.Components.Forms;

namespace POPCORN.Models
{
    /// <summary>
    /// One row of UploadScormDialog: a picked video (or the spare empty row while FileName is empty)
    /// and its chapter title. Id keys the row in the render tree, so each row gets its own.
    /// </summary>
    public class VideoChapter
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string FileName { get; set; }
        public string ChapterTitle { get; set; }
        public IBrowserFile BrowserFile { get; set; }
        public string TempFilePath { get; set; }
        public bool IsZipSource { get; set; }
        public string OriginalZipFileName { get; set; }
    }
}
