using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// <c>Muhtelif Ürün</c> (serbest satır) aracının tenant başına bir tane olan sentetik ürününü
/// idempotent olarak sağlar.
/// </summary>
public static class MiscProductSeed
{
    /// <summary>
    /// Returns the id only when this call restored or created the row. Null means an active one
    /// already existed, so callers can count real changes.
    /// </summary>
    public static async Task<string?> EnsureForTenantAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // Soft-delete edilmiş bir Muhtelif Ürün varsa onu geri alıp kimliğini döner. Aktif olan
        // zaten varsa ekleme yapılmaz ve null döner.
        string? deletedId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM products WHERE tenant_id=@TenantId AND is_misc_product=1 AND deleted_at IS NOT NULL",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        // A soft-deleted row is revived, not replaced, so the tenant keeps the same product id.
        if (deletedId is not null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE products SET deleted_at=NULL, is_active=1, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id",
                new { Id = deletedId, Now = now }, tx, cancellationToken: ct));
            return deletedId;
        }

        // The id is made before knowing whether the insert runs, and is simply dropped when it
        // does not.
        string id = Ulid.NewUlid(now);
        int inserted = await conn.ExecuteAsync(new CommandDefinition(
            // NOT EXISTS ile idempotent (zaten varsa 0 satır). Varsayılan KDV oranı %20 = 2000 bp.
            "INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, is_misc_product, created_at, updated_at) " +
            "SELECT @Id, @TenantId, 'Muhtelif Ürün', 'ADET', 0, 2000, 'inclusive', 1, @Now, @Now " +
            " WHERE NOT EXISTS (SELECT 1 FROM products WHERE tenant_id=@TenantId AND is_misc_product=1) " +
            "ON CONFLICT DO NOTHING",
            new { Id = id, TenantId = tenantId, Now = now }, tx, cancellationToken: ct));
        // Zero rows means a misc product already exists for the tenant or the insert hit a
        // conflict.
        return inserted > 0 ? id : null;
    }

    /// <summary>Silinmemiş her tenant için Muhtelif Ürün'ü idempotent sağlar; oluşturulan ya da
    /// geri alınan ürün sayısını döner.</summary>
    public static async Task<int> EnsureForAllTenantsAsync(
        IDbConnection conn, DateTimeOffset now, CancellationToken ct)
    {
        var tenantIds = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM tenants WHERE deleted_at IS NULL", cancellationToken: ct))).ToList();
        int total = 0;
        foreach (string tenantId in tenantIds)
        {
            // No transaction is passed, so each tenant is ensured on its own.
            if (await EnsureForTenantAsync(conn, null, tenantId, now, ct) is not null)
            {
                // Counts restored and newly created products alike.
                total++;
            }
        }
        return total;
    }
}
