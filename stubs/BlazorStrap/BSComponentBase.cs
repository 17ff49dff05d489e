// Stand-in for BlazorStrap: what every component shares. Class, spacing and child content become
// Bootstrap classes on one plain element; attributes that are no parameter go onto that element.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorStrap
{
    public abstract class BSComponentBase : ComponentBase
    {
        [Parameter] public string Class { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public Padding? PaddingBottom { get; set; }
        [Parameter] public Padding? PaddingStart { get; set; }
        [Parameter] public Padding? PaddingEnd { get; set; }
        [Parameter] public Padding? PaddingLeftAndRight { get; set; }
        [Parameter] public Padding? PaddingTopAndBottom { get; set; }
        [Parameter] public Margins? MarginBottom { get; set; }
        [Parameter] public Margins? MarginEnd { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public IDictionary<string, object> Attributes { get; set; }

        protected static string SizeSuffix(Size? size, string prefix) => size switch
        {
            Size.ExtraSmall or Size.Small => prefix + "-sm",
            Size.Large => prefix + "-lg",
            Size.ExtraLarge => prefix + "-xl",
            _ => null
        };

        static string Space(string prefix, Padding? p) => p == null ? null : prefix + "-" + (int)p;
        static string Space(string prefix, Margins? m) => m == null ? null : prefix + "-" + (m == Margins.Auto ? "auto" : ((int)m).ToString());

        protected string Classes(params string[] own) => string.Join(" ", own.Concat(new[]
        {
            Space("pb", PaddingBottom), Space("ps", PaddingStart), Space("pe", PaddingEnd), Space("px", PaddingLeftAndRight),
            Space("py", PaddingTopAndBottom), Space("mb", MarginBottom), Space("me", MarginEnd), Class
        }).Where(c => !string.IsNullOrEmpty(c)));

        /// <summary>Opens the element with the passed-through attributes, then the classes.</summary>
        protected void Open(RenderTreeBuilder builder, string element, params string[] own)
        {
            builder.OpenElement(0, element);
            builder.AddMultipleAttributes(1, Attributes);
            builder.AddAttribute(2, "class", Classes(own));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Render(builder);
            builder.AddContent(10, ChildContent);
            builder.CloseElement();
        }

        /// <summary>Opens the component's element; its child content and the close follow.</summary>
        protected virtual void Render(RenderTreeBuilder builder) { }
    }
}
