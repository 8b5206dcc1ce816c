/*
 * Holds the current sign-in response and treats it as valid until a local expiry time, when a
 * timer signs out; state changes raise Changed.
 */
using TalbeZa.Shared.Models;

namespace TalbeZa.Services;

public sealed class AppSession
{
    private AuthResponse? current;
    private DateTime localExpiresAt;
    private Timer? expiry;

    public event Action? Changed;
    public string? Token => IsSignedIn ? current!.Token : null;
    public Guid? DeviceId => current?.DeviceId;
    public string? FullName => current?.FullName;
    public string? Email => current?.Email;
    public UserRole Role => current?.Role ?? UserRole.Client;
    public bool IsSignedIn => current is not null && localExpiresAt > DateTime.UtcNow;

    public void SignIn(AuthResponse response)
    {
        // The lifetime comes from the server's two timestamps, so client clock skew has no effect:
        // ExpiresAt 12:30 and ServerTime 12:00 give 30 minutes from local now.
        var lifetime = response.ExpiresAt - response.ServerTime;
        localExpiresAt = DateTime.UtcNow + lifetime;
        current = response;
        // Signs out once the lifetime runs out, so that Changed sends the user to the sign-in page.
        expiry?.Dispose();
        // A lifetime that has already passed is clamped to zero, so sign-out fires at once.
        expiry = new Timer(_ => SignOut(), null, lifetime > TimeSpan.Zero ? lifetime : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        Changed?.Invoke();
    }

    public void UpdateIdentity(string fullName, string email, UserRole role)
    {
        if (current is null)
            return;

        current = current with { FullName = fullName, Email = email, Role = role };
        Changed?.Invoke();
    }

    public void SignOut()
    {
        // A repeated sign-out, such as the timer firing after a manual one, raises no extra
        // Changed.
        if (current is null)
            return;

        current = null;
        Changed?.Invoke();
    }
}
