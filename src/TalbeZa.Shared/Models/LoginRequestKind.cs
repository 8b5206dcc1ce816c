namespace TalbeZa.Shared.Models;

/// <summary>Why a person is being asked to approve a login.</summary>
public enum LoginRequestKind
{
    /// <summary>Logging in by scanning a QR — no password was entered.</summary>
    QrLogin = 0,
    /// <summary>A second sign-in attempt; the person already proved their password once.</summary>
    SecondFactor = 1
}
