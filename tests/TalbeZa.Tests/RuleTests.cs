/*
 * Unit tests for the shared validation and formatting helpers: account rules, company rules,
 * address formatting, QR payload parsing and navigation items. The validators return null for
 * accepted input and a Hungarian user-facing message otherwise, so each case pairs an input with
 * the exact expected message or null. No API fixture is involved. The Company helper at the end
 * builds a minimal CompanyDetail, and the MissingData test varies it through record
 * with-expressions.
 */
using TalbeZa.Shared.Layout;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Tests;

public class AccountRuleTests
{
    /// <summary>
    /// Empty input asks for the name, and a single word asks for both names. A digit fails the
    /// character rule. Leading, trailing and repeated spaces are accepted, and so are apostrophes,
    /// hyphens and accented letters.
    /// </summary>
    [Theory]
    [InlineData("", "Add meg a teljes neved.")]
    [InlineData("Kovács", "Add meg a vezeték- és a keresztneved is.")]
    [InlineData("Kovács 2 Anna", "A névben csak betű, szóköz, kötőjel, aposztróf és pont lehet.")]
    [InlineData("  Kovács   Anna ", null)]
    [InlineData("O'Brien-Nagy Éva", null)]
    public void FullName(string name, string? expected) =>
        Assert.Equal(expected, AccountRules.ValidateFullName(name));

    /// <summary>
    /// Seven characters plus 200 letters makes 207, past the limit of 200. The input still has two
    /// valid words, so only the length rule can fail.
    /// </summary>
    [Fact]
    public void FullNameLongerThanTheLimitIsRefused() =>
        Assert.Equal("A név legfeljebb 200 karakter lehet.", AccountRules.ValidateFullName("Kovács " + new string('a', 200)));

    /// <summary>
    /// A domain without a dot and an address with an inner space are both refused. Surrounding
    /// spaces pass, so validation trims the input first.
    /// </summary>
    [Theory]
    [InlineData("", "Add meg az e-mail címed.")]
    [InlineData("anna@example", "Ez nem érvényes e-mail cím.")]
    [InlineData("anna @example.hu", "Ez nem érvényes e-mail cím.")]
    [InlineData(" anna@example.hu ", null)]
    public void Email(string email, string? expected) =>
        Assert.Equal(expected, AccountRules.ValidateEmail(email));

    /// <summary>
    /// Two spellings that differ only in case and surrounding spaces must give the same key, so
    /// they map to one account.
    /// </summary>
    [Fact]
    public void EmailKeyIgnoresCaseAndSpaces() =>
        Assert.Equal(AccountRules.EmailKey("Anna@Example.hu"), AccountRules.EmailKey(" anna@example.HU "));

    /// <summary>
    /// The first input is seven characters and fails on length first. The next two lack an
    /// upper-case letter and a digit respectively, and both get the same combined message.
    /// </summary>
    [Theory]
    [InlineData("Rövid1A", "A jelszó legalább 8 karakter legyen.")]
    [InlineData("csakkisbetu1", "A jelszóban legyen kisbetű, nagybetű és szám is.")]
    [InlineData("NincsSzamBenne", "A jelszóban legyen kisbetű, nagybetű és szám is.")]
    [InlineData("Jelszo123", null)]
    public void Password(string password, string? expected) =>
        Assert.Equal(expected, AccountRules.ValidatePassword(password));

    /// <summary>
    /// Three characters plus 126 makes 129, one over the limit, while the required letter and digit
    /// mix is met.
    /// </summary>
    [Fact]
    public void PasswordLongerThanTheLimitIsRefused() =>
        Assert.Equal("A jelszó legfeljebb 128 karakter lehet.", AccountRules.ValidatePassword("Aa1" + new string('x', 126)));

    /// <summary>
    /// Three words give the initials of the first and last word in upper case, and one word gives
    /// one letter. Punctuation alone or null gives "?".
    /// </summary>
    [Theory]
    [InlineData("anna  mária kiss", "AK")]
    [InlineData("Éva", "É")]
    [InlineData(" . ", "?")]
    [InlineData(null, "?")]
    public void Initials(string? name, string expected) =>
        Assert.Equal(expected, AccountRules.Initials(name));
}

