using TalbeZa.Shared.Models;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Services;

/// <summary>
/// Az eszköz-belépés kliensoldala: az eszközkulcs és az API végpontjainak összekötése.
///
/// Mindhárom belépési út (regisztráció, hozzáadás e-mailből, QR-kódos
/// párosítás) ugyanazt a kijelentést írja alá.
/// </summary>
public class DeviceAuthClient
{
    private readonly IDeviceKey _deviceKey;
    private readonly AuthApi _api;
    private readonly AppSession _session;

    // A regisztráció eredményeinek emléke – nem titok, a kulcs biztonsága nem függ tőle.
    private const string DeviceIdKey = "auth.deviceId";
    private const string FullNameKey = "auth.fullName";
    private const string EmailKey = "auth.email";

    public DeviceAuthClient(IDeviceKey deviceKey, AuthApi api, AppSession session)
    {
        _deviceKey = deviceKey;
        _api = api;
        _session = session;
    }

    /// <summary>
    /// Passes through the platform key's support flag; on UnsupportedDeviceKey it is always false.
    /// </summary>
    public bool IsSupported => _deviceKey.IsSupported;

    /// <summary>Az eszköz regisztrálva van, és a kulcsa is megvan.</summary>
    public bool IsRegistered
        => Preferences.ContainsKey(DeviceIdKey) && _deviceKey.HasKey;

    /// <summary>Az utoljára ismert név/e-mail – kizárólag megjelenítéshez.</summary>
    public string? RegisteredName => Preferences.Get(FullNameKey, null);
    public string? RegisteredEmail => Preferences.Get(EmailKey, null);

    /// <summary>A folyamatban lévő aláírás megszakítása.</summary>
    public void CancelPending() => _deviceKey.CancelPending();

    /// <summary>
    /// Regisztráció új fiókkal. Ha az API a megerősítő linket kéri,
    /// false-szal tér vissza – a belépés csak utána lehetséges.
    /// </summary>
    public Task<bool> RegisterAsync(string fullName, string email, string password)
        => AddDeviceAsync(
            subject: AccountRules.EmailKey(email),
            title: "Regisztráció",
            send: proof => _api.RegisterAsync(new AppRegisterRequest(fullName, email, password, proof)));

    /// <summary>Telefon hozzáadása már létező fiókhoz e-mail + jelszóval.</summary>
    public Task<bool> AddWithPasswordAsync(string email, string password)
        => AddDeviceAsync(
            subject: AccountRules.EmailKey(email),
            title: "Telefon hozzáadása",
            send: proof => _api.AddWithPasswordAsync(
                new PasswordDeviceRequest(email, password, proof)));

    /// <summary>Telefon hozzáadása az asztali gépen megjelenő QR-kóddal.</summary>
    public Task<bool> PairAsync(QrPayload qr)
        => AddDeviceAsync(
            subject: qr.Id.ToString(),
            title: "Telefon párosítása",
            send: proof => _api.PairAsync(new PairDeviceRequest(qr.Id, qr.Token, proof)));

    /// <summary>Újbóli belépés a regisztrált eszköz kulcsával.</summary>
    public async Task LoginAsync()
    {
        // A missing preference throws before any network call or fingerprint prompt; a malformed
        // stored value makes Guid.Parse throw FormatException.
        var deviceId = Guid.Parse(Preferences.Get(DeviceIdKey, null)
            ?? throw new InvalidOperationException("Az eszköz nincs regisztrálva."));

        // A fresh challenge for every sign-in; its nonce goes into the signed payload, so an old
        // signature cannot be replayed.
        var challenge = await _api.GetChallengeAsync();
        var signature = await SignAsync(
            purpose: AuthPurpose.Login,
            challenge,
            subject: deviceId.ToString(),
            title: "Belépés",
            subtitle: "Érintsd meg az ujjlenyomat-olvasót");

        var auth = await _api.LoginAsync(new DeviceLoginRequest(deviceId, challenge.ChallengeId, signature));
        // Name and email are refreshed on each sign-in so the display values follow server-side
        // changes.
        Preferences.Set(FullNameKey, auth.FullName);
        Preferences.Set(EmailKey, auth.Email);
        _session.SignIn(auth);
    }

    /// <summary>A belépési kérelem jóváhagyása az ujjlenyomattal.</summary>
    public async Task ApproveLoginAsync(LoginRequestDto request, string token)
    {
        // The purpose "approve-login" and the request id as subject bind the signature to exactly
        // this request, so it cannot be reused as a login.
        var challenge = await _api.GetChallengeAsync();
        var signature = await SignAsync(
            purpose: AuthPurpose.ApproveLogin,
            challenge,
            subject: request.Id.ToString(),
            title: "Belépés jóváhagyása",
            subtitle: $"{request.Browser} · kód: {request.Code}");

        await _api.ApproveLoginAsync(request.Id,
            new ApproveLoginRequest(token, challenge.ChallengeId, signature));
    }

    /// <summary>Kijelentkezés és az eszköz kulcsának törlése.</summary>
    public void ForgetDevice()
    {
        // Sign-out comes first so the session ends even if key deletion throws.
        _session.SignOut();
        _deviceKey.DeleteKey();
        Preferences.Remove(DeviceIdKey);
        Preferences.Remove(FullNameKey);
        Preferences.Remove(EmailKey);
    }

    private async Task<bool> AddDeviceAsync(
        string subject,
        string title,
        Func<DeviceKeyProof, Task<AuthResponse>> send)
    {
        // The key pair is created before the challenge; a later failure leaves a new key on the
        // device, but IsRegistered stays false until a device id is saved.
        var publicKey = _deviceKey.CreateKey();

        var challenge = await _api.GetChallengeAsync();
        var signature = await SignAsync(
            purpose: AuthPurpose.AddDevice,
            challenge,
            subject,
            title,
            "Erősítsd meg az ujjlenyomatoddal");

        var auth = await send(new DeviceKeyProof(DeviceName, publicKey, challenge.ChallengeId, signature));

        // The device id is stored even when email confirmation is still pending, so a later
        // LoginAsync can use this key once the email is confirmed.
        Preferences.Set(DeviceIdKey, auth.DeviceId.ToString());
        Preferences.Set(FullNameKey, auth.FullName);
        Preferences.Set(EmailKey, auth.Email);

        // The device is registered, but no session starts until the email is confirmed.
        if (auth.EmailConfirmationRequired)
            return false;

        _session.SignIn(auth);
        return true;
    }

    /// <summary>Gyártó + modell – ez fog látszani a Telefonjaim listájában.</summary>
    public static string DeviceName
    {
        get
        {
            // Trim handles an empty manufacturer or model; if both are empty, the user-set device
            // name is used.
            var name = $"{DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model}".Trim();
            return name.Length > 0 ? name : DeviceInfo.Current.Name;
        }
    }

    /// <summary>A kihívásra aláírja a kijelentést, Base64-ben adja vissza.</summary>
    private async Task<string> SignAsync(
        string purpose, ChallengeResponse challenge, string subject, string title, string subtitle)
    {
        // Every path signs the same payload shape; only purpose and subject differ, and the server
        // has to rebuild it exactly the same way.
        var payload = AuthPayload.Build(purpose, challenge.ChallengeId, challenge.Nonce, subject);
        var signature = await _deviceKey.SignAsync(payload, title, subtitle);
        // Base64 because the signature travels as a JSON string field.
        return Convert.ToBase64String(signature);
    }
}
