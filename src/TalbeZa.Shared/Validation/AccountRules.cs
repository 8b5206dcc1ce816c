/*
 * Normalizes and validates a person's full name, email and password, and derives initials from a
 * name. Each validator returns a Hungarian error message, or null for valid input. Before any
 * check, names are trimmed with inner whitespace runs collapsed to single spaces, and emails are
 * trimmed.
 */
using System.Text.RegularExpressions;

namespace TalbeZa.Shared.Validation;

public static partial class AccountRules
{
    public const int FullNameMaxLength = 200;
    public const int EmailMaxLength = 254;
    public const int PasswordMinLength = 8;
    public const int PasswordMaxLength = 128;

    /// <summary>
    /// The first character must be a letter or combining mark; after it only letters, marks,
    /// straight or typographic apostrophes, periods, hyphens and spaces are allowed.
    /// </summary>
    [GeneratedRegex("^[\\p{L}\\p{M}][\\p{L}\\p{M}'’.\\- ]*$")]
    private static partial Regex NameCharsRegex();

    /// <summary>
    /// Requires exactly one @, no whitespace, and a dot after the @ followed by at least two
    /// characters.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    public static string NormalizeFullName(string? fullName) =>
        WhitespaceRegex().Replace((fullName ?? "").Trim(), " ");

    public static string NormalizeEmail(string? email) => (email ?? "").Trim();

    /// <summary>
    /// The upper-invariant form lets two emails that differ only in letter case compare equal.
    /// </summary>
    public static string EmailKey(string? email) => NormalizeEmail(email).ToUpperInvariant();

    public static string? ValidateFullName(string? fullName)
    {
        var name = NormalizeFullName(fullName);
        if (name.Length == 0)
            return "Add meg a teljes neved.";
        if (name.Length > FullNameMaxLength)
            return $"A név legfeljebb {FullNameMaxLength} karakter lehet.";
        if (!NameCharsRegex().IsMatch(name))
            return "A névben csak betű, szóköz, kötőjel, aposztróf és pont lehet.";
        // Counts the space-separated parts that contain a letter: "Kiss Anna" gives 2 and passes,
        // while "Anna ." gives 1 and fails.
        var parts = name.Split(' ').Count(p => p.Any(char.IsLetter));
        return parts < 2 ? "Add meg a vezeték- és a keresztneved is." : null;
    }

    public static string? ValidateEmail(string? email)
    {
        var value = NormalizeEmail(email);
        if (value.Length == 0)
            return "Add meg az e-mail címed.";
        return value.Length <= EmailMaxLength && EmailRegex().IsMatch(value)
            ? null
            : "Ez nem érvényes e-mail cím.";
    }

    public static string? ValidatePassword(string? password)
    {
        // The password is not trimmed, so spaces count toward its length.
        var value = password ?? "";
        if (value.Length < PasswordMinLength)
            return $"A jelszó legalább {PasswordMinLength} karakter legyen.";
        if (value.Length > PasswordMaxLength)
            return $"A jelszó legfeljebb {PasswordMaxLength} karakter lehet.";
        return value.Any(char.IsLower) && value.Any(char.IsUpper) && value.Any(char.IsDigit)
            ? null
            : "A jelszóban legyen kisbetű, nagybetű és szám is.";
    }

    public static string Initials(string? fullName)
    {
        var parts = NormalizeFullName(fullName).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Any(char.IsLetter)).ToArray();
        if (parts.Length == 0)
            return "?";
        // Takes the first letter of the first and of the last part: "kiss anna mária" gives KM, a
        // single part gives one letter, and a name with no letters gives ?.
        var first = parts[0].First(char.IsLetter);
        var last = parts.Length > 1 ? parts[^1].First(char.IsLetter).ToString() : "";
        return (first + last).ToUpperInvariant();
    }
}
