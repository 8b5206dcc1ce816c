/*
 * A layout that renders the page body with no surrounding chrome, followed by the same error
 * notice element that MainLayout emits.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class EmptyLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
        // The blazor-error-ui id is the element Blazor's client script reveals when an unhandled
        // error occurs.
        builder.AddMarkupContent(1,
            "<div id=\"blazor-error-ui\" data-nosnippet>\n" +
            "    Váratlan hiba történt.\n" +
            "    <a href=\".\" class=\"reload\">Újratöltés</a>\n" +
            "    <span class=\"dismiss\">🗙</span></div>");
    }
}
