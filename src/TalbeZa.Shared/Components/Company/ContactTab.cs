/*
 * Shows an editable contact card for the company supplied as a cascading parameter and saves its
 * email, phone and website through the company service. OnParametersSet copies the stored contact
 * values into local fields once per CompanyDetail instance, and the inputs edit those fields.
 * Submitting the form runs SaveAsync, which validates, saves and then raises Changed for the
 * parent. The error, saved and busy fields drive the two alerts and the save button on the next
 * render.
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
public class ContactTab : ComponentBase
{
    [Inject] private ICompanyService Companies { get; set; } = default!;
    /// <summary>
    /// Supplies both the contact values and CanEdit; a different instance reloads the form fields
    /// (see OnParametersSet).
    /// </summary>
    [CascadingParameter] public CompanyDetail Detail { get; set; } = default!;
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Local edit buffers, seeded from Detail.Contact and sent to the service as typed.
    /// </summary>
    private string? email;
    private string? website;
    private string? phone;
    /// <summary>
    /// error and saved feed the two Alert components; SaveAsync clears saved at the start of each
    /// attempt so an earlier success message does not stay beside a new validation error.
    /// </summary>
    private string? error;
    private string? saved;
    /// <summary>
    /// True while the save call runs; it disables the submit button so a second submit cannot start
    /// meanwhile.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The CompanyDetail instance the buffers were last loaded from.
    /// </summary>
    private CompanyDetail? shown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");
        builder.AddMarkupContent(2, "<h2 class=\"od-section-title\">Kapcsolat</h2>\n    ");
        builder.AddMarkupContent(3, "<p class=\"od-section-sub\">A telefonszámot titkosítva tároljuk (egyéni vállalkozónál személyes adat lehet).</p>\n\n    ");

        builder.OpenElement(4, "form");
        builder.AddAttribute(5, "class", "fs-form");
        builder.AddAttribute(6, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(7, "fieldset");
        // A disabled fieldset disables every input inside it, so users who cannot edit still see
        // the values but cannot change them.
        builder.AddAttribute(8, "disabled", !Detail.CanEdit);
        builder.AddAttribute(9, "style", "border: 0; padding: 0; margin: 0; min-width: 0");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "fs-grid");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "fs-field");
        builder.AddMarkupContent(14, "<label for=\"co-email\">E-mail cím</label>\n                    ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "id", "co-email");
        builder.AddAttribute(17, "class", "fs-input");
        builder.AddAttribute(18, "type", "email");
        builder.AddAttribute(19, "maxlength", "200");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(email));
        // An onchange binder updates the field when the input commits its value, not on every
        // keystroke.
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => email = value, email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n                ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "fs-field");
        builder.AddMarkupContent(25, "<label for=\"co-phone\">Telefonszám</label>\n                    ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", "co-phone");
        builder.AddAttribute(28, "class", "fs-input");
        builder.AddAttribute(29, "type", "tel");
        builder.AddAttribute(30, "maxlength", "40");
        builder.AddAttribute(31, "placeholder", "+36 30 123 4567");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(phone));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => phone = value, phone));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "fs-field wide");
        builder.AddMarkupContent(37, "<label for=\"co-web\">Honlap</label>\n                    ");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "id", "co-web");
        builder.AddAttribute(40, "class", "fs-input");
        builder.AddAttribute(41, "maxlength", "200");
        builder.AddAttribute(42, "placeholder", "https://");
        builder.AddAttribute(43, "value", BindConverter.FormatValue(website));
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => website = value, website));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n        ");

        builder.OpenComponent<Alert>(46);
        builder.AddComponentParameter(47, "Message", error);
        builder.CloseComponent();
        builder.AddMarkupContent(48, "\n        ");
        builder.OpenComponent<Alert>(49);
        builder.AddComponentParameter(50, "Kind", "ok");
        builder.AddComponentParameter(51, "Message", saved);
        builder.CloseComponent();

        // The save button is rendered only for editors.
        if (Detail.CanEdit)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "fs-actions");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "fs-primary");
            builder.AddAttribute(56, "type", "submit");
            builder.AddAttribute(57, "disabled", busy);
            builder.AddMarkupContent(58, "Mentés");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Compared by reference: re-renders that pass the same Detail keep the user's unsaved
        // edits, while a new instance replaces them with its stored contact values.
        if (ReferenceEquals(shown, Detail))
            return;
        shown = Detail;
        email = Detail.Contact.Email;
        website = Detail.Contact.Website;
        phone = Detail.Contact.Phone;
    }

    private async Task SaveAsync()
    {
        // Only the email is checked, and a blank email passes, so clearing the field is allowed;
        // phone and website are not validated here.
        error = CompanyRules.ValidateOptionalEmail(email);
        saved = null;
        if (error is not null)
            return;
        busy = true;
        try
        {
            // An exception from the save or from the parent's Changed handler becomes a display
            // message through Errors.Message, and finally resets busy on both paths.
            await Companies.SaveContactAsync(Detail.Id, new CompanyContactInput(email, website, phone));
            saved = "Mentve.";
            await Changed.InvokeAsync();
        }
        catch (Exception ex) { error = Errors.Message(ex); }
        finally { busy = false; }
    }
}
