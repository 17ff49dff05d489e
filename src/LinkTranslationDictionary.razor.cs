/*
 * Follows the same pattern for the translation dictionaries page. A BSLink labeled with body plus
 * "..." opens the server's translation_dictionaries admin page, with the API key and culture name
 * in the URL. A captured OKDialog reports a warning when the launch throws.
 */
using System;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace POPCORN;

public class LinkTranslationDictionary : ComponentBase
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
        // Sequence numbers are fixed literals for each position, and Blazor's diffing relies on
        // them staying the same across renders, so any reordering should keep each number with its
        // element.
        builder.OpenComponent<BSLink>(0);
        builder.AddAttribute(1, "style", "cursor:pointer; font-size: 0.8rem");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchTranslationDictionary));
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
        // Text is never assigned in this component, so the dialog receives whatever OKDialogProps
        // initializes it to.
        builder.AddAttribute(11, "Text", okDialogProps.Text);
        builder.AddComponentReferenceCapture(12, value => okDialog = (OKDialog)value);
        builder.CloseComponent();
    }
    #endregion

    #region Event
    private void LaunchTranslationDictionary()
    {
        try
        {
            Global.ProcessStart(POPCORN.Properties.Settings.Default.ServerAddr.Trim('/')
                    + "/direct/" + Auth.ApiKey + "?to=/admin/translation_dictionaries&lang=" + App.CIName);
        }
        catch (Exception ex)
        {
            // The exception is logged before the dialog props change, so the failure is recorded
            // even if showing the dialog fails.
            Global.Log.Error(ex);
            okDialogProps.IconClass = OKDialogProps.IconClassWarning;
            okDialogProps.Title = POPCORN.Properties.Resources.CommonError;
            okDialogProps.Body = POPCORN.Properties.Resources.MainBrowserError;
            this.StateHasChanged();
            okDialog.Show();
        }
    }
    #endregion
}
