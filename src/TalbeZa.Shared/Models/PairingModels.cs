namespace TalbeZa.Shared.Models;

/// <summary>
/// Current state of the pairing waiting room.
/// </summary>
public record PairingStatus(PairingState State, string? DeviceName);

/// <summary>
/// One-use login challenge. The caller has to sign <paramref name="Nonce"/> with the
/// private key the desktop generated locally.
/// </summary>
public record ChallengeResponse(Guid ChallengeId, string Nonce);

/// <summary>
/// What the caller sends back to complete a challenge.
/// </summary>
public record SignedChallenge(Guid ChallengeId, string Signature);

/// <summary>
/// The public key the desktop stamps into account-related requests —
/// registration, in-app pairing, and standalone login — so the backend knows
/// which keypair to verify the matching signed challenge against.
/// </summary>
public record DeviceKeyProof(
    string DeviceName,
    string PublicKey,
    Guid ChallengeId,
    string Signature);

/// <summary>
/// Create a brand-new account AND enlist this desktop as its first device in one step.
/// </summary>
public record AppRegisterRequest(
    string FullName,
    string Email,
    string Password,
    DeviceKeyProof Device);

/// <summary>
/// Standalone password login typed directly on the desktop (no pairing token).
/// </summary>
public record PasswordDeviceRequest(string Email, string Password, DeviceKeyProof Device);

/// <summary>
/// Approve a waiting desktop from inside the app. <paramref name="Token"/> ties
/// back to the pairing being approved.
/// </summary>
public record PairDeviceRequest(Guid PairingId, string Token, DeviceKeyProof Device);

/// <summary>
/// Sign-in for an already-enlisted desktop that proves device identity via a signed
/// challenge instead of a password.
/// </summary>
public record DeviceLoginRequest(Guid DeviceId, Guid ChallengeId, string Signature);
