/*
 * Catches exceptions thrown while the wrapped content renders and shows an in-page error dialog in
 * place of that content, asking whether to send the error log. OnErrorAsync logs the exception and
 * keeps it in the exception property, which the dialog text reads. Each of the two buttons leads
 * to a handler (SendLogAndClose or CloseOnly). The handler writes a result message into
 * okDialogProps.Body, closes the error dialog through JavaScript using the captured element
 * reference, and then calls Show on the OKDialog. That OKDialog is rendered with or without an
 * error, and its OK button runs Global.AppExit.
 */
using System;
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    public class MyErrorBoundary : Microsoft.AspNetCore.Components.Web.ErrorBoundary
    {
        private ElementReference myErrorDialogElement;

        /// <summary>
        /// The base class's CurrentException picks the output. While it is null, ChildContent
        /// renders unchanged; once it is set, the error dialog takes its place. The OKDialog at the
        /// end sits outside that choice, so its component reference is captured before any button
        /// handler needs it.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (CurrentException == null)
            {
        #nullable restore
        #line 1 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
__builder.AddContent(0, ChildContent);

        #line default
        #line hidden
        #nullable disable
            }
            else
            {
                // The open attribute makes the dialog visible as soon as it renders, with no
                // script call. The inline style centres it vertically and uses the largest 32-bit
                // z-index, 2147483647, to keep it above other page content.
                __builder.OpenElement(1, "dialog");
                __builder.AddAttribute(2, "open", "open");
                __builder.AddAttribute(3, "style", "\n        z-index:2147483647;position: absolute;\n        top: 50%;\n        -webkit-transform : translateY(-50%);\n        transform : translateY(-50%);\n        max-width:90%");
                // Stores the dialog's element reference so both button handlers can pass it to the
                // closeDialog script function.
                __builder.AddElementReferenceCapture(4, (__value) => {
#nullable restore
#line 11 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    myErrorDialogElement = __value;

#line default
#line hidden
#nullable disable
                }
                );
#nullable restore
#line 12 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                // The dialog text needs the exception stored by OnErrorAsync; while that is still
                // null, only the empty dialog element is emitted.
                if (exception != null)
                {
                    __builder.OpenElement(5, "div");
                    __builder.AddAttribute(6, "class", "modal-body");
                    __builder.OpenElement(7, "p");
                    __builder.AddContent(8, 
#nullable restore
#line 16 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    Properties.Resources.CommonCannotContinue.Replace("ProgramName", "POPCORN")

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddMarkupContent(9, "\n                    <br>\n                    ");
                    // GetType().ToString() yields the full type name, so an
                    // InvalidOperationException shows as System.InvalidOperationException after
                    // the colon.
                    __builder.AddContent(10, 
#nullable restore
#line 18 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    Properties.Resources.CommonErrorType + ":" + exception.GetType()?.ToString()

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddMarkupContent(11, "\n                    <br>\n                    ");
                    __builder.AddContent(12, 
#nullable restore
#line 20 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    Properties.Resources.CommonErrorMessage + exception.Message

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddMarkupContent(13, "\n                    <br>\n                    <br>\n                    ");
                    __builder.AddContent(14, 
#nullable restore
#line 23 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    Properties.Resources.CommonSendMessageDeveloper

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddMarkupContent(15, "\n                    <br>\n                    ");
                    __builder.AddContent(16, 
#nullable restore
#line 25 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                    Properties.Resources.CommonMessageDeveloperConfirm

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddMarkupContent(17, ";\n                ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(18, "\n            ");
                    __builder.OpenElement(19, "footer");
                    __builder.AddAttribute(20, "class", "modal-footer");
                    __builder.OpenComponent<global::BlazorStrap.BSButton>(21);
                    __builder.AddAttribute(22, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.BSColor>(
#nullable restore
#line 28 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                     BSColor.Primary

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddAttribute(23, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.Size>(
#nullable restore
#line 28 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                                    Size.ExtraSmall

#line default
#line hidden
#nullable disable
                    ));
                    // The callback is bound with this component as receiver. When SendLogAndClose
                    // returns at its first await, the boundary re-renders and passes the newly set
                    // okDialogProps.Body to the OKDialog.
                    __builder.AddAttribute(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SendLogAndClose));
                    __builder.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                        __builder2.AddContent(26, 
#nullable restore
#line 29 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                  Properties.Resources.Yes

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(27, "\n                ");
                    __builder.OpenComponent<global::BlazorStrap.BSButton>(28);
                    __builder.AddAttribute(29, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.BSColor>(
#nullable restore
#line 30 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                     BSColor.Secondary

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddAttribute(30, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BlazorStrap.Size>(
#nullable restore
#line 30 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                                      Size.ExtraSmall

#line default
#line hidden
#nullable disable
                    ));
                    // Follows the same path as the Yes button, but CloseOnly records that no log
                    // was sent.
                    __builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseOnly));
                    __builder.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                        __builder2.AddContent(33, 
#nullable restore
#line 31 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                    Properties.Resources.No

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
#nullable restore
#line 35 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                __builder.CloseElement();
            }
            // Body, IconClass, Title and Text are read from okDialogProps at each render, so a
            // change there reaches the dialog only on the next render of this boundary. Pressing
            // OK runs Global.AppExit.
            __builder.OpenComponent<POPCORN.OKDialog>(34);
            __builder.AddAttribute(35, "action", (System.Action)(
#nullable restore
#line 37 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                  Global.AppExit

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(36, "Body", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 38 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                 okDialogProps.Body

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(37, "IconClass", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 38 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                   okDialogProps.IconClass

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(38, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 38 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                                                         okDialogProps.Title

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(39, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 38 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                                                                                                          okDialogProps.Text

#line default
#line hidden
#nullable disable
            ));
            // Keeps the OKDialog instance so both handlers can call Show on it.
            __builder.AddComponentReferenceCapture(40, (__value) => {
#nullable restore
#line 38 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
                           oKDialog = (OKDialog)__value;

#line default
#line hidden
#nullable disable
            }
            );
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
#nullable restore
#line 42 "D:\POPCORM_WINDOWS\POPCORN\Controls\MyErrorBoundary.razor"
       
    /// <summary>
    /// Set by OnErrorAsync and read by the dialog body; this is separate from the base
    /// CurrentException that picks the branch.
    /// </summary>
    private Exception? exception { get; set; }
    /// <summary>
    /// Filled by the component reference capture during rendering; default! only silences the
    /// nullable warning until then.
    /// </summary>
    private OKDialog oKDialog { get; set; } = default!;
    private bool open { get; set; }

    /// <summary>
    /// Passes the stored exception and the log file path to App.SendErrorMessageMail, which reports
    /// success through its return value and a failure through ex. Body is assigned before the first
    /// await, so the re-render that follows the click already carries the new text. closeDialog is
    /// awaited before Show is called.
    /// </summary>
    private async void SendLogAndClose()
    {
        Exception? ex;
        if (App.SendErrorMessageMail(exception, Global.Log.FilePath, out ex))
        {
            okDialogProps.Body = Properties.Resources.CommonSendErrorLog + "<br>" + Properties.Resources.CommonErrorSendMessage;
        }
        else
        {
            // On failure the message adds the send error's type and message, separated by
            // full-width spaces and <br> tags, which OKDialog renders as HTML line breaks.
            okDialogProps.Body = 
                 Properties.Resources.CommonSendErrorLogError + "<br>" 
                + Properties.Resources.CommonErrorType + "　　　" + ex.GetType()?.ToString() + "<br>"
                + Properties.Resources.CommonErrorMessage + ex.Message + "<br><br>"
                + Properties.Resources.CommonErrorSendMessage;
        }
        await JS.InvokeVoidAsync("closeDialog", myErrorDialogElement);

        oKDialog.Show();

    }
    
    /// <summary>
    /// Skips sending and sets a not-sent message, then closes and shows the dialogs in the same
    /// order as SendLogAndClose.
    /// </summary>
    private async void CloseOnly()
    {
        okDialogProps.Body = Properties.Resources.CommonNotSendLog + "<br>" + Properties.Resources.CommonErrorSendMessage;
        await JS.InvokeVoidAsync("closeDialog", myErrorDialogElement);
        oKDialog.Show();

    }

    /// <summary>
    /// Runs the base handling first, then writes the exception to Global.Log, then stores it for
    /// the dialog text; until that last step the dialog body stays empty.
    /// </summary>
    protected override async Task OnErrorAsync(Exception exception)
    {
        await base.OnErrorAsync(exception);
        Global.Log.Error(exception);
        this.exception = exception;
    }

#nullable disable
#line default
#line hidden
#nullable disable
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private WindowStateService WindowStateService { get; set; }
        /// <summary>
        /// Used here only to call the closeDialog script function on the error dialog.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Only Body is assigned in this class. Title therefore stays null, so OKDialog draws no
        /// header. Text also stays null, so no scroll box appears, and IconClass keeps bi
        /// bi-info-circle-fill.
        /// </summary>
        private OKDialogProps okDialogProps { get; set; } = new OKDialogProps();
    }
}
#pragma warning restore 1591
