/*
 * Renders a small clickable link showing the body text followed by "...", plus an OK dialog.
 * Clicking the link opens the server's voice decorations admin page through Global.ProcessStart.
 * If that throws, the error is logged, the shared okDialogProps are filled with a warning, and the
 * captured dialog is shown.
 */
using System;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace POPCORN
{
    public class LinkLaunchVoiceDictionary : ComponentBase
    {
        #region Parameter

        [Parameter]
        public string body { get; set; }

        #endregion

        #region Child

        private OKDialog okDialog { get; set; }

        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
        
        #endregion

        #region Render
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BSLink>(0);
            builder.AddAttribute(1, "style", "cursor:pointer; font-size: 0.8rem");
            // Binding through EventCallback.Factory with this as receiver makes the component
            // re-render after the click handler runs.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchVoiceDictionary));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(4, body);
                content.AddContent(5, "...");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\n");
            builder.OpenComponent<OKDialog>(7);
            builder.AddAttribute(8, "Body", okDialogProps.Body);
            builder.AddAttribute(9, "IconClass", okDialogProps.IconClass);
            builder.AddAttribute(10, "Title", okDialogProps.Title);
            builder.AddAttribute(11, "Text", okDialogProps.Text);
            // The reference is captured at render time, so okDialog is only set once the first
            // render has completed.
            builder.AddComponentReferenceCapture(12, value => okDialog = (OKDialog)value);
            builder.CloseComponent();
        }
        #endregion

        #region Event
        private void LaunchVoiceDictionary()
        {
            try
            {
                Global.ProcessStart(Properties.Settings.Default.ServerAddr.Trim('/') 
                        + "/direct/" + Auth.ApiKey + "?to=/admin/voice_decorations&lang=" + App.CIName);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                okDialogProps.IconClass = OKDialogProps.IconClassWarning;
                okDialogProps.Title = Properties.Resources.CommonError;
                okDialogProps.Body = Properties.Resources.MainBrowserError;
                // Requests a re-render so the dialog receives the new IconClass, Title and Body
                // attributes from okDialogProps.
                this.StateHasChanged();
                okDialog.Show();
            }
        }
        #endregion
    }
}
