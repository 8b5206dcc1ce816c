/*
 * Wraps the authentication and account HTTP endpoints on one shared HttpClient, resolving every
 * relative path against its BaseAddress. Each call sends the request and passes the response to
 * ReadAsync or EnsureSuccessAsync. Any non-success status becomes an ApiException carrying the
 * server's ProblemDetails text, or a fixed Hungarian message chosen by status code.
 */
using System.Net.Http.Json;
using TalbeZa.Shared.Models;

namespace TalbeZa.Services;

/// <summary>
/// A hitelesítő és fiókkezelő végpontok kliense.
/// </summary>
public class AuthApi
{
    /// <summary>
    /// All calls share this client, so its BaseAddress and any default headers it carries apply to
    /// every request, and WebPage builds its URIs from the same BaseAddress.
    /// </summary>
    private readonly HttpClient _http;

    public AuthApi(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Egyszer használható kihívás kérése az aláíráshoz.</summary>
    public async Task<ChallengeResponse> GetChallengeAsync()
        => await ReadAsync<ChallengeResponse>(await _http.PostAsync("api/auth/challenge", null));

    /// <summary>Regisztráció új fiókkal és az első eszközzel.</summary>
    public async Task<AuthResponse> RegisterAsync(AppRegisterRequest request)
        => await ReadAsync<AuthResponse>(
            await _http.PostAsJsonAsync("api/auth/register", request));

    /// <summary>Új telefon felvétele e-mail + jelszóval.</summary>
    public async Task<AuthResponse> AddWithPasswordAsync(PasswordDeviceRequest request)
        => await ReadAsync<AuthResponse>(
            await _http.PostAsJsonAsync("api/auth/password-device", request));

    /// <summary>Párosítás az asztali gépen megjelenő QR-kód alapján.</summary>
    public async Task<AuthResponse> PairAsync(PairDeviceRequest request)
        => await ReadAsync<AuthResponse>(
            await _http.PostAsJsonAsync("api/auth/pair", request));

    /// <summary>Ismerős telefon belépése a regisztrált eszközzel.</summary>
    public async Task<AuthResponse> LoginAsync(DeviceLoginRequest request)
        => await ReadAsync<AuthResponse>(
            await _http.PostAsJsonAsync("api/auth/login", request));

    /// <summary>Új megerősítő levél kérése.</summary>
    public async Task ResendConfirmationAsync(string email)
        => await EnsureSuccessAsync(
            await _http.PostAsJsonAsync("api/auth/resend-confirmation", new EmailRequest(email)));

    /// <summary>Az oldal webes címe.</summary>
    public Uri WebPage(string path)
        => new(_http.BaseAddress!, path);

    // --- Belépési kérelmek: a gép kérdez, a telefon válaszol -----------------------

    /// <summary>Függőben lévő „itt akar belépni valaki" kérelmek.</summary>
    public async Task<List<LoginRequestDto>> GetPendingLoginsAsync()
        => await ReadAsync<List<LoginRequestDto>>(await _http.GetAsync("api/auth/login-requests"));
        
    /// <summary>Egy belépési kérelem adatai (id+token alapján).</summary>
    public async Task<LoginRequestDto?> InspectLoginAsync(Guid id, string token)
    {
        // The id and token travel in the JSON body rather than in the URL path.
        var response = await _http.PostAsJsonAsync(
            "api/auth/login-requests/inspect",
            new InspectLoginRequest(id, token));
        // ReadAsync throws on a non-success status, so null comes back only when a successful body
        // is literally JSON null.
        return await ReadAsync<LoginRequestDto>(response);
    }

    /// <summary>Jóváhagyja a belépést; az aláírást a telefon saját kulcsa készíti.</summary>
    public async Task ApproveLoginAsync(Guid id, ApproveLoginRequest approval)
        => await EnsureSuccessAsync(
            await _http.PostAsJsonAsync($"api/auth/login-requests/{id}/approve", approval));

    /// <summary>Elutasítja a belépési kérelmet.</summary>
    public async Task DenyLoginAsync(Guid id, string token)
        => await EnsureSuccessAsync(await _http.PostAsJsonAsync(
            $"api/auth/login-requests/{id}/deny", new InspectLoginRequest(id, token ?? "")));

    // --- Saját fiók ---

    public async Task<ProfileDto> GetProfileAsync()
        => await ReadAsync<ProfileDto>(await _http.GetAsync("api/account/profile"));

    public async Task UpdateNameAsync(string fullName)
        => await EnsureSuccessAsync(
            await _http.PutAsJsonAsync("api/account/name", new UpdateNameRequest(fullName)));

    public async Task RequestEmailChangeAsync(string email, string currentPassword)
        => await EnsureSuccessAsync(await _http.PutAsJsonAsync(
            "api/account/email", new UpdateEmailRequest(email, currentPassword)));

    /// <summary>
    /// The current password goes with the new one in a single PUT, and failure surfaces only as
    /// ApiException.
    /// </summary>
    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
        => await EnsureSuccessAsync(await _http.PutAsJsonAsync(
            "api/account/password", new ChangePasswordRequest(currentPassword, newPassword)));

    public async Task<List<DeviceDto>> GetDevicesAsync()
        => await ReadAsync<List<DeviceDto>>(await _http.GetAsync("api/account/devices"));

    public async Task RevokeDeviceAsync(Guid id)
        => await EnsureSuccessAsync(await _http.DeleteAsync($"api/account/devices/{id}"));

    /// <summary>
    /// The password is sent only as confirmation in the POST body, and the returned codes are read
    /// from the response.
    /// </summary>
    public async Task<RecoveryCodesDto> CreateRecoveryCodesAsync(string password)
        => await ReadAsync<RecoveryCodesDto>(await _http.PostAsJsonAsync(
            "api/account/recovery-codes", new PasswordConfirmRequest(password)));

    public async Task DisableTwoFactorAsync(string password)
        => await EnsureSuccessAsync(await _http.PostAsJsonAsync(
            "api/account/two-factor/disable", new PasswordConfirmRequest(password)));

    /// <summary>
    /// The status is checked before the body is read, so deserialization only ever sees 2xx
    /// content. The null-forgiving operator hides a JSON null body, which reaches callers as null
    /// even for a non-nullable T.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        await EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    internal static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        // A 2xx status returns without touching the body, so a later ReadAsync can still read it.
        if (response.IsSuccessStatusCode)
            return;

        // Az API hibája ProblemDetails – a „detail" mezőt mutatjuk a felhasználónak.
        string? detail = null;
        // Error bodies may not be JSON, such as an HTML page from a proxy. Any parse failure is
        // swallowed so the status-based message is used instead.
        try
        {
            var problem = await response.Content.ReadFromJsonAsync<ProblemInfo>();
            // Detail wins over Title. For example, {"title":"Bad Request"} with no detail gives
            // "Bad Request", and an empty JSON object leaves detail null.
            detail = problem?.Detail ?? problem?.Title;
        }
        catch
        {
            // Nem JSON-hiba (proxy HTML-je, stb.) – inkább a kód kerül elő.
        }

        // A parsed detail or title always wins. Otherwise 401 and 429 get their own messages, and
        // any other status shows its number, such as "(500)" for an internal server error.
        throw new ApiException(response.StatusCode, detail ?? response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "A belépés lejárt. Lépj be újra.",
            System.Net.HttpStatusCode.TooManyRequests => "Túl sok próbálkozás, várj egy percet.",
            _ => $"A szerver hibát adott ({(int)response.StatusCode}).",
        });
    }

    /// <summary>
    /// Only these two ProblemDetails fields are read. The JSON web defaults match "detail" and
    /// "title" case-insensitively and ignore any other properties.
    /// </summary>
    private record ProblemInfo(string? Title, string? Detail);
}
