/*
 * Backs the two-step sign-in page. It loads the profile once on initialization and keeps either
 * the profile or readable error text for rendering.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Components.Profile;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Pages;

/// <summary>Kétlépcsős azonosítás – önálló kezelői oldal.</summary>
[Authorize]
[Route("/profil/ketlepcsos")]
public partial class ProfileSecurity
{
    [Inject] IAccountService Accounts { get; set; } = default!;

    private ProfileDto? profile;
    private string? loadError;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // The error is cleared only when the load succeeds. On failure the previous profile value
        // stays.
        try { profile = await Accounts.GetProfileAsync(); loadError = null; }
        catch (Exception ex) { loadError = Errors.Message(ex); }
    }
}
