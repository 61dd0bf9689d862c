/*
 * Immutable courier cash summary: collected and settled amounts in minor units, plus collected
 * count.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record CourierCashSummary(
    long CollectedMinor,
    long CollectedCount,
    long SettledMinor);
