/*
 * Declares positional records that carry data only, with value equality and no validation or
 * behaviour.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// PickedUpMinutes is nullable, so callers may leave it unset.
/// </summary>
public sealed record SetOnlineAutoStatusRequest(
    string ProviderCode,
    string ReadyMode,
    int? PickedUpMinutes);

public sealed record SetOnlineUnmappedSettingsRequest(
    long VatRateBp,
    string KitchenNameMode);

/// <summary>
/// Record equality compares Items by reference, not by list contents.
/// </summary>
public sealed record ApplyOnlineMappingRequest(
    string ProviderCode,
    IReadOnlyList<MappingApplyItem> Items);

public sealed record SetOnlineCommissionRequest(
    long RateBp,
    long FixedMinor);

public sealed record UpsertOnlineProductMapRequest(
    string ProviderCode,
    string ProviderItemId,
    string ProductId);

public sealed record UpsertOnlineModifierMapRequest(
    string ProviderCode,
    string ProviderModifierId,
    string ModifierOptionId);

/// <summary>
/// The record does not tie NetMinor to GrossMinor and CommissionMinor; each is set independently.
/// </summary>
public sealed record OnlineSettlementLineDto(
    string ProviderOrderId,
    long GrossMinor,
    long CommissionMinor,
    long NetMinor,
    string Note);
