/*
 * Renders the mobile header, which holds a logo link, an avatar link showing the signed-in user's
 * initials, and a button that opens or closes a navigation menu. The `open` flag holds the menu
 * state: the button toggles it, and both a backdrop click and any navigation clear it.
 * `currentPath` is read from NavigationManager when the component starts and again on every
 * location change, so menu links can be marked active. The menu lists the NavItems.Main entries
 * the user may see, each followed by its children, then a profile link and a sign-out button.
 * OnInitialized subscribes to LocationChanged and Dispose unsubscribes, so the two must stay
 * paired.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class MobileTopBar : ComponentBase, IDisposable
{
    [Inject] private IAccountActions Account { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Read during rendering; set by the toggle button, the backdrop and OnLocationChanged.
    /// </summary>
    private bool open;
    private string currentPath = "";

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor's diff can match frames between renders;
    /// reusing one inside a loop is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "mob-top");

        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "mob-brand");
        builder.AddAttribute(4, "href");
        builder.OpenComponent<AppLogo>(5);
        builder.AddComponentParameter(6, "Size", 32);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n        TalbeZa\n        ");
        builder.AddMarkupContent(8, "<span class=\"beta-tag\">Béta</span>");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenComponent<AuthorizeView>(10);
        // AuthorizeView renders this fragment only for an authorized user, passing the
        // AuthenticationState as `context`.
        builder.AddAttribute(11, "ChildContent", (RenderFragment<AuthenticationState>)(context => avatar =>
        {
            avatar.OpenElement(12, "a");
            avatar.AddAttribute(13, "class", "od-avatar");
            avatar.AddAttribute(14, "href", "profil");
            avatar.AddAttribute(15, "aria-label", "Profil");
            avatar.AddContent(16, AccountRules.Initials(context.User.Identity?.Name));
            avatar.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n    ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "od-icon-btn");
        builder.AddAttribute(20, "aria-label", "Menü");
        builder.AddAttribute(21, "aria-expanded", open);
        // An EventCallback created with `this` re-renders the component after the handler, so the
        // icon and menu follow the new value.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = !open));
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Name", open ? "x" : "menu");
        builder.AddComponentParameter(25, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The backdrop and menu exist in the render tree only while open; closing removes them
        // entirely.
        if (open)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mob-menu-backdrop");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = false));
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n    ");

            builder.OpenElement(30, "nav");
            builder.AddAttribute(31, "class", "mob-menu");
            builder.AddAttribute(32, "aria-label", "Fő menü");
            builder.OpenComponent<AuthorizeView>(33);
            builder.AddAttribute(34, "ChildContent", (RenderFragment<AuthenticationState>)(context => menu =>
            {
                // Keeps only the entries whose IsVisibleTo accepts the current user, so different
                // roles see different menus.
                foreach (var item in NavItems.Main.Where(i => i.IsVisibleTo(context.User)))
                {
                    menu.OpenElement(35, "a");
                    // Gives "desk-nav active" for the current page and "desk-nav " otherwise.
                    menu.AddAttribute(36, "class", "desk-nav " + (item.IsActive(currentPath) ? "active" : ""));
                    menu.AddAttribute(37, "href", item.Href);
                    menu.OpenComponent<Icon>(38);
                    menu.AddComponentParameter(39, "Name", item.Icon);
                    menu.AddComponentParameter(40, "Size", 18);
                    menu.CloseComponent();
                    menu.AddContent(41, " ");
                    menu.AddContent(42, item.Title);
                    menu.CloseElement();

                    var children = item.Children;
                    // Entries without children skip the sub-link loop.
                    if (children != null)
                    {
                        foreach (var child in children)
                        {
                            menu.OpenElement(43, "a");
                            menu.AddAttribute(44, "class", "desk-sub " + (child.IsActive(currentPath) ? "on" : ""));
                            menu.AddAttribute(45, "href", child.Href);
                            menu.AddContent(46, child.Title);
                            menu.CloseElement();
                        }
                    }
                }

                menu.OpenElement(47, "a");
                // The profile link is highlighted through NavItems.Profile, because it is not part
                // of NavItems.Main.
                menu.AddAttribute(48, "class", "desk-nav " + (NavItems.Profile.IsActive(currentPath) ? "active" : ""));
                menu.AddAttribute(49, "href", "profil");
                menu.OpenComponent<Icon>(50);
                menu.AddComponentParameter(51, "Name", "user");
                menu.AddComponentParameter(52, "Size", 18);
                menu.CloseComponent();
                menu.AddMarkupContent(53, " Profil\n            ");
                menu.CloseElement();
                menu.AddMarkupContent(54, "\n            ");

                menu.OpenElement(55, "button");
                menu.AddAttribute(56, "class", "desk-nav mob-menu-logout");
                // The method group becomes an EventCallback that awaits SignOutAsync.
                menu.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Account.SignOutAsync));
                menu.OpenComponent<Icon>(58);
                menu.AddComponentParameter(59, "Name", "logout");
                menu.AddComponentParameter(60, "Size", 18);
                menu.CloseComponent();
                menu.AddMarkupContent(61, " Kijelentkezés\n            ");
                menu.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        currentPath = NavItems.PathOf(Navigation);
        Navigation.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        currentPath = NavItems.PathOf(Navigation);
        // Closes the menu after every navigation, including clicks on its own links.
        open = false;
        // LocationChanged is not raised through an EventCallback, so no re-render follows on its
        // own; InvokeAsync moves StateHasChanged onto the renderer's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Without this, NavigationManager would keep a reference to the handler and still call it
    /// after the component is gone.
    /// </summary>
    public void Dispose() => Navigation.LocationChanged -= OnLocationChanged;
}
