/*
 * Keeps per-tenant state for central catalog jobs as string key/value rows in
 * central_catalog_sync_state. A caller first resolves the tenant with ResolveTenantIdAsync, which
 * yields null when the configured id is missing or unknown. It then reads and writes keys for that
 * tenant with GetAsync and SetAsync. Values are plain strings, so any cursor or watermark has to
 * be encoded by the caller.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Merkez katalog işlerinin kiracı bazlı kalıcı durumu (değişiklik imleci, filigran, son çalışma):
/// central_catalog_sync_state tablosunda anahtar/değer olarak tutulur.
/// </summary>
public static class CentralCatalogSyncState
{
    /// <summary>Terminal:TenantId yapılandırılmış ve tenants tablosunda varsa o kiracı, yoksa null.</summary>
    public static async Task<string?> ResolveTenantIdAsync(IDbConnection conn, IConfiguration configuration, CancellationToken ct)
    {
        // Whitespace is trimmed so that a padded configuration value still matches a tenants row.
        var tenantId = configuration["Terminal:TenantId"]?.Trim();
        if (string.IsNullOrEmpty(tenantId)) return null;
        // An id that has no tenants row yields null, just as an unset configuration value does.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM tenants WHERE id=@TenantId", new { TenantId = tenantId }, cancellationToken: ct));
    }

    /// <summary>
    /// Yields null when the key has never been set for this tenant.
    /// </summary>
    public static Task<string?> GetAsync(IDbConnection conn, string tenantId, string key, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT state_value FROM central_catalog_sync_state WHERE tenant_id=@TenantId AND state_key=@Key",
            new { TenantId = tenantId, Key = key }, cancellationToken: ct));

    /// <summary>
    /// This is an upsert on (tenant_id, state_key). A second write for the same key overwrites the
    /// value and refreshes updated_at instead of failing.
    /// </summary>
    public static Task SetAsync(IDbConnection conn, string tenantId, string key, string value, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO central_catalog_sync_state (tenant_id, state_key, state_value, updated_at)
            VALUES (@TenantId, @Key, @Value, @Now)
            ON CONFLICT (tenant_id, state_key) DO UPDATE SET state_value=EXCLUDED.state_value, updated_at=EXCLUDED.updated_at
            """,
            new { TenantId = tenantId, Key = key, Value = value, Now = now }, cancellationToken: ct));
}
