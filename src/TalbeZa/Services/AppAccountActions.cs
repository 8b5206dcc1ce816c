/*
 * Account actions for the phone app. Sign-out clears the session, resets the company context and
 * then navigates to the login page. Refreshing the sign-in re-reads the profile from the server
 * and copies its name, email and role into the session.
 */
using Microsoft.AspNetCore.Components;
using TalbeZa.Shared.Services;

namespace TalbeZa.Services;

/// <summary>
/// A telefonapp fiókműveletei ugyanabban a házirend-megosztó komponensben (AccountMenu).
/// Részletek: IAccountActions.
/// </summary>
public class AppAccountActions(
    AppSession session,
    AuthApi api,
    NavigationManager navigation,
    CompanyContext companies) : IAccountActions
{
    public bool IsPhoneApp => true;

    public string AppVersion => AppInfo.Current.VersionString;

    /// <summary>
    /// Returns zero without calling the API when no one is signed in.
    /// </summary>
    public async Task<int> GetPendingLoginCountAsync() =>
        session.IsSignedIn ? (await api.GetPendingLoginsAsync()).Count : 0;

    public Task SignOutAsync()
    {
        session.SignOut();
        companies.Reset();
        navigation.NavigateTo("login");
        return Task.CompletedTask;
    }

    public async Task RefreshSignInAsync(string returnUrl)
    {
        var profile = await api.GetProfileAsync();
        session.UpdateIdentity(profile.FullName, profile.Email, profile.Role);
    }
}
