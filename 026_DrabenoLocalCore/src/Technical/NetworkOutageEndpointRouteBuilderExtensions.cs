/*
 * Serves a read-only GET endpoint that reports database network outages, restricted to the
 * system.diagnostics.view policy. Each request first asks the recorder whether outage tracking
 * applies. If it does not, the response is an all-empty payload. Otherwise the headline figures
 * come from the recorder's summary and the itemised list from the outage log, so the two parts of
 * one response are drawn from separate sources.
 */
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Maps the READ-ONLY DB-network outage history endpoint under <c>/technical</c>.
/// </summary>
public static class NetworkOutageEndpointRouteBuilderExtensions
{
    /// <summary>Max outage records returned to the client.</summary>
    internal const int MaxListed = 200;

    /// <summary>
    /// Maps GET /technical/network-outages. Guarded by <c>system.diagnostics.view</c>.
    /// </summary>
    public static IEndpointRouteBuilder MapNetworkOutageEndpoints(this IEndpointRouteBuilder app)
    {
        // The authorization policy is attached to this one route only, so other mappings on the
        // same builder stay unaffected.
        app.MapGet("/technical/network-outages", Get)
           .RequireAuthorization("system.diagnostics.view");
        // Returning the builder lets the caller chain further mappings.
        return app;
    }

    /// <summary>
    /// Minimal API binding supplies both parameters per request.
    /// </summary>
    private static IResult Get(NetworkOutageRecorder recorder, NetworkOutageLog log)
    {
        if (!recorder.Applicable)
        {
            // Still answers 200 OK with the full response shape, but with Applicable false, zero
            // counts and empty collections.
            return Results.Ok(new NetworkOutageResponse(
                Applicable: false,
                DatabaseHost: null,
                Count7d: 0,
                Seconds7d: 0,
                Count30d: 0,
                Seconds30d: 0,
                LastStartedAtUtc: null,
                LastCause: null,
                Ongoing: false,
                OngoingSinceUtc: null,
                ByCause30d: new Dictionary<string, int>(),
                Outages: Array.Empty<NetworkOutageItemResponse>()));
        }

        var summary = recorder.Summarize();

        // The log's own order is not relied on: records are sorted newest first before Take, so
        // with 250 entries the 200 most recent are returned and the 50 oldest are dropped.
        var outages = log.ReadAll()
            .OrderByDescending(r => r.StartedAtUtc)
            .Take(MaxListed)
            .Select(r => new NetworkOutageItemResponse(
                r.StartedAtUtc,
                r.EndedAtUtc,
                r.DurationSeconds,
                r.Cause,
                r.Interrupted))
            .ToList();

        return Results.Ok(new NetworkOutageResponse(
            Applicable: true,
            DatabaseHost: recorder.Host,
            Count7d: summary.Count7d,
            Seconds7d: summary.Seconds7d,
            Count30d: summary.Count30d,
            Seconds30d: summary.Seconds30d,
            LastStartedAtUtc: summary.LastStartedAtUtc,
            LastCause: summary.LastCause,
            Ongoing: summary.Ongoing,
            OngoingSinceUtc: summary.OngoingSinceUtc,
            ByCause30d: summary.ByCause30d,
            Outages: outages));
    }
}

/// <summary>Result of GET /technical/network-outages.</summary>
public sealed record NetworkOutageResponse(
    bool Applicable,
    string? DatabaseHost,
    int Count7d,
    long Seconds7d,
    int Count30d,
    long Seconds30d,
    DateTimeOffset? LastStartedAtUtc,
    string? LastCause,
    bool Ongoing,
    DateTimeOffset? OngoingSinceUtc,
    IReadOnlyDictionary<string, int> ByCause30d,
    IReadOnlyList<NetworkOutageItemResponse> Outages);
