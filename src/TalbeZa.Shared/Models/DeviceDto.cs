namespace TalbeZa.Shared.Models;

// Активная сессия (пара)
public record DeviceDto(
    Guid Id,
    string Name,
    DateTime CreatedAt,
    DateTime? LastUsedAt,
    bool IsCurrent);
