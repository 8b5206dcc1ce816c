namespace TalbeZa.Shared.Models;

/// <summary>
/// Platform-wide role. Client sees only their own companies; accountant/office
/// manager see the companies assigned via offices (or directly); admin sees everything.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Values grow with reach, from Client at 0 up to Admin at 3.
    /// </summary>
    Client = 0,
    Accountant = 1,
    OfficeManager = 2,
    Admin = 3
}
