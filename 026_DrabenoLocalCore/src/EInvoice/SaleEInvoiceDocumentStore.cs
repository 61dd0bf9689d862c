/*
 * Stores e-invoice records for sales in sale_einvoice_documents and moves them through a status
 * lifecycle. A record is created inside the sale's own transaction: the sale header, lines,
 * payments and invoice customer are read as a snapshot, mapped to a JSON payload stored as
 * Pending, and an ISSUE job is upserted. Before sending, TryBeginSendingAsync locks the row,
 * checks the allowed source statuses, allocates an invoice number if none is set, rewrites the
 * payload with it and moves the row to Sending, all in one transaction. Later calls record vendor
 * status, check times, cancel reasons and guarded status changes. Instance methods open their own
 * connection per call, while static methods run on the caller's connection and transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Drabeno.LocalCore.Fiscal;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// sale_einvoice_documents için dar SQL sınırı. Gönderim öncesi kayıt burada yerel transaction ile
/// <c>Sending</c>'e alınır; ağ çağrısı bu sınıfın dışından yapılır.
/// </summary>
public sealed class SaleEInvoiceDocumentStore
{
    /// <summary>
    /// Used to create a new connection on every instance call; no connection is kept in the object
    /// between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies engine-specific SQL fragments: timestamp-to-text conversion, long casts and ULID
    /// parameter binding.
    /// </summary>
    private readonly SqlDialect _dialect;

    public SaleEInvoiceDocumentStore(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// Builds the shared SELECT list with aliases that match SaleEInvoiceDocumentRow property
    /// names, so Dapper maps columns by name. Timestamps go through TimestampAsText, so they come
    /// back as text. Callers append their own WHERE clause.
    /// </summary>
    private static string SelectColumns(SqlDialect d) =>
        $"SELECT sale_id AS SaleId, tenant_id AS TenantId, app_type AS AppType, profile_id AS ProfileId, uuid AS Uuid,\n" +
        "       invoice_id AS InvoiceId, local_id AS LocalId, destination_alias AS DestinationAlias, send_type AS SendType,\n" +
        "       issue_date AS IssueDate, issue_time AS IssueTime, payload_json AS PayloadJson, status AS Status,\n" +
        "       vendor_status AS VendorStatus, vendor_status_text AS VendorStatusText, envelope_status AS EnvelopeStatus,\n" +
        "       envelope_text AS EnvelopeText, report_no AS ReportNo, last_message AS LastMessage,\n" +
        $"       {d.TimestampAsText("sent_at")} AS SentAt, {d.TimestampAsText("last_checked_at")} AS LastCheckedAt,\n" +
        $"       {d.TimestampAsText("cancelled_at")} AS CancelledAt, cancel_reason AS CancelReason,\n" +
        "       credential_fingerprint AS CredentialFingerprint,\n" +
        $"       {d.TimestampAsText("created_at")} AS CreatedAt, {d.TimestampAsText("updated_at")} AS UpdatedAt\n" +
        "  FROM sale_einvoice_documents";

    /// <summary>
    /// Satış fiş transaction'ı içinden çağrılan harici e-belge kaydı: aynı bağlantı/transaction'da
    /// satış ve alıcı verisini snapshot olarak okur, PAYLOAD JSON'unu üretir ve
    /// <c>Pending</c> satır + <c>ISSUE</c> işi yazar.
    /// </summary>
    public static async Task CreateForSaleInTransactionAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string saleId,
        SaleEInvoicePlan plan, DateTimeOffset now, CancellationToken ct)
    {
        // The snapshot is read through the caller's connection and transaction, so sale rows
        // written earlier in that transaction are visible. A missing sale header or a missing
        // invoice customer both give null here, and the exception then propagates to the caller.
        var snapshot = await LoadSnapshotAsync(conn, tx, dialect, saleId, ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException($"e-Belge: satış ya da fatura alıcısı bulunamadı ({saleId}).");
        // A new GUID is passed to the mapper and also stored in the uuid column.
        var localId = Guid.NewGuid().ToString();
        var payload = SaleInvoiceModelMapper.Map(plan, localId, snapshot);
        // invoice_id, issue_date and issue_time start as NULL. TryBeginSendingAsync fills them
        // later, and only where invoice_id is still NULL. The payload is serialized with
        // EConnectJson.Options, the same options used to read it back.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO sale_einvoice_documents\n" +
            " (sale_id, tenant_id, app_type, profile_id, uuid, invoice_id, local_id, destination_alias, send_type,\n" +
            "  issue_date, issue_time, payload_json, status, credential_fingerprint, created_at, updated_at)\n" +
            "VALUES\n" +
            " (@SaleId, @TenantId, @AppType, @ProfileId, @Uuid, NULL, @SaleId, @DestinationAlias, @SendType,\n" +
            "  NULL, NULL, @Payload, 'Pending', @Fingerprint, @Now, @Now)",
            new
            {
                SaleId = saleId, TenantId = tenantId, plan.AppType, plan.ProfileId, Uuid = localId,
                plan.DestinationAlias, plan.SendType, Payload = JsonSerializer.Serialize(payload, EConnectJson.Options),
                Fingerprint = plan.CredentialFingerprint, Now = now
            },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
        // The ISSUE job is written on the same connection and transaction as the document row.
        // When tx is given, both commit or roll back together.
        await EInvoiceJobStore.UpsertAsync(conn, tx, tenantId, saleId, "ISSUE", now, now, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Snapshot için satış başlık, kalem, ödeme ve alıcı okuma.</summary>
    public static async Task<SaleSnapshot?> LoadSnapshotAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string saleId, CancellationToken ct)
    {
        // The terminal label uses the name snapshot and falls back to the code snapshot when the
        // name is NULL.
        var header = await conn.QuerySingleOrDefaultAsync<SnapshotHeaderRow>(new CommandDefinition(
            "SELECT document_no AS DocumentNo, COALESCE(terminal_name_snapshot, terminal_code_snapshot) AS TerminalLabel,\n" +
            "       grand_total AS GrandTotal\n" +
            "  FROM sales WHERE id=" + dialect.UlidParam("@SaleId"),
            new { SaleId = saleId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
        // Returns null without reading lines or payments when the sale does not exist.
        if (header is null) return null;

        var customer = await LoadCustomerAsync(conn, tx, saleId, ct).ConfigureAwait(false);
        // A sale without an invoice customer also gives null, so callers never receive a snapshot
        // without a buyer.
        if (customer is null) return null;

        // Lines are ordered by line_no, so the payload keeps the receipt order.
        var lines = (await conn.QueryAsync<SnapshotLineRow>(new CommandDefinition(
            "SELECT line_no AS LineNo, product_name AS ProductName, variant_name AS VariantName, quantity AS Quantity, unit AS Unit,\n" +
            "       unit_price AS UnitPrice, vat_rate_bp AS VatRateBp, tax_mode AS TaxMode, discount_amount AS DiscountAmount,\n" +
            "       line_net AS LineNet, vat_amount AS VatAmount, line_total AS LineTotal\n" +
            "  FROM sale_lines WHERE sale_id=" + dialect.UlidParam("@SaleId") + " ORDER BY line_no",
            new { SaleId = saleId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false)).ToList();
        // Each payment's net amount is amount minus change_given, cast to long by the dialect. For
        // example, amount 20000 with change_given 5000 gives NetAmount 15000. Ordering by
        // created_at and then id keeps the order stable when two payments share a timestamp.
        var payments = (await conn.QueryAsync<SnapshotPaymentRow>(new CommandDefinition(
            $"SELECT method AS Method, {dialect.AsLong("amount - change_given")} AS NetAmount\n" +
            "  FROM sale_payments WHERE sale_id=" + dialect.UlidParam("@SaleId") + " ORDER BY created_at, id",
            new { SaleId = saleId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // LineNo is narrowed from long to int here. Both lists are materialized before the
        // snapshot is built.
        return new SaleSnapshot(
            saleId, header.DocumentNo, header.TerminalLabel, header.GrandTotal,
            lines.Select(l => new SaleLineSnapshot(
                (int)l.LineNo, l.ProductName, l.VariantName, l.Quantity, l.Unit,
                l.UnitPrice, l.VatRateBp, l.TaxMode, l.DiscountAmount, l.LineNet, l.VatAmount, l.LineTotal)).ToList(),
            payments.Select(p => new SalePaymentSnapshot(p.Method, p.NetAmount)).ToList(),
            customer);
    }

    /// <summary>
    /// Without a transaction, reading is delegated to FiscalInvoiceCustomers.LoadAsync. With one,
    /// sale_invoice_customers is queried directly through tx, so the read sees the caller's
    /// uncommitted rows.
    /// </summary>
    private static async Task<FiscalInvoiceCustomer?> LoadCustomerAsync(
        IDbConnection conn, IDbTransaction? tx, string saleId, CancellationToken ct)
    {
        if (tx is null)
        {
            return await FiscalInvoiceCustomers.LoadAsync(conn, saleId, ct).ConfigureAwait(false);
        }

        var row = await conn.QuerySingleOrDefaultAsync<CustomerRow>(new CommandDefinition(
            "SELECT customer_kind AS CustomerKind, tax_number AS TaxNumber, first_name AS FirstName, family_name AS FamilyName,\n" +
            "       company_name AS CompanyName, tax_office_name AS TaxOfficeName, country AS Country, city AS City,\n" +
            "       district AS District, address AS Address, email AS Email, phone AS Phone\n" +
            "  FROM sale_invoice_customers WHERE sale_id=@SaleId",
            new { SaleId = saleId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
        // Only the exact string COMPANY maps to Company. Any other value, including a different
        // letter case, becomes Individual.
        return row is null ? null : new FiscalInvoiceCustomer(
            row.CustomerKind == "COMPANY" ? FiscalInvoiceCustomerKind.Company : FiscalInvoiceCustomerKind.Individual,
            row.TaxNumber, row.FirstName, row.FamilyName, row.CompanyName, row.TaxOfficeName,
            row.Country, row.City, row.District, row.Address, row.Email, row.Phone);
    }

    /// <summary>
    /// Filtering by tenant as well as sale means a sale id belonging to another tenant returns
    /// null.
    /// </summary>
    public async Task<SaleEInvoiceDocumentRow?> GetAsync(string tenantId, string saleId, CancellationToken ct)
    {
        // The connection is opened without a transaction and disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<SaleEInvoiceDocumentRow>(new CommandDefinition(
            SelectColumns(_dialect) + " WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, TenantId = tenantId },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Same read as GetAsync but with no tenant filter.
    /// </summary>
    public async Task<SaleEInvoiceDocumentRow?> GetBySaleAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<SaleEInvoiceDocumentRow>(new CommandDefinition(
            SelectColumns(_dialect) + " WHERE sale_id=@SaleId", new { SaleId = saleId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<bool> ExistsAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Any count above zero means a record exists, whatever its tenant or status.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sale_einvoice_documents WHERE sale_id=@SaleId", new { SaleId = saleId },
            cancellationToken: ct)).ConfigureAwait(false);
        return count > 0;
    }

    /// <summary>Satış D&amp;R şeridi için e-belge özeti (tek satır okuma).</summary>
    public async Task<SaleEInvoiceSummary?> GetSummaryAsync(string tenantId, string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<SummaryRow>(new CommandDefinition(
            "SELECT app_type AS AppType, status AS Status, invoice_id AS InvoiceId FROM sale_einvoice_documents WHERE sale_id=@SaleId AND tenant_id=@TenantId",
            new { SaleId = saleId, TenantId = tenantId }, cancellationToken: ct)).ConfigureAwait(false);
        // When EInvoiceKinds.FromAppType returns null for the stored app type, the summary reports
        // EARSIV.
        return row is null ? null : new SaleEInvoiceSummary(EInvoiceKinds.FromAppType(row.AppType) ?? "EARSIV", row.Status, row.InvoiceId);
    }

    /// <summary>Satışın kimlik, şube, durum ve toplam bilgisi.</summary>
    public async Task<SaleForEInvoiceRow?> GetSaleAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Reads from the sales table rather than the e-invoice table, binding the id through the
        // dialect's ULID parameter form.
        return await conn.QuerySingleOrDefaultAsync<SaleForEInvoiceRow>(new CommandDefinition(
            "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, status AS Status, grand_total AS GrandTotal FROM sales WHERE id=" + _dialect.UlidParam("@SaleId"),
            new { SaleId = saleId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Gönderime almadan önce yerel transaction: kayıt kilitlenir, şu anki durum
    /// <paramref name="fromStatuses"/> içindeyse numarasız kayda <paramref name="prefix"/> ile sıradaki
    /// numara ayrılır, PAYLOAD JSON'u bu numarayla yeniden yazılır ve kayıt <c>Sending</c>'e alınır.
    /// </summary>
    public async Task<SaleEInvoiceDocumentRow?> BeginSendingAsync(
        string saleId, IReadOnlyCollection<string> fromStatuses, string prefix,
        DateTimeOffset issueLocal, DateTimeOffset now, CancellationToken ct) =>
        (await TryBeginSendingAsync(saleId, fromStatuses, prefix, issueLocal, now, ct).ConfigureAwait(false)).Claimed;

    /// <summary>
    /// Aynı akış; ek olarak numara ayrılamadığı durumu (claimed=null ve busy=true) taşır.
    /// </summary>
    public async Task<(SaleEInvoiceDocumentRow? Claimed, bool Busy)> TryBeginSendingAsync(
        string saleId, IReadOnlyCollection<string> fromStatuses, string prefix,
        DateTimeOffset issueLocal, DateTimeOffset now, CancellationToken ct)
    {
        // A single connection and transaction cover the whole claim, so numbering and the move to
        // Sending commit together or not at all.
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // This no-op UPDATE writes to the row before it is read. On engines that lock written
            // rows, a concurrent claim for the same sale waits until this one commits and then
            // sees the new status.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sale_einvoice_documents SET updated_at=updated_at WHERE sale_id=@SaleId",
                new { SaleId = saleId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
            var current = await conn.QuerySingleOrDefaultAsync<SaleEInvoiceDocumentRow>(new CommandDefinition(
                SelectColumns(_dialect) + " WHERE sale_id=@SaleId", new { SaleId = saleId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
            // A missing record or a status outside fromStatuses is not an error. The transaction
            // is committed and (null, false) is returned, which callers can tell apart from the
            // busy result.
            if (current is null || !fromStatuses.Contains(current.Status))
            {
                tx.Commit();
                return (null, false);
            }

            if (!current.IsNumbered)
            {
                // The number comes from the tenant's series for this app type, prefix and the year
                // of issueLocal. A send made on the first local day of a new year therefore draws
                // from that year's series. A null result means no number could be allocated.
                var invoiceId = await EInvoiceSeries.AllocateAsync(conn, tx, current.TenantId, (int)current.AppType, prefix, issueLocal.Year, ct).ConfigureAwait(false);
                if (invoiceId is null)
                {
                    // The transaction is rolled back, not committed, and Busy=true is returned
                    // with no claimed row.
                    TransactionRetry.SafeRollback(tx);
                    return (null, true);
                }
                var issueDate = SaleInvoiceModelMapper.FormatDate(issueLocal);
                var issueTime = SaleInvoiceModelMapper.FormatTime(issueLocal);
                // A payload that deserializes to null is replaced by an empty model, which then
                // carries only the number and the issue date and time.
                var payload = JsonSerializer.Deserialize<InputInvoiceModel>(current.PayloadJson, EConnectJson.Options) ?? new InputInvoiceModel();
                SaleInvoiceModelMapper.ApplyNumber(payload, invoiceId, issueDate, issueTime);
                var payloadJson = JsonSerializer.Serialize(payload, EConnectJson.Options);
                // The invoice_id IS NULL guard means an already numbered row is never given a
                // second number.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE sale_einvoice_documents\n" +
                    "   SET invoice_id=@InvoiceId, issue_date=@IssueDate, issue_time=@IssueTime, payload_json=@Payload, updated_at=@Now\n" +
                    " WHERE sale_id=@SaleId AND invoice_id IS NULL",
                    new { current.SaleId, InvoiceId = invoiceId, IssueDate = issueDate, IssueTime = issueTime, Payload = payloadJson, Now = now },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
                // The in-memory row is updated to match what was written, so the returned row
                // carries the new number and payload without a re-read.
                current.InvoiceId = invoiceId;
                current.IssueDate = issueDate;
                current.IssueTime = issueTime;
                current.PayloadJson = payloadJson;
            }

            // The status becomes Sending whether or not a number was just assigned. An already
            // numbered row keeps its existing number and payload.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sale_einvoice_documents SET status=@Sending, updated_at=@Now WHERE sale_id=@SaleId",
                new { current.SaleId, Sending = "Sending", Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
            tx.Commit();
            // Set only after Commit, so the returned row reflects committed state.
            current.Status = "Sending";
            return (current, false);
        }
        catch
        {
            // Any failure, including cancellation, rolls back numbering and status together and
            // then rethrows.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>Kendi bağlantısını açıp durum geçişini yapan sarmalayıcı.</summary>
    public async Task<bool> TransitionAsync(
        string saleId, IReadOnlyCollection<string> fromStatuses, string toStatus, string? lastMessage,
        DateTimeOffset now, CancellationToken ct, DateTimeOffset? sentAtUtc = null, DateTimeOffset? cancelledAtUtc = null,
        string? cancelReason = null, bool keepMessage = false)
    {
        // Calls the static overload with a null transaction, so the UPDATE runs on its own.
        using var conn = _factory.Create();
        conn.Open();
        return await TransitionAsync(conn, null, saleId, fromStatuses, toStatus, lastMessage, now, ct,
            sentAtUtc, cancelledAtUtc, cancelReason, keepMessage).ConfigureAwait(false);
    }

    /// <summary>
    /// Çağıranın bağlantı/transaction'ı içinde çalışan durum geçişi: kayıt yalnız durumu
    /// <paramref name="fromStatuses"/> içindeyse <paramref name="toStatus"/>'a alınır.
    /// Public <see cref="TransitionAsync(string, IReadOnlyCollection{string}, string, string?, DateTimeOffset, CancellationToken, DateTimeOffset?, DateTimeOffset?, string?, bool)"/>
    /// kendi bağlantısını açan sarmalayıcıdır.
    /// </summary>
    internal static async Task<bool> TransitionAsync(
        IDbConnection conn, IDbTransaction? tx, string saleId, IReadOnlyCollection<string> fromStatuses,
        string toStatus, string? lastMessage, DateTimeOffset now, CancellationToken ct,
        DateTimeOffset? sentAt = null, DateTimeOffset? cancelledAt = null, string? cancelReason = null,
        bool keepMessage = false)
    {
        // keepMessage: yeni mesaj verilmediğinde mevcut son mesaj silinmez.
        var changed = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sale_einvoice_documents\n" +
            "   SET status=@ToStatus,\n" +
            $"       {(keepMessage ? "last_message=COALESCE(@LastMessage, last_message)" : "last_message=@LastMessage")},\n" +
            "       sent_at=COALESCE(@SentAt, sent_at),\n" +
            "       cancelled_at=COALESCE(@CancelledAt, cancelled_at),\n" +
            "       cancel_reason=COALESCE(@CancelReason, cancel_reason),\n" +
            "       updated_at=@Now\n" +
            " WHERE sale_id=@SaleId AND status IN @From",
            new { SaleId = saleId, ToStatus = toStatus, LastMessage = Truncate(lastMessage), SentAt = sentAt, CancelledAt = cancelledAt,
                CancelReason = Truncate(cancelReason), Now = now, From = fromStatuses.ToArray() },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
        // Returns true only when a row was in one of fromStatuses, so callers can use the result
        // as a compare-and-set. sent_at, cancelled_at and cancel_reason keep their old values when
        // null is passed.
        return changed > 0;
    }

    /// <summary>Sağlayıcıdan gelen durum takibinde son sağlayıcı durumu ile zarf durumunu kaydeder.</summary>
    public async Task RecordVendorStatusAsync(string saleId, EConnectDocument vendor, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Vendor status, status text and the envelope fields are overwritten on every call, even
        // with nulls. report_no keeps its previous value when the vendor sends a blank one. Text
        // fields are cut to 500 characters, and the envelope status is formatted with the
        // invariant culture.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sale_einvoice_documents\n" +
            "   SET vendor_status=@Status, vendor_status_text=@StatusText, envelope_status=@EnvelopeStatus, envelope_text=@EnvelopeText,\n" +
            "       report_no=COALESCE(@ReportNo, report_no), last_checked_at=@Now, updated_at=@Now\n" +
            " WHERE sale_id=@SaleId",
            new
            {
                SaleId = saleId, vendor.Status, StatusText = Truncate(vendor.StatusExp),
                EnvelopeStatus = vendor.EnvelopeStatus?.ToString(CultureInfo.InvariantCulture),
                EnvelopeText = Truncate(vendor.EnvelopeExp), ReportNo = string.IsNullOrWhiteSpace(vendor.ReportNo) ? null : vendor.ReportNo, Now = now
            }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Son kontrol zamanını işaretler.</summary>
    public async Task TouchCheckedAsync(string saleId, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Changes only the check and update times; status and vendor fields stay as they were.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sale_einvoice_documents SET last_checked_at=@Now, updated_at=@Now WHERE sale_id=@SaleId",
            new { SaleId = saleId, Now = now }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>İptal nedenini saklar.</summary>
    public async Task SetCancelReasonAsync(string saleId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Always overwrites any earlier reason, unlike TransitionAsync, which keeps the old reason
        // when none is given.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sale_einvoice_documents SET cancel_reason=@Reason, updated_at=@Now WHERE sale_id=@SaleId",
            new { SaleId = saleId, Reason = Truncate(reason), Now = now }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Null and empty strings pass through unchanged. Longer text keeps its first max UTF-16 chars,
    /// so a 620-char message with the default max of 500 keeps chars 0 through 499.
    /// </summary>
    internal static string? Truncate(string? text, int max = 500) =>
        string.IsNullOrEmpty(text) ? text : (text.Length <= max ? text : text[..max]);

    // ---------------- iç satır eşleme tipleri ----------------

    private sealed class SnapshotHeaderRow
    {
        public string DocumentNo { get; set; } = string.Empty;
        public string? TerminalLabel { get; set; }
        public long GrandTotal { get; set; }
    }

    /// <summary>
    /// Mapping target for sale_lines rows. Numeric fields are read as long and passed unchanged
    /// into SaleLineSnapshot, except LineNo, which is narrowed to int.
    /// </summary>
    private sealed class SnapshotLineRow
    {
        public long LineNo { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public long Quantity { get; set; }
        public string? Unit { get; set; }
        public long UnitPrice { get; set; }
        public long VatRateBp { get; set; }
        public string? TaxMode { get; set; }
        public long DiscountAmount { get; set; }
        public long LineNet { get; set; }
        public long VatAmount { get; set; }
        public long LineTotal { get; set; }
    }

    /// <summary>
    /// NetAmount holds the dialect's long cast of amount minus change_given.
    /// </summary>
    private sealed class SnapshotPaymentRow
    {
        public string Method { get; set; } = string.Empty;
        public long NetAmount { get; set; }
    }

    /// <summary>
    /// AppType is read as an integer and converted by EInvoiceKinds.FromAppType in GetSummaryAsync.
    /// </summary>
    private sealed class SummaryRow
    {
        public long AppType { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? InvoiceId { get; set; }
    }

    /// <summary>
    /// Mapping target used only on the transactional path of LoadCustomerAsync.
    /// </summary>
    private sealed class CustomerRow
    {
        /// <summary>
        /// The default INDIVIDUAL is not COMPANY, so it maps to Individual in LoadCustomerAsync.
        /// </summary>
        public string CustomerKind { get; set; } = "INDIVIDUAL";
        public string TaxNumber { get; set; } = string.Empty;
        public string? FirstName { get; set; }
        public string? FamilyName { get; set; }
        public string? CompanyName { get; set; }
        public string? TaxOfficeName { get; set; }
        public string Country { get; set; } = "Türkiye";
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string? Address { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
    }
}
