using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalbeZa.Shared.Components;

/// <summary>
/// A named line icon. The drawings are missing art, so this renders a blank placeholder: an
/// empty svg of the given size, hidden from screen readers.
/// </summary>
public class Icon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Size { get; set; } = 24;
    [Parameter] public double StrokeWidth { get; set; } = 2;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon icon-" + Name);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "stroke-width", StrokeWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.CloseElement();
    }
}
