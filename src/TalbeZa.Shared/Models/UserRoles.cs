/*
 * Converts between UserRole values and their Hungarian display names in both directions.
 */
namespace TalbeZa.Shared.Models;

public static class UserRoles
{
    public static string DisplayName(UserRole role) => role switch
    {
        UserRole.Accountant => "Könyvelő",
        UserRole.OfficeManager => "Irodavezető",
        UserRole.Admin => "Admin",
        _ => "Ügyfél"
    };

    /// <summary>
    /// Matches only these exact strings. Any other case or spacing returns null rather than Client.
    /// </summary>
    public static UserRole? FromLegacyName(string name) => name switch
    {
        "Ügyfél" => UserRole.Client,
        "Könyvelő" => UserRole.Accountant,
        "Irodavezető" => UserRole.OfficeManager,
        "Admin" => UserRole.Admin,
        _ => null
    };
}
