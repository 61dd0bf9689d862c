/*
 * Maps an authorized GET /sync/status that reports outbox backlog, pending-fiscal sales and
 * catalog revision for the caller's tenant and branch. The pending-fiscal figure comes from
 * FiscalPendingCountCache on a hit. On a miss it is counted in the same database round-trip and
 * then stored back into the cache.
 */
using System.Threading.Tasks;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.CloudSync;
using System.Security.Claims;

namespace Drabeno.LocalCore.Endpoints;

public static class OutboxStatusEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Read-only outbox depth for the local admin UI.
    /// </summary>
    public static WebApplication MapOutboxStatusEndpoints(this WebApplication app)
    {
        app.MapGet("/sync/status", async Task<IResult> (
                ClaimsPrincipal user,
                IDbConnectionFactory f,
                SqlDialect dialect,
                ICloudSyncRuntime cloud,
                FiscalPendingCountCache fiscalPendingCache) =>
            {
                var scope = AuthenticatedScope.From(user);
                using var conn = f.Create();
                conn.Open();

                // Peek must run before the query, because its Hit flag decides whether the
                // snapshot SQL includes the sales count subquery.
                var fiscalLookup = fiscalPendingCache.Peek(scope.TenantId, scope.BranchId);
                var snap = await SyncStatusCounts.ReadSnapshotAsync(
                    conn, dialect, scope.TenantId, scope.BranchId,
                    cloud.Current().IsOperational,
                    countPendingFiscal: !fiscalLookup.Hit);

                // On a miss PendingFiscal was requested and should be set, and the ?? 0 guards the
                // null case.
                var fiscal = fiscalLookup.Hit ? fiscalLookup.Count : (snap.PendingFiscal ?? 0);
                if (!fiscalLookup.Hit)
                {
                    // Only a miss is written back, so a hit never rewrites the cached count.
                    fiscalPendingCache.Store(fiscalLookup, fiscal);
                }

                return Results.Ok(new
                {
                    Pending = snap.Pending,
                    Sent = snap.Sent,
                    PendingFiscal = fiscal,
                    CatalogRevision = snap.CatalogRevision,
                });
            })
            .RequireAuthorization("sync.status.view");

        return app;
    }
}
