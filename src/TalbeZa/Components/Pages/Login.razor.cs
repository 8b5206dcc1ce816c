/*
 * Blazor sign-in page for a MAUI app that uses the phone as a device key. A phone that is already
 * registered signs in through a biometric (fingerprint) prompt. An unregistered phone can pair by
 * scanning a QR code, add itself with email and password, or create an account. BuildRenderTree
 * chooses what to show from the Auth device state and the local Mode, and each button or form
 * calls an action method that passes its work to RunAsync. RunAsync owns the shared busy, error,
 * offerReset and awaitingConfirmation flags, numbers each request so an older one cannot overwrite
 * a newer one, and leaves through NavigateAfterLoginAsync on success. Sign-in starts by itself
 * after the first render and again when the window resumes; Dispose undoes the system-bar change
 * and window subscription made in OnInitialized.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Services;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Layout;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Components.Pages;

/// <summary>
/// AllowAnonymous lets the page be reached without being signed in, even though Authorize is also
/// present. It renders inside EmptyLayout instead of the default layout.
/// </summary>
[Authorize, AllowAnonymous]
[Layout(typeof(EmptyLayout))]
[Route("/login")]
public class Login : ComponentBase, IDisposable
{
    /// <summary>
    /// Bound from the ReturnUrl query parameter. When it is absent, every NavigateTo call here
    /// receives "", which resolves to the app's base address.
    /// </summary>
    [SupplyParameterFromQuery(Name = "ReturnUrl")] public string? ReturnUrl { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IQrScanner Scanner { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private AuthApi Api { get; set; } = default!;
    /// <summary>
    /// IsSupported, IsRegistered and RegisteredName are read on every render, so the page follows
    /// whatever device state Auth reports at that moment.
    /// </summary>
    [Inject] private DeviceAuthClient Auth { get; set; } = default!;

    /// <summary>
    /// The mode only affects rendering while the device is unregistered. Once Auth.IsRegistered is
    /// true, the fingerprint view replaces all three screens.
    /// </summary>
    private enum Mode { Menu, Password, Register }

    private Mode mode = Mode.Menu;
    /// <summary>
    /// Both forms share email and password. SetMode clears password and again but keeps email and
    /// fullName, so an address typed in one form is still there after switching to the other.
    /// </summary>
    private string fullName = "", email = "", password = "", again = "";
    /// <summary>
    /// busy disables the buttons and switches the fingerprint texts. awaitingConfirmation shows the
    /// confirmation card whatever the mode is. resent hides the resend button until RunAsync resets
    /// it on the next unconfirmed result.
    /// </summary>
    private bool busy, awaitingConfirmation, resent;

    // Kérésenként (attempt) számolunk, hogy egy régi válasz ne írhassa
    // fölül a frissebbet.
    private int attempt;
    /// <summary>
    /// Start time of the most recent RunAsync call. OnWindowResumed uses it to skip a resume that
    /// comes within 3 seconds of a start.
    /// </summary>
    private DateTime lastStart;
    /// <summary>
    /// A non-null value is shown in the bottom area. It also blocks the automatic login on resume,
    /// so a failed prompt is not raised again each time the app comes back.
    /// </summary>
    private string? error;
    private bool offerReset; // kulcs-sérülésnél a reset opció

    /// <summary>
    /// Kept so Dispose can detach the Resumed handler. It stays null when there is no window, or
    /// when OnInitialized navigated away before subscribing.
    /// </summary>
    private Window? window;

    /// <summary>
    /// The render tree is built by hand. Each sequence number belongs to a fixed call site, which
    /// lets the renderer match frames between renders; a number must not be computed or shared
    /// between two call sites.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Belépés")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "welcome");

        // --- Fejléc ---
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "welcome-top");
        builder.OpenComponent<AppLogo>(8);
        builder.AddComponentParameter(9, "Size", 64);
        builder.CloseComponent();
        // A registered device is greeted by its stored name, with a prompt that changes while a
        // request is busy. Otherwise the heading and subtitle come from the mode, and Menu falls
        // to the default arm.
        if (Auth.IsRegistered)
        {
            builder.OpenElement(10, "h1");
            builder.AddAttribute(11, "class", "welcome-title");
            builder.AddMarkupContent(12, "Üdvözöljük, ");
            builder.AddContent(13, Auth.RegisteredName);
            builder.AddContent(14, "!");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n            ");
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "welcome-sub");
            builder.AddContent(18, busy ? "Érintsd meg az ujjlenyomat-olvasót…" : "Lépj be az ujjlenyomatoddal.");
            builder.CloseElement();
        }
        else
        {
            var heading = mode switch
            {
                Mode.Password => "Belépés",
                Mode.Register => "Új fiók",
                _ => "Üdvözöljük!"
            };
            var subtitle = mode switch
            {
                Mode.Password => "Add meg az e-mail címed és a jelszavad. Ez a telefon lesz a második lépcső: ezzel lépsz be a számítógépen is.",
                Mode.Register => "Hozd létre az TalbeZa fiókodat. Ez a telefon rögtön a második lépcső lesz.",
                _ => "Az TalbeZa app a telefonos kulcsod: ujjlenyomattal lépsz be, és QR-kóddal a számítógépen is."
            };

            builder.OpenElement(19, "h1");
            builder.AddAttribute(20, "class", "welcome-title");
            builder.AddContent(21, heading);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "welcome-sub");
            builder.AddContent(25, subtitle);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        // --- Középső rész ---
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "welcome-middle");
        // Order of checks: without biometric support only the notice card is shown, even on a
        // registered device. Next comes the registered fingerprint button, and only then the
        // mode-specific screens.
        if (!Auth.IsSupported)
        {
            builder.AddMarkupContent(29,
                "<div class=\"welcome-card\">\r\n                Ezen a telefonon nincs beállítva ujjlenyomat (erős biometrikus azonosítás).\r\n                Állítsd be a telefon beállításaiban, majd indítsd újra az appot.\r\n            </div>");
        }
        else if (Auth.IsRegistered)
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "welcome-finger " + (busy ? "waiting" : ""));
            // Tapping while a prompt is still pending goes through RetryLoginAsync, which cancels
            // that prompt before starting a new one.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryLoginAsync));
            builder.AddAttribute(33, "aria-label", "Belépés ujjlenyomattal");
            builder.OpenComponent<Icon>(34);
            builder.AddComponentParameter(35, "Name", "fingerprint");
            builder.AddComponentParameter(36, "Size", 56);
            builder.AddComponentParameter(37, "StrokeWidth", 1.7);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n            ");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "welcome-hint");
            builder.AddContent(41, busy ? "Ha nem jelent meg a kérés, koppints ide" : "Koppints a belépéshez");
            builder.CloseElement();
        }
        else if (mode == Mode.Menu)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "welcome-card");

            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "class", "fs-primary");
            // Blazor writes a boolean attribute only when its value is true, so each button is
            // disabled exactly while busy.
            builder.AddAttribute(63, "disabled", busy);
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PairAsync));
            builder.OpenComponent<Icon>(65);
            builder.AddComponentParameter(66, "Name", "scan");
            builder.AddComponentParameter(67, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(68, " Párosítás QR-kóddal\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n                ");
            builder.AddMarkupContent(70,
                "<p class=\"welcome-note\">A számítógépen: Profil → Telefon hozzáadása. Ha már van telefonod a fiókhoz, így adhatsz hozzá újat.</p>\r\n                ");

            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "fs-secondary");
            builder.AddAttribute(73, "disabled", busy);
            // An EventCallback created with this as receiver re-renders the component after the
            // handler returns. That is why SetMode does not call StateHasChanged.
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.Password)));
            builder.OpenComponent<Icon>(75);
            builder.AddComponentParameter(76, "Name", "mail");
            builder.AddComponentParameter(77, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(78, " Belépés e-maillel\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                ");

            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "class", "fs-secondary");
            builder.AddAttribute(82, "disabled", busy);
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.Register)));
            builder.OpenComponent<Icon>(84);
            builder.AddComponentParameter(85, "Name", "plus");
            builder.AddComponentParameter(86, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(87, " Új fiók létrehozása\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (mode == Mode.Password)
        {
            builder.OpenElement(88, "form");
            builder.AddAttribute(89, "class", "welcome-card");
            builder.AddAttribute(90, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, PasswordAsync));

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "fs-field");
            builder.AddMarkupContent(93, "<label for=\"app-email\">E-mail cím</label>\r\n                    ");
            builder.OpenElement(94, "input");
            builder.AddAttribute(95, "id", "app-email");
            builder.AddAttribute(96, "class", "fs-input");
            builder.AddAttribute(97, "type", "email");
            builder.AddAttribute(98, "autocomplete", "username");
            builder.AddAttribute(99, "maxlength", AccountRules.EmailMaxLength);
            builder.AddAttribute(100, "value", BindConverter.FormatValue(email));
            // The binder writes the input's text to email on every keystroke.
            // SetUpdatesAttributeName marks "value" as updated by this handler, so the renderer
            // keeps the DOM value and the field in step.
            builder.AddAttribute(101, "oninput", EventCallback.Factory.CreateBinder(this, value => email = value, email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(102, "\r\n                ");

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "fs-field");
            builder.AddMarkupContent(105, "<label for=\"app-password\">Jelszó</label>\r\n                    ");
            builder.OpenComponent<PasswordInput>(106);
            builder.AddComponentParameter(107, "Id", "app-password");
            builder.AddComponentParameter(108, "Value", password);
            // PasswordInput reports edits through ValueChanged. Together with the Value parameter
            // above, this is a hand-written two-way binding to password.
            builder.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, value => password = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n                ");

            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "fs-primary");
            builder.AddAttribute(113, "type", "submit");
            // Submit stays disabled while busy or while either field is empty. For example, an
            // email "a@b" with an empty password keeps it disabled. No format check happens here.
            builder.AddAttribute(114, "disabled", busy || email.Length == 0 || password.Length == 0);
            builder.OpenComponent<Icon>(115);
            builder.AddComponentParameter(116, "Name", "fingerprint");
            builder.AddComponentParameter(117, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(118, " Belépés ujjlenyomattal\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n                ");

            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", "fs-link");
            builder.AddAttribute(122, "type", "button");
            builder.AddAttribute(123, "style", "align-self: center");
            // type="button" keeps this link from submitting the surrounding form.
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenForgotPasswordAsync));
            builder.AddMarkupContent(125, "Elfelejtett jelszó?");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(126, "form");
            builder.AddAttribute(127, "class", "welcome-card");
            builder.AddAttribute(128, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, RegisterAsync));

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "fs-field");
            builder.AddMarkupContent(131, "<label for=\"app-name\">Teljes név</label>\r\n                    ");
            builder.OpenElement(132, "input");
            builder.AddAttribute(133, "id", "app-name");
            builder.AddAttribute(134, "class", "fs-input");
            builder.AddAttribute(135, "autocomplete", "name");
            builder.AddAttribute(136, "maxlength", AccountRules.FullNameMaxLength);
            builder.AddAttribute(137, "placeholder", "pl. Kovács Anna");
            builder.AddAttribute(138, "value", BindConverter.FormatValue(fullName));
            builder.AddAttribute(139, "oninput", EventCallback.Factory.CreateBinder(this, value => fullName = value, fullName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                ");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "fs-field");
            builder.AddMarkupContent(143, "<label for=\"app-reg-email\">E-mail cím</label>\r\n                    ");
            builder.OpenElement(144, "input");
            builder.AddAttribute(145, "id", "app-reg-email");
            builder.AddAttribute(146, "class", "fs-input");
            builder.AddAttribute(147, "type", "email");
            builder.AddAttribute(148, "autocomplete", "email");
            builder.AddAttribute(149, "maxlength", AccountRules.EmailMaxLength);
            builder.AddAttribute(150, "value", BindConverter.FormatValue(email));
            builder.AddAttribute(151, "oninput", EventCallback.Factory.CreateBinder(this, value => email = value, email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n                ");

            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "fs-field");
            builder.AddMarkupContent(155, "<label for=\"app-reg-password\">Jelszó</label>\r\n                    ");
            builder.OpenComponent<PasswordInput>(156);
            builder.AddComponentParameter(157, "Id", "app-reg-password");
            builder.AddComponentParameter(158, "AutoComplete", "new-password");
            builder.AddComponentParameter(159, "Value", password);
            builder.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<string>(this, value => password = value));
            builder.CloseComponent();
            builder.AddMarkupContent(161, "\r\n                    ");
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "fs-hint");
            builder.AddMarkupContent(164, "Legalább ");
            builder.AddContent(165, 8);
            builder.AddMarkupContent(166, " karakter, kisbetűvel, nagybetűvel és számmal.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(167, "\r\n                ");

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "fs-field");
            builder.AddMarkupContent(170, "<label for=\"app-reg-again\">Jelszó még egyszer</label>\r\n                    ");
            builder.OpenComponent<PasswordInput>(171);
            builder.AddComponentParameter(172, "Id", "app-reg-again");
            builder.AddComponentParameter(173, "AutoComplete", "new-password");
            builder.AddComponentParameter(174, "Value", again);
            builder.AddComponentParameter(175, "ValueChanged", EventCallback.Factory.Create<string>(this, value => again = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(176, "\r\n                ");

            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "class", "fs-primary");
            builder.AddAttribute(179, "type", "submit");
            // Only busy disables this button. Empty or invalid fields still reach RegisterAsync,
            // which reports the first rule that fails.
            builder.AddAttribute(180, "disabled", busy);
            builder.OpenComponent<Icon>(181);
            builder.AddComponentParameter(182, "Name", "fingerprint");
            builder.AddComponentParameter(183, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(184, " Fiók létrehozása\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
        }
        // A password sign-in that got 403 shows this card too, with the address typed there.
        if (awaitingConfirmation)
        {
            // The card is drawn inside the middle section, after whichever screen was chosen
            // above. RunAsync clears the flag only when an action completes with true.
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "welcome-card");
            builder.AddMarkupContent(202, "<strong>Erősítsd meg az e-mail címed</strong>\r\n                    ");
            builder.OpenElement(203, "span");
            builder.AddMarkupContent(204, "Megerősítő levelet küldtünk a(z) ");
            builder.OpenElement(205, "strong");
            // The address held by Auth is preferred, and the typed email is the fallback when
            // RegisteredEmail is null.
            builder.AddContent(206, Auth.RegisteredEmail ?? email);
            builder.CloseElement();
            builder.AddMarkupContent(207, " címre. Kattints a levélben lévő linkre, majd koppints az ujjlenyomatra.");
            builder.CloseElement();
            // After a successful ResendAsync, the button is replaced by a note.
            if (resent)
            {
                builder.AddMarkupContent(208, "<span class=\"welcome-note\">Elküldtük. Nézd meg a Spam mappát is.</span>");
            }
            else
            {
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "fs-secondary");
                builder.AddAttribute(211, "disabled", busy);
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResendAsync));
                builder.OpenComponent<Icon>(213);
                builder.AddComponentParameter(214, "Name", "mail");
                builder.AddComponentParameter(215, "Size", 20);
                builder.CloseComponent();
                builder.AddMarkupContent(216, " Levél újraküldése");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(185, "\r\n\r\n    ");

        // --- Alsó rész: hiba és visszalépés ---
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "welcome-bottom");
        if (error is not null)
        {
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "welcome-error");
            builder.AddContent(190, error);
            builder.CloseElement();
        }
        // RunAsync sets offerReset for an invalidated device key, or for a 400/401 API answer on a
        // registered device. The link calls ForgetDevice.
        if (offerReset)
        {
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "class", "welcome-link");
            builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForgetDevice));
            builder.AddMarkupContent(194, "Telefon újra hozzáadása");
            builder.CloseElement();
        }
        // The back link appears only on an unregistered device in a form screen, because the menu
        // is already the starting screen.
        if (!Auth.IsRegistered && mode != Mode.Menu)
        {
            builder.OpenElement(195, "button");
            builder.AddAttribute(196, "class", "welcome-link");
            builder.AddAttribute(197, "disabled", busy);
            builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.Menu)));
            builder.AddContent(199, "Vissza");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A session that is already signed in leaves at once. It does so before the system bars change
    /// or the window subscription is made, so window stays null and Dispose skips the unsubscribe.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Session.IsSignedIn) { Navigation.NavigateTo(ReturnUrl ?? ""); return; }

        SystemBars.UseWelcome();

        // Takes the first window of the current MAUI application. It is null when
        // Application.Current is null or has no windows.
        window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window is not null) window.Resumed += OnWindowResumed;
    }

    // Visszatéréskor magától indítjuk az ujjlenyomatos belépést. Csak olyankor,
    // ha nem megy már egy kérés, nem hibáztunk, és nem vagyunk belépve.
    private void OnWindowResumed(object? sender, EventArgs e)
    {
        // Example: if a request started 2 s before the resume, 2 s is not more than 3 s and
        // nothing happens; at 4 s the login starts. InvokeAsync moves the call onto the
        // component's dispatcher, because Resumed is raised outside Blazor's rendering. The
        // discarded task's failures are caught inside RunAsync.
        if (!busy && error is null && Auth.IsSupported && Auth.IsRegistered
            && !Session.IsSignedIn && DateTime.UtcNow - lastStart > TimeSpan.FromSeconds(3))
            _ = InvokeAsync(LoginAsync);
    }

    /// <summary>
    /// Detaching the Resumed handler stops the window from holding this page and calling LoginAsync
    /// after the page is gone.
    /// </summary>
    public void Dispose()
    {
        // Más képernyőn újra a normál rendszersávok kellenek.
        SystemBars.UseApp();
        if (window is not null) window.Resumed -= OnWindowResumed;
    }

    // Első megjelenéskor rögtön kérjük az ujjlenyomatot.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only after the first render, so later re-renders never raise the prompt again. By
        // then the page exists, so the busy state can be drawn.
        if (firstRender && Auth.IsSupported && Auth.IsRegistered && !Session.IsSignedIn)
            await LoginAsync();
    }

    /// <summary>
    /// Clears error and both password fields when switching screens. It leaves
    /// awaitingConfirmation, offerReset, email and fullName as they are.
    /// </summary>
    private void SetMode(Mode next)
    {
        mode = next;
        error = null;
        password = again = "";
    }

    // --- Műveletek ---

    private Task LoginAsync() => RunAsync(async () => { await Auth.LoginAsync(); return true; });

    // Ha már fut egy kérés, megszakítjuk, és újat indítunk.
    private Task RetryLoginAsync()
    {
        // The cancelled prompt's DeviceKeyException is swallowed in RunAsync because its attempt
        // number is no longer current.
        if (busy) Auth.CancelPending();
        return LoginAsync();
    }
    /// <summary>
    /// The bool from AddWithPasswordAsync decides the outcome: true navigates on, false shows the
    /// confirmation card.
    /// </summary>
    private Task PasswordAsync() => RunAsync(() => Auth.AddWithPasswordAsync(email, password));
    /// <summary>
    /// The ?? chain keeps the first non-null message. Example: with a valid name and a malformed
    /// email, the email message wins and the password rules are never checked.
    /// </summary>
    private Task RegisterAsync()
    {
        // Az első hiba nyerjen: név → e-mail → jelszó → az egyezőség.
        error = AccountRules.ValidateFullName(fullName)
                ?? AccountRules.ValidateEmail(email)
                ?? AccountRules.ValidatePassword(password)
                ?? (password != again ? "A két jelszó nem egyezik." : null);
        // Returns without starting a request, so busy and attempt stay unchanged. The
        // EventCallback re-render shows the message.
        if (error is not null) return Task.CompletedTask;
        return RunAsync(() => Auth.RegisterAsync(fullName, email, password));
    }

    /// <summary>
    /// Runs outside RunAsync, so it neither sets busy nor advances attempt. It resends to the same
    /// address the card shows.
    /// </summary>
    private async Task ResendAsync()
    {
        try
        {
            await Api.ResendConfirmationAsync(Auth.RegisteredEmail ?? email);
            resent = true;
        }
        catch (Exception ex) { error = Shared.Services.Errors.Message(ex); }
    }

    /// <summary>
    /// Api.WebPage builds the address of the web page, and Launcher hands it to the system browser.
    /// A failure is shown as error instead of being thrown.
    /// </summary>
    private async Task OpenForgotPasswordAsync()
    {
        try
        {
            // A webes oldalt a rendszerböngészőben nyitjuk meg.
            await Microsoft.Maui.ApplicationModel.Launcher.Default
                .OpenAsync(Api.WebPage("elfelejtett-jelszo"));
        }
        catch (Exception ex) { error = Shared.Services.Errors.Message(ex); }
    }

    /// <summary>
    /// Scans first and validates the payload. Only a pairing code reaches RunAsync, so busy is not
    /// set while the camera scanner is open.
    /// </summary>
    private async Task PairAsync()
    {
        error = null;
        string? raw;
        try { raw = await Scanner.ScanAsync(); }
        catch (Exception ex) { error = ex.Message; return; }
        if (raw is null) return; // megszakított olvasás

        // TryParse returns null for content it does not recognise.
        var qr = QrPayload.TryParse(raw);
        if (qr is null) { error = "Ez nem TalbeZa QR-kód."; return; }
        // A readable code of any kind other than Pair, such as a login code, is rejected with a
        // hint about where the pairing code is found.
        if (qr.Kind != QrKind.Pair)
        {
            error = "Ez belépő kód. Párosításhoz a számítógépen a Profil → Telefon hozzáadása kódját olvasd be.";
            return;
        }

        await RunAsync(() => Auth.PairAsync(qr));
    }

    /// <summary>
    /// Egy kérés futtatása. Igaz eredménynél továbblépünk; hamisnál a fiók
    /// még e-mail-megerősítésre vár.
    /// </summary>
    private async Task RunAsync(Func<Task<bool>> action)
    {
        // Example: attempt 1 is waiting when a retry makes attempt 2. When attempt 1 then fails, 1
        // != 2, so its DeviceKeyException is swallowed and its finally leaves busy set for attempt
        // 2.
        var current = ++attempt;
        lastStart = DateTime.UtcNow;
        busy = true;
        error = null;
        offerReset = false;
        // Renders before the first await, so the disabled buttons and the waiting texts appear
        // while the action runs.
        StateHasChanged();

        try
        {
            if (await action())
            {
                awaitingConfirmation = false;
                await NavigateAfterLoginAsync();
            }
            else
            {
                awaitingConfirmation = true;
                // Shows the resend button again for this new unconfirmed result.
                resent = false;
            }
        }
        catch (DeviceKeyException ex) when (ex.Superseded || current != attempt)
        {
            // Közben újabb kérés indult: a régi eredmény átadja a helyét a frissebbnek.
        }
        catch (DeviceKeyException ex) when (ex.CanceledBySystem)
        {
            // A rendszer szakította félbe: nem hiba, csendben maradunk.
        }
        catch (DeviceKeyException ex)
        {
            // offerReset is raised only when the device key is reported invalidated.
            error = ex.Message;
            offerReset = ex.KeyInvalidated;
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // Jelszóbelépésnél ugyanez a "még nem erősítetted meg" eset.
            awaitingConfirmation = true;
            // Returning from a catch still runs finally, so busy is cleared and the page
            // re-renders. error stays null, as it was cleared at the start.
            return;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
            // The pattern binds to StatusCode, so the condition reads IsRegistered && (400 or
            // 401). An unregistered device never gets the reset link from an API error.
            offerReset = Auth.IsRegistered && ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a message through Errors.Message, with no reset offer.
            error = Shared.Services.Errors.Message(ex);
        }
        finally
        {
            // Only the newest attempt clears busy. An older one finishing late leaves the newer
            // request's busy state alone; it still re-renders.
            if (current == attempt) busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Chooses where to go after a successful action, then navigates there.
    /// </summary>
    private async Task NavigateAfterLoginAsync()
    {
        // Ha a számítógépen függő belépési kérés vár, a belépések lapra térünk.
        var target = ReturnUrl ?? "";
        try
        {
            // Any pending login request sends the user to "belepesek" instead of ReturnUrl. For
            // example, one pending request gives a count of 1, so the target is replaced.
            if ((await Api.GetPendingLoginsAsync()).Count > 0) target = "belepesek";
        }
        catch (Exception)
        {
            // Hiba esetén az eredeti célra lépünk tovább.
        }

        // An empty target resolves to the app's base address.
        Navigation.NavigateTo(target);
    }

    /// <summary>
    /// Resets local state to the menu after Auth.ForgetDevice. The next render reads
    /// Auth.IsRegistered again, so the view follows whatever state ForgetDevice leaves behind.
    /// </summary>
    private void ForgetDevice()
    {
        Auth.ForgetDevice();
        error = null;
        offerReset = false;
        mode = Mode.Menu;
    }
}
