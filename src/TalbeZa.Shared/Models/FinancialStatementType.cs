/*
 * Kind of financial statement (annual, simplified, micro), with None numbered 3.
 */
namespace TalbeZa.Shared.Models;

public enum FinancialStatementType
{
    Annual = 0,
    SimplifiedAnnual = 1,
    Micro = 2,
    None = 3
}
