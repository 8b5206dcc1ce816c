/*
 * Chooses the page frame from IAccountActions.IsPhoneApp. The phone app gets the "page-app" class
 * and a BottomNav after the main element. Otherwise the page gets "page-desk", a DeskSidebar
 * before main, and a MobileTopBar inside main above the content. Both variants end with the Blazor
 * error notice element.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class MainLayout : LayoutComponentBase
{
    [Inject]
    private IAccountActions Account { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page " + (Account.IsPhoneApp ? "page-app" : "page-desk"));

        // IsPhoneApp is read separately at each of these checks during a render, so all three
        // agree only as long as its value stays the same.
        if (!Account.IsPhoneApp)
        {
            builder.OpenComponent<DeskSidebar>(2);
            builder.CloseComponent();
        }

        builder.OpenElement(3, "main");

        if (!Account.IsPhoneApp)
        {
            builder.OpenComponent<MobileTopBar>(4);
            builder.CloseComponent();
        }

        builder.OpenElement(5, "article");
        builder.AddAttribute(6, "class", "content");
        builder.AddContent(7, Body);
        builder.CloseElement();

        builder.CloseElement();

        // BottomNav sits outside main, after the content, and starts its polling only when this
        // branch renders it.
        if (Account.IsPhoneApp)
        {
            builder.OpenComponent<BottomNav>(8);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.AddMarkupContent(9,
            "<div id=\"blazor-error-ui\" data-nosnippet>\n" +
            "    Váratlan hiba történt.\n" +
            "    <a href=\".\" class=\"reload\">Újratöltés</a>\n" +
            "    <span class=\"dismiss\">🗙</span></div>");
    }
}
