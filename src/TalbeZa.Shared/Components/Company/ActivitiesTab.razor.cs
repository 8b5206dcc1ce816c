/*
 * A Blazor component, with a hand-written render tree, that lists the activity codes of the
 * company given by the cascaded `CompanyDetail`. When `Detail.CanEdit` is set, it adds buttons to
 * create, edit and delete entries. One modal dialog edits one activity at a time. `Edit` opens it
 * by copying a DTO into private buffer fields, and the input binders write into those buffers.
 * `SaveAsync` then builds a fresh DTO from the buffers and sends it through `ICompanyService`.
 * After a successful save or delete, the component raises `Changed` instead of changing `Detail`
 * itself, so the list shows the change only once the parent supplies new data.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Components.Company;

[Authorize]
public class ActivitiesTab : ComponentBase
{
    /// <summary>
    /// Used both to format and to parse the date inputs, with the invariant culture. This matches
    /// the year-month-day text that HTML date inputs exchange, whatever the user's locale.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    [Inject] private ICompanyService Companies { get; set; } = default!;
    /// <summary>
    /// Supplied by an ancestor component. This component only reads it; saves and deletes go to the
    /// service and are then reported through `Changed`.
    /// </summary>
    [CascadingParameter] public CompanyDetail Detail { get; set; } = default!;
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Null means the dialog is closed. While the dialog is open, this field supplies only the `Id`
    /// for the save and the new-or-edit title test; the form values live in the fields below.
    /// </summary>
    private CompanyActivityDto? editing;
    /// <summary>
    /// Edit buffers written by the binders, so typing never touches the DTO inside `Detail`;
    /// cancelling simply drops them.
    /// </summary>
    private ActivityCodeType type;
    private string code = "";
    private string name = "";
    private bool primary;
    private DateOnly? start;
    private DateOnly? end;
    /// <summary>
    /// `error` holds delete failures and is shown above the list, while `dialogError` holds save
    /// failures and is shown inside the dialog.
    /// </summary>
    private string? error;
    private string? dialogError;
    /// <summary>
    /// True only while `SaveAsync` runs. It disables the submit button so a second save cannot
    /// start; deletes do not use it.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; inside the
    /// loops the same numbers repeat, and `SetKey` tells the rows apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "od-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "prof-section-head");
        builder.AddMarkupContent(4, "<div><h2 class=\"od-section-title\">Tevékenységek</h2>\n            <p class=\"od-section-sub\" style=\"margin: 0\">TEÁOR és ÖVTJ kódok; egy lehet főtevékenység.</p></div>");
        if (Detail.CanEdit)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "fs-secondary fs-inline");
            // A new entry starts from `CompanyActivityDto.Empty`, with the type preset by company
            // kind: `Ovtj` for a sole trader, `Teaor` otherwise.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                Edit(CompanyActivityDto.Empty with
                {
                    Type = Detail.Basics.IsSoleTrader ? ActivityCodeType.Ovtj : ActivityCodeType.Teaor
                })));
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "plus");
            builder.AddComponentParameter(10, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(11, " Új tevékenység\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n    ");

        builder.OpenComponent<Alert>(13);
        builder.AddComponentParameter(14, "Message", error);
        builder.CloseComponent();

        // The empty notice is added in addition to the list container, which is still rendered,
        // with no rows.
        if (Detail.Activities.Count == 0)
            builder.AddMarkupContent(15, "<div class=\"od-empty\">Még nincs tevékenység rögzítve.</div>");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "od-list");
        foreach (var activity in Detail.Activities)
        {
            builder.OpenElement(18, "div");
            // Example: a primary entry that has ended gets "co-item highlight ended"; an entry
            // that is neither gets "co-item" plus spaces, which class matching ignores.
            builder.AddAttribute(19, "class",
                "co-item " + (activity.IsPrimary ? "highlight" : "") + " " + (activity.EndedAt.HasValue ? "ended" : ""));
            // Keys rows by `Id`, so the diff keeps rows matched by identity when the list changes;
            // each `Id` must be unique in the list, because Blazor throws on duplicate keys.
            builder.SetKey(activity.Id);

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "od-row-icon");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "tag");
            builder.AddComponentParameter(24, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                ");

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "od-row-text");
            builder.OpenElement(28, "strong");
            builder.AddContent(29, activity.Code);
            builder.AddMarkupContent(30, " · ");
            builder.AddContent(31, activity.Name);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                    ");
            builder.OpenElement(33, "span");
            builder.AddContent(34, CompanyTexts.Activity(activity.Type));
            builder.AddContent(35, activity.IsPrimary ? " · főtevékenység" : "");
            builder.AddContent(36, AddressesTab.Period(activity.StartedAt, activity.EndedAt));
            builder.CloseElement();
            builder.CloseElement();

            if (Detail.CanEdit)
            {
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "class", "od-icon-btn");
                builder.AddAttribute(39, "title", "Szerkesztés");
                builder.AddAttribute(40, "aria-label", "Szerkesztés");
                // The lambda captures the per-iteration `activity`, so each row's button opens
                // that row's own DTO.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(activity)));
                builder.OpenComponent<Icon>(42);
                builder.AddComponentParameter(43, "Name", "edit");
                builder.AddComponentParameter(44, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                    ");

                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "od-icon-btn danger");
                builder.AddAttribute(48, "title", "Törlés");
                builder.AddAttribute(49, "aria-label", "Törlés");
                // Clicking deletes at once; the row disappears only after the parent handles
                // `Changed`.
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(activity)));
                builder.OpenComponent<Icon>(51);
                builder.AddComponentParameter(52, "Name", "trash");
                builder.AddComponentParameter(53, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The dialog is rendered only while `editing` is set. The list markup above is fully
        // closed before this early return.
        if (editing is null)
            return;

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "od-dialog-backdrop");
        // A backdrop click acts like Cancel: it discards the buffers. `dialogError` is left as is,
        // but `Edit` clears it on the next open.
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing = null));
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n    ");

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "od-dialog");
        builder.AddAttribute(60, "role", "dialog");
        builder.AddAttribute(61, "aria-modal", "true");
        builder.AddAttribute(62, "aria-labelledby", "act-title");
        builder.OpenElement(63, "h2");
        builder.AddAttribute(64, "id", "act-title");
        // The title test relies on a new entry carrying `Guid.Empty` as its `Id`.
        builder.AddContent(65, editing.Id == Guid.Empty ? "Új tevékenység" : "Tevékenység szerkesztése");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        ");

        builder.OpenElement(67, "form");
        builder.AddAttribute(68, "class", "fs-form");
        builder.AddAttribute(69, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "fs-grid");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "fs-field");
        builder.AddMarkupContent(74, "<label for=\"act-type\">Típus</label>\n                    ");
        builder.OpenElement(75, "select");
        builder.AddAttribute(76, "id", "act-type");
        builder.AddAttribute(77, "class", "fs-select");
        // The value-plus-onchange pair is the expanded form of a two-way bind.
        // `SetUpdatesAttributeName` marks `value` as an attribute the browser changes itself.
        builder.AddAttribute(78, "value", BindConverter.FormatValue(type, culture: null));
        builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder<ActivityCodeType>(this, value => type = value, type, culture: null));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in Enum.GetValues<ActivityCodeType>())
        {
            builder.OpenElement(80, "option");
            // The option value is the enum's text form, which the binder on the select parses back
            // into `ActivityCodeType`.
            builder.AddAttribute(81, "value", option);
            builder.AddContent(82, CompanyTexts.Activity(option));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n                ");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "fs-field");
        builder.AddMarkupContent(86, "<label for=\"act-code\">Kód</label>\n                    ");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "id", "act-code");
        builder.AddAttribute(89, "class", "fs-input");
        // `maxlength` limits typing only in the browser; `SaveAsync` sends whatever `code` holds.
        builder.AddAttribute(90, "maxlength", "20");
        builder.AddAttribute(91, "placeholder", "pl. 6920");
        builder.AddAttribute(92, "value", BindConverter.FormatValue(code, culture: null));
        builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => code = value, code, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n                ");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "fs-field wide");
        builder.AddMarkupContent(97, "<label for=\"act-name\">Megnevezés</label>\n                    ");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "id", "act-name");
        builder.AddAttribute(100, "class", "fs-input");
        builder.AddAttribute(101, "maxlength", "500");
        builder.AddAttribute(102, "value", BindConverter.FormatValue(name, culture: null));
        builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => name = value, name, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "fs-field");
        builder.AddMarkupContent(107, "<label for=\"act-from\">Kezdete</label>\n                    ");
        builder.OpenElement(108, "input");
        builder.AddAttribute(109, "id", "act-from");
        builder.AddAttribute(110, "class", "fs-input");
        builder.AddAttribute(111, "type", "date");
        // A null date renders as an empty value, and clearing the input binds back to null.
        builder.AddAttribute(112, "value", BindConverter.FormatValue(start, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly? value) => start = value, start, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                ");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "fs-field");
        builder.AddMarkupContent(117, "<label for=\"act-to\">Vége</label>\n                    ");
        builder.OpenElement(118, "input");
        builder.AddAttribute(119, "id", "act-to");
        builder.AddAttribute(120, "class", "fs-input");
        builder.AddAttribute(121, "type", "date");
        builder.AddAttribute(122, "value", BindConverter.FormatValue(end, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly? value) => end = value, end, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(124, "\n            ");

        builder.OpenElement(125, "label");
        builder.AddAttribute(126, "class", "fs-check");
        builder.OpenElement(127, "input");
        builder.AddAttribute(128, "type", "checkbox");
        // A checkbox binds through `checked` instead of `value`, so the updates attribute below
        // names `checked` too.
        builder.AddAttribute(129, "checked", BindConverter.FormatValue(primary, culture: null));
        builder.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => primary = value, primary, culture: null));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(131, " Főtevékenység");
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n            ");

        builder.OpenComponent<Alert>(133);
        builder.AddComponentParameter(134, "Message", dialogError);
        builder.CloseComponent();
        builder.AddMarkupContent(135, "\n            ");

        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "od-dialog-actions");
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "type", "button");
        builder.AddAttribute(140, "class", "fs-secondary");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing = null));
        builder.AddMarkupContent(142, "Mégse");
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n                ");
        builder.OpenElement(144, "button");
        builder.AddAttribute(145, "type", "submit");
        builder.AddAttribute(146, "class", "fs-primary");
        // When `busy` is false, the renderer omits the boolean attribute entirely, so the button
        // is enabled.
        builder.AddAttribute(147, "disabled", busy);
        builder.AddMarkupContent(148, "Mentés");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opens the dialog for `activity`, whether it is an existing row or a preset empty one. The
    /// tuple assignment copies every editable field into its buffer at once. Only `dialogError` is
    /// cleared; a list-level delete error stays visible.
    /// </summary>
    private void Edit(CompanyActivityDto activity)
    {
        editing = activity;
        dialogError = null;
        (type, code, name, primary, start, end) =
            (activity.Type, activity.Code, activity.Name, activity.IsPrimary, activity.StartedAt, activity.EndedAt);
    }

    /// <summary>
    /// Requires an open dialog: `editing!` assumes `Edit` ran first, and the `Id` comes from it so
    /// the service receives the row identity. On success the dialog closes before `Changed` is
    /// raised. On an exception the dialog stays open with the buffers untouched and shows the
    /// message from `Errors.Message`; `finally` re-enables the submit button in both cases.
    /// </summary>
    private async Task SaveAsync()
    {
        busy = true;
        dialogError = null;
        try
        {
            await Companies.SaveActivityAsync(Detail.Id,
                new CompanyActivityDto(editing!.Id, type, code, name, primary, start, end));
            editing = null;
            await Changed.InvokeAsync();
        }
        catch (Exception ex) { dialogError = Errors.Message(ex); }
        finally { busy = false; }
    }

    /// <summary>
    /// Clears any earlier list-level error, deletes by company and activity `Id`, then raises
    /// `Changed` so the parent can reload. A failure leaves the list unchanged and shows the
    /// message above it.
    /// </summary>
    private async Task DeleteAsync(CompanyActivityDto activity)
    {
        error = null;
        try
        {
            await Companies.DeleteActivityAsync(Detail.Id, activity.Id);
            await Changed.InvokeAsync();
        }
        catch (Exception ex) { error = Errors.Message(ex); }
    }
}
