/*
 * Request bodies for account edits, checked by DataAnnotations; a null, empty or whitespace field
 * fails its Required attribute with the attached message.
 */
using System.ComponentModel.DataAnnotations;

namespace TalbeZa.Shared.Models;

public record UpdateNameRequest(
    [Required(ErrorMessage = "Укажите ФИО")] string FullName);

/// <summary>
/// Both the email format and the current password must pass; a bad format gets the default
/// EmailAddress message.
/// </summary>
public record UpdateEmailRequest(
    [Required(ErrorMessage = "Укажите новый email")][EmailAddress] string Email,
    [Required(ErrorMessage = "Введите текущий пароль")] string CurrentPassword);

public record ChangePasswordRequest(
    [Required(ErrorMessage = "Введите текущий пароль")] string CurrentPassword,
    [Required(ErrorMessage = "Введите новый пароль")] string NewPassword);

/// <summary>
/// Carries only the password, for actions that just need it re-entered.
/// </summary>
public record PasswordConfirmRequest(
    [Required(ErrorMessage = "Введите пароль")] string Password);

// Новые коды восстановления
public record RecoveryCodesDto(IReadOnlyList<string> Codes);
