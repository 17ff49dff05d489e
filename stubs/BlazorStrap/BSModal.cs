// Stand-in for BlazorStrap: a Bootstrap modal shown and hidden from code (ShowAsync/HideAsync),
// and a tooltip shown and hidden the same way. The markup is always rendered; hidden means
// display:none, so components inside keep their state and references.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorStrap
{
    public class BSModal : BSComponentBase
    {
        [Parameter] public bool IsCentered { get; set; }
        /// <summary>
        /// This stub ignores IsStaticBackdrop and closes the modal only through the close button or
        /// HideAsync, whereas BlazorStrap also closes it on a backdrop click or Escape unless the
        /// backdrop is static.
        /// </summary>
        [Parameter] public bool IsStaticBackdrop { get; set; }
        [Parameter] public bool HasCloseButton { get; set; } = true;
        [Parameter] public Size? Size { get; set; }
        [Parameter] public string DataId { get; set; }
        [Parameter] public RenderFragment Header { get; set; }
        [Parameter] public RenderFragment Content { get; set; }
        [Parameter] public RenderFragment<BSModal> Footer { get; set; }

        public bool Shown { get; private set; }

        public Task ShowAsync() => SetShown(true);

        public Task HideAsync() => SetShown(false);

        private Task SetShown(bool shown)
        {
            Shown = shown;
            return InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Open(builder, "div", "modal", Shown ? "show" : null);
            builder.AddAttribute(3, "data-id", DataId);
            builder.AddAttribute(4, "tabindex", "-1");
            builder.AddAttribute(5, "style", Shown ? "display:block" : "display:none");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", string.Join(" ", new[] { "modal-dialog", IsCentered ? "modal-dialog-centered" : null, SizeSuffix(Size, "modal") }.Where(c => c != null)));
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-content");
            if (Header != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "modal-header");
                builder.AddContent(12, Header);
                if (HasCloseButton)
                {
                    builder.OpenElement(13, "button");
                    builder.AddAttribute(14, "type", "button");
                    builder.AddAttribute(15, "class", "btn-close");
                    builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, HideAsync));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "modal-body");
            builder.AddContent(19, Content ?? ChildContent);
            builder.CloseElement();
            if (Footer != null)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "modal-footer");
                builder.AddContent(22, Footer(this));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (Shown)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "modal-backdrop show");
                builder.CloseElement();
            }
        }
    }

    public class BSTooltip : BSComponentBase
    {
        public bool Shown { get; private set; }

        public Task ShowAsync() => SetShown(true);

        public Task HideAsync() => SetShown(false);

        private Task SetShown(bool shown)
        {
            Shown = shown;
            return InvokeAsync(StateHasChanged);
        }

        protected override void Render(RenderTreeBuilder builder)
        {
            Open(builder, "div", "tooltip", Shown ? "show" : null);
            builder.AddAttribute(3, "role", "tooltip");
            builder.AddAttribute(4, "style", Shown ? null : "display:none");
        }
    }
}
