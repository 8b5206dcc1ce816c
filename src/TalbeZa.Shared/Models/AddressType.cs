/*
 * Kinds of company address (headquarters, site or branch), numbered 0 to 2.
 */
namespace TalbeZa.Shared.Models;

public enum AddressType
{
    Headquarters = 0,
    Site = 1,
    Branch = 2
}
