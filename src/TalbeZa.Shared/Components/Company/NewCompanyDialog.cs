/*
 * Shows a modal form that creates a company from a name, a tax number and a sole-trader flag. The
 * inputs update their fields on every keystroke, and the tax number is reformatted as it is typed.
 * Submitting runs CreateAsync, which validates the input, creates the company, refreshes and
 * selects it in the shared CompanyContext, closes the dialog through OnClose and navigates to the
 * relative "vallalkozas" path. The backdrop and the cancel button both close through CloseAsync,
 * which does nothing while a create is running.
 */
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalbeZa.Shared.Components.Company;

[Authorize]
public class NewCompanyDialog : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private CompanyContext Context { get; set; } = default!;
    [Inject] private ICompanyService Companies { get; set; } = default!;

    /// <summary>
    /// Raised to ask the parent to remove the dialog; the component has no visibility flag of its
    /// own.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Initialized to empty strings so the validators and the input values always have a string to
    /// work with.
    /// </summary>
    private string name = "";
    private string tax = "";
    private bool soleTrader;
    private string? error;
    private bool busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "od-dialog-backdrop");
        // Clicking outside the dialog closes it, subject to the busy guard in CloseAsync.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "od-dialog");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "new-co-title");
        builder.AddMarkupContent(9, "<h2 id=\"new-co-title\">Új vállalkozás</h2>\n    ");

        builder.OpenElement(10, "form");
        builder.AddAttribute(11, "class", "fs-form");
        builder.AddAttribute(12, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "fs-field");
        builder.AddMarkupContent(15, "<label for=\"new-co-name\">Név</label>\n            ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "id", "new-co-name");
        builder.AddAttribute(18, "class", "fs-input");
        // This is the same limit ValidateName enforces, so the browser stops input before the
        // validator would reject it.
        builder.AddAttribute(19, "maxlength", CompanyRules.NameMaxLength);
        builder.AddAttribute(20, "value", BindConverter.FormatValue(name));
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => name = value!, name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "fs-field");
        builder.AddMarkupContent(25, "<label for=\"new-co-tax\">Adószám</label>\n            ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", "new-co-tax");
        builder.AddAttribute(28, "class", "fs-input");
        builder.AddAttribute(29, "inputmode", "numeric");
        builder.AddAttribute(30, "placeholder", "12345678-1-23");
        // 13 allows 11 digits plus the two hyphens FormatTaxNumber inserts.
        builder.AddAttribute(31, "maxlength", "13");
        // The value is the stored, already formatted string.
        builder.AddAttribute(32, "value", tax);
        // Each keystroke replaces tax with its formatted form, so typing 123456789 shows
        // 12345678-9; digits past the eleventh are dropped, so a longer paste keeps only its first
        // 11 digits.
        builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => tax = CompanyRules.FormatTaxNumber(e.Value?.ToString())));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n        ");

        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "fs-check");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "type", "checkbox");
        builder.AddAttribute(39, "checked", BindConverter.FormatValue(soleTrader));
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => soleTrader = value, soleTrader));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(41, " Egyéni vállalkozó");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");

        builder.OpenComponent<Alert>(43);
        builder.AddComponentParameter(44, "Message", error);
        builder.CloseComponent();
        builder.AddMarkupContent(45, "\n        ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "od-dialog-actions");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "fs-secondary");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddMarkupContent(52, "Mégse");
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n            ");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "submit");
        builder.AddAttribute(56, "class", "fs-primary");
        builder.AddAttribute(57, "disabled", busy);
        builder.AddMarkupContent(58, "Létrehozás");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Close requests are ignored while busy, so the dialog stays open until CreateAsync finishes.
    /// </summary>
    private Task CloseAsync() => busy ? Task.CompletedTask : OnClose.InvokeAsync();

    private async Task CreateAsync()
    {
        // Name errors come first and the tax number is checked only for a valid name, so one
        // message is shown at a time.
        error = CompanyRules.ValidateName(name) ?? CompanyRules.ValidateTaxNumber(tax);
        if (error is not null)
            return;
        busy = true;
        try
        {
            // The service returns the new company's id, which is selected only after the context's
            // list has been refreshed.
            var id = await Companies.CreateAsync(new NewCompanyInput(name, tax, soleTrader));
            await Context.RefreshAsync();
            await Context.SelectAsync(id);
            // busy is cleared before OnClose is raised; the finally block clears it again on the
            // failure paths.
            busy = false;
            await OnClose.InvokeAsync();
            // Reached only if every earlier step succeeded; an exception in any step skips the
            // rest and shows its message in the alert.
            Navigation.NavigateTo("vallalkozas");
        }
        catch (Exception ex) { error = Errors.Message(ex); }
        finally { busy = false; }
    }
}
