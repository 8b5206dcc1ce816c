namespace TalbeZa.Shared.Models;

/// <summary>
/// The text of a QR code that a computer shows: "talbeza-qr|login|id|token" or
/// "talbeza-qr|pair|id|token", the same shape as AuthPayload.
/// </summary>
public record QrPayload(QrKind Kind, Guid Id, string Token)
{
    public const string Prefix = "talbeza-qr";

    /// <summary>Anything that is not such a code gives null.</summary>
    public static QrPayload? TryParse(string? text)
    {
        var parts = (text ?? "").Trim().Split('|');
        if (parts.Length != 4 || parts[0] != Prefix || !Guid.TryParse(parts[2], out var id) || parts[3].Length == 0)
            return null;
        QrKind? kind = parts[1] switch { "login" => QrKind.Login, "pair" => QrKind.Pair, _ => null };
        return kind is { } k ? new QrPayload(k, id, parts[3]) : null;
    }

    public override string ToString() =>
        $"{Prefix}|{(Kind == QrKind.Pair ? "pair" : "login")}|{Id:D}|{Token}";
}
