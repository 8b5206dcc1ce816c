/*
 * A signed-in user changes their password with this form: three PasswordInput fields hold the
 * current password, the new one and its repeat, and an Alert shows the form's one error message.
 * Submitting runs SaveAsync, which checks the new password locally, then calls
 * IAccountService.ChangePasswordAsync and on success clears the fields and raises Changed. A busy
 * flag disables the buttons while the call is in flight. When the parent supplies OnCancel, a
 * cancel button is drawn next to submit.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Components.Profile;

[Authorize]
public class PasswordForm : ComponentBase
{
    [Inject] private IAccountService Accounts { get; set; } = default!;

    /// <summary>
    /// Invoked after a successful change. The typed passwords are cleared before it is invoked.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>Invoked when the user gives up on changing the password. When set, the form
    /// draws a cancel button beside the submit button; when unset, only the submit button.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Drafts of the three passwords, written back by each PasswordInput through its ValueChanged
    /// callback and passed back in as Value on the next render.
    /// </summary>
    private string current = "";
    private string newPassword = "";
    private string again = "";
    /// <summary>
    /// Holds either a local validation message or the text Errors.Message builds from a failed
    /// call. Every submit reassigns it, so a passing submit clears the previous message.
    /// </summary>
    private string? error;
    /// <summary>
    /// True only while ChangePasswordAsync and Changed run. It disables the submit and cancel
    /// buttons so a second submit cannot start during the call.
    /// </summary>
    private bool busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "fs-form");
        // The callback's receiver is this component, so Blazor re-renders it when SaveAsync first
        // yields and again when it finishes. That is what makes the busy state visible.
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fs-field");
        builder.AddMarkupContent(5, "<label for=\"pw-current\">Jelenlegi jelszó</label>");
        builder.OpenComponent<PasswordInput>(6);
        builder.AddComponentParameter(7, "Id", "pw-current");
        builder.AddComponentParameter(8, "Value", current);
        builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => current = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "fs-field");
        builder.AddMarkupContent(12, "<label for=\"pw-new\">Új jelszó</label>");
        builder.OpenComponent<PasswordInput>(13);
        builder.AddComponentParameter(14, "Id", "pw-new");
        builder.AddComponentParameter(15, "AutoComplete", "new-password");
        builder.AddComponentParameter(16, "Value", newPassword);
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => newPassword = value));
        builder.CloseComponent();
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "fs-hint");
        builder.AddMarkupContent(20, "Legalább ");
        builder.AddContent(21, 8);
        builder.AddMarkupContent(22, " karakter, kisbetűvel, nagybetűvel és számmal.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "fs-field");
        builder.AddMarkupContent(25, "<label for=\"pw-again\">Új jelszó még egyszer</label>");
        builder.OpenComponent<PasswordInput>(26);
        builder.AddComponentParameter(27, "Id", "pw-again");
        builder.AddComponentParameter(28, "AutoComplete", "new-password");
        builder.AddComponentParameter(29, "Value", again);
        builder.AddComponentParameter(30, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => again = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Alert>(31);
        builder.AddComponentParameter(32, "Message", error);
        builder.CloseComponent();

        // Only emptiness of the current and new password is checked here. A repeat that differs,
        // or a new password that breaks AccountRules, leaves the button enabled and is reported by
        // SaveAsync instead.
        var submitDisabled = busy || current.Length == 0 || newPassword.Length == 0;

        // The two branches use distinct sequence numbers (33–45 and 46–50), so the diff treats the
        // submit button in each layout as a different frame.
        if (OnCancel.HasDelegate)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "od-dialog-actions");

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "fs-secondary");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "disabled", busy);
            // Wraps the parent's OnCancel so a click invokes it directly. While busy the button is
            // disabled, so cancelling during a save is blocked.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddMarkupContent(40, "Mégse");
            builder.CloseElement();

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "fs-primary");
            builder.AddAttribute(43, "type", "submit");
            builder.AddAttribute(44, "disabled", submitDisabled);
            builder.AddMarkupContent(45, "Jelszó módosítása");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "fs-primary");
            builder.AddAttribute(48, "type", "submit");
            builder.AddAttribute(49, "disabled", submitDisabled);
            builder.AddMarkupContent(50, "Jelszó módosítása");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task SaveAsync()
    {
        // The rule check wins. The mismatch check runs only when ValidatePassword returns null, so
        // a new password that breaks the rules reports that message even if the repeat also
        // differs. The current password is never checked locally.
        error = AccountRules.ValidatePassword(newPassword)
                ?? (newPassword != again ? "A két új jelszó nem egyezik." : null);
        // Returns before busy is set, so a failed local check never reaches the service.
        if (error is not null) return;

        busy = true;
        try
        {
            await Accounts.ChangePasswordAsync(current, newPassword);
            // The fields are cleared only after the service call returns. On failure the typed
            // values stay in place for a retry.
            current = newPassword = again = "";
            // Changed is inside the try, so an exception from the parent's handler is also caught
            // below and shown as this form's error.
            await Changed.InvokeAsync();
        }
        catch (Exception e)
        {
            error = Errors.Message(e);
        }
        finally
        {
            // Runs on success and failure alike. The re-render after the handler completes then
            // enables the buttons again.
            busy = false;
        }
    }
}
