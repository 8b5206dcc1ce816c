/*
 * Renders a colour-coded banner from either ChildContent or Message, and renders nothing when both
 * are absent. Kind sets the CSS class, the icon and the ARIA role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalbeZa.Shared.Components;

/// <summary>Color-coded banner: error, ok, info.</summary>
[Authorize]
public class Alert : ComponentBase
{
    [Parameter]
    public string? Message { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string Kind { get; set; } = "error";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no message and no child content, no markup is emitted at all. Callers can therefore
        // pass a null error unconditionally.
        if (string.IsNullOrEmpty(Message) && ChildContent == null)
        {
            return;
        }

        // Any Kind other than "ok" or "info", including "error" and unknown values, gets the
        // "alert" icon.
        string icon = Kind switch
        {
            "ok" => "check",
            "info" => "info",
            _ => "alert",
        };

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "od-alert " + Kind);
        // Only "error" is announced assertively as role="alert". Every other Kind uses the polite
        // "status" role.
        builder.AddAttribute(2, "role", Kind == "error" ? "alert" : "status");
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", icon);
        builder.AddComponentParameter(5, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "span");
        // ChildContent takes precedence. Message is wrapped in a fragment only when no child
        // content is supplied.
        builder.AddContent(8, ChildContent ?? (RenderFragment)(content => content.AddContent(0, Message)));
        builder.CloseElement();
        builder.CloseElement();
    }
}
