/*
 * Draws the fixed logo as an inline SVG whose width and height come from the Size parameter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalbeZa.Shared.Components;

/// <summary>The fixed TalbeZa mark: the rounded square
/// with a ring and a centre dot.</summary>
[Authorize]
public class AppLogo : ComponentBase
{
    [Parameter]
    public int Size { get; set; } = 40;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "app-logo");
        // Width and height both take Size, and the 100×100 viewBox scales the drawing to fit. For
        // example, Size 40 draws every shape at 0.4 of its viewBox size.
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 100 100");
        builder.AddAttribute(5, "aria-hidden", "true");
        // The shapes are static markup, so they never change between renders.
        builder.AddMarkupContent(6,
            "<rect width=\"100\" height=\"100\" rx=\"24\" fill=\"#1F5BD8\"></rect>\n    "
            + "<circle cx=\"50\" cy=\"50\" r=\"21\" fill=\"none\" stroke=\"#FFFFFF\" stroke-width=\"9.4\"></circle>\n    "
            + "<circle cx=\"50\" cy=\"50\" r=\"5.5\" fill=\"#9DBCF7\"></circle>");
        builder.CloseElement();
    }
}
