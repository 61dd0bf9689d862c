using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Sipariş → Köprü sonucu.
/// </summary>
public sealed record BridgeAcceptResult(
    BridgeStatus Status,
    string? CheckId = null,
    int QueuedJobs = 0,
    string? Message = null);
