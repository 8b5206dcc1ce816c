namespace TalbeZa.Services;

/// <summary>QR-kód olvasása a gép képernyőjéről.</summary>
public interface IQrScanner
{
    /// <summary>
    /// ScanAsync should only be called when this is true.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Megnyitja a szkennert; a beolvasott szöveget adja vissza.</summary>
    Task<string?> ScanAsync();
}
