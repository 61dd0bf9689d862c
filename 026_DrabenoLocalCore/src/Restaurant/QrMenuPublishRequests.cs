using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Default QR-menu publish requests — the per-branch durable dirty-marker cueing the publish worker.</summary>
public static class QrMenuPublishRequests
{
    /// <summary>Sortable UTC stamp with 100 ns precision, formatted with the invariant culture.</summary>
    public static string Stamp(DateTimeOffset now) =>
        now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The ULID suffix keeps two flags raised in the same tick distinct, so ClearAsync's
    /// exact-match clear cannot drop the newer one; the stamp prefix keeps flags sortable by time.
    /// </summary>
    public static string NewStamp() { var now = DateTimeOffset.UtcNow; return Stamp(now) + "#" + Ulid.NewUlid(now); }

    /// <summary>Sticky-flag upsert for each tenant branch that has a QR config row; the newest flag wins.</summary>
    public static async Task MarkDirtyAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, DateTimeOffset now, CancellationToken ct)
    {
        // This runs before the insert, so the cache is dropped even if the statement or
        // transaction then fails.
        QrMenuVersionCache.Invalidate();   // the materializer is about to change bytes → drop the hot version-cache
        // A null branchId flags every live branch of the tenant; BranchId is still bound as an
        // empty string but only referenced when scope is appended.
        var scope = branchId is null ? string.Empty : " AND b.id = @BranchId";
        // A new settings row gets updated_at = @Now; on conflict only publish_requested_at is
        // overwritten and updated_at is left as it was. Branches without a live QR config are
        // never flagged.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO restaurant_qr_settings (branch_id, updated_at, publish_requested_at)\r\n"
            + "SELECT b.id, @Now, @Flag FROM branches b\r\n"
            + " WHERE b.tenant_id = @TenantId AND b.deleted_at IS NULL" + scope + "\r\n"
            + "   AND EXISTS (SELECT 1 FROM restaurant_qr_configs q WHERE q.branch_id = b.id AND q.deleted_at IS NULL)\r\n"
            + " ORDER BY b.id\r\n"
            + "ON CONFLICT (branch_id) DO UPDATE SET publish_requested_at = excluded.publish_requested_at",
            new { TenantId = tenantId, BranchId = branchId ?? string.Empty, Now = Stamp(now), Flag = NewStamp() }, tx, cancellationToken: ct));
    }

    /// <summary>Gate for the publish worker — one scalar query, before it opens anything (the common case runs no sweep).</summary>
    public static Task<bool> AnyPendingAsync(IDbConnection conn, CancellationToken ct) => AnyPendingAsync(conn, null, ct);

    /// <summary><paramref name="tenantId"/> restricts the gate to that tenant's own pending rows, so other tenants'
    /// flags can't wake its sweep.</summary>
    public static async Task<bool> AnyPendingAsync(IDbConnection conn, string? tenantId, CancellationToken ct)
    {
        // LIMIT 1 makes this an existence probe; which pending row comes back does not matter.
        var sql = tenantId is null
            ? "SELECT branch_id FROM restaurant_qr_settings WHERE publish_requested_at IS NOT NULL LIMIT 1"
            : "SELECT s.branch_id FROM restaurant_qr_settings s JOIN branches b ON b.id = s.branch_id\r\n"
              + " WHERE s.publish_requested_at IS NOT NULL AND b.tenant_id = @TenantId LIMIT 1";
        // ExecuteScalar yields null when no row matches, which is the "nothing pending" answer.
        return (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { TenantId = tenantId }, cancellationToken: ct))) is not null;
    }

    /// <summary>Every pending row in the tenant's scope, ordered by branch — the worker materializes each one.</summary>
    public static async Task<IReadOnlyList<Pending>> ReadPendingAsync(IDbConnection conn, string tenantId, CancellationToken ct)
    {
        // The tuple is filled by column position, so the SELECT order must stay branch_id,
        // publish_requested_at.
        var rows = await conn.QueryAsync<(string BranchId, string RequestedAt)>(new CommandDefinition(
            "SELECT s.branch_id, s.publish_requested_at\r\n"
            + "  FROM restaurant_qr_settings s\r\n"
            + "  JOIN branches b ON b.id = s.branch_id\r\n"
            + " WHERE b.tenant_id = @TenantId AND s.publish_requested_at IS NOT NULL\r\n"
            + " ORDER BY s.branch_id",
            new { TenantId = tenantId }, cancellationToken: ct));
        return rows.Select(r => new Pending(r.BranchId, r.RequestedAt)).ToList();
    }

    /// <summary>Clear only if still the read stamp — a newer re-flag survives, its menu rebuilds next sweep.</summary>
    public static Task<int> ClearAsync(IDbConnection conn, Pending seen, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_settings SET publish_requested_at = NULL WHERE branch_id = @BranchId AND publish_requested_at = @Seen",
            new { seen.BranchId, Seen = seen.RequestedAt }, cancellationToken: ct));

    /// <summary>Snapshot of a pending publish request — the precise row a <see cref="ClearAsync"/> may drop.</summary>
    public sealed record Pending(string BranchId, string RequestedAt);
}
