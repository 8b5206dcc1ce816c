/*
 * Maps company enum values to Hungarian display labels. Each method ends in a catch-all arm, so
 * any value it does not list, including an undefined numeric cast, gets a default label: "Aktív"
 * for status, "Székhely" for address, "Éves beszámoló" for statements and "Megtekintő" for
 * permissions.
 */
namespace TalbeZa.Shared.Models;

public static class CompanyTexts
{
    public static string Status(CompanyStatus status) => status switch
    {
        CompanyStatus.Suspended => "Szünetel",
        CompanyStatus.Inactive => "Megszűnt",
        _ => "Aktív"
    };

    public static string Address(AddressType type) => type switch
    {
        AddressType.Site => "Telephely",
        AddressType.Branch => "Fióktelep",
        _ => "Székhely"
    };

    /// <summary>
    /// Every type other than Ovtj shows "TEÁOR".
    /// </summary>
    public static string Activity(ActivityCodeType type) => type == ActivityCodeType.Ovtj ? "ÖVTJ" : "TEÁOR";

    public static string Statement(FinancialStatementType type) => type switch
    {
        FinancialStatementType.SimplifiedAnnual => "Egyszerűsített éves beszámoló",
        FinancialStatementType.Micro => "Mikrogazdálkodói beszámoló",
        FinancialStatementType.None => "Nem készít beszámolót",
        _ => "Éves beszámoló"
    };

    public static string Permission(CompanyPermission permission) => permission switch
    {
        CompanyPermission.Owner => "Tulajdonos",
        CompanyPermission.Editor => "Szerkesztő",
        _ => "Megtekintő"
    };
}
