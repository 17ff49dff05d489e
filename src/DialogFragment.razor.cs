/*
 * Renders a native dialog element whose body is the caller's InputContent and whose footer holds
 * OK and Cancel buttons. Opening and closing go through the JavaScript functions "showDialog" and
 * "closeDialog", each handed the element reference captured during rendering. OK runs OKAction and
 * then closes the dialog, while Cancel just closes it. Show relies on that captured reference, so
 * it needs the component to have rendered first.
 */
using System;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN;

public class DialogFragment : ComponentBase
{
    private ElementReference dialog;

    [Inject]
    private IJSRuntime JS { get; set; }

    [Parameter]
    public RenderFragment InputContent { get; set; }
    [Parameter]
    public Action OKAction { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The button labels are separate fragments with their own sequence numbers, so 15 and 23
        // do not clash with the numbers of the outer tree.
        RenderFragment okText = content => content.AddContent(15, "OK");
        RenderFragment cancelText = content => content.AddContent(23, POPCORN.Properties.Resources.CommonCancel);

        builder.OpenElement(0, "dialog");
        // The reference is reassigned on every render, and OK, Cancel and Show all pass it to
        // JavaScript.
        builder.AddElementReferenceCapture(1, value => dialog = value);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-body py-3 d-flex align-items-center");
        builder.AddAttribute(4, "style", "min-height:100px");
        builder.AddContent(5, InputContent);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n    ");

        builder.OpenElement(7, "footer");
        builder.AddAttribute(8, "class", "modal-footer");

        builder.OpenComponent<BSButton>(9);
        builder.AddAttribute(10, "Class", "popcorn-button me-3");
        builder.AddAttribute(11, "Size", Size.Small);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OK));
        builder.AddAttribute(13, "style", "width:110px");
        builder.AddAttribute(14, "ChildContent", okText);
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenComponent<BSButton>(17);
        builder.AddAttribute(18, "Color", BSColor.Secondary);
        builder.AddAttribute(19, "Size", Size.Small);
        builder.AddAttribute(20, "style", "width:110px");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(22, "ChildContent", cancelText);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OKAction runs before the close call is awaited, so the callback sees the dialog still open.
    /// </summary>
    private async void OK()
    {
        OKAction.Invoke();
        await JS.InvokeVoidAsync("closeDialog", dialog);
    }

    private async void Cancel()
    {
        await JS.InvokeVoidAsync("closeDialog", dialog);
    }

    /// <summary>
    /// Before the first render the field still holds a default reference, so the script would
    /// receive no real element.
    /// </summary>
    public async void Show()
    {
        await JS.InvokeVoidAsync("showDialog", dialog);
    }
}
