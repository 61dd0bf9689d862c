/*
 * Finds a tenant's live category by name or creates it, returning its id and a created flag.
 * Lookups, insert, audit record and the outbox event all run on one connection and one
 * transaction, so a new category and its side records commit together. The normalized name is the
 * main match key, with a raw-name fallback for rows that lack one.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.V.Catalog.Models;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Reads run in order: normalized match, then case-insensitive raw match, then insert. The
    /// first hit returns created = false, and only a successful insert returns created = true.
    /// </summary>
    private static async Task<IResult> FindOrCreateCategoryAsync(
        FindOrCreateCatalogCategoryRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Trimming happens before the length check, so " kalem " becomes "kalem" and is checked as
        // 5 characters; a null name becomes null and fails the blank check.
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160)
        {
            return Invalid("Kategori adı zorunludur ve 160 karakteri geçemez.", "INVALID_CATEGORY_NAME");
        }

        // For "Kırtasiye" this gives "KIRTASIYE", the value matched by the first lookup and
        // written to name_normalized.
        var normalized = NormalizeCategoryName(name);
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The id comes from the injected clock's time, and it is only stored when the insert
        // actually adds a row.
        var categoryId = Ulid.NewUlid(now);

        using var conn = factory.Create();
        conn.Open();
        // The transaction makes the audit row and the outbox event commit together with the new
        // category, or not at all.
        using var tx = conn.BeginTransaction();
        try
        {
            // 1) Deterministic lookup by normalized index (fast path).
            var fastHit = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM categories
                 WHERE tenant_id=@TenantId AND name_normalized=@NameNormalized AND deleted_at IS NULL
                """,
                new { scope.TenantId, NameNormalized = normalized },
                tx,
                cancellationToken: ct));
            if (fastHit is not null)
            {
                // Committing on the read-only path ends the transaction cleanly before the using
                // blocks dispose it.
                tx.Commit();
                return Results.Ok(new { id = fastHit, created = false });
            }

            // 2) Case-insensitive fallback on the raw name: legacy rows may still have
            //    name_normalized IS NULL.
            var legacyHit = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM categories
                 WHERE tenant_id=@TenantId AND LOWER(name)=LOWER(@Name) AND deleted_at IS NULL
                """,
                new { scope.TenantId, Name = name },
                tx,
                cancellationToken: ct));
            if (legacyHit is not null)
            {
                tx.Commit();
                return Results.Ok(new { id = legacyHit, created = false });
            }

            // 3) Concurrent-create-safe insert via the partial unique index on
            //    (tenant_id, name_normalized) WHERE deleted_at IS NULL. If a parallel
            //    request beat this one, ExecuteAsync returns 0 and we re-read.
            var inserted = await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO categories (id, tenant_id, parent_id, name, name_normalized, created_at, updated_at)
                VALUES (@Id, @TenantId, NULL, @Name, @NameNormalized, @Now, @Now)
                ON CONFLICT (tenant_id, name_normalized) WHERE deleted_at IS NULL AND name_normalized IS NOT NULL
                DO NOTHING
                """,
                new
                {
                    Id = categoryId,
                    scope.TenantId,
                    Name = name,
                    NameNormalized = normalized,
                    Now = now,
                },
                tx,
                cancellationToken: ct));

            // Zero affected rows means the conflict clause skipped the insert, so no audit or
            // event is written for this request.
            if (inserted == 0)
            {
                // Re-reads with the same normalized key that caused the conflict.
                var concurrentHit = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    """
                    SELECT id FROM categories
                     WHERE tenant_id=@TenantId AND name_normalized=@NameNormalized AND deleted_at IS NULL
                    """,
                    new { scope.TenantId, NameNormalized = normalized },
                    tx,
                    cancellationToken: ct));
                tx.Commit();
                return Results.Ok(new { id = concurrentHit, created = false });
            }

            // The audit entry carries the new id, the trimmed name and a null parent, and it
            // precedes the event emit.
            await InsertAuditAsync(conn, tx, dialect, scope, "category.create", "Category", categoryId, null, new { id = categoryId, name, parentId = (string?)null }, now, ct);
            await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);

            tx.Commit();
            return Results.Ok(new { id = categoryId, created = true });
        }
        catch
        {
            // Any failure, including cancellation through ct, undoes every write in the
            // transaction, and the exception is rethrown to the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Normalization applied when populating <c>categories.name_normalized</c>. Upper-cased and
    /// trimmed; used by find-or-create to prevent "Kırtasiye" and "KIRTASIYE" from becoming two rows.
    /// </summary>
    private static string NormalizeCategoryName(string name) => name.Trim().ToUpperInvariant();

    /// <summary>
    /// Internal so other catalog endpoints can raise the same event inside their own transaction.
    /// The caller supplies the connection and transaction, and commits afterwards.
    /// </summary>
    internal static async Task EmitCategoryUpsertedAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string categoryId, DateTimeOffset now, CancellationToken ct)
    {
        var built = await MasterDataPayloads.CategoryAsync(conn, tx, dialect, scope.TenantId, categoryId, ct);
        // When no payload is built, no event is emitted, and the caller's transaction still
        // proceeds.
        if (built is null)
        {
            return;
        }
        var (payloadJson, payloadSchemaVersion) = built.Value;
        // The tenant, branch and terminal of the authenticated scope are recorded with the event,
        // together with the schema version returned by the payload builder.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Category", categoryId, "CategoryUpserted", payloadSchemaVersion, payloadJson, now, ct, 1);
    }

    /// <summary>
    /// Toplu fiyat güncelleme üst sınırı aşıldığında gösterilen mesaj.
    /// </summary>
    internal static string BulkPriceTooManyMessage(int count, int max) =>
        $"Tek istekte en fazla {max} ürünün fiyatı güncellenebilir ({count} ürün gönderildi). " +
        "Seçimi parçalar halinde gönderin.";
}
