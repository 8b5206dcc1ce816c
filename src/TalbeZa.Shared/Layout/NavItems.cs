/*
 * Holds the app's navigation entries as shared NavItem instances, each with a Hungarian label, a
 * base-relative path without slashes and an icon name, plus a helper that reduces the current URI
 * to that same path form for comparison. Main gives the top-level entries in display order, and
 * Profile stays outside it.
 */
using Microsoft.AspNetCore.Components;

namespace TalbeZa.Shared.Layout;

public static class NavItems
{
    /// <summary>
    /// Drops the query and fragment, then trims slashes, so "iroda/?x=1" becomes "iroda", and the
    /// site root becomes "", which matches Home.
    /// </summary>
    public static string PathOf(NavigationManager navigation) =>
        navigation.ToBaseRelativePath(navigation.Uri).Split(['?', '#'])[0].Trim('/');

    public static readonly NavItem Home = new("Kezdőlap", "", "home");
    public static readonly NavItem Companies = new("Vállalkozás", "vallalkozas", "building");
    public static readonly NavItem Office = new("Iroda", "iroda", "briefcase", Children: [new("Vállalkozások", "iroda/vallalkozasok", "building")], IsCollapsible: true);
    public static readonly NavItem Admin = new("Adminisztráció", "admin", "settings", RequiresAdmin: true, Children: [new("Felhasználók", "admin/felhasznalok", "users"), new("Irodák", "admin/irodak", "briefcase"), new("Vállalkozások", "admin/vallalkozasok", "building")]);
    public static readonly NavItem Profile = new("Profil", "profil", "user");

    public static readonly IReadOnlyList<NavItem> Main = [Home, Companies, Office, Admin];
}
