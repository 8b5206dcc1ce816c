/*
 * Implements the account operations by passing each call straight to AuthApi and keeping no state
 * of its own.
 */
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Services;

public class ApiAccountService : IAccountService
{
    private readonly AuthApi api;

    public ApiAccountService(AuthApi api) => this.api = api;

    public Task<ProfileDto> GetProfileAsync() => api.GetProfileAsync();
    public Task UpdateNameAsync(string fullName) => api.UpdateNameAsync(fullName);
    public Task RequestEmailChangeAsync(string email, string currentPassword) => api.RequestEmailChangeAsync(email, currentPassword);
    public Task ChangePasswordAsync(string currentPassword, string newPassword) => api.ChangePasswordAsync(currentPassword, newPassword);
    /// <summary>
    /// Awaits only so the API's device list can be returned as a read-only list.
    /// </summary>
    public async Task<IReadOnlyList<DeviceDto>> GetDevicesAsync() => await api.GetDevicesAsync();
    public Task RevokeDeviceAsync(Guid deviceId) => api.RevokeDeviceAsync(deviceId);
    /// <summary>
    /// Returns just the Codes list from the API response and drops the rest of the response object.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateRecoveryCodesAsync(string password) => (await api.CreateRecoveryCodesAsync(password)).Codes;
    public Task DisableTwoFactorAsync(string password) => api.DisableTwoFactorAsync(password);
}
