using System.Threading.Tasks;

namespace TalbeZa.Shared.Services;

/// <summary>
/// Host-specific account actions; the top bar calls SignOutAsync straight from its logout button.
/// </summary>
public interface IAccountActions
{
    /// <summary>True when running inside the phone app.</summary>
    bool IsPhoneApp { get; }

    /// <summary>The app's version.</summary>
    string AppVersion { get; }

    /// <summary>How many pending login challenges this browser could approve right now.</summary>
    Task<int> GetPendingLoginCountAsync();

    /// <summary>Signs out.</summary>
    Task SignOutAsync();

    /// <summary>Reloads the current user's identity and roles from the server, e.g. after
    /// roles change. `returnUrl` is where to go once the fresh identity is in place.</summary>
    Task RefreshSignInAsync(string? returnUrl);
}
