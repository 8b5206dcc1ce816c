/*
 * Maps each company operation onto one HTTP call under api/companies, sent through the injected
 * HttpClient with relative paths, so the client's base address decides the server. Each response
 * goes to AuthApi: ReadAsync with the expected type when a value comes back, and
 * EnsureSuccessAsync when only success matters. The class keeps no state beyond the client. The
 * selected company is not cached; GetCurrentAsync and SelectAsync both address
 * api/companies/current.
 */
using System.Net;
using System.Net.Http.Json;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Services;

/// <summary>
/// Thin HTTP wrapper; every non-success status is turned into an error by AuthApi, apart from the
/// explicit null cases below.
/// </summary>
public class ApiCompanyService(HttpClient http) : ICompanyService
{
    /// <summary>
    /// The reply is read as a List&lt;CompanyListItem&gt; and exposed through the interface as
    /// IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<CompanyListItem>> ListAsync() =>
        await AuthApi.ReadAsync<List<CompanyListItem>>(await http.GetAsync("api/companies"));

    public async Task<CompanyListItem?> GetCurrentAsync()
    {
        var response = await http.GetAsync("api/companies/current");
        // 204 means no company is currently selected, and is returned as null.
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await AuthApi.ReadAsync<CompanyListItem>(response);
    }

    /// <summary>
    /// PUT targets the same current resource that GetCurrentAsync reads, with the id wrapped in
    /// SelectCompanyRequest. The selected company is then read back from the reply.
    /// </summary>
    public async Task<CompanyListItem> SelectAsync(Guid id) =>
        await AuthApi.ReadAsync<CompanyListItem>(
            await http.PutAsJsonAsync("api/companies/current", new SelectCompanyRequest(id)));

    public async Task<CompanyDetail?> GetAsync(Guid id)
    {
        var response = await http.GetAsync($"api/companies/{id}");
        // 404 is returned as null so a missing company is not an error.
        return response.StatusCode == HttpStatusCode.NotFound
            ? null
            : await AuthApi.ReadAsync<CompanyDetail>(response);
    }

    /// <summary>
    /// The reply body is read as the Guid of the newly created company.
    /// </summary>
    public async Task<Guid> CreateAsync(NewCompanyInput input) =>
        await AuthApi.ReadAsync<Guid>(await http.PostAsJsonAsync("api/companies", input));

    /// <summary>
    /// Basics and contact details are saved by separate PUTs, and only the success of each is
    /// checked.
    /// </summary>
    public async Task SaveBasicsAsync(Guid id, CompanyBasicsInput input) =>
        await AuthApi.EnsureSuccessAsync(await http.PutAsJsonAsync($"api/companies/{id}/basics", input));

    public async Task SaveContactAsync(Guid id, CompanyContactInput input) =>
        await AuthApi.EnsureSuccessAsync(await http.PutAsJsonAsync($"api/companies/{id}/contact", input));

    /// <summary>
    /// Save uses PUT for both create and update; the returned Guid is the id of the saved address.
    /// </summary>
    public async Task<Guid> SaveAddressAsync(Guid companyId, CompanyAddressDto address) =>
        await AuthApi.ReadAsync<Guid>(
            await http.PutAsJsonAsync($"api/companies/{companyId}/addresses", address));

    public async Task DeleteAddressAsync(Guid companyId, Guid addressId) =>
        await AuthApi.EnsureSuccessAsync(await http.DeleteAsync($"api/companies/{companyId}/addresses/{addressId}"));

    /// <summary>
    /// As with addresses, a single PUT covers both create and update, and the reply is read as a
    /// Guid.
    /// </summary>
    public async Task<Guid> SaveBankAccountAsync(Guid companyId, CompanyBankAccountDto account) =>
        await AuthApi.ReadAsync<Guid>(
            await http.PutAsJsonAsync($"api/companies/{companyId}/bank-accounts", account));

    public async Task DeleteBankAccountAsync(Guid companyId, Guid accountId) =>
        await AuthApi.EnsureSuccessAsync(await http.DeleteAsync($"api/companies/{companyId}/bank-accounts/{accountId}"));

    public async Task<Guid> SaveActivityAsync(Guid companyId, CompanyActivityDto activity) =>
        await AuthApi.ReadAsync<Guid>(
            await http.PutAsJsonAsync($"api/companies/{companyId}/activities", activity));

    public async Task DeleteActivityAsync(Guid companyId, Guid activityId) =>
        await AuthApi.EnsureSuccessAsync(await http.DeleteAsync($"api/companies/{companyId}/activities/{activityId}"));

    /// <summary>
    /// Access is granted by a PUT to the members collection. RemoveAccessAsync deletes the entry
    /// again, addressed by the int user id.
    /// </summary>
    public async Task GrantAccessAsync(Guid companyId, GrantAccessInput input) =>
        await AuthApi.EnsureSuccessAsync(await http.PutAsJsonAsync($"api/companies/{companyId}/members", input));

    public async Task RemoveAccessAsync(Guid companyId, int userId) =>
        await AuthApi.EnsureSuccessAsync(await http.DeleteAsync($"api/companies/{companyId}/members/{userId}"));
}
