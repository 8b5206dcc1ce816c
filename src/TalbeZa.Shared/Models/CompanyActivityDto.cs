namespace TalbeZa.Shared.Models;

/// <summary>
/// A cég egyetlen tevékenység-bejegyzésének a megjelenítési modellje.
/// Id = Guid.Empty (legelső felvitelnél / nem létező cég esetén).
/// </summary>
public record CompanyActivityDto(
    Guid Id,
    ActivityCodeType Type,
    string Code,
    string Name,
    bool IsPrimary,
    DateOnly? StartedAt,
    DateOnly? EndedAt)
{
    /// <summary>
    /// Code and Name are non-nullable, so the template uses empty strings; every read builds a new
    /// instance.
    /// </summary>
    public static CompanyActivityDto Empty => new(
        Guid.Empty, ActivityCodeType.Teaor, "", "", false, null, null);
}
