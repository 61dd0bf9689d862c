/*
 * Immutable row pairing a user's identifier and name with cost and count totals.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteUserItem(string UserId, string UserName, long CostMinor, long Count);
