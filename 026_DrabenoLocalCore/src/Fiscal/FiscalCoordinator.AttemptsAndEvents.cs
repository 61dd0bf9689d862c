/*
 * Records fiscal attempts for sales and keeps each sale's fiscal_status, its fiscal_transactions
 * rows and the outbox events that report them in step. A caller takes a sale in one of two ways.
 * The first is a single transaction that moves the sale to 'FiscalProcessing' and inserts the
 * attempt row. The legacy order inserts the attempt first and asks for ownership afterwards. In
 * both, a unique-key violation on the insert comes back as a duplicate attempt. Status changes on
 * either path invalidate FiscalPendingCountCache and then finalize a sale fiscal event on the same
 * connection, while operator decisions are read back from audit_logs so a second decision is
 * checked against the first.
 */
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// A payment is no-charge when either its method is "IKRAM" or its okc_disi flag is 1; one
    /// condition alone is enough.
    /// </summary>
    private static bool IsNoCharge(PaymentRow p) => p.method == "IKRAM" || p.okc_disi == 1;

    /// <summary>
    /// Sums amount over no-charge payments only, so an empty sequence or one without such payments
    /// gives 0.
    /// </summary>
    private static long NoChargeTotal(IEnumerable<PaymentRow> payments) =>
        payments.Where(IsNoCharge).Sum(p => p.amount);

    /// <summary>
    /// Runs inside the caller's transaction, so the sale update, the closing of stale attempts and
    /// the FiscalProcessing event commit or roll back together. Returns false with nothing written
    /// when RETURNING yields no row.
    /// </summary>
    private async Task<bool> TryClaimOwnershipAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string saleId, CancellationToken ct)
    {
        // The claim takes a sale only from a state where no attempt is running, or takes over a
        // 'FiscalProcessing' sale whose processing attempt started before @StaleBefore. Two
        // callers cannot both match, because the first update moves the sale out of the other
        // three states, and a takeover closes the stale attempt in the same transaction.
        const string sql =
            "UPDATE sales SET fiscal_status='FiscalProcessing'\r\n" +
            " WHERE id=@Id\r\n" +
            "   AND (fiscal_status IN ('FiscalPending','FiscalFailed','FiscalRecoveryRequired')\r\n" +
            "        OR (fiscal_status='FiscalProcessing' AND EXISTS (\r\n" +
            "                SELECT 1 FROM fiscal_transactions fp\r\n" +
            "                 WHERE fp.sale_id=sales.id AND fp.status='FiscalProcessing'\r\n" +
            "                   AND fp.started_at < @StaleBefore)))\r\n" +
            "RETURNING id";
        // One cutoff is computed and reused by both statements, so the takeover condition and the
        // closing of stale attempts agree on which rows are stale.
        var staleBefore = _clock.GetUtcNow() - StuckProcessingAge;
        var updated = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql,
            new { Id = saleId, StaleBefore = staleBefore }, tx, cancellationToken: ct));
        // A null result means the sale is missing, is in another state, or has a processing
        // attempt that is still too recent to take over.
        if (updated == null) return false;
        // Stale attempts are closed so that later claims no longer match them.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions SET status='FiscalFailed', finished_at=@Now\r\n" +
            " WHERE sale_id=@Id AND status='FiscalProcessing' AND started_at < @StaleBefore",
            new { Id = saleId, Now = _clock.GetUtcNow(), StaleBefore = staleBefore }, tx, cancellationToken: ct));
        // The status just changed, so cached pending counts must be reread.
        FiscalPendingCountCache.InvalidateAll();
        // Emits the FiscalProcessing event with no error or reason, inside the same transaction as
        // the claim.
        await FinalizeSaleFiscalEventAsync(conn, tx, "FiscalProcessing", saleId, null, null, ct);
        return true;
    }

    /// <summary>
    /// Claims the sale, derives the device transaction id and inserts the attempt in one
    /// transaction. The outcome is Claimed, OwnedElsewhere with an empty id, or DuplicateAttempt
    /// with the id that collided.
    /// </summary>
    private async Task<AttemptClaim> ClaimSaleAndRecordAttemptAsync(System.Data.IDbConnection conn, AttemptRow row,
        CancellationToken ct)
    {
        using var tx = conn.BeginTransaction();
        try
        {
            var claimed = await TryClaimOwnershipAsync(conn, tx, row.Sale.id, ct);
            if (!claimed)
            {
                // Nothing was changed by a failed claim; the rollback only ends the transaction.
                // The empty id marks that no attempt exists for this caller.
                tx.Rollback();
                return new AttemptClaim(AttemptClaimKind.OwnedElsewhere, string.Empty);
            }

            // Counted after the claim inside the same transaction, so stale rows just closed still
            // count toward the suffix.
            var deviceTxId = await NextDeviceTransactionIdAsync(conn, tx, row.Sale.id, ct);
            try
            {
                await InsertAttemptAsync(conn, tx, row, deviceTxId, ct);
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueKeyViolation(ex))
            {
                // Rolling back here also undoes the claim, so the sale returns to its previous
                // fiscal_status. The colliding id is returned so the caller can recover that
                // attempt.
                tx.Rollback();
                return new AttemptClaim(AttemptClaimKind.DuplicateAttempt, deviceTxId);
            }

            tx.Commit();
            return new AttemptClaim(AttemptClaimKind.Claimed, deviceTxId);
        }
        catch
        {
            // Any other failure undoes the claim and the insert together before rethrowing.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Works without a transaction: the attempt row is written before ownership is sought. If
    /// ownership is then refused, that row stays and OwnedElsewhere carries its device transaction
    /// id.
    /// </summary>
    private async Task<AttemptClaim> RecordAttemptThenClaimLegacyAsync(System.Data.IDbConnection conn,
        AttemptRow row, CancellationToken ct)
    {
        var deviceTxId = await NextDeviceTransactionIdAsync(conn, tx: null, row.Sale.id, ct);
        try
        {
            await InsertAttemptAsync(conn, tx: null, row, deviceTxId, ct);
        }
        catch (Exception ex) when (TransactionRetry.IsUniqueKeyViolation(ex))
        {
            return new AttemptClaim(AttemptClaimKind.DuplicateAttempt, deviceTxId);
        }

        var claimed = await TryAcquireFiscalOwnershipAsync(conn, row.Sale.id, ct);
        return claimed
            ? new AttemptClaim(AttemptClaimKind.Claimed, deviceTxId)
            : new AttemptClaim(AttemptClaimKind.OwnedElsewhere, deviceTxId);
    }

    /// <summary>
    /// The id is built from the count of attempts already stored for the sale. For sale "S1", zero
    /// rows give "FTXS1" and two rows give "FTXS1#2". Two callers that read the same count produce
    /// the same id; the callers treat the resulting unique-key violation as DuplicateAttempt.
    /// </summary>
    private static async Task<string> NextDeviceTransactionIdAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, string saleId, CancellationToken ct)
    {
        const string countSql = "SELECT COUNT(*) FROM fiscal_transactions WHERE sale_id=@Id";
        var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(countSql, new { Id = saleId }, tx,
            cancellationToken: ct));
        return existing == 0 ? "FTX" + saleId : $"FTX{saleId}#{existing}";
    }

    private static Task InsertAttemptAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        AttemptRow row, string deviceTxId, CancellationToken ct)
    {
        // Each attempt starts as 'FiscalProcessing' with is_retryable 0 and started_at taken from
        // row.Now. started_at is the value the stale-takeover check compares, and the row id is
        // the request id that later lookups use.
        const string insSql =
            "INSERT INTO fiscal_transactions\r\n" +
            " (id, tenant_id, branch_id, terminal_id, sale_id, device_model, device_profile_id, device_transaction_id,\r\n" +
            "  amount_sent, vat_breakdown_json, started_at, status, is_retryable)\r\n" +
            "VALUES\r\n" +
            " (@Id, @TenantId, @BranchId, @TerminalId, @SaleId, @Model, @DeviceProfileId, @DeviceTxId,\r\n" +
            "  @Amount, @Vat, @Now, 'FiscalProcessing', 0)";
        return conn.ExecuteAsync(new CommandDefinition(insSql, new
        {
            Id = row.RequestId,
            TenantId = row.Sale.tenant_id,
            BranchId = row.Sale.branch_id,
            TerminalId = row.Sale.terminal_id,
            SaleId = row.Sale.id,
            Model = row.DriverKey,
            DeviceProfileId = row.DeviceProfileId,
            DeviceTxId = deviceTxId,
            Amount = row.Sale.grand_total,
            Vat = row.VatJson,
            Now = row.Now,
        }, tx, cancellationToken: ct));
    }

    private async Task<FiscalOutcome> RecoverDuplicateAttemptUnderLeaseAsync(System.Data.IDbConnection conn,
        string saleId, string deviceTxId, IFiscalDevice device, string profileId, CancellationToken ct)
    {
        // A zero wait means the device is not waited for; when it is busy, the busy outcome is
        // returned without touching the device.
        var lease = await _deviceActivity.TryAcquireExclusiveAsync(profileId, TimeSpan.Zero, ct);
        if (lease is null) return await BusyOutcomeAsync(conn, saleId);
        // The exclusive hold lasts until the method returns, so RecoverAsync runs with the device
        // reserved for this sale.
        using var _deviceExclusive = lease.Hold();
        return await RecoverAsync(saleId, deviceTxId, device, ct, null, false);
    }

    /// <summary>
    /// True only when the sale and this request's attempt row are both 'FiscalProcessing'. When the
    /// attempt does not belong to the sale the join returns nothing, so the result is false.
    /// </summary>
    private static async Task<bool> StillOwnsAttemptAsync(System.Data.IDbConnection conn,
        string saleId, string requestId)
    {
        var owner = await conn.QuerySingleOrDefaultAsync<OwnershipRow>(
            "SELECT s.fiscal_status AS SaleStatus, t.status AS AttemptStatus\r\n" +
            "  FROM sales s JOIN fiscal_transactions t ON t.sale_id=s.id AND t.id=@RequestId\r\n" +
            " WHERE s.id=@SaleId",
            new { SaleId = saleId, RequestId = requestId });
        return owner is { SaleStatus: "FiscalProcessing", AttemptStatus: "FiscalProcessing" };
    }

    /// <summary>
    /// Only a row still 'FiscalProcessing' is changed. Its AttemptNotDispatchedCode makes
    /// LoadFiscalEventTxRowAsync skip it as long as it has neither dispatched_at nor a device
    /// document.
    /// </summary>
    private Task MarkAttemptNotDispatchedAsync(System.Data.IDbConnection conn, string requestId) =>
        conn.ExecuteAsync(
            "UPDATE fiscal_transactions\r\n" +
            "   SET status='FiscalFailed', finished_at=@Now, device_response_code=@Code\r\n" +
            " WHERE id=@Id AND status='FiscalProcessing'",
            new { Id = requestId, Now = _clock.GetUtcNow(), Code = AttemptNotDispatchedCode });

    /// <summary>
    /// When the tenant has no settings row the feature counts as enabled.
    /// </summary>
    private static async Task<bool> IsSingleOwnerAttemptEnabledAsync(System.Data.IDbConnection conn,
        string tenantId, CancellationToken ct)
    {
        const string sql =
            "SELECT single_owner_attempt AS Enabled FROM fiscal_integration_settings WHERE tenant_id=@TenantId";
        var row = await conn.QuerySingleOrDefaultAsync<SingleOwnerAttemptRow>(new CommandDefinition(
            sql, new { TenantId = tenantId }, cancellationToken: ct));
        return row?.Enabled ?? true;
    }

    /// <summary>
    /// Sets dispatched_at whatever the row's status. That timestamp keeps the attempt visible to
    /// LoadFiscalEventTxRowAsync even when it stays 'FiscalProcessing' or later carries the
    /// not-dispatched code.
    /// </summary>
    private Task MarkAttemptDispatchedAsync(System.Data.IDbConnection conn, string requestId) =>
        conn.ExecuteAsync("UPDATE fiscal_transactions SET dispatched_at=@Now WHERE id=@Id",
            new { Now = _clock.GetUtcNow(), Id = requestId });

    /// <summary>
    /// Polls the sale's status up to FollowerPollAttempts times, waiting FollowerPollDelay after
    /// each read that finds no final state. It never calls the device and falls back to a
    /// 'FiscalProcessing' outcome when time runs out.
    /// </summary>
    private async Task<FiscalOutcome> AwaitOwnerOutcomeAsync(System.Data.IDbConnection conn, string saleId,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt < FollowerPollAttempts; attempt++)
        {
            var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT fiscal_status FROM sales WHERE id=@Id", new { Id = saleId }, cancellationToken: ct));
            switch (status)
            {
                case "FiscalCompleted":
                    // The scalar takes the first returned row, and it is null when no completed
                    // attempt row exists.
                    var receiptNo = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@Id AND status='FiscalCompleted'",
                        new { Id = saleId }, cancellationToken: ct));
                    return new FiscalOutcome("FiscalCompleted", receiptNo);
                case "NotRequired":
                    return new FiscalOutcome("NotRequired");
                // Negative outcomes are passed back unchanged with a user message and an
                // information log; this path starts no compensation of its own.
                case "FiscalFailed":
                case "Cancelled":
                case "FiscalRecoveryRequired":
                    _log.LogInformation("Mali sahibin sonucu olumsuz ({Status}); follower telafi TETİKLEMEZ (sahip zaten işledi). saleId={SaleId}",
                        status, saleId);
                    return new FiscalOutcome(status, UserMessage: "Mali işlem bu istekte tamamlanmadı.");
            }
            // Any other status, including 'FiscalProcessing', 'FiscalPending' or null for a
            // missing sale, leads to another poll after the delay. The delay also runs once after
            // the last read before giving up.
            await Task.Delay(FollowerPollDelay, ct);
        }

        _log.LogWarning("Mali sahibin sonucu beklenen sürede gelmedi; istek 'FiscalProcessing' ile dönüyor (cihaza gidilmedi). saleId={SaleId}",
            saleId);
        return new FiscalOutcome("FiscalProcessing", UserMessage: "Mali cihaz işlemi sürüyor.");
    }

    /// <summary>
    /// Opens its own transaction so the status update and its event commit together, and it rolls
    /// back and rethrows if either fails.
    /// </summary>
    private async Task SetSaleFiscalStatusAsync(System.Data.IDbConnection conn, string saleId, string status,
        CancellationToken ct, FiscalError? error = null, string? notRequiredReason = null)
    {
        using var tx = conn.BeginTransaction();
        try
        {
            await SetSaleFiscalStatusAsync(conn, tx, saleId, status, ct, error, notRequiredReason);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Order matters here: the row is updated, the cache is invalidated, and then the event is
    /// finalized with the same status, error and reason on the given transaction.
    /// </summary>
    private async Task SetSaleFiscalStatusAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, string saleId, string status, CancellationToken ct,
        FiscalError? error = null, string? notRequiredReason = null)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sales SET fiscal_status=@Status WHERE id=@Id",
            new { Id = saleId, Status = status }, tx, cancellationToken: ct));
        FiscalPendingCountCache.InvalidateAll();
        await FinalizeSaleFiscalEventAsync(conn, tx!, status, saleId, error, notRequiredReason, ct);
    }

    /// <summary>
    /// Writes a 'SaleFiscalized' outbox event with status NotRequired. The event id comes from
    /// Ulid.Derive with a fixed prefix and the sale id, and every device and receipt field is null.
    /// </summary>
    internal static Task WriteSaleFiscalNotRequiredEventAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, SqlDialect dialect, string tenantId, string branchId,
        string terminalId, string saleId, string notRequiredReason, DateTimeOffset at,
        CancellationToken ct) =>
        OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("FISCAL:NotRequired", saleId),
            TenantId: tenantId, BranchId: branchId, TerminalId: terminalId,
            AggregateType: "Sale", AggregateId: saleId,
            EventType: "SaleFiscalized", SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: OutboxWriter.Serialize(new
            {
                saleId,
                status = "NotRequired",
                notRequiredReason,
                fiscalTransactionId = (string?)null,
                fiscalReceiptNo = (string?)null,
                fiscalReference = (string?)null,
                deviceSerial = (string?)null,
                deviceModel = (string?)null,
                deviceProfileId = (string?)null,
                finishedAt = (string?)null,
                terminalId,
                fiscalStatusAt = at,
            }),
            OccurredAt: at), ct);

    /// <summary>
    /// When the sale has a pending outbox row, the reason is stored in its payload under
    /// PendingNotRequiredReasonKey instead of a separate event. Returns false when there is no row
    /// or its payload_json is null. Returns true even when the payload is not a JSON object, and in
    /// that case it is left unchanged.
    /// </summary>
    private static async Task<bool> TryDeferNotRequiredEventToFinalizeAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, string saleId, string notRequiredReason, CancellationToken ct)
    {
        const string readPayloadSql = "SELECT payload_json FROM sale_pending_outbox WHERE sale_id=@Id";
        var payload = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            readPayloadSql, new { Id = saleId }, tx, cancellationToken: ct));
        if (payload == null) return false;

        if (System.Text.Json.Nodes.JsonNode.Parse(payload) is System.Text.Json.Nodes.JsonObject o)
        {
            o[PendingNotRequiredReasonKey] = notRequiredReason;
            const string upSql = "UPDATE sale_pending_outbox SET payload_json=@Payload WHERE sale_id=@Id";
            await conn.ExecuteAsync(new CommandDefinition(upSql,
                new { Id = saleId, Payload = o.ToJsonString() }, tx, cancellationToken: ct));
        }
        return true;
    }

    /// <summary>
    /// True when at least one pending outbox row exists for the sale.
    /// </summary>
    private static async Task<bool> HasPendingSaleCompletedAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, string saleId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                   "SELECT COUNT(*) FROM sale_pending_outbox WHERE sale_id=@Id", new { Id = saleId }, tx,
                   cancellationToken: ct)) > 0;

    /// <summary>
    /// The event is written even when no completed, dispatched attempt is found; its transaction
    /// fields are then all null. The event id is derived from the sale id with a completed-specific
    /// prefix.
    /// </summary>
    internal static async Task WriteSaleFiscalCompletedEventAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, SqlDialect dialect, string saleId, string tenantId,
        string branchId, string terminalId, DateTimeOffset at, CancellationToken ct)
    {
        var row = await LoadFiscalEventTxRowAsync(conn, tx, dialect, saleId, completedOnly: true, ct);
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("FISCAL:FiscalCompleted", saleId),
            TenantId: tenantId, BranchId: branchId, TerminalId: terminalId,
            AggregateType: "Sale", AggregateId: saleId,
            EventType: "SaleFiscalized", SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: OutboxWriter.Serialize(new
            {
                saleId,
                status = "FiscalCompleted",
                fiscalTransactionId = row?.Id,
                fiscalReceiptNo = row?.FiscalReceiptNo,
                fiscalReference = row?.FiscalReference,
                deviceSerial = row?.DeviceSerial,
                deviceModel = row?.DeviceModel,
                deviceProfileId = row?.DeviceProfileId,
                finishedAt = row?.FinishedAt,
                terminalId,
                fiscalStatusAt = at,
            }),
            OccurredAt: at), ct);
    }

    /// <summary>
    /// Picks the newest attempt by started_at, with id breaking ties, and completedOnly adds a
    /// 'FiscalCompleted' filter. The dialect supplies the bool and timestamp expressions, and the
    /// device serial falls back to the profile's serial_number. Example: when a newer attempt is
    /// still 'FiscalProcessing' with no dispatched_at and no device document, the older attempt is
    /// returned.
    /// </summary>
    private static async Task<FiscalEventTxRow?> LoadFiscalEventTxRowAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, SqlDialect dialect, string saleId, bool completedOnly,
        CancellationToken ct)
    {
        var sql =
            "SELECT t.id AS \"Id\", t.fiscal_receipt_no AS \"FiscalReceiptNo\", t.fiscal_reference AS \"FiscalReference\",\r\n" +
            "       COALESCE(t.device_serial, p.serial_number) AS \"DeviceSerial\", t.device_model AS \"DeviceModel\",\r\n" +
            "       t.device_profile_id AS \"DeviceProfileId\", t.device_response_code AS \"DeviceResponseCode\",\r\n" +
            "       t.error_message_masked AS \"ErrorMessageMasked\",\r\n" +
            $"       {dialect.BoolAsInt("t.is_retryable")} AS \"IsRetryable\",\r\n" +
            $"       {dialect.TimestampAsText("t.finished_at")} AS \"FinishedAt\"\r\n" +
            "  FROM fiscal_transactions t\r\n" +
            "  LEFT JOIN fiscal_device_profiles p ON p.id = t.device_profile_id\r\n" +
            $" WHERE t.sale_id=@SaleId {(completedOnly ? "AND t.status='FiscalCompleted'" : string.Empty)}\r\n" +
            "   AND NOT (t.dispatched_at IS NULL AND t.device_document_id IS NULL\r\n" +
            $"            AND (t.status='FiscalProcessing' OR t.device_response_code='{AttemptNotDispatchedCode}'))\r\n" + // cihaza gitmemiş deneme gerçek olay sayılmaz
            " ORDER BY t.started_at DESC, t.id DESC\r\n" +
            " LIMIT 1";
        return await conn.QueryFirstOrDefaultAsync<FiscalEventTxRow>(new CommandDefinition(
            sql, new { SaleId = saleId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// owner.TxId is passed only when the owner has no device document, so the update can still
    /// reach that row even though its device_document_id is NULL.
    /// </summary>
    private Task MarkDeviceDocumentCancelledAsync(System.Data.IDbConnection conn,
        StuckOwnerRow owner, string cancelDocumentNo, CancellationToken ct) =>
        MarkDeviceDocumentCancelledAsync(conn, owner.SaleId, cancelDocumentNo, ct,
            string.IsNullOrWhiteSpace(owner.DeviceDocumentId) ? owner.TxId : null);

    private async Task MarkDeviceDocumentCancelledAsync(System.Data.IDbConnection conn,
        string saleId, string cancelDocumentNo, CancellationToken ct, string? ownerTxIdWithoutDocument = null)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions\r\n" +
            "   SET status='FiscalFailed', device_document_id=NULL, finished_at=@Now,\r\n" +
            "       -- Cihazın iptale verdiği belge numarası. fiscal_reference başarıda cihaz\r\n" +
            "       -- referansını tutar; iptalde de aynı anlam taşır (\"cihazın bu işlem için verdiği\r\n" +
            "       -- referans\") ve iptal kayıtlarında BOŞTUR → migration gerekmeden kullanılır.\r\n" +
            "       fiscal_reference=COALESCE(@CancelNo, fiscal_reference)\r\n" +
            " WHERE sale_id=@SaleId AND (device_document_id IS NOT NULL OR id=@OwnerTx)\r\n" +
            "   AND status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing')",
            new
            {
                SaleId = saleId,
                Now = _clock.GetUtcNow(),
                CancelNo = cancelDocumentNo,
                OwnerTx = ownerTxIdWithoutDocument,
            }, cancellationToken: ct));
        await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct);
    }

    /// <summary>
    /// The issued decision gets its own message, and any other value gets the not-issued message.
    /// </summary>
    private static string DecisionMessage(string decision) =>
        decision == OperatorDecisionIssued
            ? "Satış mali olarak tamamlandı sayıldı (fiş yazarkasada kesilmiş). Satışı TEKRAR GİRMEYİN."
            : "Satış mali fişsiz sayıldı; \"Mali Fiş Bekliyor\"dan iptal edebilir ya da fişi yeniden kesebilirsiniz.";

    /// <summary>
    /// Returns null when no earlier decision exists for this transaction, which lets the caller go
    /// ahead. An opposite earlier decision yields a failure with the conflict code, while a repeat
    /// of the same decision reports success with the sale's current fiscal_status.
    /// </summary>
    private static async Task<FiscalOperatorDecisionOutcome?> PriorDecisionOutcomeAsync(System.Data.IDbConnection conn,
        string saleId, string? fiscalTransactionId, string decision, CancellationToken ct)
    {
        var prior = await ReadPriorOperatorDecisionAsync(conn, saleId, fiscalTransactionId, ct);
        if (prior == null)
        {
            return null;
        }
        if (prior != decision)
        {
            return new FiscalOperatorDecisionOutcome(false, OperatorDecisionConflictCode, "OPPOSITE_DECISION_EXISTS",
                prior == OperatorDecisionIssued
                    ? "Bu satış için daha önce \"Fiş kesilmiş\" kararı verildi; ters karar uygulanamaz."
                    : "Bu satış için daha önce \"Fiş kesilmemiş\" kararı verildi; ters karar uygulanamaz.", null, null, null, false);
        }

        var current = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT fiscal_status FROM sales WHERE id=@Id", new { Id = saleId }, cancellationToken: ct));
        return new FiscalOperatorDecisionOutcome(true, null, null, DecisionMessage(decision),
            decision, current, null, true);
    }

    /// <summary>
    /// Rows come newest first, and the first one whose audited value matches the transaction
    /// decides. Its audit action is then mapped to the matching decision constant.
    /// </summary>
    private static async Task<string?> ReadPriorOperatorDecisionAsync(System.Data.IDbConnection conn,
        string saleId, string? fiscalTransactionId, CancellationToken ct)
    {
        const string sql = "SELECT action AS Action, CAST(new_value AS TEXT) AS NewValue FROM audit_logs\r\n" +
            " WHERE entity_type='Sale' AND entity_id=@Id AND action IN (@Issued, @NotIssued)\r\n" +
            " ORDER BY created_at DESC";
        var rows = await conn.QueryAsync<PriorDecisionRow>(new CommandDefinition(sql,
            new { Id = saleId, Issued = AuditOperatorIssued, NotIssued = AuditOperatorNotIssued },
            cancellationToken: ct));
        foreach (var row in rows)
        {
            if (AuditedTransactionIs(row.NewValue, fiscalTransactionId))
                return row.Action == AuditOperatorIssued ? OperatorDecisionIssued : OperatorDecisionNotIssued;
        }
        return null;
    }
}
