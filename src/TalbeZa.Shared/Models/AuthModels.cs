/*
 * Records passed in sign-in replies and in requests that carry only an email; AuthResponse
 * defaults to no confirmation needed and the Client role.
 */
namespace TalbeZa.Shared.Models;

public record AuthResponse(
    Guid DeviceId,
    string FullName,
    string Email,
    string Token,
    DateTime ExpiresAt,
    DateTime ServerTime,
    bool EmailConfirmationRequired = false,
    UserRole Role = UserRole.Client);

public record EmailRequest(string Email);
