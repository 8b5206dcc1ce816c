/*
 * Shows a company's members and, when the cascaded detail allows managing access, lets the user
 * grant access by e-mail, change each member's permission level or remove a member. Every change
 * goes through RunAsync, which sets the busy flag, clears and then fills the error shown in the
 * top alert, and invokes Changed afterwards whether the call succeeded or not. A level change
 * reuses the grant call with the member's e-mail, so granting also updates an existing level.
 * Rendering reads only Detail plus the form fields, so new member data appears once the parent
 * supplies a new Detail.
 */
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
    /// <summary>
    /// Bound to the e-mail input on every keystroke; while it is empty the submit button stays
    /// disabled.
    /// </summary>
    private string email = "";
    /// <summary>
    /// Preselects Viewer in the grant form's select, and is kept after a successful grant.
    /// </summary>
    private CompanyPermission permission = CompanyPermission.Viewer;
    /// <summary>
    /// Shown in the top alert; RunAsync resets it to null when an action starts and sets it from
    /// the caught exception.
    /// </summary>
    private string? error;
    /// <summary>
    /// Success text for the grant form's alert; only GrantAsync sets or clears it.
    /// </summary>
    private string? saved;
    /// <summary>
    /// True while RunAsync awaits an action; only the submit button reads it.
    /// </summary>
    private bool busy;

    [CascadingParameter]
    public CompanyDetail Detail { get; set; } = null!;

    /// <summary>
    /// Invoked once after every action routed through RunAsync, on success and on failure alike.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    [Inject]
    private ICompanyService Companies { get; set; } = null!;

    /// <summary>
    /// The section holds the header, the error alert and the member list, and adds the grant form
    /// only when CanManageAccess is true.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");
        RenderHeader(builder);
        builder.AddMarkupContent(2, "\n\n    ");
        builder.OpenComponent<Alert>(3);
        builder.AddComponentParameter(4, "Message", error);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n    ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "od-list");
        // Each member gets one row; an empty member list leaves the list div empty.
        foreach (CompanyMemberDto member in Detail.Members)
        {
            RenderMember(builder, member);
        }
        builder.CloseElement();
        if (Detail.CanManageAccess)
        {
            RenderGrantForm(builder);
        }
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "prof-section-head");
        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, "<h2 class=\"od-section-title\">Hozzáférés</h2>\n            ");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "od-section-sub");
        builder.AddAttribute(6, "style", "margin: 0");
        builder.AddMarkupContent(7, "\n                Tulajdonos: mindent kezel, hozzáférést is ad. Szerkesztő: módosíthatja az adatokat. Megtekintő: csak olvashat.\n");
        // The office note is rendered only when OfficeName is not null.
        if (Detail.OfficeName is { } officeName)
        {
            builder.OpenElement(8, "span");
            builder.AddContent(9, "Az iroda (");
            builder.AddContent(10, officeName);
            builder.AddMarkupContent(11, ") vezetője az irodán keresztül is hozzáfér.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMember(RenderTreeBuilder builder, CompanyMemberDto member)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "co-item");
        // Keying rows by UserId lets the diff match rows to users when the list changes; keys must
        // be unique within the list.
        builder.SetKey(member.UserId);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "od-avatar");
        builder.AddAttribute(4, "style", "width: 40px; height: 40px");
        builder.AddContent(5, AccountRules.Initials(member.FullName));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n                ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "od-row-text");
        builder.OpenElement(9, "strong");
        builder.AddContent(10, member.FullName);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n                    ");
        builder.OpenElement(12, "span");
        builder.AddContent(13, member.Email);
        // The suffix is added only for members whose access comes from an office assignment.
        builder.AddContent(14, member.Source == CompanyAccessSource.OfficeAssignment ? " · az iroda osztotta ki" : "");
        builder.CloseElement();
        builder.CloseElement();
        // Managers get a level selector and a remove button per member; everyone else sees the
        // level as a read-only badge.
        if (Detail.CanManageAccess)
        {
            builder.OpenElement(15, "select");
            builder.AddAttribute(16, "class", "fs-select compact");
            builder.AddAttribute(17, "style", "width: auto");
            builder.AddAttribute(18, "aria-label", "Jogosultság");
            // The enum renders as its name, which matches the option values from
            // RenderPermissionOptions and is what ChangeAsync parses back.
            builder.AddAttribute(19, "value", member.Permission);
            // The raw option string is passed on unparsed; ChangeAsync decides whether it is a
            // real change.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeAsync(member, e.Value?.ToString())));
            RenderPermissionOptions(builder);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                    ");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "od-icon-btn danger");
            builder.AddAttribute(24, "title", "Hozzáférés elvétele");
            builder.AddAttribute(25, "aria-label", "Hozzáférés elvétele");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(member)));
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "trash");
            builder.AddComponentParameter(29, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "od-badge neutral");
            builder.AddContent(32, CompanyTexts.Permission(member.Permission));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderGrantForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "fs-form");
        builder.AddAttribute(2, "style", "margin-top: 1.25rem");
        builder.AddAttribute(3, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GrantAsync));
        builder.AddMarkupContent(4, "<h3 class=\"od-section-title\" style=\"font-size: 1rem\">Hozzáférés adása</h3>\n            ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "fs-row");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fs-field");
        builder.AddAttribute(9, "style", "flex: 2 1 16rem");
        builder.AddMarkupContent(10, "<label for=\"grant-email\">E-mail cím (meglévő TalbeZa fiók)</label>\n                    ");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "grant-email");
        builder.AddAttribute(13, "class", "fs-input");
        builder.AddAttribute(14, "type", "email");
        builder.AddAttribute(15, "maxlength", AccountRules.EmailMaxLength);
        builder.AddAttribute(16, "value", BindConverter.FormatValue(email, culture: null));
        // The bound value updates on each keystroke, so the button is enabled as soon as an address is typed.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value => email = value, email, culture: null));
        // Declares that the input event updates the value attribute, so the diff does not
        // overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n                ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "fs-field");
        builder.AddAttribute(21, "style", "flex: 1 1 10rem");
        builder.AddMarkupContent(22, "<label for=\"grant-perm\">Jogosultság</label>\n                    ");
        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "id", "grant-perm");
        builder.AddAttribute(25, "class", "fs-select");
        builder.AddAttribute(26, "value", BindConverter.FormatValue(permission, culture: null));
        // The binder converts the chosen option's enum name back into a CompanyPermission before
        // storing it.
        builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder<CompanyPermission>(this, value => permission = value, permission, culture: null));
        builder.SetUpdatesAttributeName("value");
        RenderPermissionOptions(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n            ");
        builder.OpenComponent<Alert>(29);
        builder.AddComponentParameter(30, "Kind", "ok");
        builder.AddComponentParameter(31, "Message", saved);
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\n            ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "fs-actions");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "fs-primary");
        builder.AddAttribute(37, "type", "submit");
        // After a successful grant the e-mail is reset to empty, so the button turns disabled
        // again until a new address is typed.
        builder.AddAttribute(38, "disabled", busy || email.Length == 0);
        builder.AddMarkupContent(39, "Hozzáférés adása");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one option per enum value, in declaration order, with the enum name as value and the
    /// localized label as text; both the grant select and each member's select use it.
    /// </summary>
    private static void RenderPermissionOptions(RenderTreeBuilder builder)
    {
        foreach (CompanyPermission level in Enum.GetValues<CompanyPermission>())
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", level);
            builder.AddContent(2, CompanyTexts.Permission(level));
            builder.CloseElement();
        }
    }

    private async Task GrantAsync()
    {
        // Cleared before the call, so an earlier success message does not stay visible next to a
        // new error.
        saved = null;
        await RunAsync(async () =>
            {
                await Companies.GrantAccessAsync(Detail.Id,new GrantAccessInput(email, permission));
                // These two lines run only if the grant call did not throw, so on failure the
                // typed address stays in the field for another try.
                saved = "Hozzáférés megadva: " + email;
                email = "";
            }
        );
    }

    private Task ChangeAsync(CompanyMemberDto member, string? value)
    {
        // An unparsable value or the member's current level returns without calling the service,
        // so no error is reset and Changed is not raised.
        if (!Enum.TryParse(value, out CompanyPermission level) || level == member.Permission)
        {
            return Task.CompletedTask;
        }
        // The member is addressed by e-mail here, the same way a new grant is, with the newly
        // chosen level.
        return RunAsync(() => Companies.GrantAccessAsync(Detail.Id, new GrantAccessInput(member.Email, level)));
    }

    private Task RemoveAsync(CompanyMemberDto member)
    {
        // Removal targets the member by UserId rather than by e-mail.
        return RunAsync(() => Companies.RemoveAccessAsync(Detail.Id, member.UserId));
    }

    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Any exception from the action is turned into a user-facing message instead of
            // propagating to the renderer.
            error = Errors.Message(ex);
        }
        finally
        {
            busy = false;
        }
        // Runs after busy is already false, so the parent's reaction sees the component idle; an
        // exception from Changed itself is not caught here.
        await Changed.InvokeAsync();
    }
}
