/*
 * Renders a dialog element that starts closed and is opened from code. Show waits 300 ms, scrolls
 * the optional text box to its top, and then calls the showDialog script function. The title
 * header, the image paragraph and the scrolling text box each appear only when their parameter is
 * set, while Body is always written as raw HTML. Pressing OK calls closeDialog and then runs the
 * action parameter if one was given.
 */
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    public class OKDialog : ComponentBase, IDisposable
    {
        private ElementReference okDialog;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The element carries no open attribute, so it stays hidden until Show runs showDialog
            // with the captured okDialog reference.
            __builder.OpenElement(0, "dialog");
            __builder.AddAttribute(1, "id", "OKDialog");
            __builder.AddElementReferenceCapture(2, (__value) => {
#nullable restore
#line 2 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                okDialog = __value;

#line default
#line hidden
#nullable disable
            }
            );
#nullable restore
#line 3 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
            // A null, empty or whitespace-only Title skips the header span entirely.
            if (!string.IsNullOrWhiteSpace(Title))
            {
                __builder.OpenElement(3, "span");
                __builder.AddAttribute(4, "class", "modal-header");

                __builder.AddAttribute(5, "style", "justify-content:normal;");
                __builder.AddContent(6, 
#nullable restore
#line 7 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                     Title

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
            }
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "modal-body");
            __builder.AddAttribute(9, "style", "white-space: pre-wrap;");
            __builder.OpenElement(10, "p");
#nullable restore
#line 10 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
              __builder.AddAttribute(11, "style", "white-space: pre-wrap;word-wrap:break-word;");

#line default
#line hidden
#nullable disable
            // Casting to MarkupString inserts Body as HTML without escaping, which is why callers
            // build it with <br> tags; the pre-wrap style also keeps newlines and runs of spaces.
            __builder.AddContent(12, 
#nullable restore
#line 10 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                                                                                                               (MarkupString)Body

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 11 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
             // When true, an end-aligned image paragraph is added under the body text.
             if (IsGoogleTranslate)
            {

#line default
#line hidden
#nullable disable
                __builder.AddMarkupContent(13, "<p class=\"text-end\"><img src=\"/images/greyscale-regular.png\"></p>");
#nullable restore
#line 13 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
             // Text is shown trimmed in a bordered box, 20 percent of the viewport tall, that
             // scrolls vertically. The textArea reference exists only while this box is rendered.
             if(!string.IsNullOrWhiteSpace(Text))
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "border border-secondary rounded-2");
                __builder.AddAttribute(16, "style", " height:20vh; width:100%; overflow-y: scroll;");
                __builder.AddElementReferenceCapture(17, (__value) => {
#nullable restore
#line 17 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                  textArea = __value;

#line default
#line hidden
#nullable disable
                }
                );
                __builder.AddContent(18, 
#nullable restore
#line 17 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                                                                                                  Text.Trim()

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
#nullable restore
#line 18 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n    ");
            __builder.OpenElement(20, "footer");
            __builder.AddAttribute(21, "class", "modal-footer");
            __builder.OpenComponent<global::BlazorStrap.BSButton>(22);
            __builder.AddAttribute(23, "Class", "popcorn-button");
            __builder.AddAttribute(24, "PaddingLeftAndRight", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.Padding>(
#nullable restore
#line 21 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                                                    Padding.Small

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(25, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.Size>(
#nullable restore
#line 21 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
                                                                                           Size.ExtraSmall

#line default
#line hidden
#nullable disable
            ));
            // The OK button's handler closes this dialog and then invokes action.
            __builder.AddAttribute(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OK));
            __builder.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(28, "OK");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
#line 27 "D:\POPCORM_WINDOWS\POPCORN\Controls\OKDialog.razor"
       

    private ElementReference textArea { get; set; }

    /// <summary>
    /// パラメータ
    /// </summary>
    [Parameter] public string IconClass { get; set; } = "bi bi-info-circle-fill text-danger";
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Body { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public bool IsGoogleTranslate { get; set; }
    /// <summary>
    /// Run after OK closes the dialog; when null, OK only closes it.
    /// </summary>
    [Parameter] public Action? action { get; set; }


    /// <summary>
    /// ダイアログの表示
    /// </summary>
    public async void Show()
    {
        // The 300 ms wait comes before any script call. The scroll runs only when Text is set,
        // because textArea is captured only while the text box exists, so each Show starts that
        // box at its top.
        await Task.Delay(300);
        if(!string.IsNullOrWhiteSpace(Text))
            await JS.InvokeVoidAsync("scrollToTop", textArea);
    
        // A JSException from showDialog is written to Global.Log instead of propagating; other
        // exception types, and any failure of scrollToTop, are not caught here.
        try
        {
            await JS.InvokeVoidAsync("showDialog", okDialog);
        }
        catch (JSException e)
        {
            Global.Log.Error(e);
        }
    }

    /// <summary>
    /// closeDialog is awaited first, so action runs only after that call completes, and not at all
    /// if it throws.
    /// </summary>
    private async void OK()
    {
        await JS.InvokeVoidAsync("closeDialog", okDialog);
        
        if (action != null)
            action();
    }

    public void Dispose()
    {
    }

#nullable disable
#line default
#line hidden
#nullable disable
        /// <summary>
        /// Used for the showDialog, scrollToTop and closeDialog script calls.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IJSRuntime JS { get; set; }
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ResourceService ResourceService { get; set; }
    }
}
#pragma warning restore 1591
