/*
 * Shows a modal dialog that scans the video files in a chosen folder with FFMpeg and lists each
 * file's bit rate. The render tree is built by hand. A read-only path box and a browse button open
 * a Windows folder picker on the WPF dispatcher, a run button starts Do, and a table renders
 * MovieInfos. Do saves the chosen path, collects matching files through SourceMovieFiles and fills
 * MovieInfos on a background task while a please-wait dialog with a cancel button is shown. Work
 * on the UI from background threads goes through Application.Current.Dispatcher, and Cancel hides
 * the modal and hands control back through root and closeAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Properties;
using BlazorStrap;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Threading;
using System.Windows;

namespace POPCORN
{
    /// <summary>
    /// Component with no markup file of its own. BuildRenderTree writes the whole tree, and the
    /// child dialogs it captures are the only way the methods reach the modal, the message box and
    /// the wait dialog.
    /// </summary>
    public class VideoInfoDialog : ComponentBase
    {
        [Inject]
        IJSRuntime JS { get; set; }

        /// <summary>
        /// Host state object that Cancel updates after the modal is hidden.
        /// </summary>
        [Parameter]
        public Root root { get; set; }
        /// <summary>
        /// Invoked last by Cancel, after the modal is hidden and root is refreshed.
        /// </summary>
        [Parameter]
        public Action closeAction { get; set; }
        [Parameter]
        public Action clearSessionAction { get; set; }
        OKDialog okDialog { get; set; }
        BSModal bsModal { get; set; }
        ConfirmDialog confirmDialog { get; set; }
        ConfirmDialogYesNo confirmDialogYesNo { get; set; }
        PleaseWaitDialog pleaseWaitDialog { get; set; }
        OKDialogProps okDialogProps { get; set; } = new();
        ConfirmDialogProps confirmDialogProps { get; set; } = new();
        /// <summary>
        /// Semicolon-separated glob patterns. The trailing semicolon leaves an empty entry that
        /// MovieExtensionList filters out.
        /// </summary>
        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;";
        List<string> MovieExtensionList
        {
            get
            {
                // Worked case: "*.mp4;...;*.mts;" loses its stars, splits into nine pieces
                // including a trailing empty one, and the blank filter leaves eight lowercase
                // suffixes such as ".mp4". The list is rebuilt on every access.
                return MovieExtensions.Replace("*", "").Split(';').ToList()
                    .FindAll(g => !string.IsNullOrWhiteSpace(g));
            }
        }

        bool _disableInputs = false;
        /// <summary>
        /// The setter calls StateHasChanged, so each change re-renders the dialog.
        /// SelectFolderSource uses this flag to block a second folder picker while one is open.
        /// </summary>
        bool disableInputs
        {
            get
            {
                return _disableInputs;
            }
            set
            {
                _disableInputs = value;
                StateHasChanged();
            }
        }

        string? _selectedPath;
        /// <summary>
        /// Static, so every instance of the dialog shares the rows and they survive closing and
        /// reopening until Do replaces the list. Each pair holds a display path and a formatted bit
        /// rate.
        /// </summary>
        static List<KeyValuePair<string, string>> MovieInfos = new();

        /// <summary>
        /// The setter re-renders on every assignment, which keeps the path box and the enabled
        /// state of the browse button in step with the value.
        /// </summary>
        public string? selectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                _selectedPath = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sequence numbers are fixed constants so Blazor can diff renders. The rows inside the
        /// foreach reuse the same numbers on each pass, which the diff accepts inside a loop.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "Class", "tool-dialog");
            builder.AddAttribute(2, "IsCentered", true);
            builder.AddAttribute(3, "IsStaticBackdrop", true);
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(7, "h5");
                header.AddAttribute(8, "class", "modal-title");
                header.AddContent(9, Resources.MainMenuVideoInfo);
                header.CloseElement();
            }));
            builder.AddAttribute(10, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<BSRow>(11);
                content.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(13);
                    row.AddAttribute(14, "Column", "4");
                    row.AddAttribute(15, "Class", "text-end th");
                    row.AddAttribute(16, "ChildContent", (RenderFragment)(col =>
                    {
                        col.AddContent(17, Resources.MovieInfoTargetFiles);
                        col.AddMarkupContent(18, ":\r\n            ");
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(19, "\r\n            ");
                    row.OpenComponent<BSCol>(20);
                    row.AddAttribute(21, "Column", "6");
                    row.AddAttribute(22, "Class", "text-start");
                    row.AddAttribute(23, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(24, "input");
                        col.AddAttribute(25, "type", "text");
                        col.AddAttribute(26, "class", "w-100 form-control");
                        col.AddAttribute(27, "style", "cursor:pointer; height: -webkit-fill-available;");
                        // Shows the current path. The box is read-only, and clicking it opens the
                        // same folder picker as the browse button.
                        col.AddAttribute(28, "value", selectedPath);
                        col.AddAttribute(29, "placeholder", "");
                        col.AddAttribute(30, "readonly", "readonly");
                        col.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolderSource));
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(32, "\r\n            ");
                    row.OpenComponent<BSCol>(33);
                    row.AddAttribute(34, "Column", "2");
                    row.AddAttribute(35, "Class", "text-start");
                    row.AddAttribute(36, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenElement(37, "fieldset");
                        // Re-evaluated on each render: the browse button is disabled whenever
                        // selectedPath is not an existing directory, for example when it is null
                        // or points to a file.
                        col.AddAttribute(38, "disabled", !Directory.Exists(selectedPath));
                        col.OpenComponent<BSButton>(39);
                        col.AddAttribute(40, "Class", "popcorn-button-outlined btn-sm");
                        col.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolderSource));
                        col.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(43, Resources.Reference);
                            button.AddMarkupContent(44, "...\r\n                    ");
                        }));
                        col.CloseComponent();
                        col.CloseElement();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(45, "\r\n        <hr>\r\n        ");
                content.OpenComponent<BSRow>(46);
                content.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(48);
                    row.AddAttribute(49, "Column", "8");
                    row.AddAttribute(50, "Class", "text-end th");
                    row.CloseComponent();
                    row.AddMarkupContent(51, "\r\n            ");
                    row.OpenComponent<BSCol>(52);
                    row.AddAttribute(53, "Column", "4");
                    row.AddAttribute(54, "Class", "text-end th");
                    row.AddAttribute(55, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(56);
                        col.AddAttribute(57, "Class", "popcorn-button");
                        // Starts the scan. Do returns at once and the work continues on a
                        // background task.
                        col.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Do));
                        col.AddAttribute(59, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(60, Resources.MainMenuVideoInfo);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                content.AddMarkupContent(61, "\r\n\r\n        ");
                content.OpenElement(62, "div");
                content.AddAttribute(63, "class", "row px-4");
                content.OpenElement(64, "div");
                content.AddAttribute(65, "style", "overflow-y: auto; height:330px;");
                content.OpenElement(66, "table");
                content.AddAttribute(67, "class", "col-12");
                content.AddAttribute(68, "style", "border:1px #ddd solid");
                content.OpenElement(69, "thead");
                content.OpenElement(70, "tr");
                content.OpenElement(71, "td");
                content.AddAttribute(72, "class", "p-1 col-9 text-start");
                content.AddAttribute(73, "style", "border:1px #ddd solid; background-color:#eee");
                content.OpenElement(74, "small");
                content.AddContent(75, Resources.CommonFilename);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(76, "\r\n                            ");
                // The bitrate header is static markup, while the filename header comes from the
                // localized resources.
                content.AddMarkupContent(77, "<td class=\"p-1 col-3 text-start\" style=\"border:1px #ddd solid; background-color:#eee\"><small>bitrate</small></td>");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(78, "\r\n                    ");
                content.OpenElement(79, "tbody");
                // Reads MovieInfos only at render time. Rows added by the background scan appear
                // only after the StateHasChanged call that Do makes once the loop ends.
                foreach (var info in MovieInfos)
                {
                    content.OpenElement(80, "tr");
                    content.OpenElement(81, "td");
                    content.AddAttribute(82, "style", "border:1px #ddd solid");
                    content.AddAttribute(83, "class", "p-1 text-start");
                    content.AddContent(84, info.Key);
                    content.CloseElement();
                    content.AddMarkupContent(85, "\r\n                                ");
                    content.OpenElement(86, "td");
                    content.AddAttribute(87, "style", "border:1px #ddd solid");
                    content.AddAttribute(88, "class", "p-1 text-end");
                    content.AddContent(89, info.Value);
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(90, "\r\n        ");
                content.OpenComponent<BSRow>(91);
                content.AddAttribute(92, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<BSCol>(93);
                    row.AddAttribute(94, "Column", "9");
                    row.CloseComponent();
                    row.AddMarkupContent(95, "\r\n            ");
                    row.OpenComponent<BSCol>(96);
                    row.AddAttribute(97, "Column", "3");
                    row.AddAttribute(98, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<BSButton>(99);
                        col.AddAttribute(100, "Class", "popcorn-button-outlined w-100");
                        col.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                        col.AddAttribute(102, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(103, Resources.CommonCancel);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                content.CloseComponent();
            }));
            // Sets bsModal once the modal has rendered. ShowAsync and Cancel dereference it, so
            // they must run after the first render.
            builder.AddComponentReferenceCapture(104, value => bsModal = (BSModal)value);
            builder.CloseComponent();
            builder.AddMarkupContent(105, "\r\n\r\n");
            builder.OpenComponent<OKDialog>(106);
            // The message box takes its parameters from okDialogProps at render time.
            // CommonErrorDialog therefore replaces the props and re-renders before calling Show.
            builder.AddAttribute(107, "Body", okDialogProps.Body);
            builder.AddAttribute(108, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(109, "Title", okDialogProps.Title);
            builder.AddAttribute(110, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(111, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(112, "\r\n");
            builder.OpenComponent<ConfirmDialog>(113);
            builder.AddComponentReferenceCapture(114, value => confirmDialog = (ConfirmDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(115, "\r\n");
            builder.OpenComponent<ConfirmDialogYesNo>(116);
            builder.AddComponentReferenceCapture(117, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
            builder.CloseComponent();
            builder.AddMarkupContent(118, "\r\n");
            builder.OpenComponent<PleaseWaitDialog>(119);
            builder.AddComponentReferenceCapture(120, value => pleaseWaitDialog = (PleaseWaitDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns at once if a picker is already open. Otherwise it sets the flag and runs the
        /// picker from a pool thread that hands the call to the WPF dispatcher, so the dialog
        /// itself opens on the UI thread.
        /// </summary>
        async void SelectFolderSource()
        {
            if (disableInputs)
            {
                return;
            }
            disableInputs = true;
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Opens in the current path when it is an existing directory, otherwise in the
                    // user's Documents folder.
                    using var dialog = new CommonOpenFileDialog
                    {
                        Title = Resources.SelectFolder,
                        InitialDirectory = Directory.Exists(selectedPath) ? selectedPath :
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        IsFolderPicker = true,
                    };
                    if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                    {
                        selectedPath = dialog.FileName;
                    }
                    // Cleared inside the dispatcher callback, after ShowDialog returns, so the
                    // inputs stay locked for as long as the picker is open, whether the user
                    // confirms or cancels.
                    disableInputs = false;
                });
            });

        }

        /// <summary>
        /// Shows a warning-styled message box with the shared error title and the given text. New
        /// props are set and rendered before Show, so the box never displays the previous message.
        /// </summary>
        void CommonErrorDialog(string body)
        {
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = Resources.CommonError;
            okDialogProps.Body = body;
            StateHasChanged();
            okDialog.Show();
        }

        /// <summary>
        /// Not awaited, so the modal's show runs alongside the path setup. The path comes from the
        /// saved setting and falls back to Documents when it is blank or not a directory, for
        /// example when it is a saved file path or a deleted folder.
        /// </summary>
        public void ShowAsync()
        {
            bsModal.ShowAsync();
            selectedPath = Settings.Default.InfoMovieSource;
            if (string.IsNullOrWhiteSpace(selectedPath)
                || !Directory.Exists(selectedPath))
            {
                selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            StateHasChanged();
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Dispatcher.Invoke runs the async lambda on the UI thread and returns its Task, so
        /// awaiting it waits for the wait dialog to finish showing. The body text gets "..."
        /// appended.
        /// </summary>
        async Task ShowPleaseWaitDialog(string str, Action? cancelAction = null)
        {
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                pleaseWaitDialog.SetBody(str + "...");
                await pleaseWaitDialog.ShowAsync(cancelAction);
            });

        }

        /// <summary>
        /// Persists the selection to user settings and to the application resource
        /// "InfoMovieSource" before scanning, so the next ShowAsync reopens the same place. The
        /// scan runs on a pool thread and Do returns without waiting.
        /// </summary>
        void Do()
        {
            Settings.Default.InfoMovieSource = selectedPath!;
            Settings.Default.Save();
            Application.Current.Resources["InfoMovieSource"] = selectedPath!;
            Task.Run(async () =>
            {
                // Each read of SourceMovieFiles hits the disk again, so the list is taken once
                // here and then sorted with the default string comparer, which sets the row order.
                var sources = SourceMovieFiles;
                sources.Sort();
                // The list is replaced rather than cleared, so the previous results vanish before
                // new rows are added.
                MovieInfos = new();
                var totalCount = 0;
                try
                {
                    // The cancel callback only sets a flag. The loop reads it after each file, so
                    // the file being processed when cancel is pressed is still listed.
                    await ShowPleaseWaitDialog(Resources.CommonWait, () =>
                    {
                        pleaseWaitDialog.Canceled = true;
                    });
                    var task = Task.Run(() =>
                    {
                        foreach (var source in sources)
                        {
                            var dic = new Dictionary<string, string>();
                            try
                            {
                                dic = FFMpeg.GetMovieInfo(source);
                            }
                            catch (Exception)
                            {
                                // Files that FFMpeg cannot read are skipped with no row and no
                                // count, so one bad file does not stop the scan.
                                continue;
                            }
                            // Strips the chosen folder from the full path to get a display name.
                            // For example, "C:\Videos" and "C:\Videos\a.mp4" give "\a.mp4", then
                            // "a.mp4" after the separators are trimmed.
                            var relativePath = source.Replace(selectedPath!, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            var bitRate = dic["bit_rate"];
                            // Integer division to kbps, grouped by the current culture: "1234567"
                            // becomes 1234567 / 1000 = 1234, shown as "1,234 kbps". A missing
                            // "bit_rate" key, a non-numeric value or one above int.MaxValue throws
                            // here and faults the task.
                            var bitRateText = String.Format("{0:#,0}" + " kbps", Convert.ToInt32(bitRate) / 1000);
                            MovieInfos.Add(new(relativePath, bitRateText));
                            if (pleaseWaitDialog.Canceled)
                            {
                                // Thrown with no token, so the task ends faulted rather than
                                // canceled. The check after the loop recognizes this exception and
                                // treats cancellation as a normal finish that keeps the rows
                                // gathered so far.
                                throw new System.Threading.Tasks.TaskCanceledException();
                            }
                            totalCount++;
                        }
                    });
                    // Blocks this pool thread until the scan task reaches a final state. Only
                    // after that are the results rendered or the error raised.
                    while (!task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                    {
                    }
                    if (task.IsFaulted && !(task.Exception?.InnerException is TaskCanceledException))
                    {
                        // Any fault other than cancellation is rethrown by awaiting the task.
                        // Await unwraps it to the original exception, which the catch below logs
                        // and shows.
                        await task;
                    }

                    // Re-renders on the UI thread so the filled table appears, then closes the
                    // wait dialog.
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        StateHasChanged();
                        await pleaseWaitDialog.CloseAsync();
                    });
                }
                catch (Exception ex)
                {
                    // The exception is logged, the wait dialog is closed, and its message is shown
                    // in the error box, in that order on the UI thread.
                    Global.Log.Error(ex);
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await pleaseWaitDialog.CloseAsync();
                        CommonErrorDialog(ex.Message);
                    });
                }
            });

        }

        /// <summary>
        /// Waits for the modal to hide, then clears NotOnSession on root and refreshes it before
        /// notifying the owner through closeAction.
        /// </summary>
        async void Cancel()
        {
            await bsModal.HideAsync();
            root.NotOnSession = false;
            root.RefreshState();
            closeAction();
        }

        string? _progressString = "";
        /// <summary>
        /// The setter forwards the text to the wait dialog's body on the UI thread, so it can be
        /// assigned from a background thread.
        /// </summary>
        string? progressString
        {
            get
            {
                return _progressString;
            }
            set
            {
                _progressString = value;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pleaseWaitDialog.SetBody(_progressString);
                });
            }
        }

        /// <summary>
        /// A blank path gives an empty list and an existing file gives just itself, whatever its
        /// extension. An existing directory gives its top-level files whose lowercased names end
        /// with a listed suffix, so "CLIP.MP4" matches. Any other path gives an empty list.
        /// </summary>
        List<string> SourceMovieFiles
        {
            get
            {
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    return new List<string>();
                }
                else if (File.Exists(selectedPath))
                {
                    return new List<string>() { selectedPath };
                }
                else if (Directory.Exists(selectedPath))
                {
                    var result = new List<string>();
                    foreach (var file in Directory.GetFiles(selectedPath!))
                    {
                        if (MovieExtensionList.Exists(g => file.ToLower().EndsWith(g)))
                        {
                            result.Add(file);
                        }
                    }
                    return result;
                }
                else
                {
                    return new List<string>();
                }
            }
        }

    }
}
