/*
 * Shows a large, centered modal with a static backdrop for editing the server address and proxy
 * settings, building its whole render tree in code from nested render fragments instead of markup.
 * The field properties start from the stored application settings and are bound two-way to the
 * inputs, and computed properties enable or disable the proxy fieldsets from the current choices.
 * ShowAsync needs the modal reference captured in an earlier render. Save first checks the server
 * with the edited proxy settings, then persists the values and closes the modal, or restores the
 * stored proxy and shows an error dialog. Cancel closes without persisting anything.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;

namespace POPCORN
{
    /// <summary>
    /// Derives from ComponentBase and overrides BuildRenderTree directly. Every setting lives in a
    /// private property, and each input's ValueChanged callback writes back to that property.
    /// </summary>
    public class Setting : ComponentBase, IDisposable
    {

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it stays null until the first
        /// render. Save's catch block calls Show on it.
        /// </summary>
        private OKDialog okDialog { get; set; }

        /// <summary>
        /// Captured on render like okDialog. ShowAsync, Save and Cancel all call into it, so none
        /// of them can run before the component has rendered once.
        /// </summary>
        private BSModal bsModal { get; set; }

        /// <summary>
        /// Passed down to ChoiceCIRow. Save's unchanged-address path and Cancel use it to clear
        /// NotOnSession and ask it to refresh.
        /// </summary>
        [Parameter]
        public Root root { get; set; }

        /// <summary>
        /// The radio values are 0 for no proxy, 1 for IE proxy and 2 for a manual proxy. Only 2
        /// enables the address, port and credential fieldset. For example, choosing 1 makes this
        /// true and greys the whole block out.
        /// </summary>
        private bool disabledProxyField
        {
            get {
                return radioButtonUseProxy != 2;
            }
        }

        /// <summary>
        /// The credential fieldset sits inside the proxy fieldset, so it is effectively enabled
        /// only when the manual proxy is chosen and the switch is on.
        /// </summary>
        private bool disabledProxyAuthField
        {
            get
            {
                return !checkBoxUseProxyCert;
            }
        }

        /// <summary>
        /// Renders two sibling components: the settings modal and the OK dialog. The sequence
        /// numbers are fixed literals so the renderer can match frames between renders. The
        /// dialog's attributes are read from okDialogProps on each render, so changes to those
        /// props show only after a re-render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSModal>(0);
            builder.AddAttribute(1, "IsCentered", true);
            builder.AddAttribute(2, "IsStaticBackdrop", true);
            builder.AddAttribute(3, "Class", "manual-footer");
            builder.AddAttribute(4, "DataId", "mainModal");
            builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
            builder.AddAttribute(6, "Header", (RenderFragment)BuildHeader);
            builder.AddAttribute(7, "Content", (RenderFragment)BuildContent);
            // Footer expects a RenderFragment<BSModal>. The lambda ignores the modal argument and
            // returns BuildFooter as a plain fragment.
            builder.AddAttribute(8, "Footer", (RenderFragment<BSModal>)(modal => BuildFooter));
            builder.AddComponentReferenceCapture(9, value => bsModal = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<OKDialog>(10);
            builder.AddAttribute(11, "Body", okDialogProps.Body);
            builder.AddAttribute(12, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(13, "Title", okDialogProps.Title);
            builder.AddAttribute(14, "Text", okDialogProps.Text);
            builder.AddComponentReferenceCapture(15, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Turns a plain string into a RenderFragment, because the label and button ChildContent
        /// parameters take fragments rather than text.
        /// </summary>
        private static RenderFragment TextContent(string text)
        {
            return builder => builder.AddContent(0, text);
        }

        /// <summary>
        /// Wraps any fragment in a single BSCol so it can go into a row's ChildContent as one
        /// column.
        /// </summary>
        private static RenderFragment InColumn(RenderFragment content)
        {
            return builder =>
            {
                builder.OpenComponent<BSCol>(0);
                builder.AddAttribute(1, "ChildContent", content);
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Uses the edit title when a server address is stored and the welcome title when it is
        /// null or whitespace, as on first run. The two branches use different sequence numbers, 2
        /// and 3, so the renderer treats them as distinct content.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h5");
            builder.AddAttribute(1, "class", "modal-title");
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.ServerAddr))
            {
                builder.AddContent(2, Properties.Resources.SettingTitle);
            }
            else
            {
                builder.AddContent(3, Properties.Resources.WelcomeSetting);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// The outer fieldset is bound to disableInputs, so while Save is working every nested
        /// input, including the proxy fields, is locked at once.
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "disabled", disableInputs);

            builder.OpenComponent<BSRow>(2);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSLabel>(0);
                row.AddAttribute(1, "IsColumn", true);
                row.AddAttribute(2, "PaddingBottom", Padding.Zero);
                row.AddAttribute(3, "MarginBottom", Margins.Zero);
                row.AddAttribute(4, "ChildContent", TextContent(Properties.Resources.PPToVideoVoiceLang));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // The language choice row gets the same root instance this component received.
            builder.OpenComponent<ChoiceCIRow>(4);
            builder.AddAttribute(5, "root", root);
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSLabel>(0);
                row.AddAttribute(1, "IsColumn", true);
                row.AddAttribute(2, "PaddingBottom", Padding.Zero);
                row.AddAttribute(3, "For", "serverUrl");
                row.AddAttribute(4, "ChildContent", TextContent(Properties.Resources.SettingSrvUrl));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // The server URL box edits ServerAddr only. Nothing is stored until Save succeeds, and
            // ShowAsync overwrites any unsaved edit with the stored value.
            builder.OpenComponent<BSRow>(8);
            builder.AddAttribute(9, "PaddingBottom", Padding.Three);
            builder.AddAttribute(10, "ChildContent", InColumn(column =>
            {
                column.OpenComponent<BSInput<string>>(0);
                column.AddAttribute(1, "id", "serverUrl");
                column.AddAttribute(2, "Size", BlazorStrap.Size.Small);
                column.AddAttribute(3, "InputType", InputType.Url);
                column.AddAttribute(4, "Value", ServerAddr);
                column.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ServerAddr = value));
                // ValueExpression points at the same property as Value and ValueChanged, which is
                // the three-part pattern Blazor input components use for binding.
                column.AddAttribute(6, "ValueExpression", (Expression<Func<string>>)(() => ServerAddr));
                column.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(11);
            builder.AddAttribute(12, "ChildContent", InColumn(BuildNetworkSettings));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds a heading, the three proxy radio options, and then the manual proxy fields inside
        /// a fieldset disabled through disabledProxyField.
        /// </summary>
        private void BuildNetworkSettings(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSLabel>(0);
                row.AddAttribute(1, "IsColumn", true);
                row.AddAttribute(2, "PaddingBottom", Padding.Zero);
                row.AddAttribute(3, "ChildContent", TextContent(Properties.Resources.SettingNetwork));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(2);
            builder.AddAttribute(3, "PaddingBottom", Padding.Three);
            builder.AddAttribute(4, "ChildContent", InColumn(BuildProxyOptions));
            builder.CloseComponent();

            builder.OpenElement(5, "fieldset");
            builder.AddAttribute(6, "disabled", disabledProxyField);
            builder.OpenComponent<BSRow>(7);
            builder.AddAttribute(8, "PaddingStart", Padding.Three);
            builder.AddAttribute(9, "ChildContent", InColumn(BuildProxyFields));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The three options share radioButtonUseProxy and carry the values 0, 1 and 2. Each option
        /// gets its own region sequence, 2, 3 and 4.
        /// </summary>
        private void BuildProxyOptions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", BS.Ps_3);
            BuildProxyOption(builder, 2, "radioButtonUseProxy", 0, Properties.Resources.SettingNoProxy);
            BuildProxyOption(builder, 3, "radioButtonSettingIEProxy", 1, Properties.Resources.SettingIEProxy);
            BuildProxyOption(builder, 4, "radioButtonSettingProxy", 2, Properties.Resources.SettingProxy);
            builder.CloseElement();
        }

        /// <summary>
        /// OpenRegion gives each call its own sequence space, so the inner literals 0 to 11 can
        /// repeat across the three calls without clashing. A radio shows as checked when
        /// radioButtonUseProxy equals its CheckedValue.
        /// </summary>
        private void BuildProxyOption(RenderTreeBuilder builder, int sequence, string id, int value, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "Class", BS.Form_Check);
            builder.OpenComponent<BSInputRadio<int>>(2);
            builder.AddAttribute(3, "id", id);
            builder.AddAttribute(4, "CheckedValue", value);
            builder.AddAttribute(5, "Value", radioButtonUseProxy);
            // The callback is created with this component as receiver, so after a selection the
            // component re-renders and disabledProxyField is evaluated again for the new value.
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<int>(this, selected => radioButtonUseProxy = selected));
            builder.AddAttribute(7, "ValueExpression", (Expression<Func<int>>)(() => radioButtonUseProxy));
            builder.CloseComponent();
            builder.OpenComponent<BSLabel>(8);
            builder.AddAttribute(9, "For", id);
            builder.AddAttribute(10, "IsCheckLabel", true);
            builder.AddAttribute(11, "ChildContent", TextContent(label));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Stacks the address row and the credentials row, each indented with start and bottom
        /// padding.
        /// </summary>
        private void BuildProxyFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "PaddingBottom", Padding.Three);
            builder.AddAttribute(2, "PaddingStart", Padding.Three);
            builder.AddAttribute(3, "ChildContent", InColumn(BuildProxyAddress));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(4);
            builder.AddAttribute(5, "PaddingBottom", Padding.Three);
            builder.AddAttribute(6, "PaddingStart", Padding.Three);
            builder.AddAttribute(7, "ChildContent", InColumn(BuildProxyAuth));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one small input group: an address label, a free-text host box, a port label, and
        /// a numeric port box.
        /// </summary>
        private void BuildProxyAddress(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", BS.Input_Group + " " + BS.Input_Group_Sm);

            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", BS.Input_Group_Text);
            builder.AddContent(4, Properties.Resources.SettingAddress);
            builder.CloseElement();

            builder.OpenComponent<BSInput<string>>(5);
            builder.AddAttribute(6, "id", "proxyAddress");
            builder.AddAttribute(7, "Size", BlazorStrap.Size.Small);
            builder.AddAttribute(8, "InputType", InputType.Text);
            builder.AddAttribute(9, "Value", textBoxProxyAddress);
            builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => textBoxProxyAddress = value));
            builder.AddAttribute(11, "ValueExpression", (Expression<Func<string>>)(() => textBoxProxyAddress));
            builder.CloseComponent();

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", BS.Input_Group_Text);
            builder.AddContent(14, Properties.Resources.SettingPort);
            builder.CloseElement();

            // The port is bound as an int. No range is checked here, and whatever number is
            // entered is passed to the proxy check and stored on success.
            builder.OpenComponent<BSInput<int>>(15);
            builder.AddAttribute(16, "InputType", InputType.Number);
            builder.AddAttribute(17, "Size", BlazorStrap.Size.Small);
            builder.AddAttribute(18, "Class", "text-end");
            builder.AddAttribute(19, "style", "min-width:80px;max-width:100px");
            builder.AddAttribute(20, "Value", numericUpDownProxyPort);
            builder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<int>(this, value => numericUpDownProxyPort = value));
            builder.AddAttribute(22, "ValueExpression", (Expression<Func<int>>)(() => numericUpDownProxyPort));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds three rows: the credential switch, the labels for account and password, and the
        /// two inputs inside a fieldset disabled through disabledProxyAuthField.
        /// </summary>
        private void BuildProxyAuth(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "ChildContent", InColumn(column =>
            {
                column.OpenElement(0, "div");
                column.AddAttribute(1, "Class", BS.Form_Check + " " + BS.Form_Switch);
                column.OpenComponent<BSInputCheckbox<bool>>(2);
                column.AddAttribute(3, "id", "checkBoxUseProxyCert");
                // Switching the control writes true or false into checkBoxUseProxyCert. The
                // re-render then enables or disables the credential fieldset below.
                column.AddAttribute(4, "CheckedValue", true);
                column.AddAttribute(5, "UnCheckedValue", false);
                column.AddAttribute(6, "Value", checkBoxUseProxyCert);
                column.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => checkBoxUseProxyCert = value));
                column.AddAttribute(8, "ValueExpression", (Expression<Func<bool>>)(() => checkBoxUseProxyCert));
                column.CloseComponent();
                column.OpenComponent<BSLabel>(9);
                column.AddAttribute(10, "IsColumn", true);
                column.AddAttribute(11, "For", "checkBoxUseProxyCert");
                column.AddAttribute(12, "IsCheckLabel", true);
                column.AddAttribute(13, "ChildContent", TextContent(Properties.Resources.SettingAuthInfo));
                column.CloseComponent();
                column.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BSRow>(2);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(0);
                row.AddAttribute(1, "Column", "7");
                row.AddAttribute(2, "PaddingBottom", Padding.Zero);
                // The label columns use widths 7 and 5, the same as the input columns below, so
                // each label sits above its own box.
                row.AddAttribute(3, "ChildContent", (RenderFragment)(column => BuildFieldLabel(column, "textBoxProxyAccount", Properties.Resources.LoginID)));
                row.CloseComponent();

                row.OpenComponent<BSCol>(4);
                row.AddAttribute(5, "Column", "5");
                row.AddAttribute(6, "PaddingBottom", Padding.Zero);
                row.AddAttribute(7, "ChildContent", (RenderFragment)(column => BuildFieldLabel(column, "textBoxProxyPassword", Properties.Resources.LoginPass)));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // Only the inputs are inside this fieldset. The labels above stay enabled-looking
            // while the boxes are disabled.
            builder.OpenElement(4, "fieldset");
            builder.AddAttribute(5, "disabled", disabledProxyAuthField);
            builder.OpenComponent<BSRow>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<BSCol>(0);
                row.AddAttribute(1, "Column", "7");
                row.AddAttribute(2, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<BSInput<string>>(0);
                    column.AddAttribute(1, "id", "textBoxProxyAccount");
                    column.AddAttribute(2, "MarginEnd", Margins.Auto);
                    column.AddAttribute(3, "Class", BS.Ps_3);
                    column.AddAttribute(4, "Size", BlazorStrap.Size.Small);
                    column.AddAttribute(5, "autofocus", true);
                    column.AddAttribute(6, "InputType", InputType.Text);
                    column.AddAttribute(7, "Value", textBoxProxyAccount);
                    column.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => textBoxProxyAccount = value));
                    column.AddAttribute(9, "ValueExpression", (Expression<Func<string>>)(() => textBoxProxyAccount));
                    column.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<BSCol>(3);
                row.AddAttribute(4, "Column", "5");
                row.AddAttribute(5, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<BSInput<string>>(0);
                    column.AddAttribute(1, "id", "textBoxProxyPassword");
                    column.AddAttribute(2, "Class", BS.Ps_3);
                    column.AddAttribute(3, "Size", BlazorStrap.Size.Small);
                    // The password type only masks the text on screen. The property holds the
                    // decrypted value in memory, and it is encrypted only when written to settings
                    // and resources.
                    column.AddAttribute(4, "InputType", InputType.Password);
                    column.AddAttribute(5, "Value", textBoxProxyPassword);
                    column.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => textBoxProxyPassword = value));
                    column.AddAttribute(7, "ValueExpression", (Expression<Func<string>>)(() => textBoxProxyPassword));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Adds a colon after the text, so a text of "ID" renders as "ID:". The label is linked to
        /// the input through the given id.
        /// </summary>
        private static void BuildFieldLabel(RenderTreeBuilder builder, string id, string text)
        {
            builder.OpenComponent<BSLabel>(0);
            builder.AddAttribute(1, "PaddingBottom", Padding.Zero);
            builder.AddAttribute(2, "MarginBottom", Margins.Zero);
            builder.AddAttribute(3, "Size", BlazorStrap.Size.Small);
            builder.AddAttribute(4, "For", id);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, text);
                content.AddContent(1, ":");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The footer's fieldset also follows disableInputs. While saving, the Save button is
        /// replaced by a wait button that has no click handler. When no address is stored, an exit
        /// confirmation button takes the place of Cancel, so the dialog cannot simply be dismissed
        /// before a server has been saved.
        /// </summary>
        private void BuildFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "disabled", disableInputs);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row justify-content-end");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-auto");
            if (disableInputs)
            {
                builder.OpenComponent<BSButton>(6);
                builder.AddAttribute(7, "Class", "btn-sm popcorn-button");
                builder.AddAttribute(8, "ChildContent", TextContent(Properties.Resources.CommonWait));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<BSButton>(9);
                builder.AddAttribute(10, "Class", "btn-sm popcorn-button");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                builder.AddAttribute(12, "ChildContent", TextContent(Properties.Resources.SettingSaveButton));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-auto");
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.ServerAddr))
            {
                builder.OpenComponent<ConfirmAppExitButton>(15);
                builder.AddAttribute(16, "body", Properties.Resources.CommonAppExit);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<BSButton>(17);
                builder.AddAttribute(18, "Class", "btn-sm popcorn-button-outlined");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                builder.AddAttribute(20, "ChildContent", TextContent(Properties.Resources.CommonCancel));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnAfterRender(bool firstRender)
        {
        }

        /// <summary>
        /// Resets only ServerAddr, taking the stored address or a built-in default when the stored
        /// value is null or empty. Proxy fields keep their last edited values. The modal's
        /// ShowAsync task is not awaited, so this returns at once.
        /// </summary>
        public void ShowAsync()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.ServerAddr))
            {
                ServerAddr = "https://platform.example";
            }
            else
            {
                ServerAddr = Properties.Settings.Default.ServerAddr;
            }
            bsModal.ShowAsync();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Changed in Save's catch block and passed to OKDialog on each render.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        private string deb { get; set; } = "";
        /// <summary>
        /// These initializers run once per component instance, filling each field from the stored
        /// settings. The stored password is kept encrypted and decrypted here with Global.Decrypt.
        /// </summary>
        private string ServerAddr { get; set; } = Properties.Settings.Default.ServerAddr;
        private string textBoxProxyAddress { get; set; } = Properties.Settings.Default.textBoxProxyAddress;
        private int numericUpDownProxyPort { get; set; } = Properties.Settings.Default.numericUpDownProxyPort;
        private bool checkBoxUseProxyCert { get; set; } = Properties.Settings.Default.checkBoxUseProxyCert;
        private string textBoxProxyAccount { get; set; } = Properties.Settings.Default.textBoxProxyAccount;
        private string textBoxProxyPassword { get; set; } = Global.Decrypt(Properties.Settings.Default.textBoxProxyPassword);
        private int radioButtonUseProxy { get; set; } = Properties.Settings.Default.radioButtonUseProxy;
        /// <summary>
        /// Acts as the re-entry guard for Save and also drives the disabled fieldsets and the wait
        /// button.
        /// </summary>
        private bool disableInputs { get; set; }

        int i;

        /// <summary>
        /// Runs as an async void click handler. The proxy check uses synchronous calls, so the UI
        /// is locked first and a render is requested before they run.
        /// </summary>
        private async void Save()
        {
            var shouldToLogin = Properties.Settings.Default.ServerAddr != ServerAddr;
            i++;
            // A second click that arrives while a save is still running returns here without doing
            // anything.
            if (this.disableInputs) return;
            this.disableInputs = true;

            // Requests a render so the fieldsets lock and the wait button appears.
            StateHasChanged();

            try
            {
                // Applies the edited, unsaved proxy values so the check below travels through the
                // proxy the user just configured.
                WebRequestResponse.SetProxySetting(radioButtonUseProxy, textBoxProxyAddress, numericUpDownProxyPort, checkBoxUseProxyCert, textBoxProxyAccount, textBoxProxyPassword);
                var normalResponse = WebRequestResponse.Get(ServerAddr + "/api/info");
                // This is a plain substring test on the response text. Any response containing
                // result_code counts as the expected server, and anything else throws into the
                // catch block below.
                if (normalResponse.Contains("result_code"))
                {
                    // Stores each edited value. The password is stored encrypted.
                    Properties.Settings.Default.ServerAddr = ServerAddr;
                    Properties.Settings.Default.textBoxProxyAddress = textBoxProxyAddress;
                    Properties.Settings.Default.numericUpDownProxyPort = numericUpDownProxyPort;
                    Properties.Settings.Default.checkBoxUseProxyCert = checkBoxUseProxyCert;
                    Properties.Settings.Default.textBoxProxyAccount = textBoxProxyAccount;
                    Properties.Settings.Default.textBoxProxyPassword = Global.Encrypt(textBoxProxyPassword);
                    Properties.Settings.Default.radioButtonUseProxy = radioButtonUseProxy;

                    // Runs after the assignments above, so the parameterless overload, which the
                    // catch block uses to restore stored settings, now puts the new values into
                    // effect.
                    WebRequestResponse.SetProxySetting();

                    // Writes the user settings to storage. Until this line the assignments exist
                    // only in memory.
                    Properties.Settings.Default.Save();

                    // Copies the same values into the WPF application resources under the
                    // settings' names. The password is copied in encrypted form here as well.
                    System.Windows.Application.Current.Resources["ServerAddr"] = ServerAddr;
                    System.Windows.Application.Current.Resources["textBoxProxyAddress"] = textBoxProxyAddress;
                    System.Windows.Application.Current.Resources["numericUpDownProxyPort"] = numericUpDownProxyPort;
                    System.Windows.Application.Current.Resources["checkBoxUseProxyCert"] = checkBoxUseProxyCert;
                    System.Windows.Application.Current.Resources["textBoxProxyAccount"] = textBoxProxyAccount;
                    System.Windows.Application.Current.Resources["textBoxProxyPassword"] = Global.Encrypt(textBoxProxyPassword);
                    System.Windows.Application.Current.Resources["radioButtonUseProxy"] = radioButtonUseProxy;

                    // Everything after this line runs only once the modal has closed.
                    await bsModal.HideAsync();

                    // A changed address logs out any active session. An unchanged address clears
                    // NotOnSession and refreshes root, the same as Cancel.
                    if (shouldToLogin)
                    {
                        if (Auth.HasActiveSession)
                        {
                            Auth.Logout();
                        }
                    }
                    else
                    {
                        root.NotOnSession = false;
                        root.RefreshState();
                    }

                    // Runs on both paths whenever no API key is held, starting a session refresh
                    // that is not awaited.
                    if (string.IsNullOrWhiteSpace(Auth.ApiKey))
                    {
                        root.RefreshSessionAsync();
                    }
                    // The finally block still runs after this return and clears disableInputs.
                    return;
                }
                else
                {
                    // 不正なサーバへのログインを行おうとした
                    throw new Exception("THIS SERVER IS NOT POPCORN PLATFORM");
                }
            }
            catch (Exception ex)
            {
                // Puts the stored proxy settings back in effect.
                WebRequestResponse.SetProxySetting();
                // Any failure lands here: an unreachable server, a response without result_code,
                // or an error while saving, closing or logging out. Each case shows the same
                // network error text, and the exception is logged as a warning.
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.LoginNetError;
                Global.Log.Warn(ex);
                // The dialog reads okDialogProps only during a render, so a render is requested
                // before Show is called.
                StateHasChanged();
                okDialog.Show();
            }
            finally
            {
                // Clears the guard on every exit path, including success, the early return and an
                // exception, so Save can run again.
                this.disableInputs = false;
            }
        }

        /// <summary>
        /// Closes without storing anything. Edited proxy fields are not reset, and only ServerAddr
        /// is reset by the next ShowAsync. It then follows the same root and session steps as
        /// Save's unchanged-address path.
        /// </summary>
        private async void Cancel()
        {
            root.NotOnSession = false;
            root.RefreshState();

            await bsModal.HideAsync();

            if (string.IsNullOrWhiteSpace(Auth.ApiKey))
            {
                root.RefreshSessionAsync();
            }
        }

        /// <summary>
        /// Filled by the Blazor runtime through [Inject] after construction, like the service
        /// below.
        /// </summary>
        [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; }

        [Inject] private ResourceService ResourceService { get; set; }
    }
}
