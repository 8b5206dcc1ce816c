/*
 * Backs the personal-data page. It loads the profile on start. After a change it refreshes the
 * sign-in with a return path carrying the change's name, marks the change locally and reloads the
 * profile.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Pages;

/// <summary>Személyes adatok – önálló kezelői oldal.</summary>
[Authorize]
[Route("/profil/szemelyes")]
public partial class ProfilePersonal
{
    [Inject] IAccountService Accounts { get; set; } = default!;
    [Inject] IAccountActions Account { get; set; } = default!;
    [SupplyParameterFromQuery(Name = "ok")] public string? Ok { get; set; }

    private ProfileDto? profile;
    private string? loadError;
    private bool changedHere;

    /// <summary>
    /// The message appears either after a change made on this page or when the query has ok=nev;
    /// any other ok value gives null.
    /// </summary>
    private string? OkMessage => changedHere || Ok is "nev" ? "A neved módosult." : null;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // A failure becomes display text rather than escaping initialization, and the previous
        // profile value is left as it was.
        try { profile = await Accounts.GetProfileAsync(); }
        catch (Exception ex) { loadError = Errors.Message(ex); }
    }

    private async Task OnChangedAsync(string what)
    {
        await Account.RefreshSignInAsync("/profil/szemelyes?ok=" + what);
        changedHere = true;
        await LoadAsync();
    }
}