public class CompanyRuleTests
{
    /// <summary>
    /// Up to eight digits are kept as typed, and a ninth opens a hyphenated group. Digits past the
    /// eleventh are dropped, so 14 digits give "12345678-1-23".
    /// </summary>
    [Theory]
    [InlineData("1234567", "1234567")]
    [InlineData("123456781", "12345678-1")]
    [InlineData("12345678123999", "12345678-1-23")]
    public void TaxNumberIsFormattedWhileTyping(string input, string expected) =>
        Assert.Equal(expected, CompanyRules.FormatTaxNumber(input));

    /// <summary>
    /// Only digits are counted, so "12345678-1-2" reports 10. The ninth digit must lie between 1
    /// and 5, so 6 and 0 are both refused.
    /// </summary>
    [Theory]
    [InlineData("", "Add meg az adószámot.")]
    [InlineData("12345678-1-2", "Az adószám 11 számjegyből áll (most 10).")]
    [InlineData("12345678-6-23", "Érvénytelen adószám: a 9. számjegy (ÁFA-kód) csak 1 és 5 közötti lehet.")]
    [InlineData("12345678-0-23", "Érvénytelen adószám: a 9. számjegy (ÁFA-kód) csak 1 és 5 közötti lehet.")]
    [InlineData("12345678-2-42", null)]
    public void TaxNumber(string input, string? expected) =>
        Assert.Equal(expected, CompanyRules.ValidateTaxNumber(input));

    /// <summary>
    /// A name made only of whitespace counts as missing.
    /// </summary>
    [Theory]
    [InlineData("   ", "Add meg a vállalkozás nevét.")]
    [InlineData("Példa Kft.", null)]
    public void Name(string name, string? expected) =>
        Assert.Equal(expected, CompanyRules.ValidateName(name));

    /// <summary>
    /// Hyphens are ignored and only 16 or 24 digits pass, so 15 digits are refused.
    /// </summary>
    [Theory]
    [InlineData("1234567812345678", null)]
    [InlineData("12345678-12345678-12345678", null)]
    [InlineData("12345678-1234567", "A bankszámlaszám 16 vagy 24 számjegyből áll.")]
    public void BankAccount(string input, string? expected) =>
        Assert.Equal(expected, CompanyRules.ValidateBankAccount(input));

    /// <summary>
    /// Spaces are stripped and the digits are grouped by eight. The 18-digit input leaves a
    /// trailing group of two, so formatting does not enforce a valid length.
    /// </summary>
    [Fact]
    public void BankAccountIsGroupedByEight() =>
        Assert.Equal("12345678-12345678-12", CompanyRules.FormatBankAccount("1234 5678 1234 5678 12"));

    [Fact]
    public void OptionalEmailOnlyCheckedWhenGiven()
    {
        // Blank input counts as not given and passes, while any text given must be a valid email.
        Assert.Null(CompanyRules.ValidateOptionalEmail(" "));
        Assert.Equal("Ez nem érvényes e-mail cím.", CompanyRules.ValidateOptionalEmail("nem-email"));
    }

    [Fact]
    public void MissingDataNamesEachGapWithItsTab()
    {
        // For a sole trader, a null registration and an empty statistical number are both
        // reported, under the label "nyilvántartási szám". Each gap is paired with the tab that
        // holds it: empty for the basic fields, "cimek" for addresses and "tevekenysegek" for
        // activities.
        var company = Company(registration: null, statistical: "", soleTrader: true);
        Assert.Equal(
            [("nyilvántartási szám", ""), ("statisztikai számjel", ""), ("székhely", "cimek"), ("főtevékenység", "tevekenysegek")],
            CompanyRules.MissingData(company));

        // A headquarters address with every field empty satisfies the address check, and one
        // primary activity satisfies the activity check.
        var complete = Company("01-09-123456", "12345678-6920-113-01", soleTrader: false) with
        {
            Addresses = [CompanyAddressDto.Empty(AddressType.Site), CompanyAddressDto.Empty(AddressType.Headquarters)],
            Activities = [CompanyActivityDto.Empty with { Code = "6920", IsPrimary = true }],
        };
        Assert.Empty(CompanyRules.MissingData(complete));
        // A whitespace-only registration counts as missing. For a company that is not a sole
        // trader, the label becomes "cégjegyzékszám".
        Assert.Equal([("cégjegyzékszám", "")], CompanyRules.MissingData(complete with { Basics = complete.Basics with { RegistrationNumber = " " } }));
    }

    [Fact]
    public void FiscalYearEndInHungarian()
    {
        Assert.Equal("december 31.", CompanyRules.FiscalYearEnd(12, 31));
        // Month 13 is out of range and yields a dash instead of throwing.
        Assert.Equal("–", CompanyRules.FiscalYearEnd(13, 1));
    }

