/*
 * Reopens a closed restaurant check, either inside a transaction the caller already holds or,
 * after a sale is reversed, inside a serializable transaction opened here with retry. The
 * sale-reversal path finds the check that the sale closed and skips replays through a per-sale
 * trace key. It then picks a target table, which may mean cancelling recent empty checks that hold
 * it, and works out which external card payments to keep. Next it writes a trace row and calls
 * ApplyAsync. ApplyAsync flips the check to Open, cancels payments, recomputes totals, restores
 * the table session or courier expectation, reverses loyalty points and writes change and audit
 * rows. Failures on the sale-reversal path are logged and return null, so the sale reversal itself
 * stands.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

/// <summary>
/// Kapalı adisyonu yeniden açan tek yazma noktası. <see cref="ApplyAsync"/> çağıranın
/// transaction'ı içinde çalışır; satış geri alındığında bağlı adisyon da buradan açılır.
/// </summary>
public sealed class RestaurantCheckReopener
{
    /// <summary>Satış geri alımıyla yapılan yeniden açılışın yöntem ibaresi.</summary>
    public const string MethodSaleReversed = "SaleReversed";
    /// <summary>
    /// Set once in the constructor. The factory is used only by the public entry points that open
    /// their own connection. The dialect shapes SQL text, and the clock supplies "now" for the
    /// sale-reversal path.
    /// </summary>
    private IDbConnectionFactory factory;
    private SqlDialect dialect;
    private CourierDispatchService couriers;
    private TimeProvider clock;
    private ILogger<RestaurantCheckReopener> log;

    /// <summary>
    /// Appended to payment cancel updates. A leg stays untouched when its partial_sale_id points at
    /// a partial sale that is still Posted. Legs with no partial sale, or whose partial sale is in
    /// any other status, remain eligible for cancellation.
    /// </summary>
    private const string ActivePartialLegFilter =
        "AND (partial_sale_id IS NULL OR partial_sale_id NOT IN "
        + "(SELECT sale_id FROM restaurant_check_partial_sales WHERE status='Posted'))";

    /// <summary>Masayı tutan boş adisyonun iptal nedeni.</summary>
    internal const string EmptyCheckReplacedReason =
        "Boş adisyon iptal edildi: masa, mali fişi kesilemeyen adisyona geri verildi";

    /// <summary>Mali uzlaşmadan gelen geri alımın kaynak ibaresi; bu kaynakta masayı tutan
    /// boş adisyonlar iptal edilmez.</summary>
    public const string SourceFiscalReconciliation = "FISCAL_RECONCILIATION";

    public RestaurantCheckReopener(IDbConnectionFactory factory, SqlDialect dialect, CourierDispatchService couriers, TimeProvider clock,
        ILogger<RestaurantCheckReopener> log)
    {
        this.factory = factory;
        this.dialect = dialect;
        this.couriers = couriers;
        this.clock = clock;
        this.log = log;
    }

    /// <summary>
    /// Kapalı adisyonu Open'a döndürür: ödemeler iptal edilir (keepPaymentIds hariç),
    /// toplamlar yeniden hesaplanır, Table tipinde toTableId verilmişse masa oturumu açılır,
    /// Delivery tipinde kurye beklentisi güncellenir, satışın sadakat puanı geri alınır ve
    /// değişiklik/denetim kayıtları yazılır. detachTable: adisyon masasız açılır.
    /// Masa oturumu unique kısıtına takılırsa <c>TableOccupied</c> döner; çağıran tx'i geri alır.
    /// </summary>
    internal async Task<ReopenApplyOutcome> ApplyAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, string saleId, string? toTableId, ReopenAuditInfo audit, DateTimeOffset now,
        CancellationToken ct, bool detachTable = false, IReadOnlyCollection<string>? keepPaymentIds = null)
    {
        // Read inside the caller's transaction. A missing check and an already non-closed check
        // both map to AlreadyOpen, so the caller cannot tell them apart.
        var check = await LoadAsync(conn, tx, checkId, ct);
        if (check is null || check.lifecycle_status != "Closed") return ReopenApplyOutcome.AlreadyOpen;

        // The WHERE repeats the Closed guard. table_id becomes NULL when detaching, otherwise
        // toTableId, otherwise the existing value. For example, detach false with toTableId null
        // leaves the table unchanged. An empty user id is stored as NULL.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_checks
   SET lifecycle_status='Open', sale_id=NULL, settlement_status='Unpaid', closed_at=NULL,
       settled_at_order=0, table_id=CASE WHEN @Detach=1 THEN NULL ELSE COALESCE(@TableId, table_id) END,
       row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Id AND lifecycle_status='Closed'",
            new { Id = checkId, TableId = toTableId, Detach = detachTable ? 1 : 0, UserId = NullIfEmpty(scope.UserId) }, tx, cancellationToken: ct));
        // Runs after the status flip and before the totals recompute, so the recompute sees the
        // payments already cancelled.
        await CancelPaymentsExceptAsync(conn, tx, checkId, keepPaymentIds, ct);
        // Must come before the Delivery branch, which reads remaining_amount back from the row
        // after this call.
        await RestaurantOrderEndpoints.RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);

        if (check.check_type == "Table" && toTableId is not null)
        {
            try
            {
                // guest_count is clamped to at least 1 before the int cast, so a stored 0 opens
                // the session with 1 guest.
                await RestaurantTableSessions.OpenOrAttachSessionAsync(conn, tx, scope, toTableId, checkId,
                    (int)Math.Max(1L, check.guest_count), waiterId: null, now: now, ct: ct);
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                // Hedef masada başka açık oturum var; çağıran tx'i geri alır.
                return ReopenApplyOutcome.TableOccupied;
            }
        }
        // Delivery checks need no table handling; only the courier expectation is refreshed.
        if (check.check_type == "Delivery")
        {
            // Kurye beklentisi adisyonun kalan tutarına güncellenir; ödeme yöntemine dokunulmaz.
            var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT remaining_amount FROM restaurant_checks WHERE id=@Id",
                new { Id = checkId }, tx, cancellationToken: ct));
            // The amount is the freshly recomputed remaining_amount. The payment method is passed
            // as null so the existing one is left as it is.
            await couriers.RefreshRestaurantCheckExpectationAsync(conn, tx, scope, checkId,
                total, method: null, "ADJUSTMENT", "Adisyon geri açıldı", now, ct);
        }
        // Loyalty reversal is keyed by sale, so it is skipped when no sale id is given.
        if (saleId is not null) await ReverseLoyaltyEarnAsync(conn, tx, scope, saleId, checkId, now, ct);
        // The change log kind tells sale-driven reopens apart from other reopens, based only on
        // audit.Method.
        await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId,
            audit.Method == MethodSaleReversed ? "CheckReopenedBySaleCancel" : "CheckReopened", now, ct);
        // fromTableId comes from the row loaded before the UPDATE, so it records the table the
        // check held while closed, even when the check is now detached or moved.
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "restaurant.check.reopen", "RestaurantCheck", checkId,
            null, new { saleId, method = audit.Method, reasonCode = audit.ReasonCode, reason = audit.Reason,
                         returnId = audit.ReturnId, fiscalCancelDocumentNo = audit.FiscalCancelDocumentNo, source = audit.Source,
                         fromTableId = check.table_id, toTableId }, now, ct);
        // Reached only after every step succeeded. The caller still owns commit or rollback.
        return ReopenApplyOutcome.Reopened;
    }

    /// <summary>
    /// Satış geri alındığında, satışı kapatan adisyonu yeniden açar — masa boşsa aynı
    /// masaya, doluysa masasız. Tüm Posted ödemeler iptal edilir. En iyi çaba adımıdır:
    /// hata satış geri alımını geri almaz. Adisyon yoksa ya da zaten açıksa null döner.
    /// </summary>
    public async Task<string?> ReopenAfterSaleReversalAsync(string tenantId, string terminalId, string userId,
        string saleId, string source, CancellationToken ct)
    {
        // Keeps no external card legs, so every Posted payment leg is cancelled except those tied
        // to a still-Posted partial sale.
        var detail = await ReopenAfterSaleReversalDetailedAsync(tenantId, terminalId, userId, saleId, source,
            keepExternalCardLegs: false, ct);
        return detail?.CheckId;
    }

    /// <summary>
    /// <see cref="ReopenAfterSaleReversalAsync"/> ile aynı, ayrıntılı sonuçla.
    /// <paramref name="keepExternalCardLegs"/>: true ise harici kart bacakları iptal edilmez;
    /// korunan tutar sonuçta ve trace nedeninde yer alır. Aynı satış için yalnız ilk çağrı
    /// trace yazar ve adisyonu açar.
    /// </summary>
    public async Task<SaleReversalReopenResult?> ReopenAfterSaleReversalDetailedAsync(string tenantId, string terminalId, string userId,
        string saleId, string source, bool keepExternalCardLegs, CancellationToken ct)
    {
        try
        {
            // Each attempt builds its own connection and transaction inside the lambda, so a
            // re-run starts from fresh state rather than a half-used transaction.
            var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
            {
                using var conn = this.factory.Create();
                conn.Open();
                // Serializable isolation keeps the reads of check state, trace existence and table
                // freedom consistent with the writes made later in the same attempt.
                using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    // Looks up the check whose closing sale is this sale. Partial sales are not
                    // stored in sale_id, so they miss here and take the branch below.
                    var check = await conn.QuerySingleOrDefaultAsync<CheckStateRow>(new CommandDefinition(
                        CheckStateSql(this.dialect)
                        + " WHERE sale_id=@SaleId AND tenant_id=@TenantId",
                        new { SaleId = saleId, TenantId = tenantId }, tx, cancellationToken: ct));
                    // Either way null is returned, because no check was reopened. Only a
                    // successful partial reversal commits.
                    if (check is null)
                    {
                        // Adisyonu kapatan satış değil; kısmî satışsa adisyondaki payı geri alınır.
                        var reversed = await RestaurantOrderEndpoints.ReversePartialSaleWithinTransactionAsync(
                            conn, tx, this.dialect, tenantId, terminalId, userId,
                            saleId, $"Satış geri alındı ({source})", this.clock.GetUtcNow(), ct);
                        if (reversed)
                            tx.Commit();
                        else
                            tx.Rollback();
                        return null;
                    }
                    // An Open or Cancelled check that still carries this sale id is left alone.
                    if (check.lifecycle_status != "Closed")
                    {
                        tx.Rollback();
                        return null;
                    }

                    var now = this.clock.GetUtcNow();
                    // Missing terminal and user ids fall back to empty strings, and the fourth
                    // argument is always empty on this path.
                    var scope = new AuthenticatedScope(
                        check.tenant_id, check.branch_id, terminalId ?? string.Empty, string.Empty, userId ?? string.Empty);
                    // Derived deterministically from the sale id, so every call for the same sale
                    // yields the same key and a trace from an earlier success turns later calls
                    // into no-ops.
                    var crid = SaleReopenRequestId(saleId);
                    if (await TraceExistsAsync(conn, tx, check.tenant_id, crid, ct))
                    {
                        tx.Rollback();          // tekrar: idempotent replay
                        return null;
                    }
                    string? toTable = null;
                    // Only Table checks that had a table are considered for reattachment. Other
                    // types keep their table column and are not detached.
                    if (check.check_type == "Table" && check.table_id is not null)
                    {
                        var free = await IsTableFreeAsync(conn, tx, check.tenant_id, check.branch_id,
                            check.table_id, ct);
                        // Reconciliation-sourced reversals never evict other checks. For them an
                        // occupied table simply means the check is reopened without a table.
                        if (!free && !string.Equals(source, SourceFiscalReconciliation, StringComparison.Ordinal))
                        {
                            var evictedCheckIds = await CancelEmptyChecksHoldingTableAsync(conn, tx,
                                this.dialect, scope, check.table_id, check.id, check.closed_at, now, ct);
                            // The table is re-checked only if something was cancelled. Eviction
                            // can succeed while another session still blocks the table.
                            if (evictedCheckIds.Count > 0)
                                free = await IsTableFreeAsync(conn, tx, check.tenant_id, check.branch_id,
                                    check.table_id, ct);
                        }
                        // When the table is not free, toTable stays null, which makes detach true
                        // below.
                        if (free)
                            toTable = check.table_id;
                        else
                            this.log.LogWarning(
                                "Satış geri alındı ({Source}); masa başka adisyonla dolu → adisyon MASASIZ açılıyor (Tüm Siparişler). check={CheckId} saleId={SaleId} masa={TableId}",
                                source, check.id, saleId, check.table_id);
                    }
                    // Harici kart bacakları iptal edilmez; eşleşen adisyon bacakları Posted kalır.
                    var keep = keepExternalCardLegs
                        ? await ExternalCardCheckPaymentsAsync(conn, tx, this.dialect, check.id, saleId, ct)
                        : Array.Empty<KeptCheckPayment>();
                    // Sums applied, not tendered, amounts. For example, kept legs of 1500 and 2500
                    // give 4000, which the trace reason shows as 40,00 TL.
                    var keptMinor = keep.Sum(k => k.AppliedAmount);
                    // Written before ApplyAsync. If the reopen is rejected or throws, the rollback
                    // also removes this trace, so a later call for the same sale can try again.
                    var traceId = await InsertSaleReversedTraceAsync(conn, tx, check.tenant_id, check.branch_id,
                        terminalId, check.id, crid, saleId, check.grand_total, check.closed_at,
                        source, check.table_id, toTable, userId,
                        keptMinor > 0 ? KeptExternalTraceReason(keptMinor) : null, now, ct);
                    // True when a Table check could not get its table back, including the case
                    // where it had none.
                    var detach = check.check_type == "Table" && toTable is null;
                    // The source string is passed both as the second and the last audit argument.
                    // The kept payment ids stop their legs from being cancelled.
                    var outcome = await ApplyAsync(conn, tx, scope, check.id, saleId, toTable,
                        new ReopenAuditInfo(MethodSaleReversed, source, null, null, null, source), now, ct, detach,
                        keep.Select(k => k.Id).ToList());
                    // Covers TableOccupied and AlreadyOpen. Rolling back undoes the trace, the
                    // evictions and any partial writes together.
                    if (outcome != ReopenApplyOutcome.Reopened)
                    {
                        tx.Rollback();
                        return null;
                    }
                    // Emitted inside the transaction and keyed by the trace id, so the event
                    // exists only if the reopen commits.
                    await RestaurantCheckReopenEvents.EmitAsync(conn, tx, this.dialect,
                        check.tenant_id, traceId, now, ct);
                    // Read before commit so the result carries the check number seen by this
                    // transaction.
                    var checkNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                        "SELECT check_no FROM restaurant_checks WHERE id=@Id",
                        new { Id = check.id }, tx, cancellationToken: ct));
                    tx.Commit();
                    this.log.LogWarning(
                        "Satış geri alındı ({Source}) → bağlı adisyon yeniden açıldı. check={CheckId} saleId={SaleId} masa={Table} korunanHariciKurus={Kept}",
                        source, check.id, saleId, toTable ?? "(masasız)", keptMinor);
                    // The third value is true only when the check had a table but was reopened
                    // detached.
                    return new SaleReversalReopenResult(check.id, checkNo, detach && check.table_id is not null, keptMinor);
                }
                catch
                {
                    // Rolls back before rethrowing so the retry helper receives the original
                    // exception with the transaction already released.
                    TransactionRetry.SafeRollback(tx);
                    throw;
                }
            }, ct, null, 20);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation ends here after retries. It is logged and null
            // is returned, so the check stays closed while the sale reversal stands. Cancellation
            // propagates to the caller.
            this.log.LogError(ex,
                "Satış geri alındı ({Source}) ama bağlı adisyon yeniden açılamadı; adisyon kapalı kaldı. saleId={SaleId}",
                source, saleId);
            return null;
        }
    }

    /// <summary>
    /// Satışın kapalı bir adisyonu kapatıp kapatmadığını bildirir.
    /// </summary>
    public async Task<bool> SaleClosesCheckAsync(string tenantId, string saleId, CancellationToken ct)
    {
        // Uses its own connection with no transaction, so the answer can change before a later
        // reopen call runs.
        using var conn = this.factory.Create();
        conn.Open();
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE sale_id=@SaleId AND tenant_id=@TenantId AND lifecycle_status='Closed'",
            new { SaleId = saleId, TenantId = tenantId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>Satış başına tekil trace anahtarı; aynı satış için tekrarlanan çağrıları ayıklar.</summary>
    internal static string SaleReopenRequestId(string saleId) =>
        Ulid.Derive("SALE-REOPEN", saleId).ToString();

    /// <summary>
    /// Counts trace rows with the same tenant and request key. Any count above zero means a reopen
    /// for this key already committed.
    /// </summary>
    internal static async Task<bool> TraceExistsAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string clientRequestId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_check_reopens WHERE tenant_id=@TenantId AND client_request_id=@Crid",
            new { TenantId = tenantId, Crid = clientRequestId }, tx, cancellationToken: ct)) > 0;

    /// <summary>Satış kaynaklı yeniden açılışın 'Completed' trace kaydını yazar ve id'sini döner.</summary>
    internal static async Task<string> InsertSaleReversedTraceAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string? terminalId, string checkId,
        string clientRequestId, string saleId, long originalTotal, string? originalClosedAt,
        string reasonCode, string? fromTableId, string? toTableId, string? userId,
        string? reason, DateTimeOffset now, CancellationToken ct)
    {
        // A fresh time-based id for the trace row, distinct from the deterministic
        // client_request_id used for replay detection.
        var traceId = Ulid.NewUlid(now).ToString();
        // The row is written directly as Completed, with created_at and completed_at both set to
        // now. A null terminal is stored as an empty string, and an empty user as "system".
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO restaurant_check_reopens
  (id, tenant_id, branch_id, terminal_id, check_id, client_request_id, method, status, original_sale_id,
   original_total, original_closed_at, reason_code, reason, from_table_id, to_table_id, user_id, created_at, completed_at)
VALUES
  (@Id, @TenantId, @BranchId, @TerminalId, @CheckId, @Crid, @Method, 'Completed', @SaleId,
   @Total, @ClosedAt, @ReasonCode, @Reason, @FromTable, @ToTable, @UserId, @Now, @Now)",
            new { Id = traceId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId ?? string.Empty,
                  CheckId = checkId, Crid = clientRequestId, Method = MethodSaleReversed, SaleId = saleId,
                  Total = originalTotal, ClosedAt = originalClosedAt, ReasonCode = reasonCode, Reason = reason,
                  FromTable = fromTableId, ToTable = toTableId,
                  UserId = string.IsNullOrEmpty(userId) ? "system" : userId, Now = now }, tx, cancellationToken: ct));
        return traceId;
    }

    /// <summary>
    /// Builds the trace reason text recording how much externally collected money was kept as paid.
    /// </summary>
    internal static string KeptExternalTraceReason(long keptMinor) =>
        $"ÖKC dışında tahsil edilmiş {FormatTl(keptMinor)} TL adisyonda ödenmiş olarak korundu";

    /// <summary>
    /// Treats the value as hundredths and formats with Turkish grouping; for example 123456 becomes
    /// "1.234,56".
    /// </summary>
    internal static string FormatTl(long minor) =>
        (minor / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Adisyonun Posted ödemelerini iptal eder; keep listesindekiler ve kayıtlı kısmî
    /// satışlara ait bacaklar hariç. Boş/null keep: tüm Posted ödemeler iptal.
    /// </summary>
    internal static async Task CancelPaymentsExceptAsync(IDbConnection conn, IDbTransaction tx, string checkId,
        IReadOnlyCollection<string>? keepPaymentIds, CancellationToken ct)
    {
        // The empty case gets its own statement, so no list parameter is bound when nothing is
        // kept.
        if (keepPaymentIds is null || keepPaymentIds.Count == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_payments SET status='Cancelled' WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment' "
                + $"{ActivePartialLegFilter}",
                new { Id = checkId }, tx, cancellationToken: ct));
            return;
        }
        // Dapper expands the @Keep array into an IN list. Partial-sale legs are excluded as well,
        // whether or not they are in the list.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_check_payments SET status='Cancelled' WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment' "
            + $"{ActivePartialLegFilter} AND id NOT IN @Keep",
            new { Id = checkId, Keep = keepPaymentIds.ToArray() }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// One check payment to leave Posted, with the applied amount that counts toward the kept
    /// total.
    /// </summary>
    internal sealed record KeptCheckPayment(string Id, long AppliedAmount);

    /// <summary>
    /// Satışın harici/ÖKC dışı kart bacaklarıyla eşleşen, hâlâ Posted adisyon bacakları.
    /// Eşleşme anahtarı method + payment_method_kod + externally_collected; aynı anahtarda
    /// önce tutarı eşit olan bacak seçilir, her adisyon bacağı en çok bir kez kullanılır.
    /// excludeClientRequestId verilirse o adisyon bacağı ve satıştaki eşi hesaba katılmaz.
    /// </summary>
    internal static async Task<IReadOnlyList<KeptCheckPayment>> ExternalCardCheckPaymentsAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string checkId,
        string saleId, CancellationToken ct,
        string? excludeClientRequestId = null)
    {
        // Sale legs qualify if they were externally collected or are cards outside the fiscal
        // device. BoolAsInt makes the flag map into a long on every dialect.
        var saleLegs = await SafeListQuery.QueryListSafeAsync<SaleExternalLegRow>(conn,
            new CommandDefinition(
                "SELECT method AS Method, payment_method_kod AS PaymentMethodKod, amount AS Amount,\r\n"
                + "       " + dialect.BoolAsInt("externally_collected") + " AS ExternallyCollected\r\n"
                + "  FROM sale_payments\r\n"
                + " WHERE sale_id=@SaleId AND (externally_collected=1 OR (okc_disi=1 AND method='CARD'))\r\n"
                + " ORDER BY id",
                new { SaleId = saleId }, tx, cancellationToken: ct));
        // Without qualifying sale legs nothing can match, so the check payments are not even
        // queried.
        if (saleLegs.Count == 0)
        {
            return Array.Empty<KeptCheckPayment>();
        }
        // Only Posted payment-kind legs are candidates. The list is materialised so the exclusion
        // step can remove from it.
        var checkLegs = (await SafeListQuery.QueryListSafeAsync<CheckPaymentLegRow>(conn,
            new CommandDefinition(
                "SELECT id AS Id, method AS Method, payment_method_kod AS PaymentMethodKod, tendered_amount AS TenderedAmount,\r\n"
                + "       applied_amount AS AppliedAmount, " + dialect.BoolAsInt("externally_collected") + " AS ExternallyCollected,\r\n"
                + "       client_request_id AS ClientRequestId\r\n"
                + "  FROM restaurant_check_payments\r\n"
                + " WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment'\r\n"
                + " ORDER BY id",
                new { CheckId = checkId }, tx, cancellationToken: ct))).ToList();
        // Lets a caller leave one specific check leg, identified by its client request id, out of
        // the matching entirely.
        if (excludeClientRequestId is not null)
        {
            // Hariç tutulan bacak iki taraftan da çıkarılır.
            var excluded = checkLegs.FirstOrDefault(
                c => string.Equals(c.ClientRequestId, excludeClientRequestId, StringComparison.Ordinal));
            if (excluded is not null)
            {
                checkLegs.Remove(excluded);
                // The sale-side twin is the first same-key leg whose amount equals the excluded
                // leg's tendered amount, or failing that the first same-key leg.
                var twin = saleLegs.FirstOrDefault(
                    l => SameLegKey(excluded, l) && l.Amount == excluded.TenderedAmount)
                    ?? saleLegs.FirstOrDefault(l => SameLegKey(excluded, l));
                if (twin is not null)
                {
                    saleLegs.Remove(twin);
                }
            }
        }
        // Greedy matching in sale-leg order, where each check leg can be taken once. For example,
        // sale legs [CARD 500, CARD 300] against check legs [a CARD 300, b CARD 500] pair 500 with
        // b and 300 with a. Against a single check leg [a CARD 700], the first sale leg takes a as
        // a fallback and the second finds nothing.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<KeptCheckPayment>();
        foreach (var leg in saleLegs)
        {
            bool Unused(CheckPaymentLegRow c) => !used.Contains(c.Id) && SameLegKey(c, leg);
            // An equal tendered amount is preferred, then any unused leg with the same key. The
            // amount matched is the tendered one, but the amount kept is the applied one.
            var m = checkLegs.FirstOrDefault(c => Unused(c) && c.TenderedAmount == leg.Amount)
                ?? checkLegs.FirstOrDefault(Unused);
            if (m is not null)
            {
                used.Add(m.Id);
                kept.Add(new KeptCheckPayment(m.Id, m.AppliedAmount));
            }
        }
        return kept;
    }

    /// <summary>
    /// Masayı, geri alınan adisyonun kapanışından sonra kısa süre içinde alan ve hiç
    /// faaliyeti olmayan açık adisyonları iptal eder. Tutanlardan biri bu koşulu
    /// sağlamazsa hiçbiri iptal edilmez. İptal edilen adisyon id'lerini döner.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> CancelEmptyChecksHoldingTableAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string tableId, string checkId,
        string? reversedClosedAt, DateTimeOffset now, CancellationToken ct)
    {
        // Without a parseable close time the age window cannot be checked, so nothing is evicted.
        var closedAt = ParseUtc(reversedClosedAt);
        if (closedAt is null)
            return Array.Empty<string>();

        // Holders come from open checks on the table and from open sessions on it. Distinct
        // removes the overlap when the same check appears in both.
        var holders = (await conn.QueryAsync<string>(new CommandDefinition(
            @"SELECT id FROM restaurant_checks
 WHERE table_id=@TableId AND lifecycle_status='Open' AND id<>@CheckId
UNION
SELECT check_id FROM restaurant_table_sessions
 WHERE table_id=@TableId AND status='Open' AND check_id IS NOT NULL AND check_id<>@CheckId",
            new { TableId = tableId, CheckId = checkId }, tx, cancellationToken: ct)))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        if (holders.Count == 0)
            return Array.Empty<string>();

        // The first pass only validates, and any failing holder aborts before a single write, so
        // evictions are all-or-nothing.
        foreach (var holder in holders)
        {
            var openedText = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                $"SELECT {dialect.TimestampAsText("opened_at")} FROM restaurant_checks WHERE id=@Id",
                new { Id = holder }, tx, cancellationToken: ct));
            var openedAt = ParseUtc(openedText);
            // A holder with no check row reads as null, fails this test, and aborts the whole
            // eviction.
            if (!IsRecentHolder(openedAt, closedAt.Value, now))
                return Array.Empty<string>();               // eski adisyon → adisyon masasız açılır

            // Sums three counts: the row being non-Open or belonging to another tenant, lines that
            // are unvoided or were already sent, and Posted payments. Any non-zero total counts as
            // activity.
            var activity = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT (SELECT COUNT(*) FROM restaurant_checks WHERE id=@Id AND (lifecycle_status<>'Open' OR tenant_id<>@TenantId))
     + (SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND (NOT is_voided OR sent_revision>0))
     + (SELECT COUNT(*) FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted')",
                new { Id = holder, scope.TenantId }, tx, cancellationToken: ct));
            if (activity > 0)
                return Array.Empty<string>();               // faaliyet var → hiçbiri iptal edilmez
        }

        // The second pass runs only after every holder passed the checks above.
        foreach (var holder in holders)
        {
            var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT branch_id FROM restaurant_checks WHERE id=@Id", new { Id = holder }, tx, cancellationToken: ct));
            // Each holder's own branch is used for the session, log and event, falling back to the
            // caller's branch if the row has none.
            var holderScope = scope with { BranchId = branchId ?? scope.BranchId };

            // The Open guard keeps a holder that changed state since validation from being
            // overwritten.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE restaurant_checks
   SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Id AND lifecycle_status='Open'",
                new { Id = holder, Now = now, UserId = NullIfEmpty(scope.UserId) }, tx, cancellationToken: ct));
            await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, holderScope, holder,
                NullIfEmpty(scope.UserId), now, ct);
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, holderScope, holder, "RestaurantCheck", holder,
                "EmptyCheckReplacedByReopen", now, ct);
            await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, holderScope, holder, null,
                EmptyCheckReplacedReason, now, ct);
        }
        // Returns every holder, since all were cancelled.
        return holders;
    }

    /// <summary>Boş adisyonun iptal edilebilmesi için kapanıştan açılışa ve açılıştan şimdiye en fazla süre.</summary>
    internal static readonly TimeSpan EmptyHolderMaxAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Both windows use EmptyHolderMaxAge. For example, with the close at 12:00 and the holder
    /// opened at 12:05, the check is true at 12:18 (13 minutes) and false at 12:21 (16 minutes). An
    /// opening before the close is false.
    /// </summary>
    internal static bool IsRecentHolder(DateTimeOffset? openedAt, DateTimeOffset reversedClosedAt,
        DateTimeOffset now)
    {
        if (openedAt is null || openedAt.Value < reversedClosedAt) return false;
        var ageSinceClose = openedAt.Value - reversedClosedAt;
        if (ageSinceClose > EmptyHolderMaxAge) return false;
        return now - openedAt.Value <= EmptyHolderMaxAge;
    }

    /// <summary>
    /// Null or unparseable text gives null. Text without an offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Sale payment leg used for matching. ExternallyCollected is an integer flag where non-zero
    /// means true.
    /// </summary>
    private sealed class SaleExternalLegRow
    {
        public string Method { get; set; } = string.Empty;
        public string? PaymentMethodKod { get; set; }
        public long Amount { get; set; }
        public long ExternallyCollected { get; set; }
    }

    /// <summary>
    /// Check payment leg. TenderedAmount is used for matching and AppliedAmount for the kept total.
    /// </summary>
    private sealed class CheckPaymentLegRow
    {
        public string Id { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
        public string? PaymentMethodKod { get; set; }
        public long TenderedAmount { get; set; }
        public long AppliedAmount { get; set; }
        public long ExternallyCollected { get; set; }
        public string? ClientRequestId { get; set; }
    }

    /// <summary>
    /// Trims the code and turns blank values into null. For example, " K1 " equals "K1", and ""
    /// equals null.
    /// </summary>
    internal static string? NormalizeMethodKod(string? kod) => string.IsNullOrWhiteSpace(kod) ? null : kod.Trim();

    /// <summary>
    /// Method, normalised code and the external flag must all agree. Amounts are not part of the
    /// key.
    /// </summary>
    private static bool SameLegKey(CheckPaymentLegRow c, SaleExternalLegRow leg) =>
        string.Equals(c.Method, leg.Method, StringComparison.Ordinal)
        && string.Equals(NormalizeMethodKod(c.PaymentMethodKod), NormalizeMethodKod(leg.PaymentMethodKod), StringComparison.Ordinal)
        && (c.ExternallyCollected != 0) == (leg.ExternallyCollected != 0);

    /// <summary>
    /// Lower-case positional names match the selected column names, so Dapper can bind them.
    /// </summary>
    private sealed record CheckStateRow(string id, string tenant_id, string branch_id, string check_type,
        string? table_id, long guest_count, string lifecycle_status, string? sale_id, long grand_total,
        string? closed_at);

    /// <summary>closed_at dialekte göre metin olarak okunur.</summary>
    private static string CheckStateSql(SqlDialect dialect) =>
        "SELECT id, tenant_id, branch_id, check_type, table_id, guest_count, lifecycle_status, sale_id, grand_total,\r\n"
        + $"       {dialect.TimestampAsText("closed_at")} AS closed_at\r\n"
        + "  FROM restaurant_checks";

    private async Task<CheckStateRow?> LoadAsync(IDbConnection conn, IDbTransaction tx, string checkId, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<CheckStateRow>(new CommandDefinition(
            CheckStateSql(this.dialect) + " WHERE id=@Id", new { Id = checkId }, tx, cancellationToken: ct));

    /// <summary>
    /// Masa bu kiracı ve şubede etkin ve silinmemişse ve açık oturumu yoksa true.
    /// </summary>
    internal static async Task<bool> IsTableFreeAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string branchId, string tableId, CancellationToken ct)
    {
        // The table must belong to this tenant and branch, be active and not deleted. Open checks
        // that have no session are not counted here, unlike in IsTableHeldByAnotherCheckAsync.
        var valid = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
            new { Id = tableId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        if (valid == 0) return false;
        var openSession = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_table_sessions WHERE table_id=@Id AND status='Open'",
            new { Id = tableId }, tx, cancellationToken: ct));
        return openSession == 0;
    }

    /// <summary>
    /// Masa geçersizse ya da verilen adisyon dışında açık bir adisyon veya oturum
    /// tarafından tutuluyorsa true.
    /// </summary>
    internal static async Task<bool> IsTableHeldByAnotherCheckAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string tableId, string checkId, CancellationToken ct)
    {
        // Unlike IsTableFreeAsync, this returns true for an invalid table and ignores anything
        // held by the given check.
        var valid = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
            new { Id = tableId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        if (valid == 0) return true;
        var held = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT (SELECT COUNT(*) FROM restaurant_checks\r\n"
            + "         WHERE table_id=@TableId AND lifecycle_status='Open' AND id<>@CheckId)\r\n"
            + "     + (SELECT COUNT(*) FROM restaurant_table_sessions\r\n"
            + "         WHERE table_id=@TableId AND status='Open' AND check_id IS NOT NULL AND check_id<>@CheckId)",
            new { TableId = tableId, CheckId = checkId }, tx, cancellationToken: ct));
        // Open checks and open sessions that point at the same other check are counted once each,
        // so any total above zero means held.
        return held > 0;
    }

    /// <summary>Satışın kazandırdığı sadakat puanlarını, henüz geri alınmadıysa ters kayıtla geri alır.</summary>
    private static async Task ReverseLoyaltyEarnAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string saleId, string checkId, DateTimeOffset now, CancellationToken ct)
    {
        // Earn rows are returned only while no negative Adjust row exists for the sale, so a
        // second call inserts nothing. An Earn of 120 points gets an Adjust of -120.
        var earns = await conn.QueryAsync<(string CustomerId, long Points)>(new CommandDefinition(
            @"SELECT customer_id AS CustomerId, points AS Points FROM loyalty_ledger
 WHERE tenant_id=@TenantId AND sale_id=@SaleId AND kind='Earn'
   AND NOT EXISTS (SELECT 1 FROM loyalty_ledger r
                    WHERE r.tenant_id=@TenantId AND r.sale_id=@SaleId AND r.kind='Adjust' AND r.points < 0)",
            new { TenantId = scope.TenantId, SaleId = saleId }, tx, cancellationToken: ct));
        // One reversal row is written per Earn row, each with its own new id.
        foreach (var earn in Dapper.SqlMapper.AsList(earns))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO loyalty_ledger (id, tenant_id, customer_id, points, kind, sale_id, check_id, note, created_at)
VALUES (@Id, @TenantId, @CustomerId, @Points, 'Adjust', @SaleId, @CheckId, 'Adisyon geri açıldı — puan geri alındı', @Now)",
                new { Id = Ulid.NewUlid(now), TenantId = scope.TenantId, CustomerId = earn.CustomerId,
                      Points = -earn.Points, SaleId = saleId, CheckId = checkId, Now = now }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Maps empty user ids to NULL for the nullable user columns.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Detection relies on the exception message text, matched case-insensitively, not on
    /// provider-specific error codes.
    /// </summary>
    internal static bool IsUniqueViolation(Exception ex) =>
        ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase);
}
