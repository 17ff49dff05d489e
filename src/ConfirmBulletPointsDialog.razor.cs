/*
 * Confirmation dialog shown before bullet points are made from text, with the AI text character
 * allowance and the chosen count. ShowAsync must run first: it loads the stored bullet count from
 * settings, fetches app info from Auth, rerenders, and then asks JavaScript to show the dialog
 * element. MakeBulletPoints passes inputText and the count to the bulletPointAction parameter and
 * then closes the dialog; Cancel only closes it.
 */
using log4net;
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace POPCORN
{
    public partial class ConfirmBulletPointsDialog : IDisposable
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
        public Root root { get; set; }
        [Parameter]
        public Action<string, int> bulletPointAction { get; set; }
        [Parameter]
        public string inputText { get; set; }
        
        /// <summary>
        /// 情報用文字列
        /// </summary>
        public string infoString1
        {
            get
            {
                // Stays empty until ShowAsync has loaded appInfo. Pay-per-use or unlimited users
                // see characters used; others see characters remaining.
                if (appInfo == null) return "";
                if (Auth.IsPayPerUse || Auth.CanUseAiTextUnlimited)
                {
                    return Properties.Resources.AITextUsedChar
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", appInfo.AiTextCharUsed.ToString("#,0"));
                }
                else
                {
                    // With AiTextCharMax 100000 and AiTextCharUsed 25000 in March, XX becomes 03
                    // and YY becomes 75,000 under comma digit grouping.
                    return Properties.Resources.AITextCharLimit
                        .Replace("XX", DateTime.Now.Month.ToString("D2"))
                        .Replace("YY", (appInfo.AiTextCharMax - appInfo.AiTextCharUsed).ToString("#,0"));
                }
            }
        }

        private int _textCount {get; set;}
        private int textCount
        {
            get
            {
                return _textCount;
            }
            set
            {
                // The setter rerenders so a count set by ShowAsync or the UI shows at once.
                _textCount = value;
                StateHasChanged();
            }
        }
        public AppInfoResponse appInfo = null;
        public ElementReference confirmBulletPointsDialog { get; set; }
        public async Task ShowAsync()
        {
            textCount = Properties.Settings.Default.TextEditorBulletPointCount;
            appInfo = Auth.GetAppInfo();
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", confirmBulletPointsDialog);
        }


        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        public void Dispose()
        {
        }

        private async void MakeBulletPoints()
        {
            // There is no null check here, so the parent must supply the action; the dialog closes
            // only after the action returns.
            bulletPointAction(inputText, textCount);
            await JS.InvokeVoidAsync("closeIfShown", confirmBulletPointsDialog);
        }
        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeIfShown", confirmBulletPointsDialog);
        }
    }
}
