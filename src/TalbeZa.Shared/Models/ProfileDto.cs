using System.ComponentModel.DataAnnotations;

namespace TalbeZa.Shared.Models;

// Что показываем на странице профиля
public record ProfileDto(
    string FullName,
    string Email,
    DateTime CreatedAt,
    bool TwoFactorEnabled,
    int RecoveryCodesLeft,
    UserRole Role = UserRole.Client,
    string? OfficeName = null,
    int PhoneCount = 0,
    DateTime? PasswordChangedAt = null);        // null — ни разу не меняли
