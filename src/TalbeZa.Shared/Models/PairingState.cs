namespace TalbeZa.Shared.Models;

/// <summary>Where a pairing request (PC -> phone device registration) stands.</summary>
public enum PairingState
{
    /// <summary>
    /// Pending is 0, so an uninitialised value reads as pending.
    /// </summary>
    Pending = 0,
    Completed = 1,
    Expired = 2
}
