using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Components.Profile;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Shared.Pages;

/// <summary>
/// Profil. Szétnézés + önkiszolgálás: mindent saját maga intéz, admin nem kell hozzá.
/// </summary>
[Authorize]
[Route("/profil")]
public partial class Profile : ComponentBase
{
    // A megnyitott szerkesztő párbeszédablak.
    private enum Edit { None, Personal, Password }

    private ProfileDto? profile;
    private string? loadError;
    private Edit editing = Edit.None;

    [Inject]
    private IAccountActions Account { get; set; } = default!;

    [Inject]
    private IAccountService Accounts { get; set; } = default!;

    // Flash: visszairányított mentés után a sikerüzenet.
    [SupplyParameterFromQuery(Name = "ok")]
    public string? Ok { get; set; }

    /// <summary>
    /// Only the two known flash keys produce a message; any other or missing "ok" value shows no
    /// banner, so a hand-edited query string cannot inject text.
    /// </summary>
    private string? OkMessage => Ok switch
    {
        "nev" => "A neved módosult.",
        "jelszo" => "A jelszavad megváltozott. A többi böngészőben újra be kell lépni.",
        _ => null,
    };

    private static string Date(DateTime utc) => utc.ToLocalTime().ToString("yyyy. MM. dd.");

    protected override Task OnInitializedAsync() => ReloadAsync();

    /// <summary>
    /// Also passed to SecurityPanel as Changed, so two-factor edits re-read the profile in place
    /// instead of redirecting.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            profile = await Accounts.GetProfileAsync();
            loadError = null;
        }
        catch (Exception ex)
        {
            // Clearing happens only on success; a failed reload keeps the last profile but the
            // error branch hides it.
            loadError = Errors.Message(ex);
        }
    }

    // A név a SZERVEREN változott, a böngésző a régit tartja, amíg a belépési állapot frissül.
    // Ezért a frissítés után ide küldünk vissza, és itt mondjuk ki.
    private Task OnPersonalDataChangedAsync(string what) =>
        Account.RefreshSignInAsync("/profil?ok=" + what);

    /// <summary>
    /// Same redirect as a name change, so the confirmation survives the sign-in refresh.
    /// </summary>
    private Task OnPasswordChangedAsync() =>
        Account.RefreshSignInAsync("/profil?ok=jelszo");
}
