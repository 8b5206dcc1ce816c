/*
 * Levels of access to a company (owner, editor or viewer), numbered 0 to 2.
 */
namespace TalbeZa.Shared.Models;

public enum CompanyPermission
{
    Owner = 0,
    Editor = 1,
    Viewer = 2
}
