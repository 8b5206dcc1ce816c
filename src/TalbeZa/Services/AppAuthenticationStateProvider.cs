/*
 * Builds Blazor's authentication state from the app session and announces a new state whenever the
 * session raises Changed.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;

namespace TalbeZa.Services;

public sealed class AppAuthenticationStateProvider : AuthenticationStateProvider
{
    private readonly AppSession session;

    public AppAuthenticationStateProvider(AppSession session)
    {
        this.session = session;
        // The handler posts the notification to the main thread, and the state is rebuilt from the
        // session at that point.
        session.Changed += () => MainThread.BeginInvokeOnMainThread(() =>
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync()));
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Naming an authentication type makes the identity authenticated, while the bare
        // ClaimsIdentity reads as anonymous.
        var principal = new ClaimsPrincipal(session.IsSignedIn
            ? new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, session.FullName),
                new Claim(ClaimTypes.Email, session.Email),
                new Claim(ClaimTypes.Role, session.Role.ToString()),
            }, authenticationType: "TalbeZaDevice")
            : new ClaimsIdentity());

        return Task.FromResult(new AuthenticationState(principal));
    }
}
