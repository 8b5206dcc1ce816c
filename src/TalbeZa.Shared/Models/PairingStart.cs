namespace TalbeZa.Shared.Models;

// Данные для показа QR при привязке телефона
public record PairingStart(
    Guid Id,
    string QrText,
    string QrSvg,       // готовый SVG для показа в <img src="data:image/svg+xml,...">
    DateTime ExpiresAt);
