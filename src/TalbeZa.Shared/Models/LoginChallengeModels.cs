/*
 * Records for login challenges and for approving them, plus a helper that builds the bytes an
 * approval signature is made over.
 */
using System.Text;

namespace TalbeZa.Shared.Models;

public record LoginRequestDto(
    Guid Id,
    LoginRequestKind Kind,
    string Code,
    string Browser,
    string? IpAddress,
    DateTime CreatedAt);

public record InspectLoginRequest(Guid Id, string? Token);

public record ApproveLoginRequest(string Token, Guid ChallengeId, string Signature);

public static class AuthPayload
{
    /// <summary>
    /// Joins a fixed prefix and the four values with '|' and UTF-8 encodes the result; format D
    /// writes the Guid as hyphenated lowercase digits, so equal inputs give equal bytes.
    /// </summary>
    public static byte[] Build(string purpose, Guid challengeId, string nonce, string subject)
        => Encoding.UTF8.GetBytes($"talbeza-auth|{purpose}|{challengeId:D}|{nonce}|{subject}");
}
