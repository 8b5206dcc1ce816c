/*
 * Renders the account's two-step sign-in panel: linked phones, recovery-code status, and dialogs
 * for pairing a phone, creating recovery codes, turning two-step off and removing a phone.
 * BuildRenderTree draws one of two layouts, chosen by Tiles, and then adds whichever overlays its
 * state fields currently request. Click handlers mostly just set those fields, while the async
 * handlers call IAccountService and then raise Changed so the parent can react. The phone list is
 * fetched from the service each time parameters are set, while the on/off state and the number of
 * codes left are read from Profile on every render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Components.Profile;

[Authorize]
public class SecurityPanel : ComponentBase
{
    /// <summary>
    /// Used only for display, as the denominator of the "left / total" count, the CodeMeter total
    /// and the codes-dialog text; a Profile.RecoveryCodesLeft of 7 renders as "7 / 10".
    /// </summary>
    private const int CodeCount = 10;

    /// <summary>
    /// Null until the first successful load in OnParametersSetAsync; the render checks use `is {
    /// Count: &gt; 0 }`, so null and empty are handled the same way.
    /// </summary>
    private IReadOnlyList<DeviceDto>? devices;
    /// <summary>
    /// Freshly created recovery codes. A non-null value is what shows the one-time codes overlay,
    /// and the confirm button in that overlay sets it back to null.
    /// </summary>
    private IReadOnlyList<string>? codes;
    /// <summary>
    /// The phone whose removal is awaiting confirmation. A non-null value shows the removal dialog,
    /// and RevokeAsync reads this field rather than taking a parameter.
    /// </summary>
    private DeviceDto? revokeTarget;
    /// <summary>
    /// Because this is a single field, the codes password dialog and the disable password dialog
    /// can never be open together.
    /// </summary>
    private Dialog dialog = Dialog.None;
    /// <summary>
    /// Set only when a phone is paired while no recovery codes exist. It changes the title and text
    /// of the codes dialog, and both cancelling and a successful creation reset it.
    /// </summary>
    private bool justPaired;

    /// <summary>
    /// Selects the tile layout (two section tiles) over the stacked card-and-group layout. Both
    /// layouts share the same dialogs and handlers.
    /// </summary>
    [Parameter]
    public bool Tiles { get; set; }
    /// <summary>
    /// True while the pairing dialog is open; set by StartPairing and cleared on completion or
    /// cancel.
    /// </summary>
    private bool pairing;
    /// <summary>
    /// True only while RevokeAsync is awaiting the service; it disables the confirm button so a
    /// second click cannot start another removal.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Error and notice are each shown through an Alert in both layouts. StartPairing clears both,
    /// and RevokeAsync clears the error before it calls the service.
    /// </summary>
    private string? error;
    private string? notice;

    /// <summary>
    /// IsSupported decides whether any add-phone button and the setup steps for an empty list are
    /// rendered.
    /// </summary>
    [Inject]
    private IPhonePairing Pairing { get; set; } = null!;

    /// <summary>
    /// IsPhoneApp hides the card layout's remove button for the current phone and its disable
    /// button, and it shows a note on adding phones from the computer.
    /// </summary>
    [Inject]
    private IAccountActions Account { get; set; } = null!;

    /// <summary>
    /// Every server call in this component goes through this service: loading devices, creating
    /// codes, turning two-step off and removing a device.
    /// </summary>
    [Inject]
    private IAccountService Accounts { get; set; } = null!;

    /// <summary>
    /// Read at the start of each render for TwoFactorEnabled and RecoveryCodesLeft; the component
    /// never changes it itself.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public ProfileDto Profile { get; set; } = null!;

    /// <summary>
    /// Raised after each successful pairing, code creation, disable or removal, after the local
    /// fields have already been updated.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// DateTime.ToLocalTime treats a Kind of Unspecified as UTC and leaves a Local value unchanged,
    /// then the result is formatted as year, month and day with dot separators.
    /// </summary>
    private static string Date(DateTime utc) => utc.ToLocalTime().ToString("yyyy. MM. dd.");

    /// <summary>
    /// Builds the second line under each phone in the tile layout. With no LastUsedAt it falls back
    /// to the creation date; otherwise a use earlier today renders as "Utoljára: ma 14:05", and an
    /// older use shows its date in place of "ma".
    /// </summary>
    private static string LastSeen(DeviceDto device)
    {
        if (device.LastUsedAt is not { } last)
        {
            return "Hozzáadva: " + Date(device.CreatedAt);
        }
        var time = last.ToLocalTime();
        // The comparison uses the converted local date against the local DateTime.Today, so
        // "today" follows the viewer's time zone and not UTC.
        var day = time.Date == DateTime.Today ? "ma" : time.ToString("yyyy. MM. dd.");
        return $"Utoljára: {day} {time:HH:mm}";
    }

    /// <summary>
    /// Written with hand-numbered sequence values. Each number must stay fixed to its source
    /// position so Blazor's diff can match frames between renders, so keep existing numbers
    /// unchanged when editing and use new, higher ones for inserted frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both values are taken once here. The codes-dialog ChildContent instead reads
        // Profile.RecoveryCodesLeft when its fragment runs.
        var enabled = Profile.TwoFactorEnabled;
        var codesLeft = Profile.RecoveryCodesLeft;

        // Tile layout: a two-step tile with badge, phone list and actions, followed by a
        // recovery-codes tile.
        if (Tiles)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "prof-tile");
            builder.AddAttribute(2, "aria-labelledby", "tile-2fa");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "prof-tile-head");
            builder.OpenElement(5, "span");
            // The "ok" class is added only when two-step is on; otherwise the class string ends
            // with a trailing space.
            builder.AddAttribute(6, "class", "prof-tile-icon " + (enabled ? "ok" : ""));
            builder.OpenComponent<Icon>(7);
            builder.AddComponentParameter(8, "Name", "shield");
            builder.AddComponentParameter(9, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n            ");
            builder.AddMarkupContent(11, "<h2 id=\"tile-2fa\">Kétlépcsős azonosítás</h2>");
            if (enabled)
            {
                builder.AddMarkupContent(12, "<span class=\"od-badge on\">Bekapcsolva</span>");
            }
            else
            {
                builder.AddMarkupContent(13, "<span class=\"od-badge off\">Kikapcsolva</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n        ");
            // The error alert is rendered before the success alert, in both layouts.
            builder.OpenComponent<Alert>(15);
            builder.AddComponentParameter(16, "Message", error);
            builder.CloseComponent();
            builder.AddMarkupContent(17, "\n        ");
            builder.OpenComponent<Alert>(18);
            builder.AddComponentParameter(19, "Kind", "ok");
            builder.AddComponentParameter(20, "Message", notice);
            builder.CloseComponent();

            // Tiles show every phone with its last-use text and a remove button. Unlike the card
            // layout, there is no current-phone badge and no IsPhoneApp check here.
            if (devices is { Count: > 0 })
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "od-list");
                foreach (var device in devices)
                {
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "prof-device");
                    // Keys each row by device Id so Blazor keeps row elements tied to the same
                    // phone when the list is reloaded or reordered.
                    builder.SetKey(device.Id);
                    builder.OpenComponent<Icon>(25);
                    builder.AddComponentParameter(26, "Name", "phone");
                    builder.AddComponentParameter(27, "Size", 20);
                    builder.CloseComponent();
                    builder.AddMarkupContent(28, "\n                        ");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "od-row-text");
                    builder.OpenElement(31, "strong");
                    builder.AddContent(32, device.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(33, "\n                            ");
                    builder.OpenElement(34, "span");
                    builder.AddContent(35, LastSeen(device));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(36, "\n                        ");
                    builder.OpenElement(37, "button");
                    builder.AddAttribute(38, "class", "od-icon-btn danger");
                    builder.AddAttribute(39, "title", "Eltávolítás");
                    builder.AddAttribute(40, "aria-label", device.Name + " eltávolítása");
                    // The lambda captures this iteration's device, so each button opens the
                    // removal dialog for its own phone.
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => revokeTarget = device));
                    builder.OpenComponent<Icon>(42);
                    builder.AddComponentParameter(43, "Name", "trash");
                    builder.AddComponentParameter(44, "Size", 18);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // With no phones loaded, the setup steps appear here whether or not pairing is
                // supported, which differs from the card layout.
                builder.OpenComponent<SetupSteps>(45);
                builder.CloseComponent();
            }

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "prof-tile-foot");
            // Two-step on gives a disable link in the footer; two-step off shows a hint in its
            // place.
            if (enabled)
            {
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "class", "fs-link danger");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialog = Dialog.Disable));
                builder.AddMarkupContent(51, "Kikapcsolás");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(52, "<span class=\"od-muted\">Belépés jelszó nélkül, a telefonoddal.</span>");
            }
            // The add button's label depends on whether a phone is already set up; both branches
            // call StartPairing.
            if (Pairing.IsSupported)
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "fs-primary fs-small");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPairing));
                builder.OpenComponent<Icon>(56);
                builder.AddComponentParameter(57, "Name", "plus");
                builder.AddComponentParameter(58, "Size", 18);
                builder.CloseComponent();
                builder.AddContent(59, " ");
                builder.AddContent(60, enabled ? "Másik telefon" : "Telefon hozzáadása");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The second tile shows counts and actions only when two-step is on. Otherwise it only
            // explains that codes become available after the first phone.
            builder.OpenElement(61, "section");
            builder.AddAttribute(62, "class", "prof-tile");
            builder.AddAttribute(63, "aria-labelledby", "tile-codes");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "prof-tile-head");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "prof-tile-icon");
            builder.OpenComponent<Icon>(68);
            builder.AddComponentParameter(69, "Name", "key");
            builder.AddComponentParameter(70, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n            ");
            builder.AddMarkupContent(72, "<h2 id=\"tile-codes\">Helyreállító kódok</h2>");
            // Displays as "left / total", for example 3 / 10.
            if (enabled)
            {
                builder.OpenElement(73, "strong");
                builder.AddAttribute(74, "class", "prof-tile-count");
                builder.AddContent(75, codesLeft);
                builder.AddContent(76, " / ");
                builder.AddContent(77, CodeCount);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (enabled)
            {
                builder.OpenComponent<CodeMeter>(78);
                builder.AddComponentParameter(79, "Left", codesLeft);
                builder.AddComponentParameter(80, "Total", CodeCount);
                builder.CloseComponent();
                builder.AddMarkupContent(81, "\n            ");
                builder.AddMarkupContent(82, "<p class=\"prof-tile-text\">Ha elveszíted a telefonod, jelszó után ezekkel léphetsz be. Mindegyik egyszer használható.</p>");
                // Zero codes left switches the warning on, makes the button primary and changes
                // its label to create; with any left the button reads as new codes and the hint
                // warns that old ones become invalid.
                if (codesLeft == 0)
                {
                    builder.OpenComponent<Alert>(83);
                    builder.AddComponentParameter(84, "Kind", "warn");
                    builder.AddComponentParameter(85, "ChildContent", (RenderFragment)(content =>
                        content.AddMarkupContent(86, "Még nincs helyreállító kódod: hozd létre, és tedd el biztos helyre.")));
                    builder.CloseComponent();
                }
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "prof-tile-foot");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "od-muted");
                // Both hint strings and the button label below depend on the same codesLeft == 0
                // test.
                builder.AddContent(91, codesLeft == 0 ? "Egyszer látod őket: írd fel vagy nyomtasd ki." : "Az újak létrehozása érvényteleníti a régieket.");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n                ");
                builder.OpenElement(93, "button");
                // The size class is appended to whichever style class the zero test picks.
                builder.AddAttribute(94, "class", (codesLeft == 0 ? "fs-primary" : "fs-secondary") + " fs-small");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialog = Dialog.Codes));
                builder.AddContent(96, codesLeft == 0 ? "Kódok létrehozása" : "Új kódok");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(97, "<p class=\"prof-tile-text\">Ha a telefonnal lépsz be, és elveszíted, ezekkel a kódokkal jutsz be.</p>\n            ");
                builder.AddMarkupContent(98, "<div class=\"prof-tile-foot\"><span class=\"od-muted\">Az első telefon hozzáadása után hozhatod létre őket.</span></div>");
            }
            builder.CloseElement();
        }
        else
        {
            // Card layout: a status card, then a phones group, then a recovery-codes group when
            // two-step is on.
            builder.OpenElement(99, "section");
            builder.AddAttribute(100, "class", "od-card prof-status");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "prof-tile-icon " + (enabled ? "ok" : ""));
            builder.OpenComponent<Icon>(103);
            builder.AddComponentParameter(104, "Name", "shield");
            builder.AddComponentParameter(105, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n        ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "od-row-text");
            builder.OpenElement(109, "strong");
            builder.AddContent(110, enabled ? "Bekapcsolva" : "Kikapcsolva");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n            ");
            builder.OpenElement(112, "span");
            builder.AddContent(113, enabled
                ? "A számítógépen QR-kóddal lépsz be, jelszóval belépve itt hagyod jóvá."
                : "A telefonod az TalbeZa appal a második lépcső: a számítógépen QR-kóddal lépsz be, jelszó nélkül.");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<Alert>(114);
            builder.AddComponentParameter(115, "Message", error);
            builder.CloseComponent();
            builder.AddMarkupContent(116, "\n    ");
            builder.OpenComponent<Alert>(117);
            builder.AddComponentParameter(118, "Kind", "ok");
            builder.AddComponentParameter(119, "Message", notice);
            builder.CloseComponent();

            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "prof-group");
            builder.AddMarkupContent(122, "<h2 class=\"prof-group-title\">Telefonok</h2>");
            // In this layout each row shows the creation date rather than the last use.
            if (devices is { Count: > 0 })
            {
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "od-list");
                foreach (var device in devices)
                {
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "od-row");
                    builder.SetKey(device.Id);
                    builder.OpenElement(127, "span");
                    builder.AddAttribute(128, "class", "od-row-icon");
                    builder.OpenComponent<Icon>(129);
                    builder.AddComponentParameter(130, "Name", "phone");
                    builder.AddComponentParameter(131, "Size", 20);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(132, "\n                        ");
                    builder.OpenElement(133, "span");
                    builder.AddAttribute(134, "class", "od-row-text");
                    builder.OpenElement(135, "strong");
                    builder.AddContent(136, device.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(137, "\n                            ");
                    builder.OpenElement(138, "span");
                    builder.AddMarkupContent(139, "Hozzáadva: ");
                    builder.AddContent(140, Date(device.CreatedAt));
                    builder.CloseElement();
                    builder.CloseElement();
                    // The badge relies on the service marking the phone the request came from as
                    // IsCurrent.
                    if (device.IsCurrent)
                    {
                        builder.AddMarkupContent(141, "<span class=\"od-badge blue\">Ez a telefon</span>");
                    }
                    // The remove button appears for every phone outside the phone app; inside the
                    // phone app it is hidden only for the phone running the app.
                    if (!Account.IsPhoneApp || !device.IsCurrent)
                    {
                        builder.OpenElement(142, "button");
                        builder.AddAttribute(143, "class", "od-icon-btn danger");
                        builder.AddAttribute(144, "title", "Eltávolítás");
                        builder.AddAttribute(145, "aria-label", device.Name + " eltávolítása");
                        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => revokeTarget = device));
                        builder.OpenComponent<Icon>(147);
                        builder.AddComponentParameter(148, "Name", "trash");
                        builder.AddComponentParameter(149, "Size", 18);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (Pairing.IsSupported)
            {
                // Reached only when no phones are listed and pairing is supported, so no setup
                // steps appear where pairing cannot start.
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "od-card");
                builder.OpenComponent<SetupSteps>(152);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Where pairing is not supported, phone-app users get a note on adding phones from the
            // computer, and other users get neither button nor note.
            if (Pairing.IsSupported)
            {
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "class", "fs-secondary");
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPairing));
                builder.OpenComponent<Icon>(156);
                builder.AddComponentParameter(157, "Name", "plus");
                builder.AddComponentParameter(158, "Size", 20);
                builder.CloseComponent();
                builder.AddContent(159, " ");
                builder.AddContent(160, enabled ? "Másik telefon hozzáadása" : "Telefon hozzáadása");
                builder.CloseElement();
            }
            else if (Account.IsPhoneApp)
            {
                // Plain markup with no handler; it only points the user to the computer's profile
                // page.
                builder.AddMarkupContent(161, "<p class=\"prof-group-note\">Másik telefont a számítógépen adhatsz hozzá: Profil → Kétlépcsős azonosítás.</p>");
            }
            builder.CloseElement();

            // The codes group and the disable button appear only with two-step on, so a user
            // without it sees only the phones group.
            if (enabled)
            {
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "prof-group");
                builder.AddMarkupContent(164, "<h2 class=\"prof-group-title\">Helyreállító kódok</h2>\n            ");
                builder.OpenElement(165, "section");
                builder.AddAttribute(166, "class", "od-card prof-codes");
                builder.OpenElement(167, "strong");
                builder.AddContent(168, codesLeft);
                builder.AddContent(169, " / ");
                builder.AddContent(170, CodeCount);
                builder.AddMarkupContent(171, " használható");
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n                ");
                builder.OpenComponent<CodeMeter>(173);
                builder.AddComponentParameter(174, "Left", codesLeft);
                builder.AddComponentParameter(175, "Total", CodeCount);
                builder.CloseComponent();
                builder.AddMarkupContent(176, "\n                ");
                builder.AddMarkupContent(177, "<p class=\"prof-tile-text\">Ha elveszíted a telefonod, jelszó után ezekkel léphetsz be. Mindegyik egyszer használható.</p>");
                // Same zero-codes warning and primary-button switch as in the tile layout.
                if (codesLeft == 0)
                {
                    builder.OpenComponent<Alert>(178);
                    builder.AddComponentParameter(179, "Kind", "warn");
                    builder.AddComponentParameter(180, "ChildContent", (RenderFragment)(content =>
                        content.AddMarkupContent(181, "Még nincs helyreállító kódod: hozd létre, és tedd el biztos helyre.")));
                    builder.CloseComponent();
                }
                builder.OpenElement(182, "button");
                builder.AddAttribute(183, "class", codesLeft == 0 ? "fs-primary" : "fs-secondary");
                builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialog = Dialog.Codes));
                builder.OpenComponent<Icon>(185);
                builder.AddComponentParameter(186, "Name", "key");
                builder.AddComponentParameter(187, "Size", 20);
                builder.CloseComponent();
                builder.AddContent(188, " ");
                builder.AddContent(189, codesLeft == 0 ? "Kódok létrehozása" : "Új kódok létrehozása");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Inside the phone app this layout never offers the disable button.
                if (!Account.IsPhoneApp)
                {
                    builder.OpenElement(190, "button");
                    builder.AddAttribute(191, "class", "fs-danger");
                    builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialog = Dialog.Disable));
                    builder.AddMarkupContent(193, "Kétlépcsős kikapcsolása");
                    builder.CloseElement();
                }
            }
        }

        // The dialogs below are rendered after either layout and in a fixed order (pairing, codes
        // overlay, password dialog, removal), so later ones appear later in the markup when
        // several are open.
        if (pairing)
        {
            builder.AddMarkupContent(194, "<div class=\"od-dialog-backdrop\"></div>\n    ");
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "od-dialog");
            builder.AddAttribute(197, "role", "dialog");
            builder.AddAttribute(198, "aria-modal", "true");
            builder.AddAttribute(199, "aria-labelledby", "pair-title");
            builder.AddMarkupContent(200, "<h2 id=\"pair-title\">Telefon hozzáadása</h2>\n        ");
            builder.OpenComponent<SetupSteps>(201);
            builder.CloseComponent();
            builder.AddMarkupContent(202, "\n        ");
            builder.OpenComponent<PhonePairingPanel>(203);
            // PhonePairingPanel reports the paired device's name through Completed; the Cancelled
            // callback only closes this dialog and leaves notice and error cleared by
            // StartPairing.
            builder.AddComponentParameter(204, "Completed", EventCallback.Factory.Create<string>(this, OnPairedAsync));
            builder.AddComponentParameter(205, "Cancelled", EventCallback.Factory.Create(this, () => pairing = false));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Only this overlay ever lists the codes. Setting codes back to null through its button
        // hides them for good, because nothing else keeps a copy.
        if (codes is not null)
        {
            builder.AddMarkupContent(206, "<div class=\"od-dialog-backdrop\"></div>\n    ");
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "od-dialog");
            builder.AddAttribute(209, "role", "dialog");
            builder.AddAttribute(210, "aria-modal", "true");
            builder.AddAttribute(211, "aria-labelledby", "codes-title");
            builder.AddMarkupContent(212, "<h2 id=\"codes-title\">Helyreállító kódok</h2>\n        ");
            builder.OpenComponent<Alert>(213);
            builder.AddComponentParameter(214, "Kind", "warn");
            builder.AddComponentParameter(215, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(216, "Most látod őket utoljára: írd fel vagy nyomtasd ki, és tedd el biztos helyre.")));
            builder.CloseComponent();
            builder.AddMarkupContent(217, "\n        ");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "codes-grid");
            // Each code gets its own span with no key; the list is replaced as a whole and is not
            // edited in place.
            foreach (var code in codes)
            {
                builder.OpenElement(220, "span");
                builder.AddContent(221, code);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(222, "\n        ");
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "class", "fs-primary");
            // The only way to close this overlay, since its backdrop has no click handler.
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => codes = null));
            builder.AddContent(226, "Elmentettem");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Both password dialogs pass their confirm action as a plain Func<string, Task> taking the
        // entered password, while cancel uses an EventCallback bound to this component.
        if (dialog == Dialog.Codes)
        {
            builder.OpenComponent<PasswordDialog>(227);
            // After a pairing the title urges creating the codes now; otherwise it is the neutral
            // section title.
            builder.AddComponentParameter(228, "Title", justPaired ? "Hozd létre a helyreállító kódokat" : "Helyreállító kódok");
            builder.AddComponentParameter(229, "ConfirmText", "Létrehozás");
            builder.AddComponentParameter(230, "OnConfirm", new Func<string, Task>(CreateCodesAsync));
            // Cancelling also clears justPaired, so a later opening from the codes button shows
            // the normal title and text.
            builder.AddComponentParameter(231, "OnCancel", EventCallback.Factory.Create(this, () =>
            {
                dialog = Dialog.None;
                justPaired = false;
            }));
            builder.AddComponentParameter(232, "ChildContent", (RenderFragment)(content =>
            {
                // Text priority: the after-pairing text first, then a warning that existing codes
                // will be replaced, then a count of how many codes will be created when none
                // exist.
                if (justPaired)
                {
                    content.AddMarkupContent(233, "<span>A telefon a fiókodhoz került. Ha elveszíted, ezekkel a kódokkal tudsz belépni, ezért hozd létre őket most,\n                és tedd el biztos helyre.</span>");
                }
                else if (Profile.RecoveryCodesLeft > 0)
                {
                    content.AddMarkupContent(234, "<span>Új kódokat hozunk létre; a korábbiak ezzel érvénytelenné válnak.</span>");
                }
                else
                {
                    content.OpenElement(235, "span");
                    content.AddContent(236, CodeCount);
                    content.AddMarkupContent(237, " kódot hozunk létre. Egyszer látod őket, ezért írd fel vagy nyomtasd ki.");
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        else if (dialog == Dialog.Disable)
        {
            // The Danger flag marks this as the destructive dialog, and its text says all phones
            // and codes are removed.
            builder.OpenComponent<PasswordDialog>(238);
            builder.AddComponentParameter(239, "Title", "Kétlépcsős kikapcsolása");
            builder.AddComponentParameter(240, "ConfirmText", "Kikapcsolás");
            builder.AddComponentParameter(241, "Danger", true);
            builder.AddComponentParameter(242, "OnConfirm", new Func<string, Task>(DisableAsync));
            builder.AddComponentParameter(243, "OnCancel", EventCallback.Factory.Create(this, () => dialog = Dialog.None));
            builder.AddComponentParameter(244, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(245, "\n        Minden telefon lekerül a fiókról, és a helyreállító kódok törlődnek. Ezután csak e-mail címmel és jelszóval lehet belépni.\n    ")));
            builder.CloseComponent();
        }

        // Unlike the other dialogs, this backdrop is a real element with a click handler that
        // cancels the removal.
        if (revokeTarget is not null)
        {
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "od-dialog-backdrop");
            builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => revokeTarget = null));
            builder.CloseElement();
            builder.AddMarkupContent(249, "\n    ");
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "od-dialog");
            builder.AddAttribute(252, "role", "dialog");
            builder.AddAttribute(253, "aria-modal", "true");
            builder.AddAttribute(254, "aria-labelledby", "revoke-title");
            builder.AddMarkupContent(255, "<h2 id=\"revoke-title\">Telefon eltávolítása</h2>\n        ");
            builder.OpenElement(256, "p");
            builder.AddAttribute(257, "class", "od-section-sub");
            builder.AddAttribute(258, "style", "margin: 0");
            builder.AddMarkupContent(259, "\n            A(z) ");
            builder.OpenElement(260, "strong");
            builder.AddContent(261, revokeTarget.Name);
            builder.CloseElement();
            builder.AddMarkupContent(262, " ezután nem léphet be, és nem hagyhat jóvá belépést.\n");
            // With devices null the comparison is false, so the last-phone warning needs a loaded
            // list containing exactly one phone.
            if (devices?.Count == 1)
            {
                builder.AddMarkupContent(263, "<span>Ez az utolsó telefon, így a kétlépcsős azonosítás kikapcsol.</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n        ");
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "od-dialog-actions");
            builder.OpenElement(267, "button");
            builder.AddAttribute(268, "class", "fs-secondary");
            builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => revokeTarget = null));
            builder.AddMarkupContent(270, "Mégse");
            builder.CloseElement();
            builder.AddMarkupContent(271, "\n            ");
            builder.OpenElement(272, "button");
            builder.AddAttribute(273, "class", "fs-danger");
            // Blazor drops a boolean attribute whose value is false, so the button is disabled
            // only while busy is true.
            builder.AddAttribute(274, "disabled", busy);
            builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAsync));
            builder.AddMarkupContent(276, "Eltávolítás");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs on first render and whenever the parent passes parameters again, for example after
    /// raising Changed, so the phone list is refetched each time.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            devices = await Accounts.GetDevicesAsync();
        }
        catch (Exception ex)
        {
            // On failure, devices keeps whatever it held before (null on the first load) and the
            // message is shown in the error alert.
            error = Errors.Message(ex);
        }
    }

    /// <summary>
    /// Clearing notice and error removes messages left from an earlier action before the pairing
    /// dialog opens.
    /// </summary>
    private void StartPairing()
    {
        pairing = true;
        notice = null;
        error = null;
    }

    /// <summary>
    /// Invoked by PhonePairingPanel's Completed callback with the new phone's name.
    /// </summary>
    private async Task OnPairedAsync(string deviceName)
    {
        pairing = false;
        // Az elso telefon mellett azonnal felkinaljuk a helyreallito kodokat is: aki telefonnal lep be,
        // a kodok nelkul elveszitheti a fiokot, ha a telefonja odalesz.
        if (Profile.RecoveryCodesLeft == 0)
        {
            // The check runs on Profile before Changed is raised, so it sees the code count from
            // before the pairing.
            justPaired = true;
            dialog = Dialog.Codes;
        }
        // The success notice is set even when the codes dialog is opened next.
        notice = $"A(z) {deviceName} hozzáadva. Mostantól ezzel a telefonnal lépsz be.";
        // Raised last, after the dialog fields are set, so whatever re-render follows already
        // shows the new state.
        await Changed.InvokeAsync();
    }

    private async Task CreateCodesAsync(string password)
    {
        // Egyszer latod oket: a dialog a gomb megnyomasaig latszik.
        codes = await Accounts.CreateRecoveryCodesAsync(password);
        // These resets run only after the service returns codes; if the call throws, the password
        // dialog stays open with justPaired unchanged.
        dialog = Dialog.None;
        justPaired = false;
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Called by the disable password dialog with the entered password. If the service throws, the
    /// dialog state and notice are left as they were.
    /// </summary>
    private async Task DisableAsync(string password)
    {
        // The dialog text says this removes every phone and all recovery codes; this component
        // only closes the dialog and notifies the parent.
        await Accounts.DisableTwoFactorAsync(password);
        dialog = Dialog.None;
        notice = "A kétlépcsős azonosítás kikapcsolva.";
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Bound to the confirm button of the removal dialog and works on revokeTarget.
    /// </summary>
    private async Task RevokeAsync()
    {
        // Guards against a click arriving after the dialog state has already been cleared.
        if (revokeTarget is null)
        {
            return;
        }
        // Busy is set and the error cleared before the await, so the disabled button and the
        // cleared alert can show while the request runs.
        busy = true;
        error = null;
        try
        {
            // The notice is built and revokeTarget cleared only after the service call returns,
            // and the target's Name is read first.
            await Accounts.RevokeDeviceAsync(revokeTarget.Id);
            notice = $"A(z) {revokeTarget.Name} eltávolítva.";
            revokeTarget = null;
            await Changed.InvokeAsync();
        }
        catch (Exception ex)
        {
            // A failure also closes the dialog, so the user sees the error in the panel instead of
            // inside the dialog.
            error = Errors.Message(ex);
            revokeTarget = null;
        }
        finally
        {
            // Runs on success and on failure, so the confirm button is enabled again the next time
            // the dialog opens.
            busy = false;
        }
    }

    /// <summary>
    /// None means neither password dialog is shown; Codes opens the recovery-code password dialog
    /// and Disable the turn-off dialog.
    /// </summary>
    private enum Dialog
    {
        None,
        Codes,
        Disable,
    }
}
