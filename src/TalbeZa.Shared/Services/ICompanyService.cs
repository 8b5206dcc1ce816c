using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalbeZa.Shared.Models;

namespace TalbeZa.Shared.Services;

/// <summary>Everything the UI needs for companies and their sub-resources.</summary>
public interface ICompanyService
{
    /// <summary>
    /// Only companies the current user may access, per their role and access grants.
    /// </summary>
    Task<IReadOnlyList<CompanyListItem>> ListAsync();

    /// <summary>The user's selected/default company, or null if they have none.</summary>
    Task<CompanyListItem?> GetCurrentAsync();

    /// <summary>
    /// Makes the company current and returns it.
    /// </summary>
    Task<CompanyListItem> SelectAsync(Guid id);

    /// <summary>
    /// Null when the company is missing or not visible to the user.
    /// </summary>
    Task<CompanyDetail?> GetAsync(Guid id);

    /// <summary>Creates a company; returns the new id.</summary>
    Task<Guid> CreateAsync(NewCompanyInput input);

    /// <summary>
    /// Basics and contact are saved separately so one form does not overwrite the other.
    /// </summary>
    Task SaveBasicsAsync(Guid id, CompanyBasicsInput input);

    Task SaveContactAsync(Guid id, CompanyContactInput input);

    /// <summary>Adds or updates an address; returns its id. Pass Id = null for new.</summary>
    Task<Guid> SaveAddressAsync(Guid companyId, CompanyAddressDto address);

    Task DeleteAddressAsync(Guid companyId, Guid addressId);

    /// <summary>Adds or updates a bank account; returns its id. Pass Id = null for new.</summary>
    Task<Guid> SaveBankAccountAsync(Guid companyId, CompanyBankAccountDto account);

    Task DeleteBankAccountAsync(Guid companyId, Guid accountId);

    /// <summary>Adds or updates an activity; returns its id. Pass Id = null for new.</summary>
    Task<Guid> SaveActivityAsync(Guid companyId, CompanyActivityDto activity);

    Task DeleteActivityAsync(Guid companyId, Guid activityId);

    /// <summary>
    /// Adds a Direct access row; access from an office assignment is derived, not granted here.
    /// </summary>
    Task GrantAccessAsync(Guid companyId, GrantAccessInput input);

    /// <summary>
    /// Users are keyed by int here, while companies and their sub-resources use Guid ids.
    /// </summary>
    Task RemoveAccessAsync(Guid companyId, int userId);
}
