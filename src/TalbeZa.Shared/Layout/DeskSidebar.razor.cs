/*
 * Renders the desktop sidebar: a brand link, the company switcher, the main navigation and a user
 * block with a sign-out button. Everything except the brand link sits inside an AuthorizeView, so
 * it renders only for an authenticated user, and its links are filtered by that user's claims. The
 * current path is captured on initialization and on each LocationChanged event. It decides which
 * main item is active, and only an active item's sub-links are expanded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;
using System.Security.Claims;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class DeskSidebar : ComponentBase, IDisposable
{
    [Inject]
    private IAccountActions Account { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Kept in sync with NavigationManager through OnLocationChanged until Dispose removes the
    /// handler.
    /// </summary>
    private string currentPath = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "desk-side");
        builder.AddAttribute(2, "aria-label", "Fő menü");

        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "class", "desk-brand");
        builder.AddAttribute(5, "href");
        builder.OpenComponent<AppLogo>(6);
        builder.AddComponentParameter(7, "Size", 36);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "<strong>TalbeZa</strong>\r\n        ");
        builder.AddMarkupContent(9, "<span class=\"beta-tag\">Béta</span>");
        builder.CloseElement();

        builder.OpenComponent<AuthorizeView>(10);
        // The AuthorizeView's authentication state supplies the user whose claims filter the links
        // and fill the user block.
        builder.AddAttribute(11, "ChildContent", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.OpenComponent<CompanySwitcher>(12);
            inner.CloseComponent();

            // Only items whose IsVisibleTo accepts the user's claims are rendered; the rest are
            // left out entirely, not just hidden.
            foreach (var item in NavItems.Main.Where(i => i.IsVisibleTo(context.User)))
            {
                var active = item.IsActive(currentPath);

                inner.OpenElement(13, "a");
                inner.AddAttribute(14, "class", "desk-nav " + (active ? "active" : ""));
                inner.AddAttribute(15, "href", item.Href);
                // An item can be active for a path beneath it, but it is marked as the current
                // page only when its href equals the path exactly. On a child's path, that child
                // carries aria-current instead.
                inner.AddAttribute(16, "aria-current", active && item.Href == currentPath ? "page" : null);
                inner.OpenComponent<Icon>(17);
                inner.AddComponentParameter(18, "Name", item.Icon);
                inner.AddComponentParameter(19, "Size", 18);
                inner.CloseComponent();
                inner.AddContent(20, item.Title);
                inner.CloseElement();

                // Sub-links appear only under the active item, and only if it defines children.
                if (active && item.Children is { } children)
                {
                    foreach (var child in children)
                    {
                        var on = child.IsActive(currentPath);

                        inner.OpenElement(21, "a");
                        inner.AddAttribute(22, "class", "desk-sub " + (on ? "on" : ""));
                        inner.AddAttribute(23, "href", child.Href);
                        inner.AddAttribute(24, "aria-current", on ? "page" : null);
                        inner.AddContent(25, child.Title);
                        inner.CloseElement();
                    }
                }
            }

            inner.AddMarkupContent(26, "<span class=\"desk-side-fill\"></span>\r\n\r\n        ");

            inner.OpenElement(27, "div");
            inner.AddAttribute(28, "class", "desk-user");

            inner.OpenElement(29, "a");
            inner.AddAttribute(30, "class", "od-avatar");
            inner.AddAttribute(31, "href", "profil");
            inner.AddAttribute(32, "title", "Profil");
            // Initials are derived from the identity name, which may be null for an identity
            // without a name.
            inner.AddContent(33, AccountRules.Initials(context.User.Identity?.Name));
            inner.CloseElement();

            inner.OpenElement(34, "a");
            inner.AddAttribute(35, "class", "desk-user-text");
            inner.AddAttribute(36, "href", "profil");
            inner.OpenElement(37, "strong");
            inner.AddContent(38, context.User.Identity?.Name);
            inner.CloseElement();
            inner.OpenElement(39, "span");
            inner.AddContent(40, UserRoleOf(context.User));
            inner.CloseElement();
            inner.CloseElement();

            inner.OpenElement(41, "button");
            inner.AddAttribute(42, "class", "od-icon-btn");
            inner.AddAttribute(43, "aria-label", "Kijelentkezés");
            inner.AddAttribute(44, "title", "Kijelentkezés");
            // The sign-out action is passed directly as the click callback, so a click triggers it
            // without any confirmation step.
            inner.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Account.SignOutAsync));
            inner.OpenComponent<Icon>(46);
            inner.AddComponentParameter(47, "Name", "logout");
            inner.AddComponentParameter(48, "Size", 18);
            inner.CloseComponent();
            inner.CloseElement();

            inner.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Read before subscribing, so the first render already marks the right link as active.
        currentPath = NavItems.PathOf(Navigation);
        Navigation.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        currentPath = NavItems.PathOf(Navigation);
        // Only the path changes here; InvokeAsync queues the re-render on the renderer.
        _ = InvokeAsync(StateHasChanged);
    }

    // A felhasználó szerepkörének felirata.
    private static string UserRoleOf(ClaimsPrincipal user)
    {
        // Only the first role claim is read.
        var value = user.FindFirst(ClaimTypes.Role)?.Value;

        // A missing role claim, or one that does not parse as a UserRole name, shows an empty
        // label instead of failing.
        return Enum.TryParse<UserRole>(value, out var role) ? UserRoles.DisplayName(role) : "";
    }

    public void Dispose()
    {
        // Removes the handler that was added in OnInitialized.
        Navigation.LocationChanged -= OnLocationChanged;
    }
}
