/*
 * Positional records holding company data: a member row with its permission and the source of that
 * access, plus input shapes for editing basics and contact details, creating a company, and
 * granting a permission by email.
 */
using System;

namespace TalbeZa.Shared.Models;

public record CompanyMemberDto(
    int UserId,
    string FullName,
    string Email,
    CompanyPermission Permission,
    CompanyAccessSource Source);

/// <summary>
/// The fiscal year end is kept as separate month and day ints, and nothing here checks that they
/// form a real date.
/// </summary>
public record CompanyBasicsInput(
    string? Name,
    string? TaxNumber,
    bool IsSoleTrader,
    CompanyStatus Status,
    string? EuVatNumber,
    string? StatisticalNumber,
    string? RegistrationNumber,
    DateOnly? BusinessStartDate,
    DateOnly? BusinessEndDate,
    DateOnly? RelationshipStartedOn,
    DateOnly? RelationshipEndedOn,
    int FiscalYearEndMonth,
    int FiscalYearEndDay,
    FinancialStatementType FinancialStatementType);

public record CompanyContactInput(
    string? Email,
    string? Website,
    string? Phone);

public record NewCompanyInput(
    string? Name,
    string? TaxNumber,
    bool IsSoleTrader);

public record GrantAccessInput(
    string Email,
    CompanyPermission Permission);
