/*
 * Runs a login modal. OK, started by a click or by Enter through SubmitForm, locks the button and
 * asks the browser to validate the form. It then asks the server whether a session already exists
 * for the entered company code, login ID and password. If one exists, the session confirmation
 * dialog opens with its last activity time. Otherwise DoLogin runs DoAuth, which saves the entered
 * IDs, creates the session and hides the modal, or else shows an error dialog, and then updates
 * the parent root's layout and progress tracker.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace POPCORN
{
    public partial class Login : IDisposable
    {

        public BSModal mainModal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private ResourceService ResourceService { get; set; }

        public ChoiceCIRow choiceCIRow { get; set; }

        private bool okButtonDisabled { get; set; } = false;
        private OKDialog okDialog { get; set; }
        private Popcorn2Dialog popcorn2Dialog { get; set; }
        private SessionConfirmDialog sessionConfirmDialog { get; set; }
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        [Parameter]
        public Root root { get; set; }
        public bool Shown => mainModal.Shown;
        private async void OK()
        {
            // Locking and re-rendering before the awaited validation stops a second click or Enter
            // from starting another attempt. DoLogin and the dialog are not awaited, so the button
            // is unlocked once they have started, not once they finish.
            okButtonDisabled = true;
            StateHasChanged();

            // Calls the page's ReportValidity function with the form id. A false result skips both
            // the session check and the login, so only the unlock follows.
            if (await JS.InvokeAsync<bool>(
                    "ReportValidity", "loginform"))
            {
                // Item1 is true only when the server reports Exists == 1. Item2 is the
                // LastActivityAt text that the dialog receives.
                var sessionConfirmInfo = SessionConfirm();
                // セッション確認APIの検証
                if (sessionConfirmInfo.Item1)
                {
                    sessionConfirmDialog.ShowAsync(companyCode, loginId, password, sessionConfirmInfo.Item2);
                } else {
                    DoLogin();
                };
            }

            okButtonDisabled = false;
            StateHasChanged();
        }
        private string companyCode { get; set; } = "";
        private string loginId { get; set; } = "";
        private string password { get; set; } = "";
        protected override void OnInitialized()
        {
            // 初回起動時はnullになる
            companyCode = Properties.Settings.Default.CompanyCode;
            // The password is never loaded from settings, so it is empty each time the component
            // initializes.
            loginId = Properties.Settings.Default.LoginName;
        }

        /// <summary>
        /// Enterキーでログインボタンを押下する
        /// </summary>
        /// <param name="e"></param>
        public void SubmitForm(KeyboardEventArgs e)
        {
            // Any key other than Enter is ignored.
            if (e.Key == "Enter")
            {
                OK();
            }
        }
        public void Dispose()
        {
        }

        public void ShowAsync()
        {
            // Runs on a thread-pool task that is not awaited, so ShowAsync returns before the
            // modal appears. The CI name is copied into the row before showing.
            Task.Run(() =>
            {
                choiceCIRow.CIName = App.CIName;
                mainModal.ShowAsync();
            });
        }

        /// <summary>
        /// セッション設定
        /// </summary>
        public async void SettingsShowAsync()
        {
            // The login modal is hidden before the root opens the settings view.
            await mainModal.HideAsync();
            root.SettingsShowAsync();
        }

        public Tuple<bool, string> SessionConfirm()
        {
            try
            {
                // APIアドレスをセット
                MyApiRequest.ApiAddr = POPCORN.Properties.Settings.Default.ServerAddr;
                SessionResponse response = Auth.SessionConfirm(companyCode, loginId, password);
                // セッションフラグの確認
                return new Tuple<bool, string>(response.Exists == 1, response.LastActivityAt);
            }
            catch (Exception)
            {
                // Any failure counts as "no existing session", so OK goes on to DoLogin.
                return new Tuple<bool, string>(false, null);
            }
        }

        public async Task<bool> DoAuth()
        {
            try
            {
                Global.Log.Info($"LOGIN SERVERADDR: {Properties.Settings.Default.ServerAddr}");
                Global.Log.Info($"CompanyCode: {companyCode}");
                Global.Log.Info($"ID: {loginId}");
                // Settings are saved before Auth.Create, so the company code and login ID persist
                // even when authentication then fails.
                Properties.Settings.Default.CompanyCode = companyCode;
                Properties.Settings.Default.LoginName = loginId;
                Application.Current.Resources["CompanyCode"] = companyCode;
                Application.Current.Resources["LoginName"] = loginId;
                POPCORN.Properties.Settings.Default.Save();

                // APIアドレスをセット
                MyApiRequest.ApiAddr = POPCORN.Properties.Settings.Default.ServerAddr;
                Auth.Create(companyCode, loginId, password);
                await mainModal.HideAsync();
                // The password is cleared only on success. After a failure it stays in the field
                // for a retry.
                password = "";
                return true;
            }
            catch (WebException e)
            {
                // Network failures show the error icon and a fixed network message instead of the
                // exception text.
                Global.Log.Warn(e);
                okDialogProps.IconClass = OKDialogProps.IconClassError;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = POPCORN.Properties.Resources.LoginNetError;
                StateHasChanged();
                okDialog.Show();
            }
            catch (Exception e)
            {
                var errorMessage = "";
                // A message containing "POPCORN2" opens its own dialog and returns false without
                // the OK dialog.
                if (e.Message.Contains("POPCORN2")) {
                    Global.Log.Error(e);
                    StateHasChanged();
                    popcorn2Dialog.ShowAsync();
                    return false;
                }
                errorMessage = e.Message;
                // The checks run in order and the first match wins. For example, a message naming
                // both the company code and ID is handled as a company-code error. An empty field
                // gives CommonEnterError with "file" replaced by that field's label; a filled one
                // gives LoginMissInput. A message matching none keeps its raw text.
                if (e.Message.Contains("会社コード"))
                {
                    if (string.IsNullOrEmpty(companyCode))
                    {
                        errorMessage =  POPCORN.Properties.Resources.CommonEnterError.Replace("file", POPCORN.Properties.Resources.LoginCompanyCode);
                    }
                    else
                    {
                        errorMessage = POPCORN.Properties.Resources.LoginMissInput;
                    }
                } else if (e.Message.Contains("ID")) {
                    if (string.IsNullOrEmpty(loginId))
                    {
                        errorMessage = POPCORN.Properties.Resources.CommonEnterError.Replace("file",POPCORN.Properties.Resources.LoginLogin_ID);
                    }
                    else
                    {
                        errorMessage = POPCORN.Properties.Resources.LoginMissInput;
                    }
                } else if (e.Message.Contains("パスワード")) {
                    if (string.IsNullOrEmpty(password))
                    {
                        errorMessage = POPCORN.Properties.Resources.CommonEnterError.Replace("file", POPCORN.Properties.Resources.LoginPass);
                    }
                    else
                    {
                        errorMessage = POPCORN.Properties.Resources.LoginMissInput;
                    }
                }
                Global.Log.Error(e);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
                okDialogProps.Body = errorMessage;
                StateHasChanged();
                okDialog.Show();
            }
            // Reached after either error dialog has been shown.
            return false;
        }

        private async void DoLogin()
        {
            // The result of DoAuth is not used. The steps below depend on Auth.HasActiveSession
            // instead.
            await DoAuth();
            if (Auth.HasActiveSession && !Auth.CanCreatePopcornVideo)
            {
                //アカウント有効時、toggleDispToolの値が常に表示に変更されるため、先に処理する
                root.mainLayout.toggleDispTool = true; //上部メニュー:ビューモード表示
                root.RefreshState();
            }
            // Acts only while the backdrop is showing. It hides the backdrop and marks the root as
            // being on a session.
            if (Auth.HasActiveSession && root.progressTracker.DisplayBackDrop) // 底部右メニュー表示
            {
                root.progressTracker.DisplayBackDrop = false;
                root.NotOnSession = false;
                root.RefreshState();
            }
        }
    }

}
