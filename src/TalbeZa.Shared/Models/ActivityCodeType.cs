namespace TalbeZa.Shared.Models;

/// <summary>
/// Which classification scheme an activity code belongs to.
/// </summary>
public enum ActivityCodeType
{
    /// <summary>
    /// Stored values are fixed explicitly; renumbering would change persisted data.
    /// </summary>
    Teaor = 0,
    Ovtj = 1
}
