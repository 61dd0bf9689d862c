using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Eşlenmemiş online sipariş satırları için kullanılan «Online ürün (eşlenmemiş)»
/// sistem ürünü.
///
/// Kiracı başına TEK kayıt (deterministik id). <c>is_online_placeholder=1</c> ile
/// işaretlidir; pasif, stok takipsiz ve fiyatı 0 olarak oluşturulur. Değiştirme ve
/// silme girişimleri <see cref="ReadOnlyCode"/> / <see cref="ReadOnlyMessage"/> ile
/// reddedilir.
/// </summary>
public static class OnlinePlaceholderProduct
{
    /// <summary>Sabit kayıt adı (UI'nın bu ürüne özel yolla ayırt etmesi için de).</summary>
    public const string Name = "Online ürün (eşlenmemiş)";

    /// <summary>Placeholder'a UPDATE/soft-DELETE guard'ı (CatalogEndpointRouteBuilderExtensions).</summary>
    public const string ReadOnlyCode = "ONLINE_PLACEHOLDER_READONLY";

    public const string ReadOnlyMessage = "Online ürün (eşlenmemiş) sistem ürünüdür; değiştirilemez ve silinemez.";

    /// <summary>Kiracının sistem ürünü için deterministik id'si.</summary>
    public static string IdFor(string tenantId) => Ulid.Derive("ONLINE-PLACEHOLDER", tenantId);

    /// <summary>Kiracının aktif (soft-silinmiş değil) sistem ürünü kaydı yoksa null.</summary>
    public static Task<string?> FindIdAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM products WHERE tenant_id=@TenantId AND is_online_placeholder=1 AND deleted_at IS NULL",
            new { TenantId = tenantId }, tx, cancellationToken: ct));

    /// <summary>
    /// Unlike FindIdAsync, this does not filter on deleted_at, so a soft-deleted placeholder is
    /// still recognised.
    /// </summary>
    public static async Task<bool> IsPlaceholderAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string productId, CancellationToken ct) =>
        (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT 1 FROM products WHERE tenant_id=@TenantId AND id=@Id AND is_online_placeholder=1",
            new { TenantId = tenantId, Id = productId }, tx, cancellationToken: ct)))
            .HasValue;

    /// <summary>
    /// Kiracının aktif sistem ürünü yoksa oluşturur (soft-silinmiş kaydı geri alır);
    /// id döner. Adı/birimi/KDV kipi sabit — kullanıcı düzenleyemez.
    /// </summary>
    public static async Task<string> EnsureAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        DateTimeOffset now, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();

        // deleted_at is cast to TEXT so the tuple maps to strings on both SQLite and PostgreSQL.
        // QuerySingleOrDefault throws if a tenant has more than one placeholder row. If there is
        // none, both fields are null.
        var existing = await conn.QuerySingleOrDefaultAsync<(string? Id, string? DeletedAt)>(new CommandDefinition(
            "SELECT id, CAST(deleted_at AS TEXT) FROM products WHERE tenant_id=@TenantId AND is_online_placeholder=1",
            new { TenantId = scope.TenantId }, cancellationToken: ct));
        // The common case returns here without opening a transaction.
        if (existing.Id is not null && existing.DeletedAt is null)
            return existing.Id;

        using var tx = conn.BeginTransaction();
        try
        {
            string id;
            if (existing.Id is not null)
            {
                id = existing.Id; // soft-silinmiş — geri alınır
                // The restored row stays inactive. row_version and the event are raised so that
                // consumers of product events see the change.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE products SET deleted_at=NULL, is_active=0, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id",
                    new { Id = id, Now = now }, tx, cancellationToken: ct));
                await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(conn, tx, dialect, scope, id, "ProductUpdated", now, ct);
            }
            else
            {
                // Eşzamanlı çağrılar yarışabilir: INSERT ... ON CONFLICT DO NOTHING; id her
                // zaman yarışı kazanan kayıttır (RETURNING yerine ayrı SELECT: aynı sözdizimi
                // SQLite/Postgres'te geçerli).
                var inserted = await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, is_active, track_stock,
                      is_online_placeholder, created_at, updated_at)
VALUES (@Id, @TenantId, @Name, 'ADET', 0, 1000, 'inclusive', 0, 0, 1, @Now, @Now)
ON CONFLICT DO NOTHING",
                    new { Id = IdFor(scope.TenantId), scope.TenantId, Name, Now = now }, tx, cancellationToken: ct));
                // The id is read back instead of using IdFor, so the row that won a concurrent
                // insert is returned. If no active row is found, this throws and the transaction
                // rolls back.
                id = await FindIdAsync(conn, tx, scope.TenantId, ct)
                     ?? throw new InvalidOperationException("Online sistem ürünü oluşturulamadı.");
                // Only the call that actually inserted emits ProductCreated, so a race produces a
                // single creation event.
                if (inserted == 1)
                    await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(conn, tx, dialect, scope, id, "ProductCreated", now, ct);
            }
            // The row and its product event commit together or not at all.
            tx.Commit();
            return id;
        }
        catch { tx.Rollback(); throw; }
    }
}
