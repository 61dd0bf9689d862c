/*
 * Cancels sales and wraps sale creation in serializable transactions that are retried when a
 * serialization failure is transient. Each public entry point opens its own connection and
 * transaction per attempt, rolls back on any exception and rethrows so the retry helper can decide
 * whether to run the attempt again. CreateSaleWithinTransactionAsync is the exception: it works
 * inside a transaction the caller owns. Cancellation validates the sale, then writes reversing
 * stock, treasury and cari rows keyed by a cancel generation, and updates print and kitchen
 * queues, the customer display outbox, the sync outbox and the audit log, all before one commit.
 * Cache invalidation, the display wake-up and online-order notification run only after that
 * commit.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.Sync.Contracts.Payloads;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Treasury;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Sale finalize and cancel pipeline against the local SQLite/PostgreSQL store.
/// Every public operation runs inside a serializable transaction that is retried
/// on transient serialization failures.
/// </summary>
public sealed partial class SalesService : ISaleFinalizer
{
    internal const long MaxChangeGivenMinor = 10_000_000L;
    /// <summary>
    /// Creates the connection that each retried attempt opens, so a retry starts on a fresh
    /// connection rather than one left by a failed transaction.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies provider-specific SQL such as the stock snapshot upsert and is passed on to the
    /// ledger and outbox writers.
    /// </summary>
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// When null, RecordRetryTelemetry returns at once and retries go unrecorded.
    /// </summary>
    private readonly PgQueryTelemetry? _telemetry;
    // null → no wake-up signal after a DISPLAY_CANCEL outbox enqueue.
    private readonly Drabeno.LocalCore.CallerDisplay.CallerDisplaySignal? _callerDisplaySignal;
    /// <summary>
    /// When null, an open device document is still reported, but its stored response code is not
    /// classified, so the half-printed message is chosen from the enum's default value.
    /// </summary>
    private readonly IFiscalConditionResolver? _fiscalConditions;
    /// <summary>
    /// When null, no e-invoice follow-up runs after a cancel.
    /// </summary>
    private readonly Drabeno.LocalCore.EInvoice.SaleEInvoiceService? _eInvoice;
    private readonly Drabeno.LocalCore.Industry.TenantCapabilityCache? _capabilities;

    private const int MaxCancelReasonLength = 500;

    internal const int QueueNoMax = 999;

    internal const string QueueSequenceKey = "SELF_SERVICE_QUEUE";

    /// <summary>
    /// Only the factory, dialect and clock are required; the remaining dependencies are optional
    /// and each one, when null, turns off the step that uses it.
    /// </summary>
    public SalesService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        PgQueryTelemetry? telemetry = null,
        Drabeno.LocalCore.CallerDisplay.CallerDisplaySignal? callerDisplaySignal = null,
        IFiscalConditionResolver? fiscalConditions = null,
        Drabeno.LocalCore.EInvoice.SaleEInvoiceService? eInvoice = null,
        Drabeno.LocalCore.Industry.TenantCapabilityCache? capabilities = null)
    {
        _capabilities = capabilities;
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _telemetry = telemetry;
        _callerDisplaySignal = callerDisplaySignal;
        _fiscalConditions = fiscalConditions;
        _eInvoice = eInvoice;
    }

    /// <summary>
    /// Each attempt takes its timestamp from the clock anew, so a retried sale gets the time of the
    /// attempt that commits.
    /// </summary>
    public Task<SaleResult> CreateSaleAsync(CreateSaleCommand cmd, CancellationToken ct)
        => ExecuteWithSerializationRetryAsync(async () =>
        {
            // The connection and transaction are created inside the lambda so each retry attempt
            // gets its own pair and disposes it at the end of that attempt.
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var result = await CreateSaleWithinTransactionAsync(cmd, conn, tx, _clock.GetUtcNow(), ct);
                var commitStart = SalePhaseProbe.Start();
                tx.Commit();
                SalePhaseProbe.Record("commit", commitStart);
                // The cache is cleared only after a successful commit; clearing it before could
                // let a reader refill it from data that is then rolled back.
                FiscalPendingCountCache.Invalidate(cmd.TenantId);
                return result;
            }
            catch
            {
                // Any failure, including a transient one, rolls back first; the rethrow lets the
                // retry helper inspect the exception and decide whether to run the lambda again.
                SafeRollback(tx);
                throw;
            }
        }, ct);

    // Retries transient serialization failures. A single attempt runs fully
    // inside a transaction and rolls back as a unit.
    private Task<T> ExecuteWithSerializationRetryAsync<T>(Func<Task<T>> action, CancellationToken ct)
        => TransactionRetry.ExecuteWithSerializationRetryAsync(action, ct, RecordRetryTelemetry, 20);

    // Records a retry attempt, naming the transient fault from the exception chain.
    private void RecordRetryTelemetry(Exception ex, int attempt, double delayMs)
    {
        // Without telemetry the exception chain is not walked at all.
        if (_telemetry is null) return;
        string? sqlState = null;
        int? sqliteErrorCode = null;
        // Walks from the outer exception inward; the first SqlState and the first SqliteErrorCode
        // found are kept, so an outer code takes precedence over an inner one.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (sqlState is null)
            {
                // Read by reflection so that neither the PostgreSQL nor the SQLite exception type
                // is referenced here; the value is kept only if it is a string.
                var state = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
                if (state is not null) sqlState = state;
            }

            // The error code is taken only when the property exists and boxes to an int; any other
            // type is ignored.
            if (sqliteErrorCode is null
                && e.GetType().GetProperty("SqliteErrorCode")?.GetValue(e) is int code)
            {
                sqliteErrorCode = code;
            }
        }

        // Either code can be null, for example when the failure came from the other provider.
        _telemetry.RecordSerializationRetry(attempt, sqlState, sqliteErrorCode, delayMs);
    }

    private static void SafeRollback(IDbTransaction tx) => TransactionRetry.SafeRollback(tx);

    private static bool IsTransientSerializationFailure(Exception ex)
        => TransactionRetry.IsTransientSerializationFailure(ex);

    /// <summary>
    /// Runs the sale pipeline on an externally-owned connection/transaction. Unlike
    /// <see cref="CreateSaleAsync"/> this does NOT open a new connection, begin a
    /// transaction, or commit — the caller owns the boundary. Retry policy is the
    /// caller's responsibility here.
    /// </summary>
    public Task<SaleResult> CreateSaleWithinTransactionAsync(
        CreateSaleCommand cmd, IDbConnection conn, IDbTransaction tx, DateTimeOffset now, CancellationToken ct)
        => FinalizeSaleAsync(cmd, conn, tx, now, ct);

    /// <summary>
    /// Adjusts the stock snapshot for one product and variant by delta and returns the resulting
    /// quantity through the RETURNING clause appended to the dialect's upsert. An empty variantId
    /// stands for no variant. For example, with a snapshot quantity of 5, a delta of 3 returns 8.
    /// </summary>
    internal async Task<long> UpsertSnapshotAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string warehouseId,
        string productId, long delta, string movementId, DateTimeOffset now, CancellationToken ct, string variantId = "")
    {
        // The appended RETURNING clause requires that the dialect's upsert statement end at a
        // point where that clause is valid.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            _dialect.UpsertStockSnapshot + " RETURNING quantity",
            new
            {
                TenantId = tenantId,
                BranchId = branchId,
                WarehouseId = warehouseId,
                ProductId = productId,
                VariantId = variantId,
                Delta = delta,
                MovementId = movementId,
                Now = now
            }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Runs the cancel with retries, then calls the e-invoice hook outside the transaction. A
    /// repeat cancel also returns status "Cancelled", so the hook runs for it as well.
    /// </summary>
    public async Task<SaleCancellationResult> CancelSaleAsync(
        string saleId,
        string tenantId,
        string branchId,
        string terminalId,
        string userId,
        CancellationToken ct,
        bool fiscalCancellationConfirmed = false,
        string? cancelKind = null)
    {
        var result = await ExecuteWithSerializationRetryAsync(
            () => CancelSaleInnerAsync(saleId, tenantId, branchId, terminalId, userId, ct, fiscalCancellationConfirmed, cancelKind), ct);
        // Runs after the retry wrapper has returned, so it sees committed data; a failure here
        // surfaces to the caller even though the cancel is already committed.
        if (_eInvoice is not null && result.Status == "Cancelled")
            await _eInvoice.OnSaleCancelledAsync(result.SaleId);
        return result;
    }

    /// <summary>
    /// Chooses "PaymentFailed" only when the sale is not fiscally closed and every payment leg is
    /// an in-device card payment. For example, "FiscalFailed" with all card legs gives
    /// "PaymentFailed", while "FiscalCompleted" or "NotRequired" always gives "User". A null status
    /// counts as not closed.
    /// </summary>
    internal static string DeriveCancelKind(string? fiscalStatus, bool allLegsOkcCard)
    {
        bool fiscallyClosed = fiscalStatus is "FiscalCompleted" or "NotRequired";
        return !fiscallyClosed && allLegsOkcCard ? "PaymentFailed" : "User";
    }

    /// <summary>
    /// Counts all payment legs and those that are CARD with both externally_collected and okc_disi
    /// equal to 0; COALESCE keeps the sum at 0 when there are no rows.
    /// </summary>
    private static async Task<bool> AllLegsOkcCardAsync(IDbConnection conn, IDbTransaction tx, string saleId, CancellationToken ct)
    {
        var counts = await conn.QuerySingleAsync<(long Total, long OkcCard)>(new CommandDefinition(
            """
            SELECT COUNT(*) AS Total,
                   COALESCE(SUM(CASE WHEN method='CARD' AND externally_collected=0 AND okc_disi=0 THEN 1 ELSE 0 END), 0) AS OkcCard
              FROM sale_payments WHERE sale_id=@SaleId
            """,
            new { SaleId = saleId }, transaction: tx, cancellationToken: ct));
        // A sale with no payment rows returns false, because Total must be positive. With three
        // legs of which two are qualifying cards, 3 ≠ 2 gives false.
        return counts.Total > 0 && counts.Total == counts.OkcCard;
    }

    private async Task<SaleCancellationResult> CancelSaleInnerAsync(string saleId, string tenantId, string branchId, string terminalId, string userId, CancellationToken ct, bool fiscalCancellationConfirmed = false, string? cancelKind = null)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
        // The lookup is also filtered by tenant, branch and terminal, so a sale that exists under
        // another terminal is reported as SALE_NOT_FOUND.
        var sale = await conn.QuerySingleOrDefaultAsync<SaleForCancelRow>(new CommandDefinition(
                                                                          """
                                                                          SELECT id, tenant_id, branch_id, terminal_id, status, fiscal_status
                                                                          FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                                                                          """,
                                                                          new { SaleId = saleId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }, transaction: tx, cancellationToken: ct))
            ?? throw new SaleValidationException("Satış bulunamadı.", "SALE_NOT_FOUND");

        // A repeat cancel is a no-op. The transaction is still committed to end it, and the result
        // carries WasAlreadyCancelled so callers can tell the two cases apart.
        if (sale.status == "Cancelled")
        {
            // Committing here, rather than returning with an open transaction, ends it cleanly
            // before disposal.
            tx.Commit();
            return new SaleCancellationResult(saleId, sale.status, WasAlreadyCancelled: true);
        }

        // The pattern binds as fiscal_status is ("FiscalFailed" or "FiscalRecoveryRequired"), so
        // only drafts whose fiscal attempt failed or needs recovery can be cancelled; other drafts
        // are rejected below.
        bool isDraft = sale.status == "Draft"
            && sale.fiscal_status is "FiscalFailed" or "FiscalRecoveryRequired";
        // Apart from those drafts, only Completed sales pass this check; any other status is
        // rejected as not cancellable.
        if (sale.status != "Completed" && !isDraft)
            throw new SaleValidationException($"Bu durumdaki bir satış iptal edilemez.", "SALE_NOT_CANCELLABLE");

        // A fiscally completed sale needs the caller's explicit fiscalCancellationConfirmed flag;
        // without it the cancel stops here before anything is written.
        if (sale.fiscal_status == "FiscalCompleted" && !fiscalCancellationConfirmed)
            throw new SaleValidationException(
                "Mali olarak tamamlanmış bir satış bu yoldan iptal edilemez.", "SALE_ALREADY_FISCALIZED");

        // Checked before any reversal is written, so an office-invoiced sale leaves no partial
        // rows behind.
        if (await CreditCollectionLedger.IsInvoicedAsync(conn, tx, saleId, ct))
            throw new SaleValidationException(
                "Bu satış ofiste e-Belgeyle faturalandı; önce Backoffice'ten faturayı iptal edin.",
                "SALE_INVOICED_IN_OFFICE");

        // An unresolved document on the fiscal device blocks the cancel.
        var open = await conn.QuerySingleOrDefaultAsync<OpenFiscalDocumentRow>(new CommandDefinition(
                                                                               """
                                                                               SELECT COALESCE(device_response_code,'') AS Code, device_profile_id AS DeviceProfileId
                                                                                 FROM fiscal_transactions
                                                                                WHERE sale_id=@SaleId AND device_document_id IS NOT NULL
                                                                                  AND status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing')
                                                                                ORDER BY started_at DESC LIMIT 1
                                                                               """,
                                                                               new { SaleId = saleId }, transaction: tx, cancellationToken: ct));
        // Only the newest open document with a device document id is looked at, ordered by
        // started_at, and any such document stops the cancel; the classification only decides
        // which message and code are thrown.
        if (open is not null)
        {
            var condition = _fiscalConditions is null
                ? default
                : await _fiscalConditions.ClassifyStoredCodeAsync(conn, tx, open.DeviceProfileId, open.Code, ct);
            // A buffered-uncertain or stale closed-document condition gives FISCAL_HALF_PRINTED;
            // any other condition gives FISCAL_DEVICE_DOC_OPEN.
            bool halfPrinted = condition is Drabeno.DeviceSdk.Fiscal.FiscalCondition.PrinterBufferedUncertain
                or Drabeno.DeviceSdk.Fiscal.FiscalCondition.DocClosedOperationStale;
            throw new SaleValidationException(halfPrinted ? $"Bu satışın mali fişi cihazda yarım basılı kaldı. Kağıdı takıp \"Devam Ettir\" ile tamamlayın; yarım basılı fiş iptal edilemez." : $"Cihazda bu satışa ait çözülmemiş açık bir belge var. Önce \"Yazarkasayı Optimize Et\" ile cihaz belgesini çözün (iptal/tamamla), sonra satışı iptal edin.", halfPrinted ? "FISCAL_HALF_PRINTED" : "FISCAL_DEVICE_DOC_OPEN");
        }

        // A single timestamp is used for every row written by this cancel, so reversals, outbox,
        // audit and status update all carry the same time.
        var now = _clock.GetUtcNow();

        // An explicit cancelKind from the caller is normalized and used as given; only when it is
        // null is the kind derived from fiscal status and payment legs.
        var resolvedCancelKind = cancelKind is null
            ? DeriveCancelKind(sale.fiscal_status, await AllLegsOkcCardAsync(conn, tx, saleId, ct))
            : SaleCancelKinds.Normalize(cancelKind);
        // Eligible drafts leave through AbandonDraftWithinTxAsync and commit here, skipping every
        // reversal step below.
        if (isDraft)
        {
            await AbandonDraftWithinTxAsync(conn, tx, saleId, now, ct, resolvedCancelKind);
            tx.Commit();
            return new SaleCancellationResult(saleId, "Cancelled", WasAlreadyCancelled: false);
        }

        // The generation is part of every idempotency key built below, through CancelKey,
        // UncancelKey and GenerationSuffix, so rows from one cancel round have keys distinct from
        // those of another round.
        var generation = await NextCancelGenerationAsync(conn, tx, saleId, ct);
        // Only the sale's original SALE movements are read; earlier reversals are reached through
        // UncancelKey instead.
        var originalMovements = (await conn.QueryAsync<OriginalMovementRow>(new CommandDefinition(
                                                                                """
                                                                                SELECT id, warehouse_id, product_id, variant_id, quantity, unit
                                                                                FROM stock_movements
                                                                                WHERE document_id=@SaleId AND movement_type='SALE'
                                                                                """,
                                                                                new { SaleId = saleId }, transaction: tx, cancellationToken: ct))).AsList();
        var cancelStock = new List<StockComponentV2Wire>();
        foreach (var original in originalMovements)
        {
            // A movement whose key already exists is skipped, so running the loop again for the
            // same generation does not reverse a movement twice.
            var key = CancelKey(generation, original.id);
            var alreadyReversed = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                                                                         "SELECT id FROM stock_movements WHERE source_event_id=@Sid",
                                                                         new { Sid = key }, transaction: tx, cancellationToken: ct))) is not null;
            if (alreadyReversed) continue;
            var reversalTarget = original.id;
            // From the second generation on, the reversal points at the previous round's uncancel
            // movement. If that movement was never written, the original is left alone.
            if (generation > 1)
            {
                var previousReversal = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                                                                               "SELECT id FROM stock_movements WHERE source_event_id=@Sid",
                                                                               new { Sid = UncancelKey(generation - 1, original.id) }, transaction: tx, cancellationToken: ct)));
                if (previousReversal is null) continue;
                reversalTarget = previousReversal;
            }
            var reversalId = Ulid.NewUlid(now);
            // The reversal negates the original quantity; for example, an original of -3 writes +3
            // and raises the snapshot by 3.
            var reversalQuantity = -original.quantity;
            await conn.ExecuteAsync(new CommandDefinition(
                                        """
                                        INSERT INTO stock_movements
                                            (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                                             unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                                             source_event_id, reversal_of_movement_id, source_sale_id, source_sale_line_id,
                                             occurred_at, created_at)
                                        VALUES
                                            (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE_RETURN', @Quantity, @Unit,
                                             0, 0, @SaleId, 'SALE_CANCEL', @UserId, @TerminalId,
                                             @SourceEventId, @ReversalOfMovementId, @SourceSaleId, NULL,
                                             @Now, @Now)
                                        """,
                                        new { Id = reversalId, TenantId = tenantId, BranchId = branchId, WarehouseId = original.warehouse_id, ProductId = original.product_id, VariantId = original.variant_id, Quantity = reversalQuantity, Unit = original.unit, SaleId = saleId, UserId = userId, TerminalId = terminalId, SourceEventId = key, ReversalOfMovementId = reversalTarget, SourceSaleId = saleId, Now = now }, transaction: tx, cancellationToken: ct));

            // The snapshot changes by the same signed quantity as the inserted movement, and the
            // new movement id is passed with it.
            await UpsertSnapshotAsync(conn, tx, tenantId, branchId, original.warehouse_id, original.product_id, reversalQuantity, reversalId, now, ct, original.variant_id);
            // Only positive reversals go into the synced payload. An original of -3 contributes
            // +3, while an original of +2 writes -2 but is not listed. An empty variant id is sent
            // as null.
            if (reversalQuantity > 0)
                cancelStock.Add(new(original.product_id, string.IsNullOrEmpty(original.variant_id) ? null : original.variant_id,
                    reversalQuantity, original.warehouse_id));
        }

        // Reverse the original sale's treasury rows.
        var originalTreasuryRows = (await conn.QueryAsync<KasaHareketForCancelRow>(new CommandDefinition(
                                                                                   """
                                                                                   SELECT id, kasa_hesap_id, yon, tutar_kurus, hareket_rolu, reference_type
                                                                                   FROM kasa_hareket WHERE reference_type IN ('Sale', @AltRef) AND reference_id=@SaleId
                                                                                     AND hareket_rolu NOT LIKE '%-IPTAL%' AND hareket_rolu NOT LIKE '%-GERIAL%'
                                                                                   """,
                                                                                   new { SaleId = saleId, AltRef = "SaleAlternativeCompletion" }, transaction: tx, cancellationToken: ct))).AsList();
        // Rows already marked -IPTAL or -GERIAL are excluded by the query, so only original
        // treasury rows are mirrored, each with its direction flipped between GIRIS and CIKIS.
        foreach (var kasa in originalTreasuryRows)
        {
            // In the first generation the reversed row is the original itself. In later
            // generations it is the previous round's uncancel row, and the row is skipped when
            // that row does not exist.
            var reversalId = kasa.id;
            if (generation > 1)
            {
                reversalId = UncancelKey(generation - 1, kasa.id);
                var previousExists = await KasaHareketExistsAsync(conn, tx, reversalId, ct);
                if (!previousExists) continue;
            }

            // A scope is built for each row with an empty fourth argument, and the business day is
            // resolved for the branch at the cancel time.
            var scope = new Auth.AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, userId);
            await Treasury.TreasuryLedger.TryInsertHareketAsync(
                conn, tx, _dialect,
                scope,
                CancelKey(generation, kasa.id), kasa.kasa_hesap_id,
                kasa.yon == "GIRIS" ? "CIKIS" : "GIRIS",
                kasa.tutar_kurus, "DUZELTME", kasa.hareket_rolu + "-IPTAL" + GenerationSuffix(generation), kasa.reference_type,
                saleId, null, "Satış iptali: " + saleId,
                await BusinessDay.ForBranchAsync(conn, tx, branchId, now, ct), now, ct,
                reversalId);
        }

        // Reverse the original sale's cari entries too.
        var originalCreditEntries = (await conn.QueryAsync<CariHareketForCancelRow>(new CommandDefinition(
                                                                                    "SELECT id, cari_id, yon, tutar_kurus FROM cari_hareket WHERE kaynak='satis' AND kaynak_id=@SaleId",
                                                                                    new { SaleId = saleId }, transaction: tx, cancellationToken: ct))).AsList();
        // Each cari entry is mirrored by swapping borc and alacak under a generation-specific key;
        // the insert's return value is discarded.
        foreach (var entry in originalCreditEntries)
        {
            var scope = new Auth.AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, userId);
            _ = await Cari.CariLedger.TryInsertHareketAsync(
                conn, tx, _dialect,
                scope,
                $"{CancelKey(generation, entry.id)}", entry.cari_id, now,
                // 'borc' ↔ 'alacak' mirroru
                entry.yon == "borc" ? "alacak" : "borc", entry.tutar_kurus, "manuel", saleId, "Satış iptali: " + saleId, now, ct, null);
        }

        // The status changes only after all reversals are written, in the same transaction, so a
        // failure in any earlier step leaves the sale as it was.
        await conn.ExecuteAsync(new CommandDefinition(
                                    "UPDATE sales SET status='Cancelled', cancel_kind=@CancelKind, updated_at=@Now WHERE id=@SaleId",
                                    new { SaleId = saleId, Now = now, CancelKind = resolvedCancelKind }, transaction: tx, cancellationToken: ct));
        // The cache is cleared here and again after commit; the second clear covers readers that
        // refilled it while the transaction was still open.
        FiscalPendingCountCache.Invalidate(tenantId);
        await Drabeno.LocalCore.ProCari.ProCariLedger.RecordVoidAsync(
            conn, tx, _dialect, tenantId, branchId, terminalId, userId,
            saleId, "Satış iptali", now, ct);

        // Only print jobs that have not yet run are cancelled, meaning Pending or Retrying;
        // finished or failed jobs keep their status.
        await conn.ExecuteAsync(new CommandDefinition(
                                    """
                                    UPDATE print_jobs
                                       SET status='Cancelled', last_error='Satış iptal edildi.', completed_at=@Now
                                     WHERE sale_id=@SaleId AND status IN ('Pending','Retrying')
                                    """,
                                    new { SaleId = saleId, Now = now }, transaction: tx, cancellationToken: ct));
        // Kitchen tickets are cancelled only while New or Preparing; tickets further along are
        // left untouched.
        await conn.ExecuteAsync(new CommandDefinition(
                                    """
                                    UPDATE kitchen_tickets
                                       SET status='Cancelled'
                                     WHERE sale_id=@SaleId AND status IN ('New','Preparing')
                                    """,
                                    new { SaleId = saleId }, transaction: tx, cancellationToken: ct));

        // Customer display: queue a cancel only when the sale was shown there.
        var callerDisplayCancelled = await conn.ExecuteAsync(new CommandDefinition(
                                                          """
                                                          INSERT INTO caller_display_outbox
                                                            (id, tenant_id, branch_id, command, external_order_id, payload_json, status,
                                                             attempt_count, max_attempts, next_attempt_at, idempotency_key, created_at)
                                                          SELECT @Id, @TenantId, @BranchId, 'DISPLAY_CANCEL', @SaleId, '{}', 'Pending',
                                                                 0, 8, @Now, @IdempotencyKey, @Now
                                                           WHERE EXISTS (SELECT 1 FROM caller_display_outbox
                                                                          WHERE tenant_id=@TenantId AND external_order_id=@SaleId
                                                                            AND command='DISPLAY_CREATE')
                                                          ON CONFLICT (tenant_id, idempotency_key) DO NOTHING
                                                          """,
                                                          new { Id = Ulid.NewUlid(now), TenantId = tenantId, BranchId = branchId, SaleId = saleId, IdempotencyKey = $"CANCEL-{saleId}", Now = now }, transaction: tx, cancellationToken: ct)) is > 0;

        // The same JSON is used for the sync outbox event and, further down, as the audit log's
        // new_value.
        var payload = JsonSerializer.Serialize(new
        {
            saleId,
            cancelledAtUtc = now,
            cancelledByUserId = userId,
            cancelKind = resolvedCancelKind,
            stockMovements = cancelStock,
        }, OutboxWriter.PayloadJson);
        // The event id is the generation's cancel key for the sale, so each cancel round produces
        // its own SaleCancelled event instead of clashing with an earlier one.
        await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                                          CancelKey(generation, saleId),
                                          tenantId,
                                          branchId,
                                          terminalId,
                                          AggregateType: "Sale",
                                          AggregateId: saleId,
                                          EventType: "SaleCancelled",
                                          SchemaVersion: 1,
                                          null,
                                          payload,
                                          now,
                                          null,
                                          null,
                                          false), ct);

        await conn.ExecuteAsync(new CommandDefinition(
                                    """
                                    INSERT INTO audit_logs
                                     (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
                                    VALUES
                                     (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.cancel', 'Sale', @SaleId, @NewValue, @Now)
                                    """,
                                    new { Id = Ulid.NewUlid(now), TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, UserId = userId, SaleId = saleId, NewValue = payload, Now = now }, transaction: tx, cancellationToken: ct));

        // Everything that follows runs only after the commit, so none of it can undo the cancel.
        tx.Commit();
        FiscalPendingCountCache.Invalidate(tenantId);

        // Fire-and-forget wake-up for the display queue; failures are ignored.
        if (callerDisplayCancelled && _callerDisplaySignal is not null)
        {
            try { _callerDisplaySignal.Writer.TryWrite(string.Empty); }
            catch (Exception) { }
        }

        // The online-order notification is given the factory rather than the committed connection.
        await Online.OnlineOrderEvents.TryOnSaleStatusChangedAsync(_factory, _dialect, tenantId, terminalId, saleId, now, ct);
        // The returned status is the literal "Cancelled", which is what CancelSaleAsync checks
        // before calling the e-invoice hook.
        return new SaleCancellationResult(saleId, "Cancelled", WasAlreadyCancelled: false);
        }
        catch
        {
            // Failures in any step, including the validation exceptions above, roll back every
            // write of this attempt before the retry helper sees them.
            SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Puts the uncancel under the same serialization retry; the constant true is returned only
    /// because the retry helper needs a result type.
    /// </summary>
    public Task ReverseCancellationAsync(
        string saleId,
        string tenantId,
        string branchId,
        string terminalId,
        string userId,
        CancellationToken ct)
        => ExecuteWithSerializationRetryAsync(async () => { await ReverseCancellationInnerAsync(saleId, tenantId, branchId, terminalId, userId, ct); return true; }, ct);
}
