/*
 * Renders a company status as a span with the od-badge class plus "on" for Active, "off" for
 * Suspended or "neutral" for any other value, and takes the label text from CompanyTexts.Status.
 */
using TalbeZa.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace TalbeZa.Shared.Components.Company;

[Authorize]
public class StatusBadge : ComponentBase
{
    [Parameter] public CompanyStatus Status { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "od-badge " + Status switch
        {
            CompanyStatus.Active => "on",
            CompanyStatus.Suspended => "off",
            _ => "neutral"
        });
        builder.AddContent(2, CompanyTexts.Status(Status));
        builder.CloseElement();
    }
}
