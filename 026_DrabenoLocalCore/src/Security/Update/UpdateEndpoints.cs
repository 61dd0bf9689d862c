using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace Drabeno.LocalCore.Security.Update;

public static class UpdateEndpoints
{
    public static IEndpointRouteBuilder MapUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group requires the "tenant.manage" policy.
        var group = app.MapGroup("/technical/update").RequireAuthorization("tenant.manage");

        group.MapGet("/status", (IUpdateService svc) =>
            Results.Ok(svc.Current));

        group.MapPost("/check", async (IUpdateService svc, CancellationToken ct) =>
        {
            var status = await svc.CheckAsync(ct);
            return Results.Ok(status);
        });

        // Only an explicit true forces the apply. A missing value or false does not.
        group.MapPost("/apply", (IUpdateService svc, bool? force) =>
        {
            // Uygulama arka planda başlar, bağlantıyı tutmaz: HTTP hemen döner;
            // ilerleme /status ve /in-flight uçlarından izlenir.
            var started = svc.TryStartApplyInBackground(force == true);
            if (!started)
            {
                // The conflict carries the version of the update already in progress.
                return Results.Conflict(new UpdateApplyResult(false, "UPDATE_ALREADY_IN_PROGRESS", svc.Current.PhaseVersion));
            }
            // 202; istemci ilerlemeyi /status üzerinden izler.
            return Results.Accepted(value: new UpdateApplyResult(true, "UPDATE_ACCEPTED", svc.Current.AvailableVersion));
        });

        // Süren güncellemeyi iptal eder; iptal edilemiyorsa Conflict + UPDATE_NOT_CANCELLABLE.
        group.MapPost("/cancel", (IUpdateService svc) =>
            svc.CancelInFlight()
                ? Results.Ok(svc.Current)
                : Results.Conflict(new UpdateApplyResult(false, "UPDATE_NOT_CANCELLABLE", svc.Current.PhaseVersion)));

        // Restart sonrası gösterilen güncelleme sonucu: varsayılan yetkilendirme ister.
        // Okuma idempotent; onay açık POST /ack ile silinir.
        var resultGroup = app.MapGroup("/technical/update/last-result").RequireAuthorization();
        // Reading does not delete. With nothing stored the body is { result: null }.
        resultGroup.MapGet("", (UpdateMarkerStore store) => Results.Ok(new { result = store.TryReadResult() }));
        resultGroup.MapPost("/ack", (UpdateMarkerStore store) =>
        {
            // Answers 204 whether or not a result was stored.
            store.DeleteResult();
            return Results.NoContent();
        });

        // İndirme fazının anlık ilerlemesi (faz/bayt sayaçları), aynı tenant-yönetim yetkisiyle.
        app.MapGet("/technical/update/in-flight", (IUpdateService svc) =>
        {
            var s = svc.Current;
            // The same snapshot of Current is used for every field, so the counters belong to one
            // phase.
            return Results.Ok(new UpdateInFlight(
                s.Phase, s.PhaseVersion, s.DownloadedBytes, s.TotalBytes,
                s.PhaseStartedUtc, s.PhaseError, s.PhaseErrorDetail, s.Cancellable));
        }).RequireAuthorization("tenant.manage");

        return app;
    }

    /// <summary>
    /// Şema-önde kurtarma ucu. Anonim ama yalnız loopback'ten ve JSON gövdeyle;
    /// yalnız şema-önde durumunda <c>retry</c> isteği kabul edilir.
    /// </summary>
    public static IEndpointRouteBuilder MapSchemaAheadRecoveryEndpoints(this IEndpointRouteBuilder app)
    {
        // The order of checks matters. Locality comes first, so remote callers learn nothing about
        // state. RequestRetry comes last, so only valid schema-ahead requests reach its throttle.
        app.MapPost("/diagnostics/schema-ahead-recovery/retry",
                (HttpContext http, SchemaAheadRecoveryState state, DegradedModeState degraded) =>
            {
                if (!MaintenanceUpdateEndpoints.IsLocalRequest(http))
                {
                    return Results.Json(new { error = "LOCAL_ONLY" }, statusCode: (int)HttpStatusCode.Forbidden);
                }
                // This is a prefix match, so parameters such as "; charset=utf-8" are accepted. A
                // missing header yields 415. The body itself is never read.
                if (http.Request.ContentType is null
                    || !http.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Json(new { error = "JSON_REQUIRED" }, statusCode: (int)HttpStatusCode.UnsupportedMediaType);
                }
                if (degraded.Kind != DegradedKind.SchemaAhead)
                {
                    return Results.Conflict(new { error = "NOT_SCHEMA_AHEAD" });
                }
                // A false result means the state refused another retry yet, and the caller gets
                // 429.
                if (!state.RequestRetry(null))
                {
                    return Results.Json(new { error = "RETRY_TOO_SOON" }, statusCode: (int)HttpStatusCode.TooManyRequests);
                }
                return Results.Accepted(value: state.Current);
            })
            .AllowAnonymous();
        return app;
    }
}

/// <summary>
/// İndirme fazının anlık ilerlemesi: /status'ün faz bilgisinin yanında bayt sayaçları.
/// </summary>
public sealed record UpdateInFlight(
    string Phase,
    string PhaseVersion,
    long DownloadedBytes,
    long TotalBytes,
    DateTimeOffset? PhaseStartedUtc,
    string? PhaseError,
    string? PhaseErrorDetail,
    // Mirror of /status.cancellable.
    bool Cancellable = false);

/// <summary>
/// İmzalı feed manifesti: JSON gövdesi ve Base64 imzası.
/// </summary>
public sealed record FeedManifest(string Json, string SignatureBase64);
