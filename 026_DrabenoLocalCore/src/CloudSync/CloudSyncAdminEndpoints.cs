/*
 * Maps the technical cloud-sync admin routes, all behind the tenant.manage authorization policy.
 * One route reports sync health, the effective runtime settings, module entitlements and the
 * secret-protection kind in a single JSON object. The others list dead-lettered outbox events and
 * move them back to the queue, either one by id or all at once, through OutboxSyncRepository.
 */
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.CloudSync;

public static class CloudSyncAdminEndpoints
{
    public static IEndpointRouteBuilder MapCloudSyncAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // The policy set on the group applies to every route mapped below, so new routes added to
        // this group inherit it.
        var group = app.MapGroup("/technical/cloud-sync")
            .RequireAuthorization("tenant.manage");

        group.MapGet("/status", async (
            OutboxSyncRepository repo,
            ICloudSyncRuntime runtime,
            CloudSyncOptions options,
            IModuleEntitlementService modules,
            ICloudSecretProtector protector,
            CancellationToken ct) =>
        {
            var health = await repo.GetHealthAsync(ct);
            var eff = runtime.Current();
            // The three entitlement checks run one after another. Any single enabled module makes
            // hasModuleEntitlement true; for example, only premium_backoffice enabled still yields
            // true.
            var patron = await modules.IsEnabledAsync("patron", ct);
            var premium = await modules.IsEnabledAsync("patron_premium", ct);
            var backoffice = await modules.IsEnabledAsync("premium_backoffice", ct);
            return Results.Ok(new
            {
                enabled = eff.Enabled,
                isOperational = eff.IsOperational,
                baseUrl = eff.BaseUrl,
                hasModuleEntitlement = patron || premium || backoffice,
                moduleEntitlements = new
                {
                    patron,
                    patronPremium = premium,
                    premiumBackoffice = backoffice,
                },
                protocolVersion = options.ProtocolVersion,
                batchSize = options.BatchSize,
                minBatchSize = options.MinBatchSize,
                maxEventsPerSecond = options.MaxEventsPerSecond,
                secretProtection = protector.Kind,
                pendingCount = health.PendingCount,
                deadCount = health.DeadCount,
                oldestPendingAgeSeconds = health.OldestPendingAgeSeconds,
                pushCursor = health.PushCursor,
                lastSuccessAt = health.LastSuccessAt,
                lastError = health.LastError,
            });
        });

        group.MapGet("/dead-letters", async (
            OutboxSyncRepository repo,
            int? limit,
            CancellationToken ct) =>
        {
            // When the limit query value is omitted, 100 rows are requested. A supplied value is
            // passed through unchanged.
            var rows = await repo.ListDeadAsync(limit ?? 100, ct);
            return Results.Ok(new
            {
                items = rows.Select(r => new
                {
                    id = r.Id,
                    seq = r.Seq,
                    eventType = r.EventType,
                    aggregateType = r.AggregateType,
                    aggregateId = r.AggregateId,
                    schemaVersion = r.SchemaVersion,
                    attemptCount = r.AttemptCount,
                    lastError = r.LastError,
                    occurredAt = r.OccurredAt,
                    createdAt = r.CreatedAt,
                }),
            });
        });

        group.MapPost("/dead-letters/{id}/requeue", async (
            string id,
            OutboxSyncRepository repo,
            CancellationToken ct) =>
        {
            var count = await repo.RequeueDeadAsync(id, ct);
            // A count of 0 means no dead event matched the id, and it maps to 404. Any other count
            // is reported back.
            return count == 0
                ? Results.NotFound(new { error = "NOT_FOUND", message = "Dead durumunda böyle bir event yok." })
                : Results.Ok(new { requeued = count });
        });

        group.MapPost("/dead-letters/requeue-all", async (
            OutboxSyncRepository repo,
            CancellationToken ct) =>
        {
            // A null id is passed for the bulk route. The count is returned even when it is 0, so
            // this route never answers 404.
            var count = await repo.RequeueDeadAsync(null, ct);
            return Results.Ok(new { requeued = count });
        });

        return app;
    }
}
