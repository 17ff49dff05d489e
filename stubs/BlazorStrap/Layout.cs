// Stand-in for BlazorStrap: grid, label, link and button components as plain Bootstrap HTML.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BlazorStrap
{
    public class BSRow : BSComponentBase
    {
        [Parameter] public Align? Align { get; set; }
        [Parameter] public Justify? Justify { get; set; }

        /// <summary>
        /// In this stub, any Justify gives justify-content-start and any Align but End gives
        /// center. BlazorStrap uses the given value.
        /// </summary>
        protected override void Render(RenderTreeBuilder builder) =>
            Open(builder, "div", "row", Align == null ? null : "align-items-" + (Align == BlazorStrap.Align.End ? "end" : "center"),
                Justify == null ? null : "justify-content-start");
    }

    public class BSCol : BSComponentBase
    {
        [Parameter] public string Column { get; set; }
        [Parameter] public Align? Align { get; set; }

        /// <summary>
        /// The same applies here: any Align but End gives align-self-center.
        /// </summary>
        protected override void Render(RenderTreeBuilder builder) =>
            Open(builder, "div", string.IsNullOrEmpty(Column) ? "col" : "col-" + Column,
                Align == null ? null : "align-self-" + (Align == BlazorStrap.Align.End ? "end" : "center"));
    }

    public class BSColBreak : BSComponentBase
    {
        protected override void Render(RenderTreeBuilder builder) => Open(builder, "div", "w-100");
    }

    public class BSLabel : BSComponentBase
    {
        [Parameter] public string For { get; set; }
        [Parameter] public bool IsCheckLabel { get; set; }
        [Parameter] public bool IsColumn { get; set; }
        [Parameter] public Size? Size { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            Open(builder, "label", IsCheckLabel ? "form-check-label" : IsColumn ? "col-form-label" : "form-label", SizeSuffix(Size, "col-form-label"));
            builder.AddAttribute(3, "for", For);
        }
    }

    public class BSLink : BSComponentBase
    {
        protected override void Render(RenderTreeBuilder builder) => Open(builder, "a");
    }

    public class BSButtonGroup : BSComponentBase
    {
        [Parameter] public Placement? DropdownPlacement { get; set; }

        protected override void Render(RenderTreeBuilder builder) => Open(builder, "div", "btn-group");
    }

    public class BSButton : BSComponentBase
    {
        [Parameter] public BSColor? Color { get; set; }
        [Parameter] public Size? Size { get; set; }
        [Parameter] public bool IsDisabled { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
        // A value bound to the button by the page; the button itself only holds it.
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddMultipleAttributes(2, Attributes);
            builder.AddAttribute(3, "class", Classes("btn", Color == null ? null : "btn-" + Color.ToString().ToLowerInvariant(), SizeSuffix(Size, "btn")));
            if (IsDisabled)
            {
                builder.AddAttribute(4, "disabled", true);
            }
            if (OnClick.HasDelegate)
            {
                builder.AddAttribute(5, "onclick", OnClick);
            }
        }
    }
}
