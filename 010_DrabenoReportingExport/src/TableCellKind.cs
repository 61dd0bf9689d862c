/*
 * Type tags that a classified table cell can carry.
 */
namespace Drabeno.Reporting.Export;

public enum TableCellKind
{
    Text = 0,
    Money = 1,
    Percent = 2,
    Quantity = 3,
    Integer = 4,
    Date = 5,
    DateTime = 6,
    Status = 7,
    Empty = 8,
}
