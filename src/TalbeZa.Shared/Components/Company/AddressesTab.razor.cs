/*
 * Renders a company's address list and a modal dialog for creating or editing one entry, calling
 * the company service to save or delete it. BuildRenderTree draws the list from the cascaded
 * Detail, and the edit and delete buttons appear only when Detail.CanEdit is true. Edit copies an
 * address into private form fields and opens the dialog, the inputs write back into those fields,
 * and SaveAsync builds a new DTO from them. After a successful save or delete, the Changed
 * callback tells the parent. The component never changes Detail.Addresses itself, so the list
 * shows a change only once the parent supplies new data.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Components.Company;

/// <summary>
/// A cég „Címek” lapja: székhely, telephelyek és fióktelepek listázása,
/// felvétele, szerkesztése és törlése.
/// </summary>
[Authorize]
public class AddressesTab : ComponentBase
{
    /// <summary>
    /// Holds the address the dialog is open for, and the dialog renders only while this is
    /// non-null. Setting it to null closes the dialog without saving. An Id of Guid.Empty marks a
    /// new address, which switches the dialog title.
    /// </summary>
    private CompanyAddressDto? editing;

    /// <summary>
    /// Form buffer: these fields are loaded from editing in Edit and read back in SaveAsync. Typing
    /// into the inputs never touches the DTO, so cancelling or clicking the backdrop drops the
    /// changes.
    /// </summary>
    private AddressType type;
    private string? postalCode;
    private string? city;
    private string? streetName;
    private string? streetType;
    private string? houseNumber;
    private string? building;
    private string? staircase;
    private string? floor;
    private string? door;
    private string? parcel;
    private DateOnly? start;
    private DateOnly? end;
    /// <summary>
    /// Shown in the Alert above the list and set only by a failed delete. Failed saves use
    /// dialogError instead, so their message appears inside the dialog.
    /// </summary>
    private string? error;
    private string? dialogError;
    /// <summary>
    /// True while SaveAsync is awaiting the service, and it disables the submit button so the user
    /// cannot send a second save.
    /// </summary>
    private bool busy;

    [Inject] private ICompanyService Companies { get; set; } = null!;

    /// <summary>
    /// Supplies the addresses to list, the CanEdit flag and the company Id passed to every service
    /// call.
    /// </summary>
    [CascadingParameter] public CompanyDetail Detail { get; set; } = null!;

    /// <summary>
    /// Invoked only after a save or delete succeeds.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>Hatályossági időszak szövegként — csak ha van adatuk.</summary>
    public static string Period(DateOnly? from, DateOnly? to) => (from, to) switch
    {
        (null, null) => "",
        (null, { } b) => $" · {b:yyyy. MM. dd.}-ig",
        ({ } a, null) => $" · {a:yyyy. MM. dd.}-tól",
        ({ } a, { } b) => $" · {a:yyyy. MM. dd.} – {b:yyyy. MM. dd.}",
    };

    /// <summary>
    /// Sequence numbers are fixed per source position so that Blazor can diff frames between
    /// renders. A number must not be reused or computed from loop data, and the helper calls
    /// reserve blocks of ten.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "prof-section-head");
        builder.AddMarkupContent(4, "<div><h2 class=\"od-section-title\">Címek</h2>\n            <p class=\"od-section-sub\" style=\"margin: 0\">Székhely, telephelyek és fióktelepek.</p></div>");
        if (Detail.CanEdit)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "fs-secondary fs-inline");
            // A new address defaults to Site once any Headquarters entry exists, otherwise to
            // Headquarters. The user can still pick another type in the dialog.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                Edit(CompanyAddressDto.Empty(
                    Detail.Addresses.Any(a => a.Type == AddressType.Headquarters)
                        ? AddressType.Site
                        : AddressType.Headquarters))));
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "plus");
            builder.AddComponentParameter(10, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(11, " Új cím\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n    ");
        builder.OpenComponent<Alert>(13);
        builder.AddComponentParameter(14, "Message", error);
        builder.CloseComponent();
        // The empty-state text is added before the list container, which is still rendered even
        // when it has no children.
        if (Detail.Addresses.Count == 0)
        {
            builder.AddMarkupContent(15, "<div class=\"od-empty\">Még nincs cím rögzítve.</div>");
        }
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "od-list");
        foreach (var address in Detail.Addresses)
        {
            builder.OpenElement(18, "div");
            // Only a headquarters with no end date is highlighted, while any address with an end
            // date gets "ended". For an active headquarters, the class becomes "co-item highlight
            // " with a trailing space.
            var highlight = address.Type == AddressType.Headquarters && !address.ActivityEnd.HasValue ? "highlight" : "";
            var ended = address.ActivityEnd.HasValue ? "ended" : "";
            builder.AddAttribute(19, "class", "co-item " + highlight + " " + ended);
            // Keying by Id lets the diff match each row to its address when the list is reordered
            // or an item is removed, instead of reusing elements by position.
            builder.SetKey(address.Id);
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "od-row-icon");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "map-pin");
            builder.AddComponentParameter(24, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                ");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "od-row-text");
            builder.OpenElement(28, "strong");
            builder.AddContent(29, address.OneLine());
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n                    ");
            builder.OpenElement(31, "span");
            builder.AddContent(32, CompanyTexts.Address(address.Type));
            builder.AddContent(33, Period(address.ActivityStart, address.ActivityEnd));
            builder.CloseElement();
            builder.CloseElement();
            if (Detail.CanEdit)
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "class", "od-icon-btn");
                builder.AddAttribute(36, "title", "Szerkesztés");
                builder.AddAttribute(37, "aria-label", "Szerkesztés");
                // The lambda captures the loop variable address. Because C# foreach gives each
                // iteration its own variable, every button edits its own row.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(address)));
                builder.OpenComponent<Icon>(39);
                builder.AddComponentParameter(40, "Name", "edit");
                builder.AddComponentParameter(41, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n                    ");
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "od-icon-btn danger");
                builder.AddAttribute(45, "title", "Törlés");
                builder.AddAttribute(46, "aria-label", "Törlés");
                // Deletes straight away with no confirmation step, and any failure is shown in the
                // list-level Alert.
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(address)));
                builder.OpenComponent<Icon>(48);
                builder.AddComponentParameter(49, "Name", "trash");
                builder.AddComponentParameter(50, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (editing is not null)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "od-dialog-backdrop");
            // Clicking the backdrop closes the dialog and leaves the buffer fields as they are.
            // The next call to Edit overwrites them all.
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { editing = null; }));
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n    ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "od-dialog wide");
            builder.AddAttribute(57, "role", "dialog");
            builder.AddAttribute(58, "aria-modal", "true");
            builder.AddAttribute(59, "aria-labelledby", "addr-title");
            builder.OpenElement(60, "h2");
            builder.AddAttribute(61, "id", "addr-title");
            builder.AddContent(62, editing.Id == Guid.Empty ? "Új cím" : "Cím szerkesztése");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n        ");
            builder.OpenElement(64, "form");
            builder.AddAttribute(65, "class", "fs-form");
            // Submitting the form is the only path to SaveAsync, and it is reachable only while
            // the dialog, and so editing, exists.
            builder.AddAttribute(66, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, new Func<Task>(SaveAsync)));
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "fs-grid");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "fs-field");
            builder.AddMarkupContent(71, "<label for=\"addr-type\">Típus</label>\n                    ");
            builder.OpenElement(72, "select");
            builder.AddAttribute(73, "id", "addr-type");
            builder.AddAttribute(74, "class", "fs-select");
            builder.AddAttribute(75, "value", BindConverter.FormatValue(type));
            // The binder parses the selected option's value back into AddressType and writes it to
            // type. SetUpdatesAttributeName on the next line tells the renderer that the browser
            // changes "value" itself.
            builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder<AddressType>(this, value => type = value, type));
            builder.SetUpdatesAttributeName("value");
            // One option is produced per enum member, so adding an AddressType member makes it
            // selectable here with no change to this code.
            foreach (var item in Enum.GetValues<AddressType>())
            {
                builder.OpenElement(77, "option");
                builder.AddAttribute(78, "value", item);
                builder.AddContent(79, CompanyTexts.Address(item));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                ");

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "fs-field");
            builder.AddMarkupContent(83, "<label for=\"addr-zip\">Irányítószám</label>\n                    ");
            builder.OpenElement(84, "input");
            builder.AddAttribute(85, "id", "addr-zip");
            builder.AddAttribute(86, "class", "fs-input");
            builder.AddAttribute(87, "inputmode", "numeric");
            // maxlength and inputmode only guide the browser. SaveAsync sends the text unchecked,
            // and the service decides whether it is valid.
            builder.AddAttribute(88, "maxlength", "10");
            builder.AddAttribute(89, "value", BindConverter.FormatValue(postalCode));
            builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => postalCode = value, postalCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n                ");

            // TextField uses sequence numbers base to base+8, so each call's base sits ten above
            // the previous one, with the following markup at base+9. Adding frames to the helper
            // means shifting every caller's base.
            TextField(builder, 92, "addr-city", "Település", "100", city, value => city = value);
            builder.AddMarkupContent(101, "\n                ");
            TextField(builder, 102, "addr-street", "Közterület neve", "150", streetName, value => streetName = value);
            builder.AddMarkupContent(111, "\n                ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "fs-field");
            builder.AddMarkupContent(114, "<label for=\"addr-stype\">Közterület jellege</label>\n                    ");
            builder.OpenElement(115, "input");
            builder.AddAttribute(116, "id", "addr-stype");
            builder.AddAttribute(117, "class", "fs-input");
            builder.AddAttribute(118, "maxlength", "50");
            builder.AddAttribute(119, "placeholder", "utca, út, tér…");
            builder.AddAttribute(120, "value", BindConverter.FormatValue(streetType));
            builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => streetType = value, streetType));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(122, "\n                ");

            TextField(builder, 123, "addr-no", "Házszám", "30", houseNumber, value => houseNumber = value);
            builder.AddMarkupContent(132, "\n                ");
            TextField(builder, 133, "addr-bld", "Épület", "30", building, value => building = value);
            builder.AddMarkupContent(142, "\n                ");
            TextField(builder, 143, "addr-stair", "Lépcsőház", "30", staircase, value => staircase = value);
            builder.AddMarkupContent(152, "\n                ");
            TextField(builder, 153, "addr-floor", "Emelet", "30", floor, value => floor = value);
            builder.AddMarkupContent(162, "\n                ");
            TextField(builder, 163, "addr-door", "Ajtó", "30", door, value => door = value);
            builder.AddMarkupContent(172, "\n                ");
            TextField(builder, 173, "addr-parcel", "Helyrajzi szám", "50", parcel, value => parcel = value);
            builder.AddMarkupContent(182, "\n                ");
            // DateField uses the same nine-number block as TextField, so the 183/193 bases and the
            // 192/202 markup numbers depend on it.
            DateField(builder, 183, "addr-from", "Kezdete", start, value => start = value);
            builder.AddMarkupContent(192, "\n                ");
            DateField(builder, 193, "addr-to", "Vége", end, value => end = value);

            builder.CloseElement();
            builder.AddMarkupContent(202, "\n            ");
            builder.OpenComponent<Alert>(203);
            builder.AddComponentParameter(204, "Message", dialogError);
            builder.CloseComponent();
            builder.AddMarkupContent(205, "\n            ");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "od-dialog-actions");
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "type", "button");
            builder.AddAttribute(210, "class", "fs-secondary");
            builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { editing = null; }));
            builder.AddMarkupContent(212, "Mégse");
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n                ");
            builder.OpenElement(214, "button");
            builder.AddAttribute(215, "type", "submit");
            builder.AddAttribute(216, "class", "fs-primary");
            // Bound to busy, so the button is disabled only while a save is in flight and
            // re-enables in SaveAsync's finally block.
            builder.AddAttribute(217, "disabled", busy);
            builder.AddMarkupContent(218, "Mentés");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders one labelled text input bound two-way through setter. The caller gives the base
    /// sequence number and must leave nine numbers free.
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string id, string label, string maxLength, string? value, Action<string?> setter)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "fs-field");
        // The id and label are placed into raw markup without encoding, so they are inserted
        // exactly as passed.
        builder.AddMarkupContent(sequence + 2, $"<label for=\"{id}\">{label}</label>\n                    ");
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "id", id);
        builder.AddAttribute(sequence + 5, "class", "fs-input");
        builder.AddAttribute(sequence + 6, "maxlength", maxLength);
        builder.AddAttribute(sequence + 7, "value", BindConverter.FormatValue(value));
        // The binder reads the input's string value on change and passes it to setter, which
        // assigns one of the buffer fields.
        builder.AddAttribute(sequence + 8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled date input with the same sequence layout as TextField, binding a nullable
    /// DateOnly.
    /// </summary>
    private void DateField(RenderTreeBuilder builder, int sequence, string id, string label, DateOnly? value, Action<DateOnly?> setter)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "fs-field");
        builder.AddMarkupContent(sequence + 2, $"<label for=\"{id}\">{label}</label>\n                    ");
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "id", id);
        builder.AddAttribute(sequence + 5, "class", "fs-input");
        builder.AddAttribute(sequence + 6, "type", "date");
        // HTML date inputs exchange values as yyyy-MM-dd, and formatting and parsing both use that
        // format with the invariant culture so the value round-trips. An empty input binds to
        // null.
        builder.AddAttribute(sequence + 7, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(sequence + 8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opens the dialog for address and copies every field into the buffer. Both the "new address"
    /// button and each row's edit button come through here.
    /// </summary>
    private void Edit(CompanyAddressDto address)
    {
        editing = address;
        // Clears any message left from an earlier failed save, so a reopened dialog starts clean.
        dialogError = null;
        type = address.Type;
        postalCode = address.PostalCode;
        city = address.City;
        streetName = address.StreetName;
        streetType = address.StreetType;
        houseNumber = address.HouseNumber;
        building = address.Building;
        staircase = address.Staircase;
        floor = address.Floor;
        door = address.Door;
        parcel = address.ParcelNumber;
        start = address.ActivityStart;
        end = address.ActivityEnd;
    }

    /// <summary>
    /// Sends the buffered values as a new DTO that keeps editing's Id, so Guid.Empty goes out for a
    /// new address and the real Id for an existing one. On success the dialog closes before Changed
    /// is raised. On failure the dialog stays open with its values, so the user can retry.
    /// </summary>
    private async Task SaveAsync()
    {
        busy = true;
        dialogError = null;
        try
        {
            // editing is non-null here because the submit button exists only while the dialog is
            // rendered.
            await Companies.SaveAddressAsync(
                Detail.Id,
                new CompanyAddressDto(
                    editing!.Id,
                    type,
                    postalCode,
                    city,
                    streetName,
                    streetType,
                    houseNumber,
                    building,
                    staircase,
                    floor,
                    door,
                    parcel,
                    start,
                    end));
            // Closing the dialog before awaiting Changed means the parent's handler runs with the
            // dialog already gone.
            editing = null;
            await Changed.InvokeAsync();
        }
        catch (Exception e)
        {
            // This also catches exceptions thrown by the parent's Changed handler, because that
            // await is inside the same try.
            dialogError = Errors.Message(e);
        }
        finally
        {
            // Reset in finally so that the submit button re-enables whether the save succeeds or
            // fails.
            busy = false;
        }
    }

    /// <summary>
    /// Unlike SaveAsync, this does not set busy, so other buttons stay active while the delete
    /// request is pending.
    /// </summary>
    private async Task DeleteAsync(CompanyAddressDto address)
    {
        // Clears the previous list-level message before trying, so a successful delete leaves no
        // stale error on screen.
        error = null;
        try
        {
            await Companies.DeleteAddressAsync(Detail.Id, address.Id);
            await Changed.InvokeAsync();
        }
        catch (Exception e)
        {
            error = Errors.Message(e);
        }
    }
}
