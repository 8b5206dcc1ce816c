namespace TalbeZa.Services;

/// <summary>
/// Az eszközön tárolt kulcs problémája, minősítve, hogy mi a teendő.
/// „KeyInvalidated" azt jelenti: csak újraregisztráció segít rajta.
/// </summary>
public class DeviceKeyException : Exception
{
    /// <summary>
    /// keyInvalidated defaults to false, so only the caller that spots an unusable key marks it.
    /// </summary>
    public DeviceKeyException(string message, bool keyInvalidated = false) : base(message)
    {
        KeyInvalidated = keyInvalidated;
    }

    /// <summary>
    /// When true, retrying the signature will not help; the device has to be registered again.
    /// </summary>
    public bool KeyInvalidated { get; }

    /// <summary>A rendszer (nem a felhasználó) szakította meg az érintésolvasást.</summary>
    public bool CanceledBySystem { get; init; }

    /// <summary>Másik, frissebb aláíráskérés vette át a helyét – ez nem hiba.</summary>
    public bool Superseded { get; init; }
}
