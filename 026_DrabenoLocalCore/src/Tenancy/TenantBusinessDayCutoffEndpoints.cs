/*
 * Stores a branch's business-day cutoff hour and returns it again. A PUT takes a time of day,
 * which must be a whole hour. The time is upserted into branch_restaurant_settings for the
 * caller's branch, and the branch's master data is republished only when the stored result differs
 * from what was there before. All of this runs in one transaction: read the old value, upsert,
 * read it back, compare, maybe republish, then commit. Any exception rolls the transaction back
 * and is rethrown.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Tenancy;

public sealed record BusinessDayCutoffResponse(string? CutoffTime, bool Configured);

public sealed record UpdateBusinessDayCutoffRequest(string? CutoffTime);

/// <summary>Backoffice gün dönümü saati uç noktası: şubenin iş günü kesim saatini (tam saat) kaydeder;
/// değer değişirse şube ana verisi yeniden yayınlanır.</summary>
public static class BusinessDayCutoffEndpoints
{
    public static IEndpointRouteBuilder MapBusinessDayCutoffEndpoints(this IEndpointRouteBuilder app)
    {
        // Only callers with the "tenant.manage" authorization policy can reach the update handler.
        app.MapPut(
                "/backoffice/tenant/business-day-cutoff",
                UpdateAsync)
            .RequireAuthorization("tenant.manage");
        return app;
    }

    public static async Task<BusinessDayCutoffResponse> LoadAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        string branchId,
        CancellationToken ct)
    {
        // BoolAsInt lets each SQL dialect return the configured flag as an integer, which
        // Row.Configured reads as a long.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT business_day_cutoff_time AS CutoffTime,\r\n       "
            + dialect.BoolAsInt("business_day_cutoff_configured") + " AS Configured\r\n"
            + "  FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        // A missing row, a cleared flag, or a stored time that no longer normalizes all come back
        // as (null, false). So a malformed stored value looks the same as one that was never set.
        if (row?.Configured == 1 && TryNormalize(row.CutoffTime, out var cutoff))
            return new BusinessDayCutoffResponse(cutoff, true);
        return new BusinessDayCutoffResponse(null, false);
    }

    /// <summary>
    /// The trimmed input may be "H:mm" or "HH:mm". Minutes must be zero, and the output always has
    /// a two-digit hour. For example, "7:00" becomes "07:00", while "7:30" and "24:00" return
    /// false.
    /// </summary>
    internal static bool TryNormalize(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!TimeOnly.TryParseExact(value.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
            return false;
        if (parsed.Minute != 0) return false;
        normalized = parsed.ToString("HH:mm", CultureInfo.InvariantCulture);
        return true;
    }

    private static async Task<IResult> UpdateAsync(
        UpdateBusinessDayCutoffRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!TryNormalize(request.CutoffTime, out var cutoff))
            return Results.BadRequest(new
            {
                error = "Gün dönümü saati tam saat olmalıdır (00:00–23:00).",
                code = "BUSINESS_DAY_CUTOFF_INVALID",
            });

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var now = clock.GetUtcNow();
            // The before-state is read inside the same transaction as the write, so the comparison
            // sees exactly what this upsert replaces.
            var before = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branch_restaurant_settings (branch_id, business_day_cutoff_time, business_day_cutoff_configured, updated_at)
                VALUES (@BranchId, @Cutoff, 1, @Now)
                ON CONFLICT (branch_id) DO UPDATE SET
                    business_day_cutoff_time = @Cutoff,
                    business_day_cutoff_configured = 1,
                    updated_at = @Now
                """,
                new
                {
                    scope.BranchId,
                    Cutoff = cutoff,
                    Now = now,
                },
                tx,
                cancellationToken: ct));

            var saved = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
            // Records compare by value, so saving the hour that is already configured does not
            // trigger a republish.
            if (saved != before)
                await MasterDataEvents.RepublishBranchAsync(conn, tx, dialect, scope.TenantId, scope.BranchId,
                    scope.TerminalId, now, ct);

            tx.Commit();
            return Results.Ok(saved);
        }
        catch
        {
            // Rolling back here also discards the upsert if the republish step fails.
            tx.Rollback();
            throw;
        }
    }

    private sealed record Row(string? CutoffTime, long Configured);
}
