/*
 * Immutable row of cost and count totals keyed by one source string.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteSourceItem(string Source, long CostMinor, long Count);
