namespace TalbeZa.Shared.Models;

/// <summary>
/// A cég egyetlen címének a megjelenítési modellje.
/// Az Address.Id a Guid.Empty (legelső felvitelnél / nem létező cég esetén).
/// </summary>
public record CompanyAddressDto(
    Guid Id,
    AddressType Type,
    string? PostalCode,
    string? City,
    string? StreetName,
    string? StreetType,
    string? HouseNumber,
    string? Building,
    string? Staircase,
    string? Floor,
    string? Door,
    string? ParcelNumber,
    DateOnly? ActivityStart,
    DateOnly? ActivityEnd)
{
    /// <summary>Üres cím sablon a kiválasztott típussal.</summary>
    public static CompanyAddressDto Empty(AddressType type) => new(
        Guid.Empty, type, null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// A fejlécben használt összefoglaló egy sorban:
    /// "1051 Budapest, Kossuth Lajos út 5. 123. ép. A. lph. 1. em. 2. (hrsz. 1234)" formában.
    /// Üres címnél a "(üres cím)" szöveget adja vissza.
    /// </summary>
    public string OneLine()
    {
        // Utca, közterület jellege és házszám; a házszám végére egyetlen pont kerül.
        var streetLine = string.Join(" ", new[]
        {
            StreetName,
            StreetType,
            HouseNumber is { Length: > 0 }
                ? HouseNumber.TrimEnd('.') + "." : null
        }.Where(p => !string.IsNullOrWhiteSpace(p)));

        // Építmény rész: "ép.", "lph.", "em.", majd az ajtó
        var parts = new string?[]
        {
            Building  is { Length: > 0 } ? $"{Building}. ép."   : null,
            Staircase is { Length: > 0 } ? $"{Staircase}. lph."   : null,
            Floor     is { Length: > 0 } ? $"{Floor}. em."      : null,
            Door      is { Length: > 0 } ? $"{Door}."           : null,
        };
        // A null-only filter is enough here: each entry is either null or a non-empty formatted
        // piece, e.g. Floor "1" becomes "1. em.".
        var structureLine = string.Join(" ", parts.Where(p => p != null));

        // Irányítószám + város
        var cityLine = string.Join(" ", new[] { PostalCode, City }
            .Where(p => !string.IsNullOrWhiteSpace(p)));

        // Neither piece is ever null, only possibly empty; the comma appears only when both exist,
        // e.g. "1051 Budapest, Kossuth Lajos út 5.".
        var result = string.Join(", ", new[] { cityLine, streetLine }
            .Where(p => p.Length > 0));
        // Building details follow after a plain space rather than a comma, so they continue the
        // house number.
        if (structureLine.Length > 0)
            result = result + " " + structureLine;

        if (ParcelNumber is { Length: > 0 })
            result = result + " (hrsz. " + ParcelNumber + ")";

        // The placeholder is returned only when no piece produced any text.
        return result.Length > 0 ? result : "(üres cím)";
    }
}
