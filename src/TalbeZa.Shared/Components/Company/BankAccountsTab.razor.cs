/*
 * Shows a company's bank accounts as a list with edit and delete buttons per row and, while an
 * account is being edited, a modal form, all built by hand in BuildRenderTree. Editing hinges on
 * the editing field: Edit copies an account into separate per-field buffers, the form inputs write
 * back into those buffers, and SaveAsync builds a new DTO from them and sends it to
 * ICompanyService. After a successful save or delete the component raises Changed and never
 * reloads the list itself, so new rows appear only when a fresh CompanyDetail cascades in.
 * Failures from list actions land in error and failures from the dialog land in dialogError.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Components.Company;

/// <summary>
/// Bankszámlák: lista + CRUD; egy jelölhető alapértelmezett.
/// A számlaszám gépelés közben formázódik, mentés előtt ellenőrzött.
/// </summary>
[Authorize]
public class BankAccountsTab : ComponentBase
{
    /// <summary>
    /// Used both to format and to parse the two date inputs, matching the yyyy-MM-dd value format
    /// of an HTML date input. It is always paired with the invariant culture so digits and
    /// separators don't follow the user's culture.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// BuildRenderTree, SaveAsync and DeleteAsync all dereference this with the null-forgiving
    /// operator, so the component must sit under a cascade that supplies it, or rendering throws.
    /// </summary>
    [CascadingParameter] public CompanyDetail? Detail { get; set; }
    /// <summary>
    /// Raised with no arguments after each successful save or delete. It is the only way the parent
    /// learns that the list needs refreshing.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }
    [Inject] private ICompanyService Companies { get; set; } = default!;

    /// <summary>
    /// Null means the dialog is closed, and setting it to null is how Cancel and the backdrop close
    /// it. Only its Id is read back on save; everything else the form shows lives in the buffer
    /// fields below.
    /// </summary>
    private CompanyBankAccountDto? editing;
    /// <summary>
    /// Form buffers that Edit fills and SaveAsync reads. Closing the dialog leaves them stale, but
    /// that is harmless because every Edit overwrites all of them.
    /// </summary>
    private string? number, bankName, currency, iban, swift;
    private bool primary;
    private DateOnly? opened, closed;
    /// <summary>
    /// error belongs to the list and is set only by DeleteAsync, while dialogError belongs to the
    /// open form. Keeping them apart stops a save failure from showing above the list.
    /// </summary>
    private string? error, dialogError;
    /// <summary>
    /// True only while SaveAsync awaits the service; it disables the submit button so a second
    /// submit can't start meanwhile.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. Each
    /// one must stay unique and constant for its source position, and inside the loop every row
    /// reuses the same numbers 18 to 54.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var detail = Detail!;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "prof-section-head");
        builder.AddMarkupContent(4,
            "<div><h2 class=\"od-section-title\">Bankszámlák</h2>\n            <p class=\"od-section-sub\" style=\"margin: 0\">Egy lehet alapértelmezett.</p></div>");
        // CanEdit gates both the add button here and the per-row edit and delete buttons; when it
        // is false the list is read-only.
        if (detail.CanEdit)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "fs-secondary fs-inline");
            // A new account starts as primary only when the company has none yet. For example,
            // with Count 0 IsPrimary is true, and with Count 2 it is false. The dialog treats an
            // Id of Guid.Empty as a new account.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Edit(CompanyBankAccountDto.Empty with { IsPrimary = detail.BankAccounts.Count == 0 })));
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "plus");
            builder.AddComponentParameter(10, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(11, " Új bankszámla\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n    ");

        builder.OpenComponent<Alert>(13);
        builder.AddComponentParameter(14, "Message", error);
        builder.CloseComponent();

        // The empty-state message is added alongside the list container, which is still rendered
        // with no rows.
        if (detail.BankAccounts.Count == 0)
        {
            builder.AddMarkupContent(15, "<div class=\"od-empty\">Még nincs bankszámla rögzítve.</div>");
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "od-list");
        foreach (var account in detail.BankAccounts)
        {
            builder.OpenElement(18, "div");
            // Classes are concatenated without trimming, so a primary open account gets "co-item
            // highlight " and a closed non-primary one gets "co-item  ended". The extra spaces do
            // not affect how the class list is read.
            builder.AddAttribute(19, "class",
                "co-item " + (account.IsPrimary ? "highlight" : "") + " " + (account.ClosedAt.HasValue ? "ended" : ""));
            // Keying by Id keeps each row's DOM tied to its account when rows are removed or
            // reordered between renders.
            builder.SetKey(account.Id);

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "od-row-icon");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "card");
            builder.AddComponentParameter(24, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                ");

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "od-row-text");
            builder.OpenElement(28, "strong");
            builder.AddAttribute(29, "class", "num");
            builder.AddContent(30, account.AccountNumber);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                    ");
            builder.OpenElement(32, "span");
            builder.AddContent(33, account.BankName ?? "Bank");
            builder.AddMarkupContent(34, " · ");
            builder.AddContent(35, account.Currency);
            builder.AddContent(36, account.IsPrimary ? " · alapértelmezett" : "");
            // Reuses AddressesTab's period text for the opening and closing dates.
            builder.AddContent(37, AddressesTab.Period(account.OpenedAt, account.ClosedAt));
            builder.CloseElement();
            builder.CloseElement();

            if (detail.CanEdit)
            {
                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "class", "od-icon-btn");
                builder.AddAttribute(40, "title", "Szerkesztés");
                builder.AddAttribute(41, "aria-label", "Szerkesztés");
                // The lambda captures the foreach variable, which C# creates fresh on each
                // iteration, so every button edits its own row.
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(account)));
                builder.OpenComponent<Icon>(43);
                builder.AddComponentParameter(44, "Name", "edit");
                builder.AddComponentParameter(45, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(46, "\n                    ");

                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "od-icon-btn danger");
                builder.AddAttribute(49, "title", "Törlés");
                builder.AddAttribute(50, "aria-label", "Törlés");
                // Deletion runs straight from the click with no confirmation step; a failure
                // appears in the list-level Alert, not in the dialog.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(account)));
                builder.OpenComponent<Icon>(52);
                builder.AddComponentParameter(53, "Name", "trash");
                builder.AddComponentParameter(54, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // When no account is being edited, rendering stops after the list and the dialog frames
        // from 55 onwards are absent.
        if (editing is null)
        {
            return;
        }

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "od-dialog-backdrop");
        // Clicking the backdrop closes the dialog just as Cancel does, dropping unsaved input
        // without calling the service.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing = null));
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n    ");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "od-dialog");
        builder.AddAttribute(61, "role", "dialog");
        builder.AddAttribute(62, "aria-modal", "true");
        builder.AddAttribute(63, "aria-labelledby", "bank-title");

        builder.OpenElement(64, "h2");
        builder.AddAttribute(65, "id", "bank-title");
        builder.AddContent(66, editing.Id == Guid.Empty ? "Új bankszámla" : "Bankszámla szerkesztése");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");

        builder.OpenElement(68, "form");
        builder.AddAttribute(69, "class", "fs-form");
        // Submitting the form, either with the Mentés button or with Enter in a field, runs
        // SaveAsync.
        builder.AddAttribute(70, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "fs-grid");

        // Számlaszám
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "fs-field wide");
        builder.AddMarkupContent(75, "<label for=\"bank-no\">Számlaszám</label>\n                    ");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "id", "bank-no");
        builder.AddAttribute(78, "class", "fs-input");
        builder.AddAttribute(79, "inputmode", "numeric");
        builder.AddAttribute(80, "maxlength", "26");
        builder.AddAttribute(81, "placeholder", "12345678-12345678");
        builder.AddAttribute(82, "value", number);
        // Unlike the other fields, this one updates on every keystroke. The typed text is passed
        // through CompanyRules.FormatBankAccount, so number always holds the formatted form, and a
        // missing event value is passed as null.
        builder.AddAttribute(83, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => number = CompanyRules.FormatBankAccount(e.Value?.ToString())));
        // Compared against the typed text, so a stripped character is written back out as well.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                ");

        // Bank
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "fs-field");
        builder.AddMarkupContent(87, "<label for=\"bank-name\">Bank</label>\n                    ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "id", "bank-name");
        builder.AddAttribute(90, "class", "fs-input");
        builder.AddAttribute(91, "maxlength", "150");
        // The FormatValue and CreateBinder pair is the hand-written form of a change-event
        // binding. bankName updates only when the browser fires change, not while typing.
        builder.AddAttribute(92, "value", BindConverter.FormatValue(bankName));
        builder.AddAttribute(93, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => bankName = value, bankName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n                ");

        // Pénznem
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "fs-field");
        builder.AddMarkupContent(97, "<label for=\"bank-cur\">Pénznem</label>\n                    ");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "id", "bank-cur");
        builder.AddAttribute(100, "class", "fs-input");
        // Three characters fit a currency code; no other check happens here. Edit fills in "HUF"
        // when the account has no currency.
        builder.AddAttribute(101, "maxlength", "3");
        builder.AddAttribute(102, "value", BindConverter.FormatValue(currency));
        builder.AddAttribute(103, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => currency = value, currency));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");

        // IBAN
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "fs-field");
        builder.AddMarkupContent(107, "<label for=\"bank-iban\">IBAN</label>\n                    ");
        builder.OpenElement(108, "input");
        builder.AddAttribute(109, "id", "bank-iban");
        builder.AddAttribute(110, "class", "fs-input");
        builder.AddAttribute(111, "maxlength", "42");
        builder.AddAttribute(112, "value", BindConverter.FormatValue(iban));
        builder.AddAttribute(113, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => iban = value, iban));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                ");

        // SWIFT
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "fs-field");
        builder.AddMarkupContent(117, "<label for=\"bank-swift\">SWIFT</label>\n                    ");
        builder.OpenElement(118, "input");
        builder.AddAttribute(119, "id", "bank-swift");
        builder.AddAttribute(120, "class", "fs-input");
        builder.AddAttribute(121, "maxlength", "11");
        builder.AddAttribute(122, "value", BindConverter.FormatValue(swift));
        builder.AddAttribute(123, "onchange",
            EventCallback.Factory.CreateBinder(this, (string? value) => swift = value, swift));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                ");

        // Nyitás
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "fs-field");
        builder.AddMarkupContent(127, "<label for=\"bank-open\">Nyitás</label>\n                    ");
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "id", "bank-open");
        builder.AddAttribute(130, "class", "fs-input");
        builder.AddAttribute(131, "type", "date");
        // The binder parses the date input's text with the same invariant format it is written
        // with, and an empty date input leaves opened as null.
        builder.AddAttribute(132, "value", BindConverter.FormatValue(opened, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(133, "onchange",
            EventCallback.Factory.CreateBinder(this, (DateOnly? value) => opened = value, opened, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n                ");

        // Megszűnés
        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "fs-field");
        builder.AddMarkupContent(137, "<label for=\"bank-close\">Megszűnés</label>\n                    ");
        builder.OpenElement(138, "input");
        builder.AddAttribute(139, "id", "bank-close");
        builder.AddAttribute(140, "class", "fs-input");
        builder.AddAttribute(141, "type", "date");
        builder.AddAttribute(142, "value", BindConverter.FormatValue(closed, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(143, "onchange",
            EventCallback.Factory.CreateBinder(this, (DateOnly? value) => closed = value, closed, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(144, "\n            ");

        builder.OpenElement(145, "label");
        builder.AddAttribute(146, "class", "fs-check");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "type", "checkbox");
        // A checkbox binds through "checked" rather than "value", which is why the updates
        // attribute below names "checked".
        builder.AddAttribute(149, "checked", BindConverter.FormatValue(primary));
        builder.AddAttribute(150, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => primary = value, primary));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(151, " Alapértelmezett bankszámla");
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n            ");

        builder.OpenComponent<Alert>(153);
        builder.AddComponentParameter(154, "Message", dialogError);
        builder.CloseComponent();
        builder.AddMarkupContent(155, "\n            ");

        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "od-dialog-actions");
        builder.OpenElement(158, "button");
        // Declared as type button so that Cancel closes the dialog without submitting the form.
        builder.AddAttribute(159, "type", "button");
        builder.AddAttribute(160, "class", "fs-secondary");
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing = null));
        builder.AddMarkupContent(162, "Mégse");
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n                ");
        builder.OpenElement(164, "button");
        builder.AddAttribute(165, "type", "submit");
        builder.AddAttribute(166, "class", "fs-primary");
        // Disabled while a save is awaiting the service, so repeated clicks can't start parallel
        // saves.
        builder.AddAttribute(167, "disabled", busy);
        builder.AddMarkupContent(168, "Mentés");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Used both for the add button, with an empty template, and for each row's edit button. It
    /// clears dialogError so an old failure doesn't carry into the new dialog, but it leaves the
    /// list's error untouched.
    /// </summary>
    private void Edit(CompanyBankAccountDto account)
    {
        editing = account;
        dialogError = null;
        (number, bankName, currency, iban, swift, primary)
            = (account.AccountNumber, account.BankName, account.Currency ?? "HUF", account.Iban,
               account.Swift, account.IsPrimary);
        (opened, closed) = (account.OpenedAt, account.ClosedAt);
    }

    /// <summary>
    /// Validation comes first. If CompanyRules.ValidateBankAccount returns a message, the dialog
    /// stays open showing it and the service is not called. On success the dialog is closed before
    /// Changed is awaited. On an exception the message shows in the dialog and the input stays as
    /// typed, and finally clears busy in every case.
    /// </summary>
    private async Task SaveAsync()
    {
        dialogError = CompanyRules.ValidateBankAccount(number);
        if (dialogError is not null)
        {
            return;
        }
        busy = true;
        try
        {
            await Companies.SaveBankAccountAsync(Detail!.Id, new CompanyBankAccountDto(
                editing!.Id, bankName, number, iban, swift, currency, primary, opened, closed));
            editing = null;
            await Changed.InvokeAsync();
        }
        catch (Exception ex) { dialogError = Errors.Message(ex); }
        finally { busy = false; }
    }

    /// <summary>
    /// Clears any earlier list error first so a stale message disappears on retry. It doesn't touch
    /// editing, so an open dialog stays as it is.
    /// </summary>
    private async Task DeleteAsync(CompanyBankAccountDto account)
    {
        error = null;
        try
        {
            await Companies.DeleteBankAccountAsync(Detail!.Id, account.Id);
            await Changed.InvokeAsync();
        }
        catch (Exception ex) { error = Errors.Message(ex); }
    }
}
