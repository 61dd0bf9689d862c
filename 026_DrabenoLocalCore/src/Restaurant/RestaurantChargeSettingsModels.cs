/*
 * Record types for service, cover and delivery-fee charge settings: a read shape that pairs each
 * product id with its name, an update shape, and a set of boolean flags.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record RestaurantChargeSettingsResponse(
    bool ServiceCoverEnabled,
    string ServiceChargeProductId,
    string ServiceChargeProductName,
    string CoverChargeProductId,
    string CoverChargeProductName,
    int DefaultServiceChargePercentBp,
    long DefaultCoverChargeAmount,
    bool DeliveryZoneFeeEnabled,
    string DeliveryFeeProductId,
    string DeliveryFeeProductName);

/// <summary>
/// Carries product ids but no product names, unlike the response record.
/// </summary>
public sealed record UpdateRestaurantChargeSettingsRequest(
    bool ServiceCoverEnabled,
    string ServiceChargeProductId,
    string CoverChargeProductId,
    int DefaultServiceChargePercentBp,
    long DefaultCoverChargeAmount,
    bool DeliveryZoneFeeEnabled,
    string DeliveryFeeProductId);

/// <summary>
/// Holds only booleans, with no ids, names or default amounts.
/// </summary>
public sealed record RestaurantChargeFlags(
    bool ServiceCoverEnabled,
    bool ServiceChargeConfigured,
    bool CoverChargeConfigured,
    bool DeliveryZoneFeeEnabled,
    bool DeliveryFeeConfigured);
