/*
 * Reads a tenant's catalog revision with one scalar query; when no row exists the nullable scalar
 * is null and the method returns 0.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Tenant başına ürün-kataloğu revizyonu.
/// </summary>
public static class CatalogRevision
{
    /// <summary>
    /// ExecuteScalar reads only the first column of the first row, so the query returns the single
    /// revision value.
    /// </summary>
    internal const string ReadSql = "SELECT revision FROM catalog_revisions WHERE tenant_id=@TenantId";

    /// <summary>Okuma — satır yoksa 0.</summary>
    public static async Task<long> ReadAsync(IDbConnection conn, string tenantId, CancellationToken ct = default) =>
        await conn.ExecuteScalarAsync<long?>(new CommandDefinition(ReadSql, new { TenantId = tenantId }, cancellationToken: ct)) ?? 0;
}
