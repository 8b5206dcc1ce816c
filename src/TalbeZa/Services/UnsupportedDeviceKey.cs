namespace TalbeZa.Services;

/// <summary>
/// Olyan platform, ahol nem tárolható eszközkulcs.
/// A stub CreateKey-je nem szállít érvénytelen nyilvános kulcsot az API-nak,
/// hanem azonnal exceptiont dob.
/// </summary>
public class UnsupportedDeviceKey : IDeviceKey
{
    /// <summary>
    /// Callers should check this before CreateKey or SignAsync, since both throw here.
    /// </summary>
    public bool IsSupported => false;
    public bool HasKey => false;

    public string CreateKey()
        => throw new PlatformNotSupportedException();

    /// <summary>
    /// There is no key, so delete and cancel are harmless no-ops and ForgetDevice still works.
    /// </summary>
    public void DeleteKey() { }

    public Task<byte[]> SignAsync(byte[] data, string title, string subtitle)
        => throw new PlatformNotSupportedException();

    public void CancelPending() { }
}
