namespace TalbeZa.Shared.Models;

/// <summary>Why a QR was shown.</summary>
public enum QrKind
{
    /// <summary>Lets the PC's waiting login be claimed.</summary>
    Login = 0,
    /// <summary>Binds a new device to the user.</summary>
    Pair = 1
}
