using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Components.Company;

[Authorize]
public class AccessTab : ComponentBase
{
    private string email = "";
    private CompanyPermission permission = CompanyPermission.Viewer;
    private string? error;
    private string? saved;
    private bool busy;

    /// <summary>
    /// Must be cascaded by an ancestor. Without it, rendering fails on the first access.
    /// </summary>
    [CascadingParameter]
    public CompanyDetail Detail { get; set; } = null!;

    [Parameter]
    public EventCallback Changed { get; set; }

    [Inject]
    private ICompanyService Companies { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "od-card");
        RenderHeader(__builder);
        __builder.AddMarkupContent(2, "\n\n    ");
        __builder.OpenComponent<Alert>(3);
        __builder.AddComponentParameter(4, "Message", error);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n    ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "od-list");
        foreach (CompanyMemberDto member in Detail.Members)
        {
            RenderMember(__builder, member);
        }
        __builder.CloseElement();
        // Both the grant form and the per-row controls depend on CanManageAccess. Without it, rows
        // show a read-only badge instead.
        if (Detail.CanManageAccess)
        {
            RenderGrantForm(__builder);
        }
        __builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "prof-section-head");
        __builder.OpenElement(2, "div");
        __builder.AddMarkupContent(3, "<h2 class=\"od-section-title\">Hozzáférés</h2>\n            ");
        __builder.OpenElement(4, "p");
        __builder.AddAttribute(5, "class", "od-section-sub");
        __builder.AddAttribute(6, "style", "margin: 0");
        __builder.AddMarkupContent(7, "\n                Tulajdonos: mindent kezel, hozzáférést is ad. Szerkesztő: módosíthatja az adatokat. Megtekintő: csak olvashat.\n");
        // The note appears only when the company has an office name. Members who came through an
        // office assignment are labelled in their row.
        if (Detail.OfficeName is { } officeName)
        {
            __builder.OpenElement(8, "span");
            __builder.AddContent(9, "Az iroda (");
            __builder.AddContent(10, officeName);
            __builder.AddMarkupContent(11, ") vezetője az irodán keresztül is hozzáfér.");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private void RenderMember(RenderTreeBuilder __builder, CompanyMemberDto member)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "co-item");
        // Rows are keyed by UserId so the diff keeps each row's select and button tied to its
        // member when entries are removed or reordered. Two members with the same UserId would
        // make rendering throw.
        __builder.SetKey(member.UserId);
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "od-avatar");
        __builder.AddAttribute(4, "style", "width: 40px; height: 40px");
        __builder.AddContent(5, AccountRules.Initials(member.FullName));
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n                ");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "od-row-text");
        __builder.OpenElement(9, "strong");
        __builder.AddContent(10, member.FullName);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n                    ");
        __builder.OpenElement(12, "span");
        __builder.AddContent(13, member.Email);
        __builder.AddContent(14, member.Source == CompanyAccessSource.OfficeAssignment ? " · az iroda osztotta ki" : "");
        __builder.CloseElement();
        __builder.CloseElement();
        if (Detail.CanManageAccess)
        {
            __builder.OpenElement(15, "select");
            __builder.AddAttribute(16, "class", "fs-select compact");
            __builder.AddAttribute(17, "style", "width: auto");
            __builder.AddAttribute(18, "aria-label", "Jogosultság");
            // The enum renders as its name, matching the option values. ChangeAsync parses that
            // name back.
            __builder.AddAttribute(19, "value", member.Permission);
            __builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeAsync(member, e.Value?.ToString())));
            RenderPermissionOptions(__builder);
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n                    ");
            __builder.OpenElement(22, "button");
            __builder.AddAttribute(23, "class", "od-icon-btn danger");
            __builder.AddAttribute(24, "title", "Hozzáférés elvétele");
            __builder.AddAttribute(25, "aria-label", "Hozzáférés elvétele");
            __builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(member)));
            __builder.OpenComponent<Icon>(27);
            __builder.AddComponentParameter(28, "Name", "trash");
            __builder.AddComponentParameter(29, "Size", 18);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "od-badge neutral");
            __builder.AddContent(32, CompanyTexts.Permission(member.Permission));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    private void RenderGrantForm(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "form");
        __builder.AddAttribute(1, "class", "fs-form");
        __builder.AddAttribute(2, "style", "margin-top: 1.25rem");
        __builder.AddAttribute(3, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GrantAsync));
        __builder.AddMarkupContent(4, "<h3 class=\"od-section-title\" style=\"font-size: 1rem\">Hozzáférés adása</h3>\n            ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "fs-row");

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "fs-field");
        __builder.AddAttribute(9, "style", "flex: 2 1 16rem");
        __builder.AddMarkupContent(10, "<label for=\"grant-email\">E-mail cím (meglévő TalbeZa fiók)</label>\n                    ");
        __builder.OpenElement(11, "input");
        __builder.AddAttribute(12, "id", "grant-email");
        __builder.AddAttribute(13, "class", "fs-input");
        __builder.AddAttribute(14, "type", "email");
        // 254 characters is the usual upper bound for an e-mail address.
        __builder.AddAttribute(15, "maxlength", "254");
        __builder.AddAttribute(16, "value", BindConverter.FormatValue(email, culture: null));
        // The bound value updates on each keystroke, so the button is enabled as soon as an address is typed.
        __builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, __value => email = __value, email, culture: null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n                ");

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "fs-field");
        __builder.AddAttribute(21, "style", "flex: 1 1 10rem");
        __builder.AddMarkupContent(22, "<label for=\"grant-perm\">Jogosultság</label>\n                    ");
        __builder.OpenElement(23, "select");
        __builder.AddAttribute(24, "id", "grant-perm");
        __builder.AddAttribute(25, "class", "fs-select");
        __builder.AddAttribute(26, "value", BindConverter.FormatValue(permission, culture: null));
        __builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder<CompanyPermission>(this, __value => permission = __value, permission, culture: null));
        __builder.SetUpdatesAttributeName("value");
        RenderPermissionOptions(__builder);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(28, "\n            ");
        __builder.OpenComponent<Alert>(29);
        __builder.AddComponentParameter(30, "Kind", "ok");
        __builder.AddComponentParameter(31, "Message", saved);
        __builder.CloseComponent();
        __builder.AddMarkupContent(32, "\n            ");
        __builder.OpenElement(33, "div");
        __builder.AddAttribute(34, "class", "fs-actions");
        __builder.OpenElement(35, "button");
        __builder.AddAttribute(36, "class", "fs-primary");
        __builder.AddAttribute(37, "type", "submit");
        // Blocks a second submit while a call is in flight, and blocks submitting an empty
        // address.
        __builder.AddAttribute(38, "disabled", busy || email.Length == 0);
        __builder.AddMarkupContent(39, "Hozzáférés adása");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private static void RenderPermissionOptions(RenderTreeBuilder __builder)
    {
        // Both selects list every level in the enum's declared value order, so adding a level adds
        // an option everywhere.
        foreach (CompanyPermission level in Enum.GetValues<CompanyPermission>())
        {
            __builder.OpenElement(0, "option");
            __builder.AddAttribute(1, "value", level);
            __builder.AddContent(2, CompanyTexts.Permission(level));
            __builder.CloseElement();
        }
    }

    private async Task GrantAsync()
    {
        // Cleared first, so an earlier success message does not stay next to a new failure.
        saved = null;
        await RunAsync(async () =>
            {
                await Companies.GrantAccessAsync(Detail.Id,new GrantAccessInput(email, permission));
                // These lines run only if the grant did not throw. The message is built before the
                // field is cleared, and a failed grant leaves the address in place for correction.
                saved = "Hozzáférés megadva: " + email;
                email = "";
            }
        );
    }

    private Task ChangeAsync(CompanyMemberDto member, string? value)
    {
        // An unparseable value or an unchanged level makes no service call, and Changed is not
        // raised. Enum.TryParse also accepts numeric strings.
        if (!Enum.TryParse(value, out CompanyPermission level) || level == member.Permission)
        {
            return Task.CompletedTask;
        }
        // A level change is sent as a grant for the member's e-mail with the new level.
        return RunAsync(() => Companies.GrantAccessAsync(Detail.Id, new GrantAccessInput(member.Email, level)));
    }

    private Task RemoveAsync(CompanyMemberDto member)
    {
        return RunAsync(() => Companies.RemoveAccessAsync(Detail.Id, member.UserId));
    }

    /// <summary>
    /// Any exception from the action is turned into the error banner, so nothing escapes to the
    /// event handler. Because the handler awaits, Blazor renders once while busy is true, which
    /// disables the grant button for the duration of the call.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (Exception catched)
        {
            error = Errors.Message(catched);
        }
        finally
        {
            busy = false;
        }
        // Changed is raised after every completed action, successful or failed, so the owner can
        // reload Detail either way.
        await Changed.InvokeAsync();
    }
}
