/*
 * Confirmation dialog shown before questions and answers are made from text, with the AI text
 * character allowance and the chosen output format. ShowAsync must be called first: it reads the
 * stored format from settings, gets app info from Auth, rerenders, and then has JavaScript show
 * the dialog element. CreateQAndA hands inputText and the format to the createQAndAAction
 * parameter and then closes the dialog; Cancel just closes it.
 */
using log4net;
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ConfirmCreateQADialog : IDisposable
    {
        /// <summary>
        /// 無効化
        /// </summary>
        private bool disableInputs { get; set; }

        /// <summary>
        /// OKダイアログ
        /// </summary>
        private OKDialog okDialog { get; set; }

        /// <summary>
        /// OKダイアログprops
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();

        private BSModal bsModal { get; set; }
        [Parameter]
        public Root root {  get; set; }
        [Parameter]
        public Action<string, string> createQAndAAction { get; set; }
        [Parameter]
        public string inputText { get; set; }
        
        /// <summary>
        /// 情報用文字列
        /// </summary>
        public string infoString1
        {
            get
            {
                // Returns an empty string until ShowAsync sets appInfo. Pay-per-use or unlimited
                // users are shown characters used; everyone else is shown characters left.
                if (appInfo == null) return "";
                if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                {
                    return Properties.Resources.AITextUsedChar
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                }
                else
                {
                    // For example, in November with AiTextCharMax 50000 and AiTextCharUsed 1200,
                    // XX becomes 11 and YY becomes 48,800 with comma grouping.
                    return Properties.Resources.AITextCharLimit
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
                }
            }
        }

        private string _outputFormat {  get; set; }
        private string outputFormat
        {
            get
            {
                return _outputFormat;
            }
            set
            {
                // The setter rerenders so the format set by ShowAsync or the UI shows immediately.
                _outputFormat = value;
                StateHasChanged();
            }
        }
        public AppInfoResponse appInfo = null;
        public ElementReference confirmCreateQADialog { get; set; }
        public async Task ShowAsync()
        {
            outputFormat = Properties.Settings.Default.TextEditorQAFormat;
            appInfo = Auth.GetAppInfo();
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", confirmCreateQADialog);
        }


        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        public void Dispose()
        {
        }

        private async void CreateQAndA()
        {
            // Invoked without a null check, so the parent must pass this action; the dialog is
            // closed only once the action has returned.
            createQAndAAction(inputText, outputFormat);
            await JS.InvokeVoidAsync("closeIfShown", confirmCreateQADialog);
        }
        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeIfShown", confirmCreateQADialog);
        }
    }
}
