// Stand-in for BlazorStrap: a dropdown whose toggle opens and closes its menu; choosing an item
// closes it and runs the item's action.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BlazorStrap
{
    /// <summary>
    /// This stub closes the menu only through the toggle or an item, whereas BlazorStrap by default
    /// also closes an open dropdown on a click outside it.
    /// </summary>
    public class BSDropdown : BSComponentBase
    {
        [Parameter] public RenderFragment Toggler { get; set; }
        [Parameter] public RenderFragment Content { get; set; }

        public bool Shown { get; private set; }

        internal void Toggle(bool shown)
        {
            Shown = shown;
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Open(builder, "div", "dropdown");
            builder.OpenComponent<CascadingValue<BSDropdown>>(3);
            builder.AddAttribute(4, "Value", this);
            builder.AddAttribute(5, "IsFixed", true);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(inner =>
            {
                inner.AddContent(7, Toggler);
                inner.OpenElement(8, "ul");
                inner.AddAttribute(9, "class", Shown ? "dropdown-menu show" : "dropdown-menu");
                inner.AddAttribute(10, "style", Shown ? "display:block" : "display:none");
                inner.AddContent(11, Content);
                inner.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    public class BSToggle : BSComponentBase
    {
        [CascadingParameter] public BSDropdown Dropdown { get; set; }
        [Parameter] public bool IsButton { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            Open(builder, IsButton ? "button" : "a", IsButton ? "btn dropdown-toggle" : "dropdown-toggle");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dropdown?.Toggle(!Dropdown.Shown)));
        }
    }

    public class BSDropdownItem : BSComponentBase
    {
        [CascadingParameter] public BSDropdown Dropdown { get; set; }
        [Parameter] public bool IsDivider { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "li");
            if (IsDivider)
            {
                builder.OpenElement(1, "hr");
                builder.AddAttribute(2, "class", "dropdown-divider");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(3, "button");
                builder.AddAttribute(4, "type", "button");
                builder.AddMultipleAttributes(5, Attributes);
                builder.AddAttribute(6, "class", Classes("dropdown-item"));
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async e =>
                {
                    Dropdown?.Toggle(false);
                    await OnClick.InvokeAsync(e);
                }));
                builder.AddContent(8, ChildContent);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
