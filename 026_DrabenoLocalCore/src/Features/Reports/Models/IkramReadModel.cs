/*
 * Immutable records holding per-user payment and line totals and per-product line totals, with
 * amounts in minor units and matching counts.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record IkramUserItem(
    string UserId,
    string UserName,
    long PaymentTotalMinor,
    long PaymentCount,
    long LineTotalMinor,
    long LineCount);

public sealed record IkramProductItem(
    string ProductId,
    string ProductName,
    long LineTotalMinor,
    long LineCount);
