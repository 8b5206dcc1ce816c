/*
 * Implements IPhonePairing by reporting IsSupported as false and throwing
 * PlatformNotSupportedException from both calls, so callers need to check IsSupported first.
 */
using System;
using System.Threading.Tasks;
using TalbeZa.Shared.Models;

namespace TalbeZa.Shared.Services;

public sealed class UnsupportedPhonePairing : IPhonePairing
{
    public bool IsSupported => false;

    public Task<PairingStart> StartAsync() => throw new PlatformNotSupportedException();

    public Task<PairingStatus> GetStatusAsync(Guid id) => throw new PlatformNotSupportedException();
}
