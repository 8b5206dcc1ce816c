/*
 * Formats and validates company inputs (tax number, name, bank account and optional email), lists
 * missing registration data and formats a fiscal year end. The tax number and bank account helpers
 * first reduce their input to ASCII digits through Digits, so spaces, hyphens and letters are
 * ignored. The validators return a Hungarian message, or null when the input is valid.
 */
using System.Collections.Generic;
using System.Globalization;
using TalbeZa.Shared.Models;

namespace TalbeZa.Shared.Validation;

public static class CompanyRules
{
    public const int NameMaxLength = 200;
    public const int TaxNumberDigitCount = 11;

    /// <summary>
    /// Keeps only ASCII digits and truncates the result to max; null input gives an empty string.
    /// </summary>
    public static string Digits(string? input, int max = int.MaxValue)
    {
        var digits = new string((input ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length > max ? digits[..max] : digits;
    }

    public static string FormatTaxNumber(string? input)
    {
        var digits = Digits(input, TaxNumberDigitCount);
        // Up to 8 digits are returned unchanged, 9 as 8-1, and 10 or 11 as 8-1-rest: 12345678123
        // becomes 12345678-1-23.
        return digits.Length switch
        {
            <= 8 => digits,
            9 => $"{digits[..8]}-{digits[8..]}",
            _ => $"{digits[..8]}-{digits[8]}-{digits[9..]}"
        };
    }

    public static string? ValidateTaxNumber(string? input)
    {
        // No digit cap is applied here, so a 12-digit value reports its real count instead of
        // passing after truncation.
        var digits = Digits(input);
        if (digits.Length == 0)
            return "Add meg az adószámot.";
        if (digits.Length != TaxNumberDigitCount)
            return $"Az adószám {TaxNumberDigitCount} számjegyből áll (most {digits.Length}).";
        // The ninth digit (index 8) must be between 1 and 5.
        if (digits[8] is < '1' or > '5')
            return "Érvénytelen adószám: a 9. számjegy (ÁFA-kód) csak 1 és 5 közötti lehet.";
        return null;
    }

    public static string? ValidateName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            return "Add meg a vállalkozás nevét.";
        if (trimmed.Length > NameMaxLength)
            return $"A név legfeljebb {NameMaxLength} karakter lehet.";
        return null;
    }

    public static string FormatBankAccount(string? input)
    {
        var digits = Digits(input, 24);
        // Splits the digits into groups of 8, the last possibly shorter: 10 digits give
        // 12345678-90, and no digits give an empty string.
        var groups = Enumerable.Range(0, (digits.Length + 7) / 8)
            .Select(i => digits.Substring(i * 8, Math.Min(8, digits.Length - i * 8)));
        return string.Join('-', groups);
    }

    public static string? ValidateBankAccount(string? input)
    {
        var length = Digits(input).Length;
        // Only 16 or 24 digits pass, whatever separators surround them.
        return length is 16 or 24 ? null : "A bankszámlaszám 16 vagy 24 számjegyből áll.";
    }

    /// <summary>
    /// A blank or whitespace-only email counts as not given and is valid; anything else must pass
    /// the account email rules.
    /// </summary>
    public static string? ValidateOptionalEmail(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : AccountRules.ValidateEmail(email);

    /// <summary>
    /// Returns label and tab pairs: the registration and statistical number entries carry an empty
    /// tab, while the others name "cimek" or "tevekenysegek". The registration label depends on
    /// IsSoleTrader.
    /// </summary>
    public static IReadOnlyList<(string Label, string Tab)> MissingData(CompanyDetail company)
    {
        var missing = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(company.Basics.RegistrationNumber))
            missing.Add((company.Basics.IsSoleTrader ? "nyilvántartási szám" : "cégjegyzékszám", ""));
        if (string.IsNullOrWhiteSpace(company.Basics.StatisticalNumber))
            missing.Add(("statisztikai számjel", ""));
        if (!company.Addresses.Any(a => a.Type == AddressType.Headquarters))
            missing.Add(("székhely", "cimek"));
        if (!company.Activities.Any(a => a.IsPrimary))
            missing.Add(("főtevékenység", "tevekenysegek"));
        return missing;
    }

    /// <summary>
    /// A month outside 1–12 gives a dash; the day is printed as given, so (3, 31) gives "március
    /// 31.".
    /// </summary>
    public static string FiscalYearEnd(int month, int day) =>
        month is < 1 or > 12
            ? "–"
            : $"{CultureInfo.GetCultureInfo("hu-HU").DateTimeFormat.GetMonthName(month)} {day}.";
}
