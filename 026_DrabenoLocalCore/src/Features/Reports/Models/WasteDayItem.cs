/*
 * Immutable row of cost and count totals for one business date string.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteDayItem(string BusinessDate, long CostMinor, long Count);
