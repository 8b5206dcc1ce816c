/*
 * Renders the signed-in landing page by building the Blazor render tree by hand. It shows a page
 * title, the company switcher in bar mode, a time-of-day greeting with the user's name, at most
 * one two-factor alert, and a row of navigation tiles. OnInitializedAsync fetches the profile
 * once, and the profile decides which alert appears. Until that fetch finishes, or if it fails,
 * profile stays null and no alert renders. Account.IsPhoneApp changes the alert wording and adds a
 * QR sign-in tile only on the phone app.
 */
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Layout;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalbeZa.Shared.Pages;

/// <summary>
/// Kezdőlap — bejelentkezés után. Üdvözlés, a kétlépcsős azonosítás figyelmeztetései,
/// a profil rövid hivatkozása és a cégváltó (Bar).
/// </summary>
[Authorize]
[Route("/")]
public class Home : ComponentBase
{
    /// <summary>
    /// On this page it is read only for IsPhoneApp, which picks the alert text and decides whether
    /// the QR sign-in tile appears.
    /// </summary>
    [Inject] private IAccountActions Account { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;

    /// <summary>
    /// Null until GetProfileAsync returns, and left null if that call throws; both alert checks use
    /// property patterns, which never match null.
    /// </summary>
    private ProfileDto? profile;

    /// <summary>Napszakhoz illő üdvözlés a helyi idő szerint.</summary>
    private static string Greeting => DateTime.Now.Hour switch
    {
        < 9 => "Jó reggelt,",
        < 18 => "Jó napot,",
        _ => "Jó estét,",
    };

    /// <summary>
    /// If the profile call does not complete synchronously, Blazor renders once with a null profile
    /// and again after the await, so the alerts can appear a moment after the rest of the page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The bare catch swallows every exception, so a failing profile service only hides the
        // two-factor alerts instead of breaking the whole page.
        try { profile = await Accounts.GetProfileAsync(); } catch { /* a kártya harmadlagos */ }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Kezdőlap – TalbeZa")));
        builder.CloseComponent();
        // Whitespace between the title and the page body, kept as a literal markup frame.
        builder.AddMarkupContent(3, "\r\n\r\n");

        // Outer page wrapper, closed by the final CloseElement at the end of the method.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "od-page");

        builder.OpenComponent<CompanySwitcher>(6);
        // Passes Bar as true to CompanySwitcher, which selects its bar presentation on this page.
        builder.AddComponentParameter(7, "Bar", true);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        builder.OpenComponent<AuthorizeView>(9);
        // AuthorizeView supplies the current AuthenticationState as context, and that is where the
        // user's name for the heading comes from.
        builder.AddAttribute(10, "ChildContent", (RenderFragment<AuthenticationState>)(context => head =>
        {
            head.OpenElement(11, "div");
            head.AddAttribute(12, "class", "od-page-head");
            head.OpenElement(13, "span");
            head.AddAttribute(14, "class", "od-eyebrow");
            // Greeting reads DateTime.Now on every render, for example hour 8 gives the morning
            // text, 9 to 17 the daytime text, and 18 or later the evening text.
            head.AddContent(15, Greeting);
            head.CloseElement();
            head.AddMarkupContent(16, "\r\n            ");
            head.OpenElement(17, "h1");
            head.AddAttribute(18, "class", "od-title");
            // Identity?.Name can be null, and AddContent then writes an empty h1 instead of
            // throwing.
            head.AddContent(19, context.User.Identity?.Name);
            head.CloseElement();
            head.CloseElement();
        }));
        builder.CloseComponent();

        // Matches only a loaded profile with two-factor off. This condition and the one below
        // require opposite TwoFactorEnabled values, so at most one alert renders.
        if (profile is { TwoFactorEnabled: false })
        {
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "home-alert");
            builder.AddAttribute(22, "href", "profil/ketlepcsos");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "home-alert-icon");
            builder.OpenComponent<Icon>(25);
            builder.AddComponentParameter(26, "Name", "shield");
            builder.AddComponentParameter(27, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "home-alert-text");
            builder.AddMarkupContent(31, "<strong>Kapcsold be a kétlépcsős azonosítást</strong>");
            // The two text variants use distinct sequence numbers, so the renderer's diff treats
            // them as different frames rather than patching one into the other.
            if (Account.IsPhoneApp)
                builder.AddMarkupContent(32, "<span>Párosítsd ezt a telefont, és a számítógépen elég lesz egy QR-kódot beolvasnod.</span>");
            else
                builder.AddMarkupContent(33, "<span>Párosítsd a telefonodat: utána egy QR-kód beolvasásával lépsz be, jelszó nélkül.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n            ");
            builder.OpenComponent<Icon>(35);
            builder.AddComponentParameter(36, "Name", "chevron");
            builder.AddComponentParameter(37, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Shown only when two-factor is on and exactly zero recovery codes remain; with
        // RecoveryCodesLeft 1 nothing renders. It links to the same settings page as the first
        // alert.
        if (profile is { TwoFactorEnabled: true, RecoveryCodesLeft: 0 })
        {
            builder.OpenElement(38, "a");
            builder.AddAttribute(39, "class", "home-alert");
            builder.AddAttribute(40, "href", "profil/ketlepcsos");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "home-alert-icon");
            builder.OpenComponent<Icon>(43);
            builder.AddComponentParameter(44, "Name", "key");
            builder.AddComponentParameter(45, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n            ");
            // The text span is emitted as one static markup block, unlike the first alert, whose
            // text has to vary by platform.
            builder.AddMarkupContent(47, "<span class=\"home-alert-text\"><strong>Hozz létre helyreállító kódokat</strong>\r\n                <span>Ha elveszíted a telefonod, ezekkel tudsz belépni. Tedd el őket biztos helyre.</span></span>\r\n            ");
            builder.OpenComponent<Icon>(48);
            builder.AddComponentParameter(49, "Name", "chevron");
            builder.AddComponentParameter(50, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Tile container, closed just before the outer page div.
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "home-tiles");

        // The QR scan tile for signing in on a computer is added only inside the phone app.
        if (Account.IsPhoneApp)
        {
            builder.OpenElement(53, "a");
            builder.AddAttribute(54, "class", "home-tile");
            builder.AddAttribute(55, "href", "belepesek");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "home-tile-icon");
            builder.OpenComponent<Icon>(58);
            builder.AddComponentParameter(59, "Name", "scan");
            builder.AddComponentParameter(60, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                ");
            builder.AddMarkupContent(62, "<span class=\"home-tile-text\"><strong>Belépés számítógépen</strong>\r\n                    <span>Olvasd be a számítógép belépőoldalán látható QR-kódot.</span></span>\r\n                ");
            builder.OpenComponent<Icon>(63);
            builder.AddComponentParameter(64, "Name", "chevron");
            builder.AddComponentParameter(65, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The profile tile always renders, whatever the platform or profile state.
        builder.OpenElement(66, "a");
        builder.AddAttribute(67, "class", "home-tile");
        builder.AddAttribute(68, "href", "profil");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "home-tile-icon soft");
        builder.OpenComponent<Icon>(71);
        builder.AddComponentParameter(72, "Name", "user");
        builder.AddComponentParameter(73, "Size", 26);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n            ");
        builder.AddMarkupContent(75, "<span class=\"home-tile-text\"><strong>Profil és biztonság</strong>\r\n                <span>Név, e-mail, jelszó, telefonok és helyreállító kódok.</span></span>\r\n            ");
        builder.OpenComponent<Icon>(76);
        builder.AddComponentParameter(77, "Name", "chevron");
        builder.AddComponentParameter(78, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n        ");

        // A div rather than an a element, so this placeholder tile is not a link and has no
        // chevron.
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "home-tile");
        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "home-tile-icon soft");
        builder.OpenComponent<Icon>(84);
        builder.AddComponentParameter(85, "Name", "monitor");
        builder.AddComponentParameter(86, "Size", 26);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n            ");
        builder.AddMarkupContent(88, "<span class=\"home-tile-text\"><strong>Hamarosan</strong>\r\n                <span>Az TalbeZa béta folyamatosan bővül: ügyfelek, bizonylatok, könyvelés és a LifeDesk kapcsolat.</span></span>");
        builder.CloseElement();

        // Closes home-tiles; the next call closes the od-page wrapper.
        builder.CloseElement();
        builder.CloseElement();
    }
}
