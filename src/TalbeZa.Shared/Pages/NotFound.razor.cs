/*
 * Renders a standalone not-found page inside EmptyLayout, with a logo, a short explanation and a
 * link back. AllowAnonymous takes precedence over Authorize, so signed-out visitors can reach it
 * too. The card is nested three divs deep, and inline styles center it.
 */
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalbeZa.Shared.Pages;

/// <summary>
/// 404 — bárki elérheti, üres elrendezéssel; visszavezet a kezdőlapra.
/// </summary>
[Authorize]
[AllowAnonymous]
[Layout(typeof(EmptyLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Nem található – TalbeZa")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auth");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "auth-main");
        // Inline styles center the card and replace the default top margin with fixed top padding.
        builder.AddAttribute(8, "style", "align-items: center; margin-top: 0; padding-top: 4rem");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "auth-card");
        builder.AddAttribute(11, "style", "text-align: center; align-items: center");

        // Uses a larger logo (56) as the only visual on the page.
        builder.OpenComponent<AppLogo>(12);
        builder.AddComponentParameter(13, "Size", 56);
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n            ");
        builder.AddMarkupContent(15, "<h1>Ez az oldal nem található</h1>\n            ");
        builder.AddMarkupContent(16, "<p class=\"auth-lead\" style=\"margin: 0\">Lehet, hogy elírtad a címet, vagy az oldal már nem létezik.</p>\n            ");
        // The anchor's href attribute is present but has no value.
        builder.AddMarkupContent(17, "<a class=\"fs-primary\" href>Vissza a kezdőlapra</a>");

        // Closes the auth-card, auth-main and auth divs, in reverse order of opening.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
