using System.Net;
using System.Net.Http.Headers;

namespace TalbeZa.Services;

/// <summary>
/// Minden kérésre rákapcsolja a bejelentkezési tokent; 401-nél, ha a kérés tokennel ment,
/// kilépteti a felhasználót.
///
/// Időleges kapcsolat-hiba (HttpRequestException) olvasó kérésnél (GET) rövid várakozás
/// (400 ms, majd 1500 ms) után újrapróbálkozik, legfeljebb három próbálkozásig.
/// </summary>
public sealed class AuthHeaderHandler(AppSession session) : DelegatingHandler
{
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMilliseconds(400),
        TimeSpan.FromMilliseconds(1500),
    ];

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (session.Token is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // A GET is tried at most three times: first try plus one retry per RetryDelays entry (400
        // ms, then 1500 ms).
        var attempt = 0;
        HttpResponseMessage response;
        while (true)
        {
            try
            {
                response = await base.SendAsync(request, cancellationToken);
                break;
            }
            catch (HttpRequestException)
                when (request.Method == HttpMethod.Get
                      && attempt < RetryDelays.Length
                      && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(RetryDelays[attempt], cancellationToken);
            }

            attempt++;
        }

        // Only a request that carried a token signs the user out, so a 401 before sign-in does not
        // clear the session.
        if (response.StatusCode == HttpStatusCode.Unauthorized && request.Headers.Authorization is not null)
        {
            session.SignOut();
        }

        return response;
    }
}
