using System;
using System.Threading.Tasks;
using TalbeZa.Shared.Models;

namespace TalbeZa.Shared.Services;

/// <summary>
/// Starts and watches a phone-pairing request: one of the user's existing
/// devices adding a new one.
/// </summary>
public interface IPhonePairing
{
    /// <summary>True when this host can offer pairing.</summary>
    bool IsSupported { get; }

    /// <summary>Starts a pairing request.</summary>
    Task<PairingStart> StartAsync();

    /// <summary>Re-checks a pairing started here.</summary>
    Task<PairingStatus> GetStatusAsync(Guid id);
}
