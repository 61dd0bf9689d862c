/*
 * Immutable records describe an inbound call: the caller's phone in raw, normalized and display
 * forms, the matched customer if any, and that customer's addresses and recent orders.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Inbound-call signal with the matched customer, addresses and recent orders.
/// </summary>
public sealed record IncomingCallerDto(
    string CallId,
    string OccurredAt,
    CallerPhoneDto Phone,
    bool Hidden,
    CallerCustomerDto? Customer,
    bool MultipleMatches,
    CallerAddressDto? PrimaryAddress,
    IReadOnlyList<CallerAddressDto> Addresses,
    int AddressesCount,
    IReadOnlyList<CallerRecentOrderDto> RecentOrders,
    string? Line = null,
    string? Source = null)
{
    /// <summary>
    /// A fixed discriminator, not a constructor parameter, so every instance reports the same
    /// value.
    /// </summary>
    public string Type => "caller.incoming";
}

public sealed record CallerPhoneDto(
    string? Raw,
    string? Normalized,
    string? Display);

public sealed record CallerCustomerDto(
    string Id,
    string Name,
    string? CariId = null)
{
    /// <summary>
    /// True whenever CariId is non-null, even if it is empty.
    /// </summary>
    public bool HasCari => CariId != null;
}

public sealed record CallerAddressDto(
    string Id,
    string? Title,
    string? Address,
    string? District,
    string? City,
    string? Phone,
    bool IsPrimary);
