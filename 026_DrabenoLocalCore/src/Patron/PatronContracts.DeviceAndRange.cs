namespace Drabeno.LocalCore.Patron;

/// <summary>Device info returned after login.</summary>
/// <param name="DeviceId">Device ID.</param>
/// <param name="DeviceLabel">Display label (e.g. "書櫃旁閱報機").</param>
/// <param name="FirstSeenAt">First time this device logged in.</param>
/// <param name="LastSeenAt">Most recent login.</param>
/// <param name="IsTrusted">True if the device is trusted.</param>
public sealed record PatronDeviceInfo(
    string DeviceId,
    string DeviceLabel,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    bool IsTrusted);

/// <summary>Date range filter for patron requests.</summary>
/// <param name="Key">Request key.</param>
/// <param name="From">Start date; may be null.</param>
/// <param name="To">End date; may be null.</param>
public sealed record PatronRangeRequest(
    string Key,
    DateOnly? From,
    DateOnly? To);
