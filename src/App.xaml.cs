/*
 * Starts and guards the WPF application. On startup it merges every user setting with the
 * application resource dictionary and repairs the three speech-markup settings and the culture
 * name. It then builds the dependency-injection container for the Blazor web view, stores it as
 * the "services" resource, and sets the proxy and culture. It hooks three unhandled-exception
 * sources: cancellations are only logged, web-view-related failures lead to an installer offer and
 * exit, and domain-level exceptions exit with code 1. ShowErrorMessageAndMailAndExit chooses a
 * message by exact exception type, offers to mail the log file, and ends through
 * ShowMessageAndExit.
 */
using System;
using POPCORN.Properties;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Web;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using BlazorStrap;

namespace POPCORN
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>名称</summary>
        public const string Name = "POPCORN";

        // タイトル
        public static string Title => Name;

        /// <summary>
        /// Returns "en" whenever the saved culture name contains "en" anywhere, so "en-US" gives
        /// "en"; every other value gives "ja", so callers only ever see these two strings.
        /// </summary>
        public static string CIName
        {
            get
            {
                var isEN =POPCORN. Properties.Settings.Default.CIName.Contains("en");
                return isEN ? "en" : "ja";
            }
        }

        /// <summary>
        /// ユーザー名
        /// </summary>
        public static string UserName { get; set; }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Logging is activated at INFO level before the later startup steps write to the log.
            Global.Log.Activate("INFO");
            #region set db settings

            // When a key is missing from the resources, the saved setting is copied in; when the
            // resources already define it, the resource value wins and overwrites the setting.
            foreach (SettingsProperty item in POPCORN.Properties.Settings.Default.Properties) {
                if (!Current.Resources.Contains(item.Name)) {
                    Current.Resources[item.Name] = POPCORN.Properties.Settings.Default[item.Name];
                } else {
                    POPCORN.Properties.Settings.Default[item.Name] = Current.Resources[item.Name];
                }
            }

            // Saved before the SSML and culture corrections below, so those corrected values are
            // held only in memory until another Save.
            POPCORN.Properties.Settings.Default.Save();
            // An empty value or one not starting with a lowercase ASCII letter is replaced;
            // "Strong" or "1.2" fail the pattern and become "moderate". Setting and resource are
            // both written so they stay equal.
            if (string.IsNullOrEmpty(POPCORN.Properties.Settings.Default.SSMLEmphasis) || !Regex.IsMatch(POPCORN.Properties.Settings.Default.SSMLEmphasis, "^[a-z]")) {
                POPCORN.Properties.Settings.Default.SSMLEmphasis = "moderate";
                Current.Resources["SSMLEmphasis"] = "moderate";
            }

            // Same repair for the speaking rate, falling back to "slow".
            if (string.IsNullOrEmpty(POPCORN.Properties.Settings.Default.SSMLRate) || !Regex.IsMatch(POPCORN.Properties.Settings.Default.SSMLRate, "^[a-z]")) {
                POPCORN.Properties.Settings.Default.SSMLRate = "slow";
                Current.Resources["SSMLRate"] = "slow";
            }

            // Same repair for the volume, falling back to "soft".
            if (string.IsNullOrEmpty(POPCORN.Properties.Settings.Default.SSMLVolume) || !Regex.IsMatch(POPCORN.Properties.Settings.Default.SSMLVolume, "^[a-z]")) {
                POPCORN.Properties.Settings.Default.SSMLVolume = "soft";
                Current.Resources["SSMLVolume"] = "soft";
            }

            #endregion
            // Covers UI-thread exceptions, exceptions of faulted tasks nobody observed, and
            // exceptions escaping any other thread.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            var services = new ServiceCollection();
            services.AddWpfBlazorWebView();
            // Registering the existing ResourceService.Current instance makes the container hand
            // out that same object.
            services.AddSingleton(ResourceService.Current);
            services.AddSingleton<WindowStateService>();
            // Replaces the logger used by Blazor ErrorBoundary components with
            // MyErrorBoundaryLogger.
            services.AddSingleton<Microsoft.AspNetCore.Components.Web.IErrorBoundaryLogger, MyErrorBoundaryLogger>();
            services.AddBlazorStrap();
            Resources.Add("services", services.BuildServiceProvider());

            // Stricter than the CIName getter: anything but exactly "en", such as "en-US", is
            // rewritten to "ja" here.
            if(POPCORN.Properties.Settings.Default.CIName != "en")
            {
                POPCORN.Properties.Settings.Default.CIName = "ja";
                Current.Resources["CIName"] = "ja";
            }

            Global.Log.Info("ProxySet");
            WebRequestResponse.SetProxySetting();
            Global.Log.Info("APP");

            // By this point the culture name is "en" or "ja", so ChangeCulture gets only one of
            // those.
            ResourceService.Current.ChangeCulture(POPCORN.Properties.Settings.Default.CIName);
        }

        /// <summary>
        /// プログラムのパス
        /// </summary>
        public static string ExecutablePath => System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Win32 native error code compared against Win32Exception.NativeErrorCode below.
        /// </summary>
        const int ERROR_NOT_ENOUGH_MEMORY = 8;

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            ExitDueToUnhandledExceptionIfFatal(ex, "UI");
            // Marking the exception handled stops the dispatcher from terminating the application,
            // so the app keeps running unless the check above ends the process.
            e.Handled = true;
        }

        /// <summary>
        /// エラー内容をメールに添付して送信
        /// </summary>
        /// <param name="ex"></param>
        /// <remarks></remarks>
        public static void ShowErrorMessageAndMailAndExit(Exception e)
        {
            // Matching uses exact type equality, so a subclass such as InsufficientMemoryException
            // skips the OutOfMemoryException branch and falls through to the mail prompt.
            if (e.GetType() == typeof(Win32Exception))
            {
                // A Win32Exception with any other native code falls through to the mail prompt
                // below.
                if (((Win32Exception)e).NativeErrorCode == ERROR_NOT_ENOUGH_MEMORY)
                {
                    ShowMessageAndExit(POPCORN.Properties.Resources.CommonNotEnoughMemory1 + "\n" + POPCORN.Properties.Resources.CommonNotEnoughMemory2 + "\n" + POPCORN.Properties.Resources.CommonRestartProgram.Replace("ProgramName", Name) + "\n" + POPCORN.Properties.Resources.CommonFinishProgram.Replace("ProgramName", Name), MessageBoxImage.Information);
                }
            }
            else if (e.GetType() == typeof(OutOfMemoryException))
            {
                Global.Log.Fatal(e);
                ShowMessageAndExit(POPCORN.Properties.Resources.CommonOutOfMemory.Replace("ProgramName", Name) + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonFinishProgram.Replace("ProgramName", Name), MessageBoxImage.Stop);
            }
            else if (e.GetType() == typeof(NullReferenceException))
            {
                Global.Log.Fatal(e);
                ShowMessageAndExit(POPCORN.Properties.Resources.CommonSomeError + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonFinishProgram.Replace("ProgramName", Name), MessageBoxImage.Stop);
            }
            else if (e.GetType() == typeof(InvalidComObjectException))
            {
                Global.Log.Fatal(e);
                ShowMessageAndExit(POPCORN.Properties.Resources.CommonSomeError + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonFinishProgram.Replace("ProgramName", Name), MessageBoxImage.Stop);
            }
            else if (e.GetType() == typeof(Exception))
            {
                // A plain Exception gets the start-up message only when its text equals the
                // CommonWindowsInfo resource exactly.
                if (e.Message == POPCORN.Properties.Resources.CommonWindowsInfo)
                {
                    Global.Log.Fatal(e);
                    ShowMessageAndExit(POPCORN.Properties.Resources.CommonInvalidStartUp1.Replace("ProgramName", Name) + "\n" + POPCORN.Properties.Resources.CommonInvalidStartUp2 + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonFinishProgram.Replace("ProgramName", Name), MessageBoxImage.Stop);
                }
            }

            // Reached only when no branch above has exited. No is the default button, and both
            // answers end in ShowMessageAndExit.
            if (MessageBox.Show(POPCORN.Properties.Resources.CommonCannotContinue.Replace("ProgramName", Name) + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonSendMessageDeveloper + "\n" + "\n" + POPCORN.Properties.Resources.CommonMessageDeveloperConfirm, POPCORN.Properties.Resources.CommonMessageDeveloperTitle.Replace("ProgramName", Name), MessageBoxButton.YesNo, MessageBoxImage.Stop, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // exMail is not shown; only the success flag chooses which message appears.
                if (SendErrorMessageMail(e, Global.Log.FilePath, out Exception exMail))
                {
                    ShowMessageAndExit(POPCORN.Properties.Resources.CommonSendErrorLog + "\n" + POPCORN.Properties.Resources.CommonErrorSendMessage, MessageBoxImage.Information);
                }
                else
                {
                    ShowMessageAndExit(POPCORN.Properties.Resources.CommonSendErrorLogError + "\n" + POPCORN.Properties.Resources.CommonErrorType + "　　　" + e.GetType() + "\n" + POPCORN.Properties.Resources.CommonErrorMessage + e.Message + "\n" + "\n" + POPCORN.Properties.Resources.CommonErrorSendMessage, MessageBoxImage.Information);
                }
            }
            else
            {
                if (e != null) { Global.Log.Fatal(e); }
                ShowMessageAndExit(POPCORN.Properties.Resources.CommonNotSendLog + "\n" + POPCORN.Properties.Resources.CommonErrorSendMessage, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Exits with code 0 even on error paths.
        /// </summary>
        private static void ShowMessageAndExit(string message, MessageBoxImage icon)
        {
            ShowMessage(message, icon);
            Environment.Exit(0);
        }

        /// <summary>
        /// プロジェクト名を表題としたメッセージボックスを表示
        /// </summary>
        /// <param name="message">メッセージ内容</param>
        /// <param name="icon">アイコンの種類</param>
        /// <remarks>MessageBoxIcon.Errorを指定した場合はlogに例外として書き込まれるため注意</remarks>
        public static void ShowMessage(string message, MessageBoxImage icon)
        {
            ShowMessage(message, Title, icon);
        }

        /// <summary>
        /// メッセージボックスを表示
        /// </summary>
        /// <param name="message">メッセージ内容</param>
        /// <param name="title">タイトル</param>
        /// <param name="icon">アイコンの種類</param>
        /// <remarks>MessageBoxIcon.Errorを指定した場合はlogに例外として書き込まれるため注意</remarks>
        public static void ShowMessage(string message, string title, MessageBoxImage icon)
        {
            // In WPF, Stop and Hand share Error's value and Exclamation shares Warning's, so Stop
            // boxes log at Error level; Information and other icons log at Info.
            if (icon == MessageBoxImage.Error)
            {
                Global.Log.Error(message);
            }
            else if (icon == MessageBoxImage.Warning)
            {
                Global.Log.Warn(message);
            }
            else
            {
                Global.Log.Info(message);
            }
            MessageBox.Show(message, title, MessageBoxButton.OK, icon);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Only the first inner exception of the AggregateException is passed on; if it is
            // null, the handler gets null.
            Exception ex = e.Exception.InnerException;
            ExitDueToUnhandledExceptionIfFatal(ex, "background");
        }
        
        /// <summary>
        /// Offers to run the WebView2 installer expected beside the executable, then exits with
        /// code 1 whichever button is pressed.
        /// </summary>
        public void ShowNotFoundWebViewWindowAndExit()
        { 
            var result = MessageBox.Show(POPCORN.Properties.Resources.ConfirmDownloadWebview, Name, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No);
            if(result == MessageBoxResult.Yes)
            {
                Global.ProcessStart(Path.Combine(Path.GetDirectoryName(ExecutablePath),"MicrosoftEdgeWebview2Setup.exe"));
            }
            Environment.Exit(1);
        }
        /// <summary>
        /// Either kind of cancellation is logged at Info and otherwise ignored, with no dialog.
        /// </summary>
        private void ExitDueToUnhandledExceptionIfFatal(Exception? e, string sourceName)
        {
            if (e is TaskCanceledException)
            {
                Global.Log.Info(e);
                return;
            }
            else if (e is OperationCanceledException)
            {
                Global.Log.Info(e);
                return;
            }
            
            string message = POPCORN.Properties.Resources.UnhandledException;
            if (e != null)
            {
                // Appends the exception message and the name of the method that threw it.
                message += $"\n({e.Message} @ {e.TargetSite.Name})";
            }
            Global.Log.Fatal(e);
            // Case-insensitive check for "webview" or the reflection-invocation wrapper text; a
            // match leads to ShowNotFoundWebViewWindowAndExit, which does not return.
            if (e != null && (e.Message.ToLower().Contains("webview") || e.Message.ToLower().Contains("by the target of an invocation"))){
                Global.Log.Fatal(e);
                ShowNotFoundWebViewWindowAndExit();
            }
            // Any other exception only gets a warning box, and the process is not ended here.
            MessageBox.Show(message, $"Unhandled Exception ({sourceName})", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Runs for exceptions that no code caught; after the message box the process always exits
        /// with code 1.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case ex is null and the message is
            // the resource text alone.
            Exception? ex = e.ExceptionObject as Exception;
            string message = POPCORN.Properties.Resources.UnhandledException;
            if (ex != null)
            {
                message += $"\n({ex.Message} @ {ex.TargetSite.Name})";
            }
            Global.Log.Fatal(ex);
            MessageBox.Show(message, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }

        /// <summary>
        /// エラー内容をメールに添付して送信
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static bool SendErrorMessageMail(Exception e, string attachFilePath, out Exception exMail)
        {
            // Stays null when sending succeeds.
            exMail = null;
            try
            {
                Global.Log.Fatal(e);
                // Mailオブジェクト
                var mail = new MailMessage("app@errors.example", "alert@errors.example", POPCORN.Properties.Resources.CommonExceptionNotification + e.GetType(), LoggerImpl.ErrorMessage(e));
                // 添付ファイル
                var attach = new Attachment(new FileStream(attachFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), new System.Net.Mime.ContentType("application/octet-stream; name=" + Path.GetFileName(attachFilePath)));
                // The log file is opened with FileShare.ReadWrite so it can be read even while the
                // logger still has it open.
                mail.Attachments.Add(attach);

                // Sends over port 587 with EnableSsl, using credentials taken from the user
                // settings, with a timeout of 60000 ms.
                var client = new SmtpClient("smtp.errors.example")
                {
                    Port = 587,
                    EnableSsl = true,
                    Credentials = new NetworkCredential(POPCORN.Properties.Settings.Default.SmtpUser
                                                            , POPCORN.Properties.Settings.Default.SmtpPassword),
                    Timeout = 60000
                };
                //タイムアウト時間を１分に設定
                client.Send(mail);
                // Disposing the message also disposes its attachments and the file stream they
                // wrap.
                mail.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure, including a missing log file or an SMTP error, returns false with
                // the cause in exMail and logs it as a warning.
                exMail = ex;
                Global.Log.Warn(ex);
                return false;
            }

            return true;
        }
    }

}
