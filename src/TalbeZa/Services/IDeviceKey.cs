namespace TalbeZa.Services;

/// <summary>
/// Az eszközön tárolt, ujjlenyomathoz kötött kulcs platformszolgáltatása.
///
/// A privát kulcs nem hagyja el az eszköz biztonsági modulját. A
/// nyilvános kulcs a regisztrációkor kerül az API-hoz.
/// </summary>
public interface IDeviceKey
{
    /// <summary>Elérhető-e a platform biztonsági modulján kulcsot tárolni.</summary>
    bool IsSupported { get; }

    /// <summary>Van-e az eszközön regisztrált kulcs.</summary>
    bool HasKey { get; }

    /// <summary>
    /// Új kulcspár létrehozása.
    /// </summary>
    /// <returns>A nyilvános kulcs Base64-ben, a regisztrációs kérésbe tehető.</returns>
    string CreateKey();

    /// <summary>Regisztrált kulcs törlése (pl. elveszett eszköz).</summary>
    void DeleteKey();

    /// <summary>
    /// Az adat aláírása az eszközön, ujjlenyomatos megerősítés után.
    /// </summary>
    Task<byte[]> SignAsync(byte[] data, string title, string subtitle);

    /// <summary>
    /// Az éppen folyó `SignAsync` hívás megszakítása.
    /// </summary>
    void CancelPending();
}
