/*
 * Lists companies for accountant, office manager and admin roles, lets the user filter them, open
 * one, or start creating a new one. OnInitializedAsync loads the list once from ICompanyService.
 * BuildRenderTree then shows a spinner, an empty card or a table, depending on whether items is
 * null, empty or filled. The search box rewrites search on each input, and the table reads it
 * through Filtered on the next render. The toolbar button sets creating, which adds
 * NewCompanyDialog after the page div, and the dialog's OnClose clears the flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Components.Company;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Pages.Companies;

[Authorize]
[Authorize(Roles = "Accountant,OfficeManager,Admin")]
[Route("/iroda/vallalkozasok")]
[Route("/iroda")]
public class OfficeCompanies : ComponentBase
{
    /// <summary>
    /// Null means still loading and drives the spinner. An empty list means either nothing was
    /// returned or the load failed.
    /// </summary>
    private IReadOnlyList<CompanyListItem>? items;
    private string? error;
    private string search = "";
    private bool creating;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ICompanyService Companies { get; set; } = default!;

    /// <summary>
    /// Matches the trimmed term case-insensitively against the name. It also compares the term's
    /// Digits form against each tax number's Digits form, so both sides go through the same
    /// normalisation.
    /// </summary>
    private IEnumerable<CompanyListItem> Filtered
    {
        get
        {
            string term = search.Trim();

            if (term.Length == 0)
            {
                // The null-forgiving operator relies on Filtered being read only from RenderTable,
                // which runs only when items is non-null.
                return items!;
            }

            string digits = CompanyRules.Digits(term, int.MaxValue);

            // The digits.Length check matters because Contains("") is always true. Without it, a
            // term with no digits would match every company on the tax-number branch.
            return items!.Where(
                i => i.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                    || digits.Length > 0 && CompanyRules.Digits(i.TaxNumber, int.MaxValue).Contains(digits));
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            items = await Companies.ListAsync();
        }
        catch (Exception exception)
        {
            // Setting items to an empty list after a failure stops the spinner. The page then
            // shows the error banner above the empty card.
            error = Errors.Message(exception);
            items = [];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Vállalkozások – TalbeZa")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "od-page");
        builder.AddMarkupContent(6, "<div class=\"od-page-head\"><span class=\"od-eyebrow\">Iroda</span>\n        <h1 class=\"od-title\">Vállalkozások</h1></div>\n\n    ");

        // Each helper uses its own fixed range of sequence numbers so the renderer can diff them
        // stably. The toolbar uses 7–28, the empty card 33–43, the table 44–82 and the dialog
        // 83–84.
        RenderToolbar(builder);

        builder.AddMarkupContent(29, "\n\n    ");
        builder.OpenComponent<Alert>(30);
        // While error is null, Alert renders nothing, so the banner appears only after a failed
        // load.
        builder.AddComponentParameter(31, "Message", error);
        builder.CloseComponent();

        if (items == null)
        {
            builder.AddMarkupContent(32, "<div class=\"auth-wait\"><span class=\"od-spinner\"></span> Betöltés…</div>");
        }
        else if (items.Count == 0)
        {
            RenderEmpty(builder);
        }
        else
        {
            RenderTable(builder);
        }

        builder.CloseElement();

        if (creating)
        {
            builder.OpenComponent<NewCompanyDialog>(83);
            builder.AddComponentParameter(84, "OnClose", EventCallback.Factory.Create(this, () => creating = false));
            builder.CloseComponent();
        }
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "od-toolbar");

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "od-search");
        RenderIcon(builder, 11, "search", 18);
        builder.AddMarkupContent(14, "\n            ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "fs-input");
        builder.AddAttribute(17, "placeholder", "Keresés névre vagy adószámra");
        builder.AddAttribute(18, "aria-label", "Keresés");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(search));
        // The binder assigns search on every keystroke. The event then re-renders the component
        // and re-evaluates Filtered.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
        // This marks the value attribute as updated by the preceding binder, so the renderer keeps
        // the input's current text in step with search.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n        <span class=\"desk-side-fill\" style=\"min-height: 0\"></span>\n        ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "fs-primary fs-inline");
        // Setting creating triggers a re-render, and BuildRenderTree then appends the dialog.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creating = true));
        RenderIcon(builder, 25, "plus", 20);
        builder.AddMarkupContent(28, " Új vállalkozás");
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "od-card od-empty");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "od-row-icon");
        builder.AddAttribute(37, "style", "width: 56px; height: 56px");
        RenderIcon(builder, 38, "building", 28);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n            ");
        builder.AddMarkupContent(42, "<strong>Még nincs vállalkozás</strong>\n            ");
        builder.AddMarkupContent(43, "<span>Vedd fel az elsőt a nevével és az adószámával.</span>");
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "od-card od-table-card");
        builder.OpenElement(46, "table");
        builder.AddAttribute(47, "class", "od-table");
        builder.AddMarkupContent(48, "<thead><tr><th>Vállalkozás</th><th>Adószám</th><th>Könyvelőiroda</th><th>Állapot</th><th>Jogosultság</th></tr></thead>\n                ");
        builder.OpenElement(49, "tbody");

        // Filtered is enumerated here and again below. Each enumeration re-runs the Where over
        // items.
        foreach (CompanyListItem item in Filtered)
        {
            RenderRow(builder, item);
        }

        builder.CloseElement();
        builder.CloseElement();

        // The no-match message sits inside the card but after the table, so the header row stays
        // visible.
        if (!Filtered.Any())
        {
            builder.AddMarkupContent(82, "<div class=\"od-empty\">Nincs a keresésnek megfelelő vállalkozás.</div>");
        }

        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, CompanyListItem item)
    {
        const string Gap = "\n                            ";

        builder.OpenElement(50, "tr");
        builder.AddAttribute(51, "class", "clickable");
        // Clicking anywhere on the row navigates through Open.
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(item.Id)));
        // Keying by Id keeps each rendered row tied to its company when filtering removes or
        // restores rows.
        builder.SetKey(item.Id);

        builder.OpenElement(53, "td");
        builder.OpenElement(54, "a");
        builder.AddAttribute(55, "class", "od-cell-main");
        builder.AddAttribute(56, "href", $"vallalkozas/{item.Id}");
        builder.AddAttribute(57, "style", "text-decoration: none");
        // Stopping propagation lets the link navigate through its own href without also firing the
        // row's onclick. Both point to the same relative path.
        builder.AddEventStopPropagationAttribute(58, "onclick", true);
        builder.OpenElement(59, "strong");
        builder.AddContent(60, item.Name);
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n                                    ");
        builder.OpenElement(62, "span");
        builder.AddContent(63, item.IsSoleTrader ? "Egyéni vállalkozó" : "Társas vállalkozás");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(64, Gap);
        builder.OpenElement(65, "td");
        builder.AddAttribute(66, "class", "num");
        builder.AddAttribute(67, "data-label", "Adószám");
        builder.AddContent(68, item.TaxNumber);
        builder.CloseElement();

        builder.AddMarkupContent(69, Gap);
        builder.OpenElement(70, "td");
        builder.AddAttribute(71, "data-label", "Iroda");
        // An absent office name shows as a dash.
        builder.AddContent(72, item.OfficeName ?? "–");
        builder.CloseElement();

        builder.AddMarkupContent(73, Gap);
        builder.OpenElement(74, "td");
        builder.OpenComponent<StatusBadge>(75);
        builder.AddComponentParameter(76, "Status", item.Status);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(77, Gap);
        builder.OpenElement(78, "td");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "od-badge neutral");
        builder.AddContent(81, CompanyTexts.Permission(item.Permission));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Consumes three sequence numbers, from sequence to sequence+2. This is why callers skip
    /// ahead, for example from 11 to 14 and from 25 to 28.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    private void Open(Guid id)
    {
        // The relative path resolves against the app's base URI, the same target as the row link's
        // href.
        Navigation.NavigateTo($"vallalkozas/{id}");
    }
}
