using System.Net;
using TalbeZa.Shared.Services;

namespace TalbeZa.Services;

/// <summary>
/// A hibás kérésnél a szerver által küldött, a kezelőnek szóló üzeneten túl megőrzi
/// az állapotkódot is: azt a felület (pl. az ismeretlen készülékről érkező belépés)
/// nem szövegből, hanem kódból ismeri fel.
/// </summary>
public class ApiException(HttpStatusCode statusCode, string message) : UserFacingException(message)
{
    /// <summary>
    /// Kept so the interface can tell cases apart by status code instead of parsing the message
    /// text.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
}
