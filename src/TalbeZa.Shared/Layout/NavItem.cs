using System.Security.Claims;

namespace TalbeZa.Shared.Layout;

/// <summary>One menu entry; Href is relative to the base address, "" being Home.</summary>
public record NavItem(
    string Title,
    string Href,
    string Icon,
    IReadOnlyList<NavItem>? Children = null,
    bool IsCollapsible = false,
    bool RequiresAdmin = false)
{
    /// <summary>
    /// The item's own path or a path under it; Home is active only on "" itself.
    /// </summary>
    public bool IsActive(string path) =>
        Href.Length == 0
            ? path.Length == 0
            : path == Href || path.StartsWith(Href + "/", StringComparison.Ordinal);

    /// <summary>An admin-only item is shown only to the Admin role.</summary>
    public bool IsVisibleTo(ClaimsPrincipal user) => !RequiresAdmin || user.IsInRole("Admin");
}
