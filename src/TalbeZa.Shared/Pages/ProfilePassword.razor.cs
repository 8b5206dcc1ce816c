/*
 * Backs the password-change page. After a change it refreshes the sign-in, passing a return path
 * that carries ok=jelszo, and then marks the change as done on this page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Components.Profile;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Pages;

/// <summary>Jelszócsere – önálló kezelői oldal.</summary>
[Authorize]
[Route("/profil/jelszo")]
public partial class ProfilePassword
{
    [Inject] IAccountActions Account { get; set; } = default!;
    [SupplyParameterFromQuery(Name = "ok")] public string? Ok { get; set; }

    private bool changedHere;

    private async Task OnChangedAsync()
    {
        await Account.RefreshSignInAsync("/profil/jelszo?ok=jelszo");
        // This is set only after the refresh finishes, so an exception from the refresh leaves the
        // flag false.
        changedHere = true;
    }
}
