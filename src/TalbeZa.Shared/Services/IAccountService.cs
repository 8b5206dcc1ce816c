using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalbeZa.Shared.Models;

namespace TalbeZa.Shared.Services;

/// <summary>Profile, devices and security of the signed-in account.</summary>
public interface IAccountService
{
    /// <summary>
    /// Profile of the signed-in account only; no user id is passed.
    /// </summary>
    Task<ProfileDto> GetProfileAsync();

    /// <summary>Changes the display name.</summary>
    Task UpdateNameAsync(string fullName);

    /// <summary>Kapcsolat → Email cím módosítása.</summary>
    Task RequestEmailChangeAsync(string email, string currentPassword);

    /// <summary>Jelszó és hitelesítés → Jelszó módosítása.</summary>
    Task ChangePasswordAsync(string currentPassword, string newPassword);

    /// <summary>Eszközök → Fiókhoz csatlakoztatott eszközök.</summary>
    Task<IReadOnlyList<DeviceDto>> GetDevicesAsync();

    /// <summary>Hitelesítő eszközök: kivétel.</summary>
    Task RevokeDeviceAsync(Guid deviceId);

    /// <summary>Hitelesítő eszközök: recovery codes.</summary>
    Task<IReadOnlyList<string>> CreateRecoveryCodesAsync(string password);

    /// <summary>
    /// Requires the password again, like recovery-code creation.
    /// </summary>
    Task DisableTwoFactorAsync(string password);
}
