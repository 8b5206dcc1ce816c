/*
 * Three string constants, one per purpose; a const value is copied into callers at compile time.
 */
namespace TalbeZa.Shared.Models;

/// <summary>Single-use email-code purposes.</summary>
public static class AuthPurpose
{
    public const string AddDevice = "add-device";
    public const string Login = "login";
    public const string ApproveLogin = "approve-login";
}
