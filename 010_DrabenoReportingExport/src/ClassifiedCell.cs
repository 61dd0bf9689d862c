/*
 * Holds a table cell's kind and text, plus optional number, date and unit values.
 */
namespace Drabeno.Reporting.Export;

public readonly record struct ClassifiedCell(
	TableCellKind Kind,
	string Text,
	decimal Number = 0,
	DateTime Date = default,
	string? Unit = null);
