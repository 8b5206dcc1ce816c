/*
 * Shows the selected company and opens a dialog panel for switching between the companies held by
 * CompanyContext. The trigger shows a loading placeholder until the context is loaded, and a link
 * to add a company when none is selected. Once a company is current, the trigger becomes a button
 * that toggles the panel. The panel lists the companies, filtered by the search text; picking one
 * calls CompanyContext.SelectAsync, and the context's Changed event triggers re-renders. The
 * fields open, busy, error and search hold the panel's state between renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class CompanySwitcher : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private CompanyContext Context { get; set; } = default!;

    /// <summary>
    /// Picks the "bar" or "side" CSS variant of the root element; it has no other effect.
    /// </summary>
    [Parameter]
    public bool Bar { get; set; }

    /// <summary>
    /// Whether the panel and its backdrop are rendered.
    /// </summary>
    private bool open;
    /// <summary>
    /// True while a selection is in progress; it disables every list button so that no second
    /// selection can start.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Message shown in the panel's Alert after a failed selection; it is cleared on toggle and on
    /// the next attempt.
    /// </summary>
    private string? error;
    /// <summary>
    /// Bound to the search input on each keystroke; it is reset whenever the panel is toggled.
    /// </summary>
    private string search = "";

    /// <summary>
    /// Recomputed on every access, so the render reads it twice: once for the list and once for the
    /// empty-state check.
    /// </summary>
    private IEnumerable<CompanyListItem> Filtered
    {
        get
        {
            var term = search.Trim();

            // A blank or whitespace-only term matches every company.
            if (term.Length == 0)
                return Context.Companies;

            // Keresés az adószám számjegyeire is.
            var digits = CompanyRules.Digits(term, int.MaxValue);

            // The digits.Length guard matters: string.Contains("") is true, so without it a term
            // with no digits would match every company by tax number.
            return Context.Companies.Where(c =>
                c.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (digits.Length > 0 && CompanyRules.Digits(c.TaxNumber, int.MaxValue).Contains(digits)));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "co-switch " + (Bar ? "bar" : "side"));

        // Until the context reports loaded, only a placeholder is rendered. The panel can still
        // render below it if open is set.
        if (!Context.IsLoaded)
        {
            builder.AddMarkupContent(2,
                "<div class=\"co-switch-btn loading\" aria-hidden=\"true\"><span class=\"co-switch-icon\"></span>\n" +
                "            <span class=\"co-switch-text\"><strong>Betöltés…</strong></span></div>");
        }
        else
        {
            var current = Context.Current;

            // With no current company, the trigger becomes a link to the new-company page instead
            // of a button, so the panel cannot be opened from it.
            if (current is null)
            {
                builder.OpenElement(3, "a");
                builder.AddAttribute(4, "class", "co-switch-btn empty");
                builder.AddAttribute(5, "href", "vallalkozas?uj=1");

                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "co-switch-icon");
                builder.OpenComponent<Icon>(8);
                builder.AddComponentParameter(9, "Name", "plus");
                builder.AddComponentParameter(10, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(11,
                    "<span class=\"co-switch-text\"><strong>Vállalkozás hozzáadása</strong><span>Még nincs vállalkozásod</span></span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "co-switch-btn");
                builder.AddAttribute(14, "aria-haspopup", "dialog");
                builder.AddAttribute(15, "aria-expanded", open ? "true" : "false");
                // Toggle also resets the search and the error, so every opening starts with the
                // full list and no message.
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));

                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "co-switch-icon");
                builder.OpenComponent<Icon>(19);
                builder.AddComponentParameter(20, "Name", current.IsSoleTrader ? "user" : "building");
                builder.AddComponentParameter(21, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "co-switch-text");
                builder.OpenElement(24, "strong");
                builder.AddContent(25, current.Name);
                builder.CloseElement();
                builder.OpenElement(26, "span");
                builder.AddContent(27, current.TaxNumber);
                builder.AddMarkupContent(28, " · ");
                builder.AddContent(29, CompanyTexts.Permission(current.Permission));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "co-switch-chevron");
                builder.OpenComponent<Icon>(32);
                builder.AddComponentParameter(33, "Name", "chevron");
                builder.AddComponentParameter(34, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        if (open)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "co-switch-backdrop");
            // Clicking the backdrop closes the panel without changing the search text or the
            // error.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "co-switch-panel");
            builder.AddAttribute(40, "role", "dialog");
            builder.AddAttribute(41, "aria-modal", "true");
            builder.AddAttribute(42, "aria-label", "Vállalkozás választása");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "co-switch-head");
            builder.AddMarkupContent(45, "<strong>Vállalkozás választása</strong>\n                ");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "od-icon-btn");
            builder.AddAttribute(48, "aria-label", "Bezárás");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenComponent<Icon>(50);
            builder.AddComponentParameter(51, "Name", "x");
            builder.AddComponentParameter(52, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The search box appears only when there are more than five companies; with five or
            // fewer, search stays empty and the full list is shown.
            if (Context.Companies.Count > 5)
            {
                builder.OpenElement(53, "label");
                builder.AddAttribute(54, "class", "od-search co-switch-search");
                builder.OpenComponent<Icon>(55);
                builder.AddComponentParameter(56, "Name", "search");
                builder.AddComponentParameter(57, "Size", 18);
                builder.CloseComponent();

                builder.OpenElement(58, "input");
                builder.AddAttribute(59, "class", "fs-input");
                builder.AddAttribute(60, "placeholder", "Keresés név vagy adószám szerint");
                builder.AddAttribute(61, "aria-label", "Keresés");
                builder.AddAttribute(62, "value", BindConverter.FormatValue(search));
                // The binder writes each input value into search, and the resulting re-render
                // re-filters the list; SetUpdatesAttributeName tells the renderer that this event
                // updates the value attribute.
                builder.AddAttribute(63, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.CloseElement();
            }

            // Rendered with a null Message when there is no error.
            builder.OpenComponent<Alert>(64);
            builder.AddComponentParameter(65, "Message", error);
            builder.CloseComponent();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "co-switch-list");

            foreach (var company in Filtered)
            {
                // Comparing against a null Current gives false, so no item is marked as selected.
                var selected = company.Id == Context.Current?.Id;

                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "co-switch-item " + (selected ? "active" : ""));
                builder.AddAttribute(70, "aria-current", selected ? "true" : null);
                // Every item, including the selected one, is disabled while a selection is in
                // progress.
                builder.AddAttribute(71, "disabled", busy);
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(company)));
                // Keying each button by company id lets the diff keep elements matched to their
                // companies when the filter changes the list.
                builder.SetKey(company.Id);

                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "co-switch-icon");
                builder.OpenComponent<Icon>(75);
                builder.AddComponentParameter(76, "Name", company.IsSoleTrader ? "user" : "building");
                builder.AddComponentParameter(77, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "co-switch-text");
                builder.OpenElement(80, "strong");
                builder.AddContent(81, company.Name);
                builder.CloseElement();
                builder.OpenElement(82, "span");
                builder.AddContent(83, company.TaxNumber);
                builder.AddMarkupContent(84, " · ");
                builder.AddContent(85, CompanyTexts.Permission(company.Permission));
                builder.CloseElement();
                builder.CloseElement();

                if (selected)
                {
                    builder.OpenComponent<Icon>(86);
                    builder.AddComponentParameter(87, "Name", "check");
                    builder.AddComponentParameter(88, "Size", 18);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            // Shown when the search leaves no matches, or when the context holds no companies.
            if (!Filtered.Any())
            {
                builder.AddMarkupContent(89, "<div class=\"od-empty\">Nincs találat.</div>");
            }

            builder.CloseElement();

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "co-switch-foot");
            builder.OpenElement(92, "a");
            builder.AddAttribute(93, "href", "vallalkozas?uj=1");
            // Closes the panel as the link navigates, so it is not left open over the new-company
            // page.
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenComponent<Icon>(95);
            builder.AddComponentParameter(96, "Name", "plus");
            builder.AddComponentParameter(97, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(98, " Új vállalkozás");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before loading means a change raised during EnsureLoadedAsync already
        // triggers a re-render.
        Context.Changed += OnChanged;

        await Context.EnsureLoadedAsync();
    }

    private void OnChanged()
    {
        // InvokeAsync dispatches the re-render onto the renderer, whichever thread raises Changed.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The same handler opens and closes the panel, resetting the search and the error both times.
    /// </summary>
    private void Toggle()
    {
        open = !open;
        search = "";
        error = null;
    }

    private void Close()
    {
        open = false;
    }

    private async Task SelectAsync(CompanyListItem company)
    {
        // Picking the current company only closes the panel, without calling the context.
        if (company.Id == Context.Current?.Id)
        {
            open = false;
            return;
        }

        // Set before the await, so the render triggered by the click already shows the list
        // disabled.
        busy = true;
        error = null;

        try
        {
            await Context.SelectAsync(company.Id);

            // The panel closes only on success; after a failure it stays open and shows the error.
            open = false;

            // Vállalkozás nézetben az újonnan választott vállalkozásra vált.
            if (NavItems.PathOf(Navigation).StartsWith("vallalkozas/"))
            {
                // For example, on "vallalkozas/5", picking company 8 navigates to "vallalkozas/8".
                // On other pages the user stays where they are.
                Navigation.NavigateTo($"vallalkozas/{company.Id}");
            }
        }
        catch (Exception exception)
        {
            // The exception is turned into display text by Errors.Message and shown in the panel's
            // Alert.
            error = Errors.Message(exception);
        }
        finally
        {
            // Cleared in finally, so the list is enabled again after a success as well as after a
            // failure.
            busy = false;
        }
    }

    public void Dispose()
    {
        // Unsubscribes from the context's event, which the component subscribed to during
        // initialization.
        Context.Changed -= OnChanged;
    }
}
