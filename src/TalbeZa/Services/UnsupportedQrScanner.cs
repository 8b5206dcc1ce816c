namespace TalbeZa.Services;

/// <summary>Olyan platform, ahol nincs QR-kód-olvasó.</summary>
public class UnsupportedQrScanner : IQrScanner
{
    /// <summary>
    /// Lets the UI hide QR pairing instead of catching the exception.
    /// </summary>
    public bool IsSupported => false;

    public Task<string?> ScanAsync()
        => throw new PlatformNotSupportedException();
}
