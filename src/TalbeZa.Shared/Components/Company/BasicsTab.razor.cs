/*
 * Shows and edits a company's base record, taken from a cascaded CompanyDetail. OnParametersSet
 * copies Detail.Basics into private fields, but only when a different aggregate instance arrives.
 * The inputs write back only to those fields. BuildRenderTree builds the card from small
 * RenderFragment helpers: Field puts a label around a control, and the other helpers produce the
 * inputs and selects. On submit, SaveAsync checks the name and then the tax number, sends every
 * field to ICompanyService.SaveBasicsAsync and raises Changed so the parent can re-read the
 * aggregate. A new Detail instance then reseeds the fields.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Components.Company;

/// <summary>
/// "Alapadatok" – the plain, editable base record of a client's company.
/// </summary>
[Authorize]
public class BasicsTab : ComponentBase
{
    /// <summary>
    /// The date inputs both format and parse with this yyyy-MM-dd pattern under the invariant
    /// culture, which is the value format an HTML date input uses, so the server culture cannot
    /// reorder the parts.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Rendering and OnParametersSet read Detail without null checks, so an ancestor must always
    /// cascade a value.
    /// </summary>
    [CascadingParameter]
    public CompanyDetail Detail { get; set; } = default!;

    /// <summary>Fires after a successful save so the page re-reads the aggregate.</summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    [Inject]
    private ICompanyService Companies { get; set; } = default!;

    /// <summary>
    /// These are working copies of Detail.Basics. Edits land here and reach the service only
    /// through SaveAsync, so the aggregate itself stays untouched until a save.
    /// </summary>
    private string name = "";
    private bool soleTrader;
    private CompanyStatus status;
    private string taxNumber = "";
    private string? euVat;
    private string? registration;
    private string? statistical;
    private DateOnly? businessStart;
    private DateOnly? businessEnd;
    private DateOnly? relationshipStart;
    private DateOnly? relationshipEnd;
    /// <summary>
    /// The 12 and 31 defaults only matter before OnParametersSet first overwrites them from the
    /// record.
    /// </summary>
    private int fyMonth = 12;
    private int fyDay = 31;
    private FinancialStatementType statement;

    /// <summary>
    /// error and saved feed the two Alert components, and busy disables the submit button while a
    /// save is awaiting.
    /// </summary>
    private string? error;
    private string? saved;
    private bool busy;

    /// <summary>
    /// This is the Detail instance last copied into the fields; OnParametersSet compares it by
    /// reference to decide whether to reseed.
    /// </summary>
    private CompanyDetail? shown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");
        builder.AddContent(2, Header);

        builder.OpenElement(3, "form");
        builder.AddAttribute(4, "class", "fs-form");
        // A plain onsubmit handler is used rather than an edit form, so the only validation is
        // what SaveAsync does itself.
        builder.AddAttribute(5, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(6, "fieldset");
        // The fieldset closes before the alerts and the button, so disabling it locks every input
        // for users without edit rights while the messages still render.
        builder.AddAttribute(7, "disabled", !Detail.CanEdit);
        builder.AddAttribute(8, "style", "border: 0; padding: 0; margin: 0; min-width: 0");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fs-grid");
        builder.AddContent(11, Field("fs-field wide", "co-name", "Név",
            TextInput("co-name", CompanyRules.NameMaxLength, name, v => name = v!)));
        builder.AddContent(12, Field("fs-field", "co-form", "Forma", FormSelect));
        builder.AddContent(13, Field("fs-field", "co-status", "Állapot",
            EnumSelect("co-status", status, v => status = v, CompanyTexts.Status)));
        builder.AddContent(14, Field("fs-field", "co-tax", "Adószám", TaxInput));
        builder.AddContent(15, Field("fs-field", "co-eu", "Közösségi adószám",
            TextInput("co-eu", 20, euVat, v => euVat = v, "HU12345678")));
        // The label is chosen from soleTrader on each render, so changing the Forma select
        // relabels this field on the next render.
        builder.AddContent(16, Field("fs-field", "co-reg", soleTrader ? "Nyilvántartási szám" : "Cégjegyzékszám",
            TextInput("co-reg", 30, registration, v => registration = v)));
        builder.AddContent(17, Field("fs-field", "co-stat", "Statisztikai számjel",
            TextInput("co-stat", 25, statistical, v => statistical = v)));
        builder.AddContent(18, Field("fs-field", "co-start", "Tevékenység kezdete",
            DateInput("co-start", businessStart, v => businessStart = v)));
        builder.AddContent(19, Field("fs-field", "co-end", "Tevékenység vége",
            DateInput("co-end", businessEnd, v => businessEnd = v)));
        builder.AddContent(20, Field("fs-field", "co-rel-start", "Könyvelés kezdete",
            DateInput("co-rel-start", relationshipStart, v => relationshipStart = v)));
        builder.AddContent(21, Field("fs-field", "co-rel-end", "Könyvelés vége",
            DateInput("co-rel-end", relationshipEnd, v => relationshipEnd = v)));
        builder.AddContent(22, Field("fs-field", "co-fy", "Üzleti év vége", FiscalYearEnd));
        builder.AddContent(23, Field("fs-field", "co-fs", "Beszámoló",
            EnumSelect("co-fs", statement, v => statement = v, CompanyTexts.Statement)));
        builder.CloseElement();

        builder.CloseElement();

        // The first Alert shows validation or save errors with its default Kind, and the second
        // shows the success text with Kind "ok".
        builder.OpenComponent<Alert>(24);
        builder.AddComponentParameter(25, "Message", error);
        builder.CloseComponent();

        builder.OpenComponent<Alert>(26);
        builder.AddComponentParameter(27, "Kind", "ok");
        builder.AddComponentParameter(28, "Message", saved);
        builder.CloseComponent();

        // Read-only users get no submit button at all, on top of the disabled fieldset.
        if (Detail.CanEdit)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "fs-actions");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "fs-primary");
            builder.AddAttribute(33, "type", "submit");
            builder.AddAttribute(34, "disabled", busy);
            builder.AddContent(35, "Mentés");
            builder.CloseElement();
            builder.CloseElement();
        }

        // These two calls close the form and then the outer section, in reverse order of opening.
        builder.CloseElement();
        builder.CloseElement();
    }

    private RenderFragment Header => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "prof-section-head");
        builder.OpenElement(2, "div");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "od-section-title");
        builder.AddContent(5, "Alapadatok");
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "od-section-sub");
        builder.AddAttribute(8, "style", "margin: 0");

        // The office segment, and with it the responsible person, is written only when an office
        // name exists, so a responsible name without an office is never shown.
        var office = Detail.OfficeName;
        if (office != null)
        {
            var responsible = Detail.ResponsibleName;
            builder.OpenElement(9, "span");
            builder.AddContent(10, "Könyvelőiroda: ");
            builder.OpenElement(11, "strong");
            builder.AddContent(12, office);
            builder.CloseElement();
            builder.AddContent(13, responsible != null ? " · felelős: " + responsible : "");
            builder.AddContent(14, " · ");
            builder.CloseElement();
        }

        var updatedBy = Detail.UpdatedByName;
        builder.AddContent(15, "Utolsó módosítás: ");
        // UpdatedAt is converted to the local time of the process running the component before it
        // is formatted.
        builder.AddContent(16, Detail.UpdatedAt.ToLocalTime().ToString("yyyy. MM. dd. HH:mm"));
        builder.AddContent(17, updatedBy != null ? " (" + updatedBy + ")" : "");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Field is static and renders into its own region, so its sequence numbers start at 0 without
    /// clashing with the caller's.
    /// </summary>
    private static RenderFragment Field(string cssClass, string labelFor, string label, RenderFragment control) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", labelFor);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddContent(5, control);
        builder.CloseElement();
    };

    /// <summary>
    /// TextInput binds on change, so the field updates when the input is committed rather than on
    /// each keystroke. SetUpdatesAttributeName marks value as browser-updated, so later renders
    /// compare against what the user typed.
    /// </summary>
    private RenderFragment TextInput(string id, int maxLength, string? value, Action<string?> set, string? placeholder = null) => builder =>
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "fs-input");
        builder.AddAttribute(3, "maxlength", maxLength);
        if (placeholder != null)
        {
            builder.AddAttribute(4, "placeholder", placeholder);
        }
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    };

    private RenderFragment DateInput(string id, DateOnly? value, Action<DateOnly?> set) => builder =>
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "fs-input");
        builder.AddAttribute(3, "type", "date");
        // Formatting and the binder share the same pattern and culture, so a chosen date
        // round-trips unchanged. An emptied input gives a null DateOnly through the nullable
        // binder.
        builder.AddAttribute(4, "value", BindConverter.FormatValue(value, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, set, value, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    };

    /// <summary>
    /// The options come from Enum.GetValues&lt;T&gt;, so every member of T is listed in order of
    /// its underlying value. The option values and the select value are both produced from the enum
    /// value, and the binder converts the chosen one back into T.
    /// </summary>
    private RenderFragment EnumSelect<T>(string id, T value, Action<T> set, Func<T, string> text) where T : struct, Enum => builder =>
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "fs-select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in Enum.GetValues<T>())
        {
            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", option);
            builder.AddContent(7, text(option));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The company form is stored as the soleTrader bool. The option values "false" and "true" are
    /// the strings the bool binder parses back.
    /// </summary>
    private RenderFragment FormSelect => builder =>
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", "co-form");
        builder.AddAttribute(2, "class", "fs-select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(soleTrader));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => soleTrader = v, soleTrader));
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", "false");
        builder.AddContent(7, "Társas vállalkozás");
        builder.CloseElement();

        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", "true");
        builder.AddContent(10, "Egyéni vállalkozó");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Unlike the other text inputs, this one binds on oninput, so every keystroke runs through
    /// CompanyRules.FormatTaxNumber and the formatted text is stored.
    /// </summary>
    private RenderFragment TaxInput => builder =>
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", "co-tax");
        builder.AddAttribute(2, "class", "fs-input");
        builder.AddAttribute(3, "inputmode", "numeric");
        builder.AddAttribute(4, "maxlength", "13");
        builder.AddAttribute(5, "value", taxNumber);
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // A null event value reaches FormatTaxNumber as null through the null-conditional
            // ToString.
            taxNumber = CompanyRules.FormatTaxNumber(e.Value?.ToString());
        }));
        // Compared against the typed text, so a stripped character is written back out as well.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    };

    /// <summary>
    /// The month and the day are two selects bound separately to fyMonth and fyDay. The day list
    /// depends on the month currently chosen, so it is rebuilt on each render.
    /// </summary>
    private RenderFragment FiscalYearEnd => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fs-row");
        builder.AddAttribute(2, "style", "gap: 0.5rem");

        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "id", "co-fy");
        builder.AddAttribute(5, "class", "fs-select");
        builder.AddAttribute(6, "aria-label", "Hónap");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(fyMonth));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => fyMonth = v, fyMonth));
        builder.SetUpdatesAttributeName("value");
        // Month names come from the hu-HU culture whatever the server culture is, and option
        // values stay the numbers 1 to 12.
        var months = CultureInfo.GetCultureInfo("hu-HU").DateTimeFormat;
        for (var month = 1; month <= 12; month++)
        {
            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "value", month);
            builder.AddContent(11, months.GetMonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "fs-select");
        builder.AddAttribute(14, "aria-label", "Nap");
        builder.AddAttribute(15, "style", "flex: 0 0 6rem");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(fyDay));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => fyDay = v, fyDay));
        builder.SetUpdatesAttributeName("value");
        // The reference year 2001 is not a leap year, so February offers 28 days. For example,
        // fyMonth 4 gives 30 options. Switching from January with day 31 to April leaves fyDay at
        // 31 with no matching option until SaveAsync clamps it.
        for (var day = 1; day <= DateTime.DaysInMonth(2001, fyMonth); day++)
        {
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", day);
            builder.AddContent(20, day);
            builder.AddContent(21, ".");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    };

    protected override void OnParametersSet()
    {
        // The parent re-renders on every load; only reseed when the aggregate
        // itself turns over (navigation, or another tab's save re-read it).
        if (ReferenceEquals(shown, Detail))
        {
            return;
        }
        // Recording the instance before copying means later parameter passes with the same Detail
        // keep the user's unsaved edits.
        shown = Detail;

        // Every editable field is overwritten here, so a new aggregate instance discards any
        // unsaved input.
        var b = Detail.Basics;
        name = b.Name;
        soleTrader = b.IsSoleTrader;
        status = b.Status;
        taxNumber = b.TaxNumber;
        euVat = b.EuVatNumber;
        registration = b.RegistrationNumber;
        statistical = b.StatisticalNumber;
        businessStart = b.BusinessStartDate;
        businessEnd = b.BusinessEndDate;
        relationshipStart = b.RelationshipStartedOn;
        relationshipEnd = b.RelationshipEndedOn;
        fyMonth = b.FiscalYearEndMonth;
        fyDay = b.FiscalYearEndDay;
        statement = b.FinancialStatementType;
    }

    private async Task SaveAsync()
    {
        // The ?? chain checks the tax number only when the name passes, so at most one message
        // shows. saved is cleared so an earlier success message does not stay next to a new error.
        error = CompanyRules.ValidateName(name) ?? CompanyRules.ValidateTaxNumber(taxNumber);
        saved = null;
        if (error != null)
        {
            return;
        }
        // Keep a 31 Feb-style combination in range for the chosen month.
        fyDay = Math.Min(fyDay, DateTime.DaysInMonth(2001, fyMonth));

        // busy is set before the await, so the render during the call disables the button. The
        // finally block resets it whether or not the save throws.
        busy = true;
        try
        {
            // The whole record is sent, not just the changed fields, keyed by the company's Id.
            // fyDay is already clamped, so February with day 31 goes out as 28 (Math.Min(31, 28)).
            await Companies.SaveBasicsAsync(Detail.Id, new CompanyBasicsInput(
                Name: name,
                TaxNumber: taxNumber,
                IsSoleTrader: soleTrader,
                Status: status,
                EuVatNumber: euVat,
                StatisticalNumber: statistical,
                RegistrationNumber: registration,
                BusinessStartDate: businessStart,
                BusinessEndDate: businessEnd,
                RelationshipStartedOn: relationshipStart,
                RelationshipEndedOn: relationshipEnd,
                FiscalYearEndMonth: fyMonth,
                FiscalYearEndDay: fyDay,
                FinancialStatementType: statement));
            // The success text and the Changed callback run only after SaveBasicsAsync returns
            // without throwing. Because Changed is awaited inside the try, an exception from the
            // parent's handler is also caught here.
            saved = "Mentve.";
            await Changed.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Errors.Message turns the caught exception into the text that the error Alert
            // displays.
            error = Errors.Message(ex);
        }
        finally
        {
            // Resetting busy in finally keeps the button usable again after a failed save.
            busy = false;
        }
    }
}
