/*
 * Draws a right-pointing arrow as inline SVG that scales to its container's width. When Completed
 * is false, an inline CSS filter greys and fades it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace POPCORN;

public class StepArrow : ComponentBase
{
    [Parameter]
    public bool Completed { get; set; }

    /// <summary>
    /// When completed, the string is empty, so the style attribute adds no styling.
    /// </summary>
    public string Filter => Completed ? "" : "filter: grayscale(80%) opacity(50%);";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "w-100 step-arrow");
        builder.AddAttribute(2, "style", Filter);
        builder.AddAttribute(3, "version", "1.1");
        builder.AddAttribute(4, "id", "_x32_");
        builder.AddAttribute(5, "xmlns", "http://www.w3.org/2000/svg");
        builder.AddAttribute(6, "xmlns:xlink", "http://www.w3.org/1999/xlink");
        builder.AddAttribute(7, "x", "0px");
        builder.AddAttribute(8, "y", "0px");
        builder.AddAttribute(9, "viewBox", "0 0 512 512");
        builder.AddAttribute(10, "xml:space", "preserve");
        // In the 512 by 512 viewBox, the tip is at (512,256). The shaft runs from x 0 to 195.491
        // between y 153.599 and 358.403.
        builder.AddMarkupContent(11, "<g><polygon points=\"512,256.001 195.491,18.616 195.491,153.599 0,153.599 0,358.403 195.491,358.403 195.491,493.384\"></polygon></g>");
        builder.CloseElement();
    }
}
