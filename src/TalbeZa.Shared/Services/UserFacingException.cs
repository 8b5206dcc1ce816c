/*
 * Turns exceptions into Hungarian display messages: a UserFacingException shows its own text, HTTP
 * request failures and task cancellations (timeouts) get fixed messages, and anything else gets a
 * generic one.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalbeZa.Shared.Services;

public class UserFacingException(string message) : Exception(message);

public static class Errors
{
    public static string Message(Exception ex) => ex switch
    {
        UserFacingException => ex.Message,
        HttpRequestException => "Nem érem el a szervert. Ellenőrizd az internetkapcsolatot.",
        TaskCanceledException => "A szerver nem válaszolt időben. Próbáld újra.",
        _ => "Váratlan hiba történt. Próbáld újra."
    };
}
