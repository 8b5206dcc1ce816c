/*
 * A company's state (active, suspended or inactive), numbered 0 to 2.
 */
namespace TalbeZa.Shared.Models;

public enum CompanyStatus
{
    Active = 0,
    Suspended = 1,
    Inactive = 2
}