    /// <summary>
    /// The name, a valid tax number, the year end of 12/31 and the empty address, activity and
    /// other lists are fixed. Only the registration, the statistical number and the sole-trader
    /// flag vary.
    /// </summary>
    internal static CompanyDetail Company(string? registration, string? statistical, bool soleTrader) => new(
        Guid.NewGuid(),
        new CompanyBasicsInput("Példa", "12345678-2-42", soleTrader, CompanyStatus.Active, null, statistical,
            registration, null, null, null, null, 12, 31, FinancialStatementType.Annual),
        new CompanyContactInput(null, null, null), [], [], [], [], null, null, null, DateTime.UtcNow, true, true);
}

public class AddressTests
{
    [Fact]
    public void OneLineJoinsTheFilledParts()
    {
        var address = CompanyAddressDto.Empty(AddressType.Headquarters) with
        {
            PostalCode = "1051", City = "Budapest", StreetName = "Kossuth Lajos", StreetType = "út",
            HouseNumber = "5.", Building = "B", Floor = "1", Door = "2", ParcelNumber = "1234",
        };
        // The parts are joined in a fixed order: the postal code and city, then the street and
        // house number, then building "ép.", floor "em." and door. The parcel number is added last
        // in parentheses.
        Assert.Equal("1051 Budapest, Kossuth Lajos út 5. B. ép. 1. em. 2. (hrsz. 1234)", address.OneLine());
    }

    [Fact]
    public void OneLineWithoutStreetOrCity()
    {
        Assert.Equal("Budapest", (CompanyAddressDto.Empty(AddressType.Site) with { City = "Budapest" }).OneLine());
        // A city alone is returned bare, and an address with no parts gives a placeholder.
        Assert.Equal("(üres cím)", CompanyAddressDto.Empty(AddressType.Site).OneLine());
    }
}

public class QrPayloadTests
{
    [Fact]
    public void ParsesBothKinds()
    {
        var id = Guid.NewGuid();
        Assert.Equal(new QrPayload(QrKind.Login, id, "abc"), QrPayload.TryParse($"talbeza-qr|login|{id}|abc"));
        // The format is prefix|kind|guid|secret, with kind login or pair. Surrounding whitespace,
        // including a trailing newline, is trimmed before parsing.
        Assert.Equal(new QrPayload(QrKind.Pair, id, "xyz"), QrPayload.TryParse($" talbeza-qr|pair|{id}|xyz\n"));
    }

    /// <summary>
    /// Null, foreign text, a non-GUID id, an unknown kind, an empty last part and a wrong prefix
    /// all give null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://example.com")]
    [InlineData("talbeza-qr|login|nem-guid|abc")]
    [InlineData("talbeza-qr|device|3f2504e0-4f89-11d3-9a0c-0305e82c3301|abc")]
    [InlineData("talbeza-qr|login|3f2504e0-4f89-11d3-9a0c-0305e82c3301|")]
    [InlineData("talbeza-auth|login|3f2504e0-4f89-11d3-9a0c-0305e82c3301|abc")]
    public void AnythingElseIsNull(string? text) => Assert.Null(QrPayload.TryParse(text));
}

public class NavItemTests
{
    /// <summary>
    /// A section is active on its own path and its subpaths. A path that only shares a prefix, such
    /// as "irodak", does not count.
    /// </summary>
    [Theory]
    [InlineData("iroda", true)]
    [InlineData("iroda/vallalkozasok", true)]
    [InlineData("irodak", false)]
    [InlineData("", false)]
    public void SectionIsActiveOnItsSubpages(string path, bool expected) =>
        Assert.Equal(expected, NavItems.Office.IsActive(path));

    [Fact]
    public void HomeIsActiveOnlyAtTheRoot()
    {
        Assert.True(NavItems.Home.IsActive(""));
        Assert.False(NavItems.Home.IsActive("profil"));
    }

    [Fact]
    public void AdminItemOnlyForAdmins()
    {
        // The local helper builds a principal with a single role claim, so visibility depends on
        // the role alone.
        System.Security.Claims.ClaimsPrincipal User(string role) => new(new System.Security.Claims.ClaimsIdentity(
            [new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, role)], "test"));
        Assert.True(NavItems.Admin.IsVisibleTo(User("Admin")));
        Assert.False(NavItems.Admin.IsVisibleTo(User("Accountant")));
        Assert.True(NavItems.Office.IsVisibleTo(User("Client")));
    }
}
