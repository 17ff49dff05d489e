// Plain stand-in for Microsoft.WindowsAPICodePack.Dialogs: the folder picker hands on to WPF's
// OpenFolderDialog (a file picker to OpenFileDialog).
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Shows WPF's OpenFolderDialog or OpenFileDialog, as IsFolderPicker says. Dispose does nothing
    /// here, while the library's dialog releases its native dialog.
    /// </summary>
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public bool IsFolderPicker { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                var folder = new Microsoft.Win32.OpenFolderDialog { Title = Title, InitialDirectory = InitialDirectory };
                if (folder.ShowDialog() != true) return CommonFileDialogResult.Cancel;
                FileName = folder.FolderName;
            }
            else
            {
                var file = new Microsoft.Win32.OpenFileDialog { Title = Title, InitialDirectory = InitialDirectory };
                if (file.ShowDialog() != true) return CommonFileDialogResult.Cancel;
                FileName = file.FileName;
            }
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() { }
    }
}
