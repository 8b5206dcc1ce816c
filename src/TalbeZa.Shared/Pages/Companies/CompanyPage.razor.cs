/*
 * Shows one company as a page with a header and tabs, backed by the shared CompanyContext that the
 * switcher also uses. On first render it subscribes to Context.Changed and refreshes the list. On
 * every parameter change it reads the uj query, waits for the context, then loads the company
 * named by the route, or the current one. LoadAsync feeds the header and tabs. The tabs receive
 * the company by cascade and report saves through one Changed callback, which reloads the company
 * and the context. Dispose removes the subscription.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Components.Company;
using TalbeZa.Shared.Layout;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Pages.Companies;

/// <summary>
/// Egy vállalkozás lapja a füleivel. /vallalkozas a kiválasztott vállalkozást mutatja,
/// /vallalkozas/{id} és /vallalkozas/{id}/{fül} az adott vállalkozást; ?uj=1 az új vállalkozás
/// párbeszédablakát nyitja.
/// </summary>
[Authorize]
[Route("/vallalkozas")]
[Route("/vallalkozas/{Id:guid}")]
[Route("/vallalkozas/{Id:guid}/{Tab}")]
public class CompanyPage : ComponentBase, IDisposable
{
    /// <summary>The tabs with their route segment; "" is the default tab. MissingData names the same segments.</summary>
    private static readonly (string Title, string Route)[] Tabs =
    [
        ("Alapadatok", ""),
        ("Címek", "cimek"),
        ("Tevékenységek", "tevekenysegek"),
        ("Bankszámlák", "bankszamlak"),
        ("Hozzáférés", "hozzaferes"),
    ];

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private CompanyContext Context { get; set; } = default!;
    [Inject] private ICompanyService Companies { get; set; } = default!;

    /// <summary>
    /// Null on the bare /vallalkozas route, which makes LoadAsync fall back to Context.Current.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }
    [Parameter] public string? Tab { get; set; }
    /// <summary>
    /// Only the exact value "1" opens the new-company dialog; any other value leaves it closed.
    /// </summary>
    [SupplyParameterFromQuery(Name = "uj")] public string? New { get; set; }

    /// <summary>
    /// After loading, null means either no company at all (when Id is null) or one that could not
    /// be read (when Id is set). BuildRenderTree shows a different card for each case.
    /// </summary>
    private CompanyDetail? detail;
    /// <summary>
    /// Stays false until the first LoadAsync ends, even if that load failed, so the spinner never
    /// outlives a load.
    /// </summary>
    private bool loaded;
    private bool creating;
    private string? error;

    /// <summary>
    /// An unknown segment falls back to the default tab. For example, /vallalkozas/{id}/xyz shows
    /// Alapadatok and marks that link active.
    /// </summary>
    private string CurrentTab => Tabs.Any(t => t.Route == Tab) ? Tab! : "";

    /// <summary>Each visit reads the list again, so access granted or changed elsewhere shows.</summary>
    protected override Task OnInitializedAsync()
    {
        Context.Changed += OnContextChanged;
        return Context.RefreshAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // This is recomputed on each parameter set. For that reason CloseNew also strips uj from
        // the address; otherwise the next parameter set would reopen the dialog.
        creating = New == "1";
        // LoadAsync reads Context.Current and Context.Companies, so the context must be loaded
        // first.
        await Context.EnsureLoadedAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Reads the company that the address names, or the current one; an unchanged id is not read again.
    /// A named company of the list becomes the current one, so that the switcher agrees.
    /// </summary>
    private async Task LoadAsync(bool force = false)
    {
        var id = Id ?? Context.Current?.Id;
        // A tab switch only changes Tab, so the same id is not fetched again. The force flag
        // bypasses this check after a save.
        if (!force && loaded && detail?.Id == id)
            return;
        try
        {
            // The address's company becomes current only when it is in the context's list; a
            // company outside the list is still read but is not selected.
            if (Id is { } named && named != Context.Current?.Id && Context.Companies.Any(c => c.Id == named))
                await Context.SelectAsync(named);
            // A null id, meaning no route id and no current company, yields the "no company yet"
            // card.
            detail = id is { } companyId ? await Companies.GetAsync(companyId) : null;
            error = null;
        }
        catch (Exception ex)
        {
            // On failure, detail keeps its previous value and only the message is set.
            error = Errors.Message(ex);
        }
        loaded = true;
    }

    /// <summary>On /vallalkozas a switch to another company shows that one.</summary>
    private void OnContextChanged()
    {
        // Runs only on the bare route; an address with an id keeps showing that company. The check
        // skips the reload when detail already shows the current company.
        if (Id is null && Context.Current?.Id != detail?.Id)
            _ = InvokeAsync(async () =>
            {
                // The event is not a Blazor event handler, so the work is dispatched through
                // InvokeAsync and the render is requested explicitly.
                await LoadAsync();
                StateHasChanged();
            });
    }

    /// <summary>A tab saved: the company is read again (a new instance, so the tabs reseed) and the switcher refreshed.</summary>
    private async Task OnChangedAsync()
    {
        // The id is unchanged after a save, so without force LoadAsync would return early and keep
        // the stale instance.
        await LoadAsync(force: true);
        await Context.RefreshAsync();
    }

    private void CloseNew()
    {
        creating = false;
        // replace: true swaps the current history entry, so Back does not reopen the dialog.
        if (New is not null)
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("uj", (string?)null), replace: true);
    }

    /// <summary>
    /// The default tab "" gets no trailing segment. The link is relative, so it resolves against
    /// the app's base address.
    /// </summary>
    private string TabHref(Guid id, string route) => route.Length == 0 ? $"vallalkozas/{id}" : $"vallalkozas/{id}/{route}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title falls back to a generic label while loading or when there is no company.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (detail?.Basics.Name ?? "Vállalkozás") + " – TalbeZa")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "od-page");
        builder.OpenComponent<CompanySwitcher>(5);
        builder.AddComponentParameter(6, "Bar", true);
        builder.CloseComponent();

        builder.OpenComponent<Alert>(7);
        builder.AddComponentParameter(8, "Message", error);
        builder.CloseComponent();

        if (!loaded)
        {
            builder.AddMarkupContent(9, "<div class=\"auth-wait\"><span class=\"od-spinner\"></span> Betöltés…</div>");
        }
        else if (detail is null && Id is not null)
        {
            builder.AddMarkupContent(10, "<div class=\"od-card od-empty\"><strong>A vállalkozás nem található</strong>\n            <span>Lehet, hogy törölték, vagy nincs hozzáférésed.</span></div>");
        }
        else if (detail is null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "od-card od-empty");
            builder.AddMarkupContent(13, "<strong>Még nincs vállalkozásod</strong>\n            <span>Vedd fel az elsőt a nevével és az adószámával.</span>");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "fs-primary fs-inline");
            // Setting creating makes the dialog render at the end of this render tree.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creating = true));
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "plus");
            builder.AddComponentParameter(19, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(20, " Új vállalkozás");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderHead(builder, detail);
            RenderTabs(builder, detail);
        }

        builder.CloseElement();

        // The dialog sits outside the page div and can open in any of the states above, including
        // on top of a loaded company.
        if (creating)
        {
            builder.OpenComponent<NewCompanyDialog>(80);
            builder.AddComponentParameter(81, "OnClose", EventCallback.Factory.Create(this, CloseNew));
            builder.CloseComponent();
        }
    }

    private void RenderHead(RenderTreeBuilder builder, CompanyDetail company)
    {
        // CanManageAccess wins over CanEdit. For example, CanEdit true with CanManageAccess false
        // gives Editor, and both false gives Viewer.
        var permission = company.CanManageAccess ? CompanyPermission.Owner
            : company.CanEdit ? CompanyPermission.Editor : CompanyPermission.Viewer;

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "od-page-head");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "od-eyebrow");
        builder.AddContent(25, company.Basics.IsSoleTrader ? "Egyéni vállalkozó" : "Társas vállalkozás");
        builder.CloseElement();
        builder.OpenElement(26, "h1");
        builder.AddAttribute(27, "class", "od-title");
        builder.AddContent(28, company.Basics.Name);
        builder.AddContent(29, " ");
        builder.OpenComponent<StatusBadge>(30);
        builder.AddComponentParameter(31, "Status", company.Basics.Status);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "od-muted");
        builder.AddContent(34, "Adószám: " + company.Basics.TaxNumber);
        builder.AddContent(35, " · " + CompanyTexts.Permission(permission));
        builder.AddContent(36, " · Üzleti év vége: " + CompanyRules.FiscalYearEnd(company.Basics.FiscalYearEndMonth, company.Basics.FiscalYearEndDay));
        builder.CloseElement();
        builder.CloseElement();

        // Each missing item links to the tab whose route segment it names.
        var missing = CompanyRules.MissingData(company);
        if (missing.Count > 0)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "od-alert info");
            builder.AddAttribute(39, "role", "status");
            builder.AddContent(40, "Hiányzó adatok: ");
            for (var i = 0; i < missing.Count; i++)
            {
                // Adds a separator before every item except the first. For example, three items
                // render as "a, b, c".
                builder.AddContent(41, i > 0 ? ", " : "");
                builder.OpenElement(42, "a");
                builder.AddAttribute(43, "href", TabHref(company.Id, missing[i].Tab));
                builder.AddContent(44, missing[i].Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    private void RenderTabs(RenderTreeBuilder builder, CompanyDetail company)
    {
        builder.OpenElement(45, "nav");
        builder.AddAttribute(46, "class", "od-tabs");
        builder.AddAttribute(47, "aria-label", "Vállalkozás adatai");
        foreach (var (title, route) in Tabs)
        {
            var active = route == CurrentTab;
            builder.OpenElement(48, "a");
            // An inactive tab keeps a trailing space in its class, which has no effect on the
            // class list.
            builder.AddAttribute(49, "class", "od-tab " + (active ? "active" : ""));
            builder.AddAttribute(50, "href", TabHref(company.Id, route));
            // A null value leaves the aria-current attribute out entirely.
            builder.AddAttribute(51, "aria-current", active ? "page" : null);
            builder.AddContent(52, title);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The tabs read the company from the cascade and raise Changed after a save.
        builder.OpenComponent<CascadingValue<CompanyDetail>>(53);
        builder.AddComponentParameter(54, "Value", company);
        builder.AddComponentParameter(55, "ChildContent", (RenderFragment)(tab =>
        {
            // One callback is shared by every tab, so a save on any tab goes through
            // OnChangedAsync.
            var changed = EventCallback.Factory.Create(this, OnChangedAsync);
            switch (CurrentTab)
            {
                case "cimek":
                    tab.OpenComponent<AddressesTab>(56);
                    tab.AddComponentParameter(57, "Changed", changed);
                    tab.CloseComponent();
                    break;
                case "tevekenysegek":
                    tab.OpenComponent<ActivitiesTab>(58);
                    tab.AddComponentParameter(59, "Changed", changed);
                    tab.CloseComponent();
                    break;
                case "bankszamlak":
                    tab.OpenComponent<BankAccountsTab>(60);
                    tab.AddComponentParameter(61, "Changed", changed);
                    tab.CloseComponent();
                    break;
                case "hozzaferes":
                    tab.OpenComponent<AccessTab>(62);
                    tab.AddComponentParameter(63, "Changed", changed);
                    tab.CloseComponent();
                    break;
                // Covers both the empty route and any unknown one, because CurrentTab maps unknown
                // segments to "". The default view shows both the basics and the contact sections.
                default:
                    tab.OpenComponent<BasicsTab>(64);
                    tab.AddComponentParameter(65, "Changed", changed);
                    tab.CloseComponent();
                    tab.OpenComponent<ContactTab>(66);
                    tab.AddComponentParameter(67, "Changed", changed);
                    tab.CloseComponent();
                    break;
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Without this, OnContextChanged would keep running on a page that has been removed, for as
    /// long as Context raises the event.
    /// </summary>
    public void Dispose() => Context.Changed -= OnContextChanged;
}
