/*
 * Runs a Blazor confirmation dialog where the user picks a translation engine and the source and
 * target languages before a document is translated. ShowAsync restores the engine and target
 * language from saved settings. It fits both language codes to the lists the engine supports
 * through SetDestLang and SetSourceLang, loads usage figures for the two info strings, and opens
 * the dialog through JavaScript. Setting selectedEngine runs the same fitting again, so the
 * languages follow engine changes. Translate saves the engine, passes the text and codes to the
 * parent's translateAction, and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using POPCORN.Properties;
using BlazorStrap;
using System.Windows;

namespace POPCORN
{
    public partial class ConfirmTranslationDialog: IDisposable
    {
        [Inject]
        private IJSRuntime JS { get; set; }
        [Inject]
        private ResourceService ResourceService { get; set; }
        [Parameter]
        public Root root { get; set; }
        bool disableInputs { get; set; }
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private OKDialog okDialog { get; set; }
        private BSModal bsModal { get; set; }

        [Parameter]
        public Action<string, string, string, string> translateAction { get; set; }
        [Parameter]
        public string inputText { get; set; }
        [Parameter]
        public string srcLang { get; set; }

        /// <summary>
        /// Usage counters read by infoString1 and infoString2, which both return an empty string
        /// while this is null. ShowAsync sets it, and it keeps its earlier value when GetAppInfo
        /// throws.
        /// </summary>
        public AppInfoResponse appInfo;
        public string infoString1
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                // Pay-per-use or unlimited accounts see how many documents they used this month,
                // and others see how many are left. For example, a monthly max of 10 with 3 used
                // gives 7. XX becomes the current month padded to two digits, so March shows as
                // 03.
                if (Auth.IsPayPerUse || Auth.CanUseDocTranslationUnlimited)
                {
                    return Properties.Resources.TranslateDocTimes.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", appInfo.DocumentTranslationUsedCnt.ToString());
                }
                else
                {
                    return Properties.Resources.TranslateDocAvailableTimes.Replace("XX", DateTime.Now.Month.ToString("D2")).Replace("YY", (appInfo.DocumentTranslationMonthlyMax - appInfo.DocumentTranslationUsedCnt).ToString());
                }
            }
        }
        public string infoString2
        {
            get
            {
                if (appInfo == null)
                {
                    return "";
                }
                // Characters follow the same split. The #,0 format groups thousands in the current
                // culture, so 1234567 shows as 1,234,567 where commas are the separator.
                if (Auth.IsPayPerUse || Auth.CanUseDocTranslationCharUnlimited)
                {
                    return Properties.Resources.TranslateDocUsedChar.Replace("XX", string.Format("{0:#,0}", appInfo.DocumentTranslationUsedCharCnt));
                }
                else
                {
                    return Properties.Resources.TranslateDocCharLimit.Replace("XX", string.Format("{0:#,0}", appInfo.DocumentTranslationMonthlyCharMax - appInfo.DocumentTranslationUsedCharCnt));
                }
            }
        }

        /// <summary>
        /// The second item of each pair is the key stored in selectedEngine. TargetLangs,
        /// SetDestLang and SetSourceLang treat any key other than deepl or google as an AI engine.
        /// Accounts without AI rights are offered only the two plain engines.
        /// </summary>
        public List<KeyValuePair<string, string>> Engines
        {
            get
            {
                if (Auth.CanAITranslation)
                {
                    return new()
                    {
                        new ("DeepL", "deepl"),
                        new ("Google", "google"),
                        new ("Google/Gemini 2.5 Pro(AI)", "google/gemini-2.5-pro"),
                        new ("Google/Gemini 2.5 Flash(AI)", "google/gemini-2.5-flash"),
                        new ("Openai/Gpt-4o (AI)", "openai/gpt"),
                    };
                }
                else
                {
                    return new()
                    {
                        new ("DeepL", "deepl"),
                        new ("Google", "google"),
                    };
                }
            }
        }

        private string _selectedEngine;
        public string selectedEngine
        {
            get
            {
                return _selectedEngine;
            }
            // SetDestLang runs only when destLang already holds a value, because it takes the
            // first two characters of destLang. The source language is always recomputed, because
            // an empty srcLang has its own default.
            set
            {
                _selectedEngine = value;
                StateHasChanged();
                if (!string.IsNullOrEmpty(destLang))
                {
                    SetDestLang();
                }
                SetSourceLang();
                StateHasChanged();
            }
        }

        public List<KeyValuePair<string, string>> TargetLangs
        {
            get
            {
                // A null or empty engine falls back to the DeepL list.
                if (string.IsNullOrEmpty(selectedEngine) || selectedEngine == "deepl")
                {
                    return LangAndVoice.deepLTargetLangs;
                }
                else if (selectedEngine == "google")
                {
                    return LangAndVoice.googleTargetLangs;
                }
                else
                {
                    return LangAndVoice.AITargetLangs;
                }
            }
        }


        /// <summary>
        /// Keeps destLang valid for the current engine. An exact match is kept. Otherwise it takes
        /// the first entry whose first two characters match those of destLang, ignoring case, so en
        /// under DeepL becomes the first DeepL value starting with EN. If nothing matches, Find
        /// returns a default pair with a null Value, and the code sets English in the engine's
        /// casing. Both destLang and every entry it is compared with need at least two characters.
        /// </summary>
        private void SetDestLang()
        {
            if (selectedEngine == "deepl")
            {
                if (LangAndVoice.deepLTargetLangs.Find(item => item.Value == destLang).Value != null)
                {
                    // 同じはずだからなにもしない
                }
                else
                {
                    // 似てるのを選ぶ
                    destLang = LangAndVoice.deepLTargetLangs.Find(item => item.Value.Substring(0, 2).ToLower().StartsWith(destLang.ToLower().Substring(0, 2))).Value;
                    if (destLang == null)
                    {
                        // 強制リセットして英語にする
                        destLang = "EN-US";
                    }
                }
            }
            else if (selectedEngine == "google")
            {
                if (LangAndVoice.googleTargetLangs.Find(item => item.Value == destLang).Value != null)
                {
                    // 同じはずだからなにもしない
                }
                else
                {
                    // 似てるのを選ぶ
                    destLang = LangAndVoice.googleTargetLangs.Find(item => item.Value.Substring(0, 2).ToLower().StartsWith(destLang.ToLower().Substring(0, 2))).Value;
                    if (destLang == null)
                    {
                        // 強制リセットして英語にする
                        destLang = "en";
                    }
                }
            }
            else
            {
                if (LangAndVoice.AITargetLangs.Find(item => item.Value == destLang).Value != null)
                {
                    // 同じはずだからなにもしない
                }
                else
                {
                    // 似てるのを選ぶ
                    destLang = LangAndVoice.AITargetLangs.Find(item => item.Value.Substring(0, 2).ToLower().StartsWith(destLang.ToLower().Substring(0, 2))).Value;
                    if (destLang == null)
                    {
                        // 強制リセットして英語にする
                        destLang = "en";
                    }
                }
            }
        }
        /// <summary>
        /// Derives sourceLang from the srcLang parameter. An empty srcLang gives Japanese in the
        /// casing the engine uses. A code missing from the engine's source list is matched by its
        /// two-letter prefix against the target list. If that fails too, it falls back to Japanese.
        /// </summary>
        private void SetSourceLang()
        {
            if (string.IsNullOrEmpty(srcLang))
            {
                sourceLang = selectedEngine == "deepl" ? "JA" : "ja";
                return;
            }
            if (selectedEngine == "deepl")
            {
                if (LangAndVoice.deepLSourceLangs.Find(item => item.Value == srcLang).Value != null)
                {
                    sourceLang = srcLang;
                }
                else
                {
                    // 指定したsourceLangは対応してない場合、言語はターゲット言語のリストでマッチングして指定する
                    sourceLang = LangAndVoice.deepLTargetLangs.Find(item => item.Value.ToLower().Substring(0, 2).StartsWith(srcLang.ToLower().Substring(0, 2))).Value;
                    if (sourceLang == null)
                    {
                        sourceLang = "JA";
                    }
                    else
                    {
                        // ターゲット言語は 英語・ポルトガル語が地域別に分かれているのでまとめる
                        if (sourceLang.StartsWith("EN"))
                        {
                            sourceLang = "EN";
                        }
                        else if (sourceLang.StartsWith("PT"))
                        {
                            sourceLang = "PT";
                        }
                    }
                }
            }
            else if (selectedEngine == "google")
            {
                if (LangAndVoice.googleSourceLangs.Find(item => item.Value == srcLang).Value != null)
                {
                    sourceLang = srcLang;
                }
                else
                {
                    // 指定したsourceLangは対応してない場合、言語はターゲット言語のリストでマッチングして指定する
                    sourceLang = LangAndVoice.googleTargetLangs.Find(item => item.Value.ToLower().Substring(0, 2).StartsWith(srcLang.ToLower().Substring(0, 2))).Value;
                    if (sourceLang == null)
                    {
                        sourceLang = "ja";
                    }
                }
            }
            else
            {
                // AI engines have no separate source list, so the target list serves both the
                // exact check and the prefix match.
                if (LangAndVoice.AITargetLangs.Find(item => item.Value == srcLang).Value != null)
                {
                    sourceLang = srcLang;
                }
                else
                {
                    // 指定したsourceLangは対応してない場合、言語はターゲット言語のリストでマッチングして指定する
                    sourceLang = LangAndVoice.AITargetLangs.Find(item => item.Value.Substring(0, 2).ToLower().StartsWith(srcLang.ToLower().Substring(0, 2))).Value;
                    if (sourceLang == null)
                    {
                        sourceLang = "ja";
                    }
                }
            }
        }

        private string _destLang;
        /// <summary>
        /// Each setter triggers a re-render, so the bound inputs show values that were changed in
        /// code, such as those from SetDestLang.
        /// </summary>
        public string destLang 
        { 
            get
            { 
                return _destLang; 
            }
            set
            {
                _destLang = value;
                StateHasChanged(); 
            }
        }

        private string _sourceLang;
        public string sourceLang
        {
            get
            {
                return _sourceLang;
            }
            set
            {
                _sourceLang = value;
                StateHasChanged();
            }
        }

        public ElementReference confirmTranslationDialog { get; set; }
        public async Task ShowAsync()
        {
            // The engine is set first. Its setter fits the languages against whatever destLang
            // remains from the last showing, and the lines below then replace both languages with
            // values for the restored engine.
            selectedEngine = Settings.Default.FormTranslationDocumentEngine;
            // Without AI rights, any saved key other than google or deepl, including an empty one,
            // becomes deepl.
            if (!Auth.CanAITranslation && selectedEngine != "google" && selectedEngine != "deepl")
            {
                selectedEngine = "deepl";
            }
            StateHasChanged();

            // A saved target language is fitted to the engine's list. If none is saved, English is
            // used in the engine's casing.
            destLang = Settings.Default.FormTranslationDocumentDestLang;
            if (string.IsNullOrEmpty(destLang))
            {
                if (selectedEngine == "deepl")
                {
                    destLang = "EN-US";
                }
                else
                {
                    destLang = "en";
                }
            }
            else
            {
                SetDestLang();
            }

            // This repeats the default that SetSourceLang already applies to an empty srcLang, and
            // runs it against the final engine.
            if (string.IsNullOrEmpty(srcLang))
            {
                if (selectedEngine == "deepl")
                {
                    sourceLang = "JA";
                }
                else
                {
                    sourceLang = "ja";
                }
            }
            else
            {
                SetSourceLang();
            }
            
            // Cancel runs only when the exception message contains the given substring. Because
            // Cancel is async void, ShowAsync does not wait for it and still reaches the
            // showIfClosed call. Other exceptions are swallowed and appInfo keeps its earlier
            // value.
            try
            {
                appInfo = Auth.GetAppInfo();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("セッション"))
                {
                    Cancel();
                }
            }
            // Re-renders so the info strings pick up the new appInfo before the dialog element is
            // shown.
            StateHasChanged();
            await JS.InvokeVoidAsync("showIfClosed", confirmTranslationDialog);
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Saves only the engine, both to user settings and to the WPF application resources. It
        /// then passes the input text and the resolved codes to translateAction, and closes the
        /// dialog after that call returns. As async void, callers cannot await it.
        /// </summary>
        private async void Translate()
        {
            Settings.Default.FormTranslationDocumentEngine = selectedEngine;
            Settings.Default.Save();
            Application.Current.Resources["FormTranslationDocumentEngine"] = selectedEngine;
            translateAction(inputText, sourceLang, destLang, selectedEngine);
            await JS.InvokeVoidAsync("closeIfShown", confirmTranslationDialog);
        }
        
        /// <summary>
        /// Closes the dialog without calling translateAction. ShowAsync also calls it when loading
        /// app info fails with a matching message.
        /// </summary>
        private async void Cancel()
        {
            await JS.InvokeVoidAsync("closeIfShown", confirmTranslationDialog);
        }
    }
}
