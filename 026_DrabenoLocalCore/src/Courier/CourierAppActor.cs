using System.Runtime.CompilerServices;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Authenticated courier-app device context used to scope every app command to the paired device's courier.
/// </summary>
public sealed record CourierAppActor(string DeviceId, string CourierId, string? CourierUserId = null);

/// <summary>
/// Complete authenticated courier-app identity, including the explicit read scope for downstream shipment, label, notification, and sync authorization.
/// </summary>
public sealed record CourierAppIdentity(
    string DeviceId,
    string CourierId,
    string CourierName,
    string? CourierUserId,
    LocalCore.Auth.AuthenticatedScope Scope);

/// <summary>
/// Short-lived QR pairing code returned when a courier app pairing is issued.
/// The raw bearer assigned to the courier phone is returned only by the successful pair redemption call.
/// </summary>
public sealed record CourierAppPairingCode(string Code, string ExpiresAt, string CourierName);

/// <summary>
/// Exact courier phone pairing request after reading the short-lived QR pairing code and selecting the unique courier PIN.
/// </summary>
public sealed record CourierAppPairRequest(string Code, string Pin, string? DeviceName = null);

/// <summary>
/// PIN session unlock request.
/// </summary>
public sealed record CourierAppUnlockRequest(string Pin);

/// <summary>
/// Idempotent courier transition request.
/// </summary>
public sealed record CourierAppTransitionRequest(
    string ClientRequestId,
    string? Reason = null,
    long? CollectedCash = null,
    long? CollectedCard = null);

/// <summary>
/// Device surface safe to return to courier-phone management clients.
/// It never includes bearer material, hashes, pairing QR material, or cleartext PINs.
/// </summary>
public sealed record CourierAppDeviceView(
    string Id,
    string CourierId,
    string CourierName,
    string? Name,
    string Status,
    string? LastSeenAt,
    string CreatedAt);
