/*
 * Records for listing companies, each with the caller's permission on it, and for choosing one
 * company by its Id.
 */
namespace TalbeZa.Shared.Models;

public record CompanyListItem(
    Guid Id,
    string Name,
    string? TaxNumber,
    CompanyStatus Status,
    bool IsSoleTrader,
    string? OfficeName,
    CompanyPermission Permission);

public record SelectCompanyRequest(Guid Id);
