namespace TalbeZa.Shared.Models;

/// <summary>
/// A company's page as one aggregate: its base record, contact, lists and who may see it. The
/// tabs compare it by reference, so every read gives a new instance.
/// </summary>
public record CompanyDetail(
    Guid Id,
    CompanyBasicsInput Basics,
    CompanyContactInput Contact,
    IReadOnlyList<CompanyAddressDto> Addresses,
    IReadOnlyList<CompanyBankAccountDto> BankAccounts,
    IReadOnlyList<CompanyActivityDto> Activities,
    IReadOnlyList<CompanyMemberDto> Members,
    string? OfficeName,
    string? ResponsibleName,
    string? UpdatedByName,
    DateTime UpdatedAt,
    bool CanEdit,
    bool CanManageAccess);
