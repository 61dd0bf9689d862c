/*
 * Immutable record types for pairing a caller-ID device, reporting call events and summarizing
 * recent orders; they hold data only, with value equality from records.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CallerId;

// ---- 请求/响应/来电记录 DTO ----

public sealed record CallerIdPairRequest(
    string PairingCode,
    string DeviceName,
    string DeviceModel,
    string AppVersion,
    string InstallationId);

public sealed record CallerIdPairResponse(
    string DeviceId,
    string DeviceToken,
    string TenantId);

/// <summary>
/// OccurredAt stays a plain string with no date parsing here, and Line may be left out, defaulting
/// to null.
/// </summary>
public sealed record CallerIdEventRequest(
    string EventId,
    string DeviceId,
    string Token,
    string PhoneNumberRaw,
    string Direction,
    string OccurredAt,
    string AndroidDeviceName,
    string? Line = null);

/// <summary>
/// Only the first eight values are required; the remaining optional ones default to null, and
/// IsActive to false.
/// </summary>
public sealed record CallerRecentOrderDto(
    string Id,
    string OrderNo,
    string CreatedAt,
    long Total,
    string LifecycleStatus,
    string SettlementStatus,
    string ItemsSummary,
    string AddressSummary,
    string? Source = null,
    string? Stage = null,
    bool IsActive = false,
    string? ClosedAt = null,
    string? CourierName = null,
    string? DepartedAt = null,
    string? DeliveredAt = null);
