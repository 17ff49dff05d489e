/*
 * Handles the main layout's menu actions: bundling log files into a ZIP the user saves, resetting
 * user settings while keeping connection and login values, showing version info, opening server
 * admin pages in the browser, opening a generated ZIP for preview, and logging out. Each message
 * dialog is filled through the one shared okDialogProps object, then StateHasChanged is called so
 * the dialog renders the new values, then okDialog is shown. File dialogs run on the WPF
 * dispatcher from inside Task.Run. The only state kept between calls is okDialogProps and the last
 * opened ZIP path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Win32;
using static POPCORN.ConfirmDialog;
using static POPCORN.Global;
using static POPCORN.LoggerImpl;
using static POPCORN.MyFile;
using static POPCORN.Properties.Resources;
using static POPCORN.Properties.Settings;

namespace POPCORN
{
    public partial class MainLayout
    {
        [Inject]
        IJSRuntime JS { get; set; }

        /// <summary>
        /// Gives Logout access to the progress tracker and the login modal.
        /// </summary>
        [Parameter]
        public Root root { get; set; }

        [Parameter]
        public bool NotOnSession { get; set; }

        private ConfirmDialog confirmDialog { get; set; }
        private OKDialog okDialog { get; set; }
        /// <summary>
        /// The browser-link methods and OpenGeneratedZip overwrite its icon, title and body in
        /// place, while OpenVersionInfo replaces it with a fresh instance.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new();

        public bool toggleDispTool { get; set; } = false;

        /// <summary>
        /// Path of the last ZIP picked in OpenGeneratedZip; empty until the first pick, and used
        /// only to choose the next dialog's starting folder.
        /// </summary>
        private string openedZipPath = "";

        public async Task SaveLog()
        {
            await Task.Run(() =>
            {
                // SaveFileDialog is a WPF dialog and is created and shown on the UI thread; Invoke
                // blocks this pool thread until that work ends, so the awaited task completes only
                // after the ZIP is moved.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new SaveFileDialog();
                    dialog.FileName = "popcorn_log";
                    dialog.DefaultExt = ".zip";
                    dialog.Filter = "ZIP|*.zip";
                    var result = dialog.ShowDialog();

                    // ShowDialog returns a nullable bool, so both cancel (false) and null skip the
                    // export.
                    if (result == true)
                    {
                        // Only files matching *.Log directly in DirPath are taken; subfolders are
                        // not searched, and with no matches the archive gets no entries.
                        var logFiles = Directory.GetFiles(DirPath, "*.Log", SearchOption.TopDirectoryOnly);

                        // TEMPフォルダにポワコン専用のZIPファイルを作成
                        var tempFile = Path.Combine(Path.GetTempPath(), "popcorn_log.zip");
                        // Update mode creates the file when nothing is at that path and otherwise
                        // opens the existing archive and adds to it. The using block closes before
                        // Move so the archive is fully written and its handle released.
                        using (var archive = ZipFile.Open(tempFile, ZipArchiveMode.Update))
                        {
                            foreach (var logFile in logFiles)
                            {
                                archive.CreateEntryFromFile(logFile, Path.GetFileName(logFile), CompressionLevel.Optimal);
                            }
                        }

                        // ダイアログで選択したファイルにZIPファイルを移動
                        var selectedFile = dialog.FileName;
                        // The third argument tells Move whether the chosen target already exists,
                        // as it does when the user confirmed overwriting in the save dialog.
                        Move(tempFile, selectedFile, File.Exists(selectedFile));
                    }
                });
            });
        }

        public void ResetSetting()
        {
            // The reset runs only through ConfirmedAction, so dismissing the confirmation leaves
            // all settings unchanged.
            confirmDialog.Show(new ConfirmDialogProps()
            {
                Body = MainClearValueConfirm,
                ConfirmedAction = ResetUserSettings
            });
        }

        public static void ResetUserSettings()
        {
            // 保持する値
            var keepList = new List<string>()
            {
                "MainDirPath",
                "ServerAddr",
                "textBoxProxyAddress",
                "numericUpDownProxyPort",
                "checkBoxUseProxyCert",
                "textBoxProxyAccount",
                "textBoxProxyPassword",
                "radioButtonUseProxy",
                "CompanyCode",
                "LoginName"
            };
            // 現在値を保持してリセットして再設定
            var keepValue = new Dictionary<string, object>();
            // Values are captured before Reset, because Reset returns every property to its
            // default and the kept values would otherwise be lost.
            foreach (var name in keepList)
            {
                keepValue.Add(name, Default[name]);
            }
            Default.Reset();
            foreach (SettingsProperty prop in Default.Properties)
            {
                // Copies each reset value into the WPF application resources under the same name,
                // so code reading settings from there sees the reset values rather than the old
                // ones.
                Application.Current.Resources[prop.Name] = Default[prop.Name];
            }
            // Restores kept names in both the settings and the resources; for example a LoginName
            // of "user1" is back in both places after the reset, while every other setting stays
            // at its default.
            foreach (var name in keepList)
            {
                Default[name] = keepValue[name];
                Application.Current.Resources[name] = keepValue[name];
            }
            // Without Save the reset exists only in memory and the previous values return on the
            // next start.
            Default.Save();
        }

        private void OpenVersionInfo()
        {
            // A new props object is used so IconClass starts null and no warning icon from an
            // earlier error carries over.
            okDialogProps = new OKDialogProps();
            okDialogProps.IconClass = null;
            okDialogProps.Title = "POPCORN";
            var message = Environment.NewLine + $"Version: {GetVersion()}" + Environment.NewLine +
                          "© Privedor Solutions Co., Ltd.";
            okDialogProps.Body = message;
            // StateHasChanged comes before Show so the dialog renders with the new title and body
            // rather than the previous ones.
            StateHasChanged();
            okDialog.Show();
        }

        private void LaunchVoiceDictionary()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/voice_decorations&lang={App.CIName}");
            }
            catch (Exception e)
            {
                // A failure to start the browser is logged and reported in the shared warning
                // dialog instead of propagating to the caller.
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }
        private void LaunchTranslationDictionary()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/translation_dictionaries&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        private void LinkManageVideo()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/videos&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        private void LinkManageHTML()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/html_slides&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        private void LinkFunctionUsage()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/usages&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        private void LinkChangePassword()
        {
            try
            {
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/password&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        public void LinkSttDictionary()
        {
            try
            {
                // Same pattern as the other link methods, but public, targeting the speech-to-text
                // dictionary page.
                ProcessStart($"{Default.ServerAddr.Trim('/')}/direct/{Auth.ApiKey}?to=/admin/s2t_dictionaries&lang={App.CIName}");
            }
            catch (Exception e)
            {
                Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
                StateHasChanged();
                okDialog.Show();
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it; failures of the preview step are caught
        /// inside the dispatcher callback.
        /// </summary>
        public async void OpenGeneratedZip()
        {
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new OpenFileDialog();
                    dialog.Filter = "POPCORN ZIP (.ZIP)|*.zip"; // Filter files by extension

                    // Starts in the folder of the previously opened ZIP when that path is set and
                    // its folder still exists; otherwise in My Documents.
                    dialog.InitialDirectory =
                        !string.IsNullOrWhiteSpace(openedZipPath) && Directory.Exists(Path.GetDirectoryName(openedZipPath))
                            ? Path.GetDirectoryName(openedZipPath)
                            : System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                    var result = dialog.ShowDialog();

                    if (result == true)
                    {
                        try
                        {
                            // The path is stored before the preview window is created, so the next
                            // dialog opens in this folder even if the file fails to load.
                            openedZipPath = dialog.FileName;
                            new HTMLPreviewWindow(dialog.FileName).Show();
                        }
                        catch (Exception ex)
                        {
                            // Any exception from constructing or showing the preview window is
                            // reported as a broken ZIP file.
                            Log.Error(ex);
                            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                            okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                            okDialogProps.Body = POPCORN.Properties.Resources.IsBrokenPOPCORNZipFile;
                            StateHasChanged();
                            okDialog.Show();
                        }

                    }
                });
            });
        }

        private async void Logout()
        {
            // Auth.Logout runs only with an active session, and any exception from it is swallowed
            // so the local session is cleared either way.
            if (Auth.HasActiveSession)
            {
                try
                {
                    Auth.Logout();
                }
                catch { }
            }
            // ClearSession completes before the backdrop is shown and a session refresh is
            // considered.
            await root.progressTracker.ClearSession(true);
            root.progressTracker.DisplayBackDrop = true;
            // RefreshSessionAsync starts only when the login modal is not already shown, and it is
            // not awaited, so Logout returns without waiting for it.
            if (!root.loginModal.Shown)
                root.RefreshSessionAsync();
        }
    }
}
