namespace TalbeZa.Shared.Models;

/// <summary>How a user's access to a company was granted.</summary>
public enum CompanyAccessSource
{
    /// <summary>A per-company ACL row the owner added by hand.</summary>
    Direct = 0,

    /// <summary>Derived because the company belongs to an office the user is assigned to.</summary>
    OfficeAssignment = 1
}
