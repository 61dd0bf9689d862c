/*
 * Immutable data records for aggregator provider settings, product code mappings and order lines,
 * with no behavior of their own.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record UpsertAggregatorProviderRequest(
    string DisplayName,
    bool IsEnabled,
    string? ExternalStoreId,
    bool AutoAccept,
    int CommissionRateBp = 0);

public sealed record UpsertAggregatorProductMapRequest(
    string ProviderCode,
    string ExternalProductCode,
    string ProductId);

public sealed record AggregatorOrderLineInput(
    string ExternalProductCode,
    long Quantity,
    string? Note);
