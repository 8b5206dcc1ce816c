namespace TalbeZa.Shared.Models;

/// <summary>
/// A cég egyetlen bankszámlájának a megjelenítési modellje.
/// Id = Guid.Empty (legelső felvitelnél / nem létező cég esetén).
/// </summary>
public record CompanyBankAccountDto(
    Guid Id,
    string? BankName,
    string? AccountNumber,
    string? Iban,
    string? Swift,
    string? Currency,
    bool IsPrimary,
    DateOnly? OpenedAt,
    DateOnly? ClosedAt)
{
    /// <summary>
    /// Expression-bodied, so every read builds a new instance; new accounts default to HUF and
    /// non-primary.
    /// </summary>
    public static CompanyBankAccountDto Empty => new(
        Guid.Empty, null, null, null, null, "HUF", false, null, null);
}
