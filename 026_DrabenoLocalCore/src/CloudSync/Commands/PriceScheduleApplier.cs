/*
 * Applies scheduled price changes whose effective time has passed. HasDueAsync is a cheap
 * existence check and does not filter by tenant. ApplyDueAsync reads up to 200 due rows for the
 * scope's tenant, ordered by effective_at and then id, on a connection it closes before applying
 * anything. Each row then runs through ApplyOneAsync on its own connection and serializable
 * transaction, wrapped in the serialization-retry helper. A row is first claimed from SCHEDULED to
 * APPLIED, and then the shared catalog price-change core runs under the originating command's
 * outbox causation. A validation failure turns the claim into CANCELLED in the same transaction,
 * and any exception rolls the claim back so the row is tried again on the next call.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Zamanlı fiyatları yerel katalog mantığıyla (<c>ChangeProductPriceCoreAsync</c>)
/// uygulayan kasa-içi uygulayıcı. Vadesi gelen her giriş kendi serializable
/// transaction'ında APPLIED ya da CANCELLED olarak işaretlenir.
/// </summary>
public sealed class PriceScheduleApplier
{
    /// <summary>
    /// A fresh connection is created and opened for each query or each row's transaction, and none
    /// is shared between methods.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILogger<PriceScheduleApplier> _log;

    public PriceScheduleApplier(IDbConnectionFactory factory, SqlDialect dialect, ILogger<PriceScheduleApplier> log)
    {
        _factory = factory;
        _dialect = dialect;
        _log = log;
    }

    /// <summary>
    /// Returns true when at least one SCHEDULED row has effective_at at or before now, with now
    /// converted to UTC first.
    /// </summary>
    public async Task<bool> HasDueAsync(DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM price_schedules WHERE status='SCHEDULED' AND effective_at <= @Now",
            new { Now = now.ToUniversalTime() }, flags: CommandFlags.Buffered, cancellationToken: ct)) > 0;
    }

    /// <summary>Vadesi gelmiş girişleri (geçerlilik zamanı sırasıyla) uygular; döneni
    /// uygulanan sayıdır. Her giriş kendi yerel transaction'ında işlenir (başarı →
    /// APPLIED, doğrulama hatası → CANCELLED ve tekrarlanmaz); beklenmeyen hata
    /// günlüğe yazılır, giriş kuyrukta kalır ve sonraki tick yeniden dener.</summary>
    public async Task<int> ApplyDueAsync(AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // The due rows are fully buffered into a list, and the read connection is disposed before
        // any row is applied.
        List<DueRow> due;
        using (var conn = _factory.Create())
        {
            conn.Open();
            due = (await conn.QueryAsync<DueRow>(new CommandDefinition(
                """
SELECT id AS "Id", branch_id AS "BranchId", product_id AS "ProductId", variant_id AS "VariantId", price_kind AS "PriceKind",
       price_scope AS "PriceScope", new_price AS "NewPrice", command_id AS "CommandId"
  FROM price_schedules
 WHERE tenant_id=@TenantId AND status='SCHEDULED' AND effective_at <= @Now
 ORDER BY effective_at, id
 LIMIT 200
""", new { scope.TenantId, Now = now.ToUniversalTime() }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        }
        if (due.Count == 0) return 0;

        var applied = 0;
        foreach (var row in due)
        {
            // Cancellation is checked between rows. Rows already committed stay applied, and any
            // later rows remain SCHEDULED.
            ct.ThrowIfCancellationRequested();
            try
            {
                // When the row has its own non-empty branch, that branch replaces the scope's
                // branch. For example, a scope on branch A and a row on branch B apply the price
                // with BranchId B.
                var rowScope = !string.IsNullOrEmpty(row.BranchId) && row.BranchId != scope.BranchId
                    ? scope with { BranchId = row.BranchId }
                    : scope;
                // ApplyOneAsync opens its own connection and transaction on every call, so the
                // retry helper can rerun it as a whole.
                var ok = await TransactionRetry.ExecuteWithSerializationRetryAsync(
                    () => ApplyOneAsync(row, rowScope, now, ct), ct);
                // Only rows that actually got the APPLIED status are counted. Cancelled rows and
                // rows that were already claimed return false.
                if (ok) applied++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _log.LogError(ex, "PriceSchedule: {Id} uygulanamadı; sonraki tick'te yeniden denenir.", row.Id); }
        }
        if (applied > 0) _log.LogInformation("PriceSchedule: {Count} programlı fiyat uygulandı.", applied);
        return applied;
    }

    /// <returns>true = uygulandı (APPLIED); false = iptal edildi (CANCELLED) ya
    /// da kayıt bu transaction'da artık SCHEDULED değil.</returns>
    private async Task<bool> ApplyOneAsync(DueRow row, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The claim update and the price change share this one serializable transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Önce kendi satırını APPLIED'a çek (WHERE hâlâ SCHEDULED): aynı
            // giriş iki kez uygulanamaz.
            var recorded = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE price_schedules SET status='APPLIED', applied_at=@Now WHERE id=@Id AND status='SCHEDULED'",
                new { Id = row.Id, Now = now.ToUniversalTime() }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Zero affected rows means another run already claimed or cancelled this row. The
            // transaction is rolled back and the row is not counted.
            if (recorded != 1)
            {
                TransactionRetry.SafeRollback(tx);
                return false;
            }

            // Fiyat değişikliği, girişi üreten komutun nedenselliğiyle kaydedilir.
            CatalogEndpointRouteBuilderExtensions.CatalogCoreOutcome outcome;
            // The causation scope is disposed right after the core call, so only the price change
            // writes made in this block are tagged with "cmd:" plus the command id.
            using (OutboxCausation.Begin("cmd:" + row.CommandId))
            {
                // A null variant is passed as an empty string. A null expected version skips the
                // optimistic check, and "BACKOFFICE_COMMAND" is passed as the source.
                outcome = await CatalogEndpointRouteBuilderExtensions.ChangeProductPriceCoreAsync(
                    conn, tx, _dialect, scope, row.ProductId, row.VariantId ?? string.Empty, row.PriceScope, row.PriceKind, row.NewPrice,
                    expectedVersion: null, "BACKOFFICE_COMMAND", now, ct);
            }
            // The update overwrites the APPLIED claim with CANCELLED, clears applied_at and stores
            // "code: message". The commit keeps the row from being picked up again.
            if (!outcome.Success)
            {
                // Doğrulama hatası: giriş iptal edilir, tekrarlanmaz.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE price_schedules SET status='CANCELLED', applied_at=NULL, last_error=@Err WHERE id=@Id",
                    new { Id = row.Id, Err = outcome.Code + ": " + outcome.Message }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                tx.Commit();
                _log.LogWarning("PriceSchedule: {Id} iptal edildi ({Code}).", row.Id, outcome.Code);
                return false;
            }

            // Commits the APPLIED status together with the price change.
            tx.Commit();
            return true;
        }
        catch
        {
            // Any exception, including one from the core, rolls back the claim, so the row stays
            // SCHEDULED. The exception is then rethrown to the retry helper and the per-row catch.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Filled by Dapper from the aliased columns of the due query.
    /// </summary>
    private sealed class DueRow
    {
        public string Id { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string? VariantId { get; set; }
        public string PriceKind { get; set; } = "sale";
        public string PriceScope { get; set; } = "BRANCH";
        public long NewPrice { get; set; }
        public string CommandId { get; set; } = string.Empty;
    }
}
