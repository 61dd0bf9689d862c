/*
 * Records for a token-based courier tracking request and a view of a delivery's status, names,
 * optional location and refresh interval.
 */
namespace Drabeno.LocalCore.Courier;

public sealed record CourierTrackRequest(string Token);

public sealed record CourierTrackingView(
    string Status,
    string BusinessName,
    string CourierName,
    string? PromisedAt,
    CourierTrackingLocation? Location,
    int RefreshSeconds);

public sealed record CourierTrackingLocation(double Latitude, double Longitude, long AgeSeconds);
