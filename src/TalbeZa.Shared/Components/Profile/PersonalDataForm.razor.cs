/*
 * Two independent forms on one profile card let the user edit the full name and request an email
 * change. Both drafts are seeded from the Profile parameter, and the NameChanged and EmailChanged
 * flags compare the normalized drafts with it to enable the save buttons. The name save calls
 * UpdateNameAsync and raises Changed with "nev". The email save calls RequestEmailChangeAsync with
 * the current password, shows an info notice and resets the draft to the old address. Both saves
 * go through RunAsync, which shares a single busy flag, so while either form saves, the buttons of
 * both are disabled.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Components.Profile;

[Authorize]
public class PersonalDataForm : ComponentBase
{
    [Inject] private IAccountService Accounts { get; set; } = default!;

    /// <summary>The server's record of the account, used as the baseline for "changed?".</summary>
    [Parameter, EditorRequired] public ProfileDto Profile { get; set; } = default!;

    /// <summary>Invoked after a successful save, with what changed ("nev" or "email").</summary>
    [Parameter] public EventCallback<string> Changed { get; set; }

    private string fullName = "";
    private string email = "";
    /// <summary>
    /// The current password asked for by the email change. It is cleared after a successful request
    /// and whenever a new Profile instance arrives.
    /// </summary>
    private string emailPassword = "";

    private string? nameError;
    private string? emailError;
    /// <summary>
    /// Info text shown after an email change request. While it is set, the hint under an unchanged
    /// email field is hidden.
    /// </summary>
    private string? emailNotice;
    private bool busy;

    /// <summary>
    /// Normalized drafts are compared with the stored values as they are, so a draft that differs
    /// from Profile only in what normalization removes counts as unchanged and keeps its save
    /// button disabled.
    /// </summary>
    private bool NameChanged => AccountRules.NormalizeFullName(fullName) != Profile.FullName;
    private bool EmailChanged => AccountRules.NormalizeEmail(email) != Profile.Email;

    /// <summary>
    /// The Profile instance the drafts were last seeded from; OnParametersSet compares it by
    /// reference.
    /// </summary>
    private ProfileDto? shown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "fs-form");
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveNameAsync));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fs-field");
        builder.AddMarkupContent(5, "<label for=\"prof-name\">Teljes név</label>");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "id", "prof-name");
        builder.AddAttribute(8, "class", "fs-input");
        builder.AddAttribute(9, "autocomplete", "name");
        builder.AddAttribute(10, "maxlength", AccountRules.FullNameMaxLength);
        // Together with the oninput binder and SetUpdatesAttributeName, this forms a two-way
        // binding that updates fullName on every keystroke. NameChanged and the button's disabled
        // state therefore follow typing without a blur.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(fullName));
        builder.AddAttribute(12, "oninput",
            EventCallback.Factory.CreateBinder(this, (string value) => fullName = value, fullName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(13, "<span class=\"fs-hint\">Ezen a néven szólítunk, és ez kerül a dokumentumokra.</span>");
        builder.CloseElement();

        builder.OpenComponent<Alert>(14);
        builder.AddComponentParameter(15, "Message", nameError);
        builder.CloseComponent();

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "fs-primary");
        builder.AddAttribute(18, "type", "submit");
        // Because busy is shared, this button is also disabled while an email request is running.
        builder.AddAttribute(19, "disabled", busy || !NameChanged);
        builder.AddMarkupContent(20, "Név mentése");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(21, "<hr class=\"od-divider\">");

        builder.OpenElement(22, "form");
        builder.AddAttribute(23, "class", "fs-form");
        builder.AddAttribute(24, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveEmailAsync));

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "fs-field");
        builder.AddMarkupContent(27, "<label for=\"prof-email\">E-mail cím</label>");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "id", "prof-email");
        builder.AddAttribute(30, "class", "fs-input");
        builder.AddAttribute(31, "type", "email");
        builder.AddAttribute(32, "autocomplete", "email");
        builder.AddAttribute(33, "maxlength", AccountRules.EmailMaxLength);
        builder.AddAttribute(34, "value", BindConverter.FormatValue(email));
        builder.AddAttribute(35, "oninput",
            EventCallback.Factory.CreateBinder(this, (string value) => email = value, email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The password field appears only while the draft address differs from the stored one.
        // Resetting email after a request hides it again.
        if (EmailChanged)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "fs-field");
            builder.AddMarkupContent(38, "<label for=\"prof-email-pw\">Jelenlegi jelszó</label>");
            builder.OpenComponent<PasswordInput>(39);
            builder.AddComponentParameter(40, "Id", "prof-email-pw");
            builder.AddComponentParameter(41, "Value", emailPassword);
            builder.AddComponentParameter(42, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => emailPassword = value));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (emailNotice is null)
        {
            builder.AddMarkupContent(43, "<span class=\"fs-hint\">A módosításhoz a jelszavad kérjük, és megerősítő levelet küldünk az új címre.</span>");
        }

        builder.OpenComponent<Alert>(44);
        builder.AddComponentParameter(45, "Message", emailError);
        builder.CloseComponent();

        builder.OpenComponent<Alert>(46);
        builder.AddComponentParameter(47, "Kind", "info");
        builder.AddComponentParameter(48, "Message", emailNotice);
        builder.CloseComponent();

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "class", "fs-secondary");
        builder.AddAttribute(51, "type", "submit");
        // All three conditions must pass. Example: a changed address with an empty password keeps
        // the button disabled.
        builder.AddAttribute(52, "disabled", busy || !EmailChanged || emailPassword.Length == 0);
        builder.AddMarkupContent(53, "E-mail cím módosítása");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Only re-seed the fields when the profile actually changes. Re-assigning the same
        // instance the parent passes back after a save would otherwise throw away drafts.
        if (ReferenceEquals(shown, Profile)) return;
        shown = Profile;

        // Seeds the drafts from the new record and drops any typed password, so it is not carried
        // over to a different profile.
        fullName = Profile.FullName;
        email = Profile.Email;
        emailPassword = "";
    }

    private async Task SaveNameAsync()
    {
        // The name is validated and sent as typed, not through NormalizeFullName. Validation also
        // resets nameError to null before a passing save.
        nameError = AccountRules.ValidateFullName(fullName);
        if (nameError is not null) return;

        await RunAsync(async () =>
        {
            await Accounts.UpdateNameAsync(fullName);
            // Profile is not updated here. NameChanged keeps comparing against the old name until
            // the parent passes a new Profile instance.
            await Changed.InvokeAsync("nev");
        }, e => nameError = e);
    }

    private async Task SaveEmailAsync()
    {
        emailError = AccountRules.ValidateEmail(email);
        if (emailError is not null) return;

        // Clears the previous request's notice before a new one. emailError was already reset by
        // the validation above.
        emailNotice = null;
        await RunAsync(async () =>
        {
            // The normalized address is both sent and quoted in the notice, so the user sees
            // exactly what was requested.
            var requested = AccountRules.NormalizeEmail(email);
            await Accounts.RequestEmailChangeAsync(requested, emailPassword);

            // The change is not applied yet: it only lands once the mailbox is confirmed.
            emailNotice = "Megerősítő levelet küldtünk a(z) " + requested + " címre. " +
                          "A cím a levélben lévő linkre kattintva változik meg.";
            // Resetting the draft to the stored address makes EmailChanged false. That hides the
            // password field and disables the button until the user types a new address.
            email = Profile.Email;
            emailPassword = "";
        }, e => emailError = e);
    }

    /// <summary>
    /// Shared runner for both saves. onError routes the message to the Alert of the form that
    /// started the call, and busy is lowered in every outcome.
    /// </summary>
    private async Task RunAsync(Func<Task> action, Action<string> onError)
    {
        busy = true;
        try
        {
            await action();
        }
        catch (Exception e)
        {
            onError(Errors.Message(e));
        }
        finally
        {
            busy = false;
        }
    }
}
