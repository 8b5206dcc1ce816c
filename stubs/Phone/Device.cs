// Stand-in for the phone's fingerprint-bound key and QR camera: a software P-256 key kept in a
// file (the finger is always given) and a camera that sees the text of a file.
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using TalbeZa.Services;

namespace TalbeZa.Phone;

public static class PhoneDevice
{
    /// <summary>Registers the device stand-ins; MauiProgram calls this last, so they win.</summary>
    public static void Add(IServiceCollection services, PhoneSettings settings)
    {
        services.AddSingleton<IDeviceKey>(new FileDeviceKey(settings.KeyFile));
        services.AddSingleton<IQrScanner>(new FileQrScanner(settings.QrFile));
    }
}

/// <summary>The key pair is in the file while the phone "has a key".</summary>
public sealed class FileDeviceKey(string path) : IDeviceKey
{
    public bool IsSupported => true;

    public bool HasKey => File.Exists(path);

    public string CreateKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllBytes(path, key.ExportPkcs8PrivateKey());
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    public void DeleteKey() => File.Delete(path);

    public Task<byte[]> SignAsync(byte[] data, string title, string subtitle)
    {
        if (!HasKey)
            throw new DeviceKeyException("Nincs eszközkulcs. Regisztráld újra az eszközt.", keyInvalidated: true);
        Console.WriteLine($"[ujjlenyomat] {title} – {subtitle}");
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
        // DER, as Android's SHA256withECDSA gives it.
        return Task.FromResult(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    public void CancelPending() { }
}

/// <summary>The camera sees the text of the file; no file means the user cancelled the scan.</summary>
public sealed class FileQrScanner(string path) : IQrScanner
{
    public bool IsSupported => true;

    public Task<string?> ScanAsync() =>
        Task.FromResult(File.Exists(path) ? File.ReadAllText(path).Trim() : null);
}
