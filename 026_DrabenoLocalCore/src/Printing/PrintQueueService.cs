/*
 * Queues, renders and sends ESC/POS print jobs for a point-of-sale terminal, and also prints
 * several one-off tickets straight to a printer. Queued work becomes a print_jobs row whose id is
 * written to a PrintJobQueueSignal channel. ProcessJobAsync later reloads the row and claims it
 * with a compare-and-set update. It then rebuilds the receipt or deserialises the stored
 * preparation snapshot, renders it and passes the bytes to DeliverAsync. Failures go through
 * HandleFailureAsync, which either re-signals the job after a backoff or ends it in FailJobAsync.
 * The direct print methods write no job row: each opens its own printer adapter and disconnects
 * and disposes it in a finally block.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.LocalCore.ClientMode;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Receipts;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Printing;

public sealed class PrintQueueService
{
    /// <summary>
    /// Every public entry point opens its own connection from this factory and disposes it when the
    /// call ends. Private helpers receive that connection instead of opening another, so one
    /// operation's reads and writes share a single connection. RetryJobAsync is the exception: its
    /// inline ProcessJobAsync call opens a second connection.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Optional, and CurrentLocale is its only reader. The constructor accepts null here, and the
    /// field is then simply null.
    /// </summary>
    private readonly IHttpContextAccessor? _http;
    /// <summary>
    /// Supplies the database-specific SQL fragments used in the select builders, BoolAsInt and
    /// TimestampAsText. It is also passed on to ReceiptDataBuilder and the terminal settings query
    /// so they build matching SQL.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// All stamps written to print_jobs, printer_logs and audit_logs come from this provider, and
    /// so does the retry delay in ScheduleRetry. A substitute TimeProvider therefore controls both
    /// the recorded times and when a backoff ends.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly IPrinterAdapterFactory _adapterFactory;
    /// <summary>
    /// In-memory channel of job ids. Writing an id is how enqueue, retry and backoff hand a job on
    /// for processing. Ids still in the channel when the process stops are lost, and
    /// GetPendingJobIdsAsync recovers the matching rows at startup.
    /// </summary>
    private readonly PrintJobQueueSignal _signal;
    private readonly IPrinterResolver _resolver;
    private readonly ILogger<PrintQueueService> _logger;
    /// <summary>
    /// Read once from the Terminal:Id configuration key and may be null or empty. When it is,
    /// GetPendingJobIdsAsync drops its terminal-owner filter and DescribeFailureTarget never flags
    /// a foreign local printer.
    /// </summary>
    private readonly string? _localTerminalId;
    /// <summary>
    /// Only read by GetPendingJobIdsAsync, which adds the paired client terminals' ids to the
    /// startup scan when this listener reports Enabled.
    /// </summary>
    private readonly ClientListenerInfo _clientListener;
    /// <summary>
    /// Lists the active client terminals whose pending jobs the startup scan also recovers. The
    /// scan tests it for null before calling it.
    /// </summary>
    private readonly ClientDeviceService _clientDevices;

    public PrintQueueService(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        IPrinterAdapterFactory adapterFactory, PrintJobQueueSignal signal,
        IPrinterResolver resolver, IConfiguration configuration,
        ILogger<PrintQueueService> logger,
        IHttpContextAccessor? httpContextAccessor = null,
        ClientListenerInfo? clientListener = null,
        ClientDeviceService? clientDevices = null)
    {
        // Both client-mode dependencies are optional constructor parameters and are stored exactly
        // as passed, null included. Their only reader, GetPendingJobIdsAsync, checks them before
        // use.
        _clientListener = clientListener!;
        _clientDevices = clientDevices!;
        _http = httpContextAccessor;
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _adapterFactory = adapterFactory;
        _signal = signal;
        _resolver = resolver;
        // A missing key yields null here. Every other member of this class treats null and empty
        // as "no local terminal".
        _localTerminalId = configuration["Terminal:Id"];
        _logger = logger;
    }

    /// <summary>Creates a print job for an auto-print at sale completion. Returns null when no printer is configured.</summary>
    public async Task<PrintJobSummary?> EnqueueSaleReceiptAsync(
        string tenantId, string? branchId, string terminalId, string saleId,
        string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Resolves the printer for the SALE role, with no requested printer and no previous
        // printer as hints. A printer that resolves but has AutoPrint off also returns null, so
        // sale completion never queues a job on a printer meant for manual printing only.
        var resolution = await _resolver.ResolveAsync(conn, tenantId, branchId, terminalId, "SALE", null, null, ct);
        if (!resolution.Found || !resolution.Printer!.AutoPrint)
            return null;

        try
        {
            // Passing isReprint false sends the call through the per-sale gate in CreateJobAsync.
            // If a first receipt job already exists for this sale, its summary comes back and no
            // second job is written.
            return await CreateJobAsync(conn, resolution.Printer!, saleId, null, "SALE",
                                        requestedByUserId, false, ct);
        }
        catch (DocumentPrintDisabledException ex)
        {
            // For an automatic print, a switched-off document code is a normal outcome. It is
            // logged at debug level, and the caller gets null, just as when no printer exists. Any
            // other exception from job creation propagates to the caller.
            _logger.LogDebug("Otomatik fiş atlandı: {Code} kapalı. saleId={SaleId}", ex.DocumentCode, saleId);
            return null;
        }
    }

    /// <summary>
    /// Works like EnqueueSaleReceiptAsync but for inventory documents. The printer role is RETURN,
    /// and the id goes into document_id instead of sale_id. The same three cases return null: no
    /// printer, AutoPrint off, or a disabled document code.
    /// </summary>
    public async Task<PrintJobSummary?> EnqueueInventoryDocumentReceiptAsync(
        string tenantId, string? branchId, string terminalId, string documentId,
        string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var resolution = await _resolver.ResolveAsync(conn, tenantId, branchId, terminalId, "RETURN", null, null, ct);
        if (!resolution.Found || !resolution.Printer!.AutoPrint)
            return null;

        try
        {
            return await CreateJobAsync(conn, resolution.Printer!, null, documentId, "RETURN",
                                        requestedByUserId, false, ct);
        }
        catch (DocumentPrintDisabledException ex)
        {
            _logger.LogDebug("Otomatik belge fişi atlandı: {Code} kapalı. documentId={DocumentId}",
                ex.DocumentCode, documentId);
            return null;
        }
    }

    /// <summary>
    /// Queues a preparation ticket on the printer named inside the ticket. Unlike receipt jobs, the
    /// whole ticket is stored as JSON in payload_json. ProcessJobAsync and ReprintPreparationAsync
    /// render from this snapshot rather than rebuilding the ticket from the sale.
    /// </summary>
    public async Task<PrintJobSummary?> EnqueuePreparationTicketAsync(
        string tenantId, string? branchId, string terminalId, PreparationTicketData ticket,
        string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The printer must belong to the given tenant and branch. branch_id is compared with = and
        // SQL treats a comparison with NULL as unknown, so a null branchId matches no row and the
        // call throws. ProcessJobAsync later re-reads the profile and rejects deleted or inactive
        // ones.
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            BuildSelectPrinterSql(_dialect) + " WHERE p.id=@PrinterId AND p.tenant_id=@TenantId AND p.branch_id=@BranchId",
            new { PrinterId = ticket.PrinterProfileId, TenantId = tenantId, BranchId = branchId },
            cancellationToken: ct))
            ?? throw new InvalidOperationException("Preparation printer was not found.");
        var now = _clock.GetUtcNow();
        // The snapshot keeps the ticket's own locale, else the request's.
        var data = ticket with
        {
            IsReprint = false,
            Locale = PrintLocale.Normalize(ticket.Locale) ?? CurrentLocale()
        };
        // Serialised with PreparationJsonOptions: property names are camelCase and null members
        // are omitted. The hash on the next line is computed over exactly these characters, so two
        // tickets that serialise identically get the same hash.
        var payload = JsonSerializer.Serialize(data, PreparationJsonOptions);
        // SHA-256 over the UTF-8 bytes of the JSON, written by Convert.ToHexString as 64 uppercase
        // hexadecimal characters.
        var payloadHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        var jobId = Ulid.NewUlid();
        // ON CONFLICT DO NOTHING makes a conflicting insert report 0 rows instead of throwing. The
        // branch below treats 0 as a ticket already queued for this sale and printer.
        var inserted = await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO print_jobs
 (id, tenant_id, branch_id, terminal_id, printer_id, sale_id, receipt_type, print_purpose,
  payload_json, status, attempt_count, max_attempts, payload_hash, is_reprint,
  requested_by_user_id, created_at, ui_locale)
VALUES
 (@Id,@TenantId,@BranchId,@TerminalId,@PrinterId,@SaleId,'SALE','PREPARATION',
  @PayloadJson,'Pending',0,3,@PayloadHash,FALSE,@RequestedBy,@Now,@UiLocale)
ON CONFLICT DO NOTHING
""", new
        {
            Id = jobId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
            PrinterId = printer.Id, SaleId = ticket.SaleId, PayloadJson = payload,
            PayloadHash = payloadHash, RequestedBy = requestedByUserId,
            Now = now, UiLocale = data.Locale
        }, cancellationToken: ct));
        // On a duplicate request, the existing first-print preparation job for the same sale and
        // printer is returned. No signal is written, so the ticket is not printed twice.
        // QuerySingleAsync throws if this lookup finds no row or more than one.
        if (inserted == 0)
        {
            var existing = await conn.QuerySingleAsync<PrintJobRow>(new CommandDefinition(
                BuildSelectPrintJobSql(_dialect) + " WHERE sale_id=@SaleId AND printer_id=@PrinterId AND print_purpose='PREPARATION' AND is_reprint=FALSE",
                new { SaleId = ticket.SaleId, PrinterId = printer.Id }, cancellationToken: ct));
            return ToSummary(existing);
        }
        // The signal is written only after the insert has returned, so the processing run can
        // always load the row it is woken for.
        await _signal.Writer.WriteAsync(jobId, ct);
        // The summary is built locally instead of re-read: status Pending, 0 of 3 attempts, and
        // the creation time in round-trip "O" format. The 3 must match the max_attempts value in
        // the insert above.
        return new PrintJobSummary(jobId, printer.Id, ticket.SaleId, "PREPARATION", "Pending",
                                   0, 3, null, null, now.ToString("O"));
    }

    /// <summary>
    /// Like EnqueuePreparationTicketAsync, but without a sale. sale_id is NULL, the printer id is
    /// taken from the ticket with no profile lookup, and there is no ON CONFLICT clause, so every
    /// call inserts and signals a new job. With no sale id, ProcessJobAsync skips its
    /// cancelled-sale check for these jobs.
    /// </summary>
    public async Task<PrintJobSummary?> EnqueuePackingSlipAsync(
        string tenantId, string? branchId, string terminalId, PreparationTicketData ticket,
        string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();
        var data = ticket with
        {
            IsReprint = false,
            Locale = PrintLocale.Normalize(ticket.Locale) ?? CurrentLocale()
        };
        var payload = JsonSerializer.Serialize(data, PreparationJsonOptions);
        var payloadHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        var jobId = Ulid.NewUlid();
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO print_jobs
 (id, tenant_id, branch_id, terminal_id, printer_id, sale_id, receipt_type, print_purpose,
  payload_json, status, attempt_count, max_attempts, payload_hash, is_reprint,
  requested_by_user_id, created_at, ui_locale)
VALUES
 (@Id,@TenantId,@BranchId,@TerminalId,@PrinterId,NULL,'SALE','PREPARATION',
  @PayloadJson,'Pending',0,3,@PayloadHash,FALSE,@RequestedBy,@Now,@UiLocale)
""", new
        {
            Id = jobId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
            PrinterId = ticket.PrinterProfileId, PayloadJson = payload,
            PayloadHash = payloadHash, RequestedBy = requestedByUserId,
            Now = now, UiLocale = data.Locale
        }, cancellationToken: ct));
        await _signal.Writer.WriteAsync(jobId, ct);
        return new PrintJobSummary(jobId, ticket.PrinterProfileId, null, "PREPARATION",
            "Pending", 0, 3, null, null, now.ToString("O"));
    }

    public async Task<IReadOnlyList<PrintJobSummary>> ReprintPreparationAsync(
        string tenantId, string? branchId, string terminalId, string saleId,
        string? printerId, string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The originals are the first-print preparation jobs of the sale on this terminal, oldest
        // first. With a printerId only that printer's ticket is reprinted; without one, every
        // printer that received a ticket gets a reprint. The printer condition is appended only
        // when printerId is given, while the PrinterId parameter is always passed.
        var originals = (await conn.QueryAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + """
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
   AND sale_id=@SaleId AND print_purpose='PREPARATION' AND is_reprint=FALSE
""" + (printerId == null ? string.Empty : " AND printer_id=@PrinterId") +
            " ORDER BY created_at",
            new
            {
                TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
                SaleId = saleId, PrinterId = printerId
            }, cancellationToken: ct))).ToList();
        // Without an original there is no snapshot to reprint, so the call throws instead of
        // composing a new ticket from the sale.
        if (originals.Count == 0)
            throw new InvalidOperationException("No preparation ticket was found for this sale.");
        // The HAZIRLAMA_FISI_SELF code is checked once, before the loop and before any row is
        // written. Its outcome therefore applies to the whole batch of reprints.
        await DocumentPrintSettings.EnsureEnabledAsync(conn, null, tenantId, branchId,
            "HAZIRLAMA_FISI_SELF", ct);
        var now = _clock.GetUtcNow();
        var results = new List<PrintJobSummary>();
        foreach (var original in originals)
        {
            // A missing payload or a JSON null both throw. Jobs already inserted in earlier
            // iterations stay written and signalled.
            var stored = JsonSerializer.Deserialize<PreparationTicketData>(
                original.PayloadJson ?? throw new InvalidOperationException("Preparation ticket snapshot is missing."),
                PreparationJsonOptions)
                ?? throw new InvalidOperationException("Preparation ticket snapshot is invalid.");
            // Locale priority is the reverse of the first print. The current request's locale
            // wins, and the locale stored in the snapshot is used only when the request yields
            // none.
            var locale = CurrentLocale() ?? PrintLocale.Normalize(stored.Locale);
            // The stored snapshot is reused with IsReprint set, so the reprint shows the same
            // items as the original even if the sale has changed since. The new JSON and its hash
            // differ from the original's at least through IsReprint.
            var snapshot = JsonSerializer.Serialize(stored with { IsReprint = true, Locale = locale }, PreparationJsonOptions);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot)));
            var id = Ulid.NewUlid();
            // Reprint rows carry is_reprint TRUE and have no ON CONFLICT clause, so each reprint
            // request adds its own row.
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO print_jobs
 (id,tenant_id,branch_id,terminal_id,printer_id,sale_id,receipt_type,print_purpose,
  payload_json,status,attempt_count,max_attempts,payload_hash,is_reprint,requested_by_user_id,created_at,ui_locale)
VALUES
 (@Id,@TenantId,@BranchId,@TerminalId,@PrinterId,@SaleId,'SALE','PREPARATION',
  @PayloadJson,'Pending',0,3,@PayloadHash,TRUE,@RequestedBy,@Now,@UiLocale)
""", new
            {
                Id = id, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
                PrinterId = original.PrinterId, SaleId = saleId, PayloadJson = snapshot,
                PayloadHash = hash, RequestedBy = requestedByUserId, Now = now, UiLocale = locale
            }, cancellationToken: ct));
            // Each reprint job gets its own audit row, keyed by the new job id, whose new_value
            // holds the exact snapshot that will be printed.
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO audit_logs
 (id,tenant_id,branch_id,terminal_id,user_id,action,entity_type,entity_id,new_value,created_at)
VALUES (@Id,@TenantId,@BranchId,@TerminalId,@UserId,'printing.preparation.reprint',
        'PrintJob',@JobId,@NewValue,@Now)
""", new
            {
                Id = Ulid.NewUlid(), TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
                UserId = requestedByUserId, JobId = id, NewValue = snapshot, Now = now
            }, cancellationToken: ct));
            // Jobs are signalled one at a time inside the loop. If a later iteration throws,
            // earlier reprints are already queued and will print.
            await _signal.Writer.WriteAsync(id, ct);
            results.Add(new PrintJobSummary(id, original.PrinterId, saleId, "PREPARATION", "Pending",
                0, 3, null, null, now.ToString("O")));
        }
        // The summaries follow the originals' created_at order, one per reprinted printer.
        return results;
    }

    public async Task<PrintJobSummary?> ReprintSaleAsync(
        string tenantId, string? branchId, string terminalId, string saleId,
        string? printerId, string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The sale's first receipt job decides the receipt type and, unless a
        // printer is chosen, the printer to reprint on.
        var originalJob = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + """
WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
  AND sale_id=@SaleId AND is_reprint=FALSE AND print_purpose='RECEIPT'
ORDER BY created_at ASC LIMIT 1
""",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, SaleId = saleId },
            cancellationToken: ct));

        // With no earlier receipt job, the type defaults to SALE and isReprint stays false. The
        // call then creates the sale's first receipt through the gate in CreateJobAsync instead of
        // a marked reprint.
        var receiptType = originalJob?.ReceiptType ?? "SALE";
        var isReprint = originalJob != null;

        // Use the original printer if found, otherwise resolve by role.
        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, receiptType,
            printerId, originalJob?.PrinterId, ct);

        // The message depends on whether the caller named a printer. An explicitly chosen printer
        // that cannot be used is reported as such instead of with the generic no-printer message.
        if (!resolution.Found)
            throw new InvalidOperationException(printerId != null
                ? "Seçilen yazıcı bulunamadı veya artık aktif değil."
                : "Yazdırma için uygun bir yazıcı bulunamadı. Yazıcı Ayarları'ndan bir yazıcı ekleyin veya seçin.");

        return await CreateJobAsync(conn, resolution.Printer!, saleId, null, receiptType,
                                    requestedByUserId, isReprint, ct);
    }

    /// <summary>
    /// For inventory documents the receipt type is always RETURN and isReprint is always true,
    /// whether or not an earlier job was found. The original job's printer is only offered to the
    /// resolver alongside any requested printer.
    /// </summary>
    public async Task<PrintJobSummary?> ReprintInventoryDocumentAsync(
        string tenantId, string? branchId, string terminalId, string documentId,
        string? printerId, string? requestedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var originalJob = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + """
WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
  AND document_id=@DocumentId AND is_reprint=FALSE AND print_purpose='RECEIPT'
ORDER BY created_at ASC LIMIT 1
""",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, DocumentId = documentId },
            cancellationToken: ct));
        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "RETURN",
            printerId, originalJob?.PrinterId, ct);
        if (!resolution.Found)
            throw new InvalidOperationException(printerId != null
                ? "Seçilen yazıcı bulunamadı veya artık aktif değil."
                : "Yazdırma için uygun bir yazıcı bulunamadı. Yazıcı Ayarları'ndan bir yazıcı ekleyin veya seçin.");

        return await CreateJobAsync(conn, resolution.Printer!, null, documentId, "RETURN",
                                    requestedByUserId, true, ct);
    }

    public async Task<PrintJobSummary?> RetryJobAsync(
        string tenantId, string? branchId, string terminalId, string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The job must belong to the caller's tenant, branch and terminal. A job written at
        // another register is reported as not found.
        var job = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + "WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { Id = jobId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }))
            ?? throw new InvalidOperationException("Yazdırma işi bulunamadı.");

        // Only status and last_error are reset; attempt_count keeps its value. A job that already
        // used all its attempts gets this one more run, and a further retryable failure then fails
        // it directly in HandleFailureAsync instead of scheduling a retry.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_jobs SET status='Pending', last_error=NULL WHERE id=@Id",
            new { Id = job.Id }));

        // The id is signalled and also processed inline. Two runs that loaded the same status and
        // attempt count cannot both pass the claim update in ProcessJobAsync, so only one of them
        // sends.
        await _signal.Writer.WriteAsync(job.Id, ct);
        await ProcessJobAsync(job.Id, ct);
        // The summary is re-read after the inline run, so it shows whatever status ProcessJobAsync
        // left: Printed, Retrying, Failed or Cancelled.
        return await GetSummaryAsync(conn, job.Id, ct);
    }

    /// <summary>
    /// Used for every preparation snapshot that is written or read. The Web defaults give camelCase
    /// names and case-insensitive reading, and nulls are left out. Changing these options changes
    /// the shape of new snapshots and their payload hashes.
    /// </summary>
    private static readonly JsonSerializerOptions PreparationJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Reprints skip the gate and the existing-job lookup, because every reprint is meant to become
    /// a new job. Only first prints go through the check-then-insert below.
    /// </summary>
    private async Task<PrintJobSummary?> CreateJobAsync(
        IDbConnection conn, PrinterProfileRow printer,
        string? saleId, string? documentId, string receiptType,
        string? requestedByUserId, bool isReprint, CancellationToken ct)
    {
        if (isReprint)
            return await CreateJobCoreAsync(conn, printer, saleId, documentId, receiptType,
                requestedByUserId, isReprint, ct);

        // Sale-completion auto-print and the cashier's "print now" request race for the
        // same sale. Without serialization both pass the "is there already a first
        // receipt?" check in CreateJobCoreAsync and the sale is printed twice — which is
        // what an impatient cashier who hits print produces. Check and insert atomically.
        var gate = FirstReceiptGate(saleId ?? documentId ?? string.Empty);
        // The stripe is taken before the lookup and released in finally after the insert. Lookup
        // and insert are therefore one step for all callers in this process whose key maps to the
        // same stripe. The lock does not reach other processes.
        await gate.WaitAsync(ct);
        try
        {
            // One of the two ids is always null here. SQL treats a comparison with NULL as
            // unknown, so only the column of the id actually given can match. The ordering returns
            // the oldest first print.
            var existingId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                """
SELECT id FROM print_jobs
 WHERE (sale_id=@SaleId OR document_id=@DocumentId) AND print_purpose='RECEIPT' AND is_reprint=0
 ORDER BY created_at LIMIT 1
""", new { SaleId = saleId, DocumentId = documentId }, cancellationToken: ct));
            // If a first print exists, its current summary is returned whatever its status, and
            // nothing is printed again. A first print that failed stays failed on this path and
            // can still be retried with RetryJobAsync.
            if (existingId != null)
                return await GetSummaryAsync(conn, existingId, ct);

            return await CreateJobCoreAsync(conn, printer, saleId, documentId, receiptType,
                requestedByUserId, isReprint, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Enough stripes that two different sales almost never share one, so sharing the
    /// lock stays correct without serializing unrelated sales system-wide.
    /// </summary>
    private static readonly SemaphoreSlim[] FirstReceiptGates =
        Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// Masking with int.MaxValue clears the sign bit so the remainder is never negative: a hash of
    /// -5 becomes 2147483643, and 2147483643 % 64 = 59. Ordinal string hashes are randomised per
    /// process in .NET, so a key keeps its stripe only within one process run. When both ids are
    /// null the key is the empty string, and all such calls share one stripe.
    /// </summary>
    private static SemaphoreSlim FirstReceiptGate(string key) =>
        FirstReceiptGates[(StringComparer.Ordinal.GetHashCode(key) & int.MaxValue) % FirstReceiptGates.Length];

    /// <summary>
    /// Receipt jobs store no payload JSON. The receipt data is built here only to check the
    /// document code and compute the hash, and ProcessJobAsync rebuilds it from the sale or
    /// document at print time. The tenant, branch and terminal columns are copied from the printer
    /// profile, not from the request.
    /// </summary>
    private async Task<PrintJobSummary?> CreateJobCoreAsync(
        IDbConnection conn, PrinterProfileRow printer,
        string? saleId, string? documentId, string receiptType,
        string? requestedByUserId, bool isReprint, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var locale = CurrentLocale();
        // A document id takes precedence over a sale id; otherwise saleId must be set. The reprint
        // time is passed only for reprints, so first-print data carries none.
        var data = documentId != null
            ? await ReceiptDataBuilder.BuildForInventoryDocumentAsync(
                conn, null, _dialect, documentId, ReceiptKind.Direct, isReprint,
                isReprint ? now : null, ct)
            : await ReceiptDataBuilder.BuildForSaleAsync(
                conn, null, _dialect, saleId!, ReceiptKind.Sale, isReprint,
                isReprint ? now : null, ct);
        // Checked before any row is written, so a switched-off document code leaves no job behind.
        // The auto-print callers catch DocumentPrintDisabledException coming out of this call
        // path.
        await DocumentPrintSettings.EnsureEnabledAsync(
            conn, null, printer.TenantId, printer.BranchId, DocumentPrintCatalog.CodeForReceipt(data), ct);
        // The hash covers the printer, the sale and document numbers, the grand total and the
        // reprint fields. See ComputePayloadHash for the exact input string.
        var payloadHash = ComputePayloadHash(printer, data with { Locale = locale });
        var jobId = Ulid.NewUlid();

        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO print_jobs
 (id, tenant_id, branch_id, terminal_id, printer_id, sale_id, document_id, receipt_type, print_purpose, status,
  attempt_count, max_attempts, payload_hash, is_reprint, requested_by_user_id, created_at, ui_locale)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @PrinterId, @SaleId, @DocumentId, @ReceiptType, 'RECEIPT', 'Pending',
  0, 3, @PayloadHash, @IsReprint, @RequestedBy, @Now, @UiLocale)
""",
            new
            {
                Id = jobId,
                TenantId = printer.TenantId,
                BranchId = printer.BranchId,
                TerminalId = printer.TerminalId,
                PrinterId = printer.Id,
                SaleId = saleId,
                DocumentId = documentId,
                ReceiptType = receiptType,
                PayloadHash = payloadHash,
                IsReprint = isReprint ? 1 : 0,
                RequestedBy = requestedByUserId,
                Now = now,
                UiLocale = locale
            }, cancellationToken: ct));

        // Signalled only after the insert has returned, like the other enqueue paths.
        await _signal.Writer.WriteAsync(jobId, ct);

        return new PrintJobSummary(
            jobId, printer.Id, saleId ?? documentId, receiptType, "Pending",
            0, 3, null, null, now.ToString("O"));
    }

    /// <summary>Scheduled worker entry: load job from DB and dispatch.</summary>
    public async Task ProcessJobAsync(string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The row is loaded without tenant filters, because the id alone identifies the job. A
        // missing row ends the run silently.
        var job = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + "WHERE id=@Id", new { Id = jobId }));
        // Finished statuses end the run at once, so a duplicate or late signal for a completed job
        // does nothing. Pending, Retrying and Processing rows carry on to the claim.
        if (job == null || job.Status is "Printed" or "Cancelled" or "Failed")
            return;
        // The sale-status check covers first receipts and every preparation job of a sale,
        // preparation reprints included. Receipt reprints of a cancelled sale are not checked and
        // still print. Jobs without a sale id, such as document receipts and packing slips, skip
        // the check.
        if (job.SaleId != null && (job.IsReprintValue == 0 || job.PrintPurpose == "PREPARATION"))
        {
            var saleStatus = await conn.ExecuteScalarAsync<string>(
                new CommandDefinition("SELECT status FROM sales WHERE id=@SaleId", new { job.SaleId },
                    cancellationToken: ct));
            if (saleStatus == "Cancelled")
            {
                // A cancelled sale ends the job as Cancelled with completed_at set. This happens
                // before the claim, so no attempt is counted and the printer is never contacted.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE print_jobs
   SET status='Cancelled', last_error='Satış iptal edildi; fiş basılmadı.', completed_at=@Now
 WHERE id=@Id
""", new { job.Id, Now = _clock.GetUtcNow() }, cancellationToken: ct));
                _logger.LogWarning("İptal edilmiş satış için yazdırma işi basılmadı. jobId={JobId} saleId={SaleId} purpose={Purpose}",
                    job.Id, job.SaleId, job.PrintPurpose);
                return;
            }
        }
        // The printer profile is re-read at print time, so profile edits made after queuing, such
        // as connection or paper settings, apply to the job. Soft-deleted profiles are filtered
        // out and show up as missing.
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            BuildSelectPrinterSql(_dialect) + " WHERE p.id=@Id AND p.deleted_at IS NULL", new { Id = job.PrinterId }));
        if (printer == null || !printer.IsActive)
        {
            // A missing or inactive profile fails the job outright, with isRetryable false and a
            // code that tells the two cases apart. printer may be null here, which FailJobAsync
            // and DescribeFailureTarget both accept.
            await FailJobAsync(conn, job, printer, "Yazıcı profili bulunamadı veya pasif.", false, ct,
                code: printer == null ? "PRINTER_PROFILE_MISSING" : "PRINTER_PROFILE_INACTIVE");
            return;
        }

        var now = _clock.GetUtcNow();
        // The attempt is counted before anything is sent, so a crash mid-send still uses up an
        // attempt. Failures above this point, such as a missing or inactive printer, do not count
        // one. first_attempt_at is written only once because of the COALESCE.
        // Only the caller whose loaded status and attempt count still match claims the job.
        var claimed = await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE print_jobs SET status='Processing', attempt_count=attempt_count+1, last_attempt_at=@Now,
       first_attempt_at=COALESCE(first_attempt_at, @Now)
WHERE id=@Id AND status=@Status AND attempt_count=@AttemptCount
""", new { job.Id, Now = now, job.Status, job.AttemptCount }));
        // Zero rows means another run already claimed or finished the job, or the row changed
        // after it was loaded, so this run leaves it alone. Example: two runs both load Pending
        // with attempt_count 0; the first update moves the row to Processing with 1, and the
        // second matches nothing.
        if (claimed == 0)
            return;

        // Preparation jobs render from their stored snapshot. The snapshot's own locale wins, and
        // the job's ui_locale is used only when the snapshot has none.
        if (job.PrintPurpose == "PREPARATION")
        {
            try
            {
                var ticket = JsonSerializer.Deserialize<PreparationTicketData>(
                    job.PayloadJson
                    ?? throw new InvalidOperationException("Preparation ticket snapshot is missing."),
                    PreparationJsonOptions)
                    ?? throw new InvalidOperationException("Preparation ticket snapshot is invalid.");
                await SendPreparationAsync(conn, job, printer, ticket with
                {
                    Locale = PrintLocale.Normalize(ticket.Locale) ?? PrintLocale.Normalize(job.UiLocale)
                }, now, ct);
            }
            catch (Exception ex)
            {
                // Every exception from deserialising the snapshot or from SendPreparationAsync
                // ends here. The job is failed permanently with PREPARATION_DATA_INVALID and no
                // retry is scheduled.
                await FailJobAsync(conn, job, printer,
                    "Preparation ticket data could not be created.", false, ct, ex,
                    code: "PREPARATION_DATA_INVALID");
            }
            return;
        }

        // A receipt job with neither a sale id nor a document id cannot be rebuilt, so it fails
        // without retry.
        if (job.SaleId == null && job.DocumentId == null)
        {
            await FailJobAsync(conn, job, printer, "Fiş verisi oluşturulamadı.", false, ct,
                code: "RECEIPT_SOURCE_MISSING");
            return;
        }

        ReceiptData? data;
        try
        {
            // The receipt is rebuilt from the current database state rather than from a snapshot,
            // so the printed lines reflect the sale or document as it is at print time. The
            // reprint flag comes from the job row.
            data = job.DocumentId != null
                ? await ReceiptDataBuilder.BuildForInventoryDocumentAsync(
                    conn, null, _dialect, job.DocumentId, ReceiptKind.Direct,
                    job.IsReprintValue != 0, now, ct)
                : await ReceiptDataBuilder.BuildForSaleAsync(
                    conn, null, _dialect, job.SaleId!, ReceiptKind.Sale,
                    job.IsReprintValue != 0, now, ct);
        }
        catch (Exception ex)
        {
            // Any exception while building the receipt data is treated as permanent: the job fails
            // with RECEIPT_DATA_INVALID and is not retried.
            await FailJobAsync(conn, job, printer, "Fiş verisi oluşturulamadı.", false, ct, ex,
                code: "RECEIPT_DATA_INVALID");
            return;
        }

        // The document code is checked again at print time, so switching a code off after jobs
        // were queued stops them. Such jobs end Cancelled with the disabled message instead of
        // Failed, and the attempt counted by the claim stays counted.
        var documentCode = DocumentPrintCatalog.CodeForReceipt(data);
        var codeEnabled = await DocumentPrintSettings.IsEnabledAsync(
            conn, null, job.TenantId, job.BranchId, documentCode, ct);
        if (!codeEnabled)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE print_jobs SET status='Cancelled', last_error=@Error, completed_at=@Now WHERE id=@Id",
                new { job.Id, Error = DocumentPrintCatalog.DisabledMessage(documentCode), Now = _clock.GetUtcNow() },
                cancellationToken: ct));
            return;
        }
        await SendAsync(conn, job, printer, data with
        {
            // The receipt renders in the locale recorded on the job.
            Locale = PrintLocale.Normalize(job.UiLocale)
        }, now, ct);
    }

    /// <summary>
    /// Renders a receipt and hands the bytes to DeliverAsync. Only two rendering errors are caught
    /// here, a total mismatch and an oversized receipt, and both become a permanent failure. Any
    /// other exception leaves this method to its caller.
    /// </summary>
    private async Task SendAsync(
        IDbConnection conn, PrintJobRow job, PrinterProfileRow printer, ReceiptData data,
        DateTimeOffset now, CancellationToken ct)
    {
        var config = PrinterProfileMapper.ToDeviceConfig(printer);
        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        byte[] payload;
        try
        {
            // Printer-level header and footer texts are applied before rendering, so they fill
            // only gaps left by the receipt data.
            data = ApplyPrinterTexts(data, printer);
            var isReprint = job.IsReprintValue != 0;
            // The drawer opens only on a first print, only when the profile enables the drawer,
            // and only when DrawerOpenOn allows it for this receipt. A reprint never opens the
            // drawer.
            var openDrawer = !isReprint && printer.DrawerEnabled && ShouldOpenDrawer(printer.DrawerOpenOn, data);
            var document = ReceiptRenderer.Render(data, profile, openDrawer,
                PrinterProfileMapper.ParseDrawerPin(printer.DrawerPin), (int)printer.DrawerPulseOnMs, (int)printer.DrawerPulseOffMs);
            // The stored code page number is narrowed to int for the writer, which turns the
            // rendered document into the byte payload sent to the device.
            payload = EscPosReceiptWriter.Write(document, profile, encoding,
                (int)printer.CodePageNumber);
        }
        catch (Exception ex) when (ex is ReceiptTotalMismatchException or ReceiptTooLargeException)
        {
            await FailJobAsync(conn, job, printer, ex.Message, false, ct, ex,
                code: ex is ReceiptTooLargeException ? "RECEIPT_TOO_LARGE" : "RECEIPT_TOTAL_MISMATCH");
            return;
        }

        await DeliverAsync(conn, job, printer, config, payload, ct);
    }

    /// <summary>
    /// The stored snapshot keeps CreatedAt as it was when queued. The conversion to local display
    /// time happens on each print, together with the reprint flag taken from the job row rather
    /// than the snapshot.
    /// </summary>
    internal static PreparationTicketData ForPrint(PreparationTicketData ticket, bool isReprint) =>
        ticket with { IsReprint = isReprint, CreatedAt = ReceiptDisplayTime.ToLocal(ticket.CreatedAt) };

    /// <summary>
    /// Unlike SendAsync, this method has no catch of its own. A rendering error or a config lookup
    /// failure returns to the catch in ProcessJobAsync and fails the job without retry.
    /// </summary>
    private async Task SendPreparationAsync(
        IDbConnection conn, PrintJobRow job, PrinterProfileRow printer, PreparationTicketData ticket,
        DateTimeOffset now, CancellationToken ct)
    {
        var config = PrinterProfileMapper.ToDeviceConfig(printer);
        var receiptProfile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        // Courier tickets look for a KURYE_FISI template first and fall back to HAZIRLAMA_FISI.
        // Without either, the default layout is used.
        var prepConfig = await ResolvePreparationConfigAsync(conn, job.TenantId, job.BranchId,
            job.TerminalId, ticket.IsCourier, ct);
        // The grouping document is resolved inside IsLineGroupingEnabledAsync, so a failure while
        // reading is_cancellation is caught there and simply turns grouping off. Courier is
        // checked before the cancellation flag and wins over it.
        var groupItems = await IsLineGroupingEnabledAsync(conn, job.TenantId, job.BranchId, job.TerminalId,
            async () =>
            {
                if (ticket.IsCourier)
                    return Pos.PrintLineGroupingDocument.Courier;
                return await IsCancellationJobAsync(conn, job.Id, ct)
                    ? Pos.PrintLineGroupingDocument.PreparationCancellation
                    : Pos.PrintLineGroupingDocument.Preparation;
            }, ct);
        var document = PreparationTicketRenderer.Render(
            ForPrint(ticket, job.IsReprintValue != 0), receiptProfile, prepConfig, groupItems);
        var payload = EscPosReceiptWriter.Write(document, receiptProfile, encoding,
            (int)printer.CodePageNumber);

        await DeliverAsync(conn, job, printer, config, payload, ct);
    }

    /// <summary>
    /// Sends a job's payload for each configured copy, logs the attempt and marks the
    /// job Printed, or hands the error to the retry policy.
    /// </summary>
    private async Task DeliverAsync(
        IDbConnection conn, PrintJobRow job, PrinterProfileRow printer,
        PrinterDeviceConfig config, byte[] payload, CancellationToken ct)
    {
        // One adapter per delivery. The finally block disconnects and disposes it even after a
        // failed connect or an exception from a send.
        var adapter = _adapterFactory.Create(config);
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
            {
                // A failed connect is logged with zero bytes and zero duration. It then goes
                // through the same retry policy as a failed send.
                await LogAsync(conn, printer, job.Id, "Error", "Connect", config, 0, 0, connectResult.Error, ct);
                await HandleFailureAsync(conn, job, printer, connectResult.Error!, ct);
                return;
            }

            // Placeholder only: the loop below runs at least once because the copy count is
            // floored at 1, so this value is always replaced.
            var lastResult = new PrintResult(false, false, 0, TimeSpan.Zero, null);
            // Copies of 0 or less still send one copy; Copies 3 sends the payload three times
            // unless a send fails, which stops the loop. Only the last result is logged and
            // judged, so a failure on copy 2 of 3 sends the job to the retry policy, and a retry
            // sends all copies again.
            for (var copy = 0; copy < Math.Max(1L, printer.Copies); copy++)
            {
                lastResult = await adapter.SendAsync(payload, ct);
                if (!lastResult.Sent)
                    break;
            }

            await LogAsync(conn, printer, job.Id, lastResult.Sent ? "Info" : "Error", "Send", config,
                lastResult.BytesSent, (int)lastResult.Duration.TotalMilliseconds, lastResult.Error, ct);
            if (lastResult.Sent)
            {
                // Marking the job Printed also clears any last_error left by earlier attempts.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_jobs SET status='Printed', completed_at=@Now, last_error=NULL WHERE id=@Id",
                    new { job.Id, Now = _clock.GetUtcNow() }));
                return;
            }

            await HandleFailureAsync(conn, job, printer, lastResult.Error!, ct);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Compares the value read through BoolAsInt with 1. A job row that is missing yields null,
    /// which is not 1, so the result is false.
    /// </summary>
    private async Task<bool> IsCancellationJobAsync(IDbConnection conn, string jobId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + _dialect.BoolAsInt("is_cancellation") + " FROM print_jobs WHERE id=@Id",
            new { Id = jobId }, cancellationToken: ct)) == 1;


    /// <summary>
    /// Wraps a document type that is already known in a completed task, so both overloads share the
    /// error handling below.
    /// </summary>
    private Task<bool> IsLineGroupingEnabledAsync(
        IDbConnection conn, string tenantId, string? branchId, string terminalId,
        Pos.PrintLineGroupingDocument document, CancellationToken ct) =>
        IsLineGroupingEnabledAsync(conn, tenantId, branchId, terminalId,
            () => Task.FromResult(document), ct);

    /// <summary>
    /// Any failure other than cancellation, in resolving the document or in reading the setting, is
    /// logged and treated as grouping off. Lines then print separately instead of the whole print
    /// failing, while cancellation still propagates.
    /// </summary>
    private async Task<bool> IsLineGroupingEnabledAsync(
        IDbConnection conn, string tenantId, string? branchId, string terminalId,
        Func<Task<Pos.PrintLineGroupingDocument>> resolveDocument, CancellationToken ct)
    {
        try
        {
            var document = await resolveDocument();
            return await Pos.PosTerminalSettingsQueries.IsPrintLineGroupingEnabledAsync(
                conn, _dialect, tenantId, branchId, terminalId, document, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Fiş satır birleştirme ayarı okunamadı; satırlar ayrı basılacak. terminal={TerminalId}",
                terminalId);
            return false;
        }
    }

    /// <summary>
    /// Falls back to PreparationTicketConfig.Default when neither template exists. An existing
    /// template is parsed, and a malformed one also ends as Default inside ParsePreparationConfig.
    /// Company info is then added when the layout uses blocks.
    /// </summary>
    private static async Task<PreparationTicketConfig> ResolvePreparationConfigAsync(
        IDbConnection conn, string? tenantId, string? branchId, string terminalId, bool courier,
        CancellationToken ct)
    {
        var templateJson = courier
            ? await ResolveTemplateJsonAsync(conn, tenantId, branchId, terminalId, "KURYE_FISI", ct)
            : null;
        templateJson ??= await ResolveTemplateJsonAsync(conn, tenantId, branchId,
            terminalId, "HAZIRLAMA_FISI", ct);
        var config = templateJson == null
            ? PreparationTicketConfig.Default
            : ParsePreparationConfig(templateJson);
        return await WithBlockCompanyAsync(conn, config, tenantId, branchId, ct);
    }

    /// <summary>
    /// Company info is loaded only when the config has at least one block and no company is set
    /// yet. Layouts without blocks therefore cost no extra query.
    /// </summary>
    private static async Task<PreparationTicketConfig> WithBlockCompanyAsync(
        IDbConnection conn, PreparationTicketConfig config, string? tenantId, string? branchId,
        CancellationToken ct)
    {
        if (config.Blocks is { Count: > 0 } && config.Company == null)
        {
            config = config with
            {
                Company = await ReceiptDataBuilder.LoadCompanyInfoAsync(conn, tenantId, branchId, ct)
            };
        }
        return config;
    }

    /// <summary>
    /// Reads the BEKLET_FISI template through the same terminal, branch and tenant ranking as the
    /// other templates. ParseParkedTicketConfig handles its extra title.
    /// </summary>
    internal static async Task<PreparationTicketConfig> ResolveParkedTicketConfigAsync(
        IDbConnection conn, string? tenantId, string? branchId, string terminalId, CancellationToken ct)
    {
        var templateJson = await ResolveTemplateJsonAsync(conn, tenantId, branchId, terminalId,
            "BEKLET_FISI", ct);
        var config = templateJson == null
            ? PreparationTicketConfig.Default
            : ParseParkedTicketConfig(templateJson);
        return await WithBlockCompanyAsync(conn, config, tenantId, branchId, ct);
    }

    /// <summary>
    /// The JSON is parsed twice: once for the shared preparation fields and once for baslik. A
    /// baslik that is missing or not a string ends the same as a blank one, with Title null.
    /// Malformed JSON makes both parses fall back, so the default config is returned.
    /// </summary>
    internal static PreparationTicketConfig ParseParkedTicketConfig(string configJson)
    {
        // The parked-ticket layout carries the preparation ticket fields plus
        // the visible title, which can be blank to print no title at all.
        var config = ParsePreparationConfig(configJson);
        try
        {
            using var document = JsonDocument.Parse(configJson);
            var title = document.RootElement.TryGetProperty("baslik", out var element)
                && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
            return config with { Title = NullIfBlank(title) };
        }
        catch (JsonException)
        {
            return config;
        }
    }

    internal static async Task<PreparationTicketConfig> ResolveInfoTicketConfigAsync(
        IDbConnection conn, PrinterProfileRow printer, string? tenantId, string? branchId,
        string terminalId, CancellationToken ct)
    {
        // A saved HESAP_FISI design that carries blocks takes over. Otherwise the sale
        // receipt layout's switches fill the bill; the footer comes from the template's
        // print footer, then the printer's footer, then the template's footer.
        var templateJson = await ResolveTemplateJsonAsync(conn, tenantId, branchId, terminalId,
            "HESAP_FISI", ct);
        if (templateJson != null)
        {
            // Only a parsed template whose Blocks is not null takes over. A HESAP_FISI template
            // without blocks falls through to the SATIS_FISI path, even though it exists.
            var parsed = ParsePreparationConfig(templateJson);
            if (parsed is { Blocks: not null })
                return await WithBlockCompanyAsync(conn, parsed, tenantId, branchId, ct);
        }
        var settings = await ReceiptDataBuilder.ResolveTemplateSettingsAsync(conn, null, tenantId,
            branchId, terminalId, "SATIS_FISI", ct);
        var company = await ReceiptDataBuilder.LoadCompanyInfoAsync(conn, tenantId, branchId, ct);
        // The printer's own footer text sits in the middle of the footer fallback chain that
        // InfoTicketConfig builds.
        return InfoTicketConfig(settings, company, printer.FooterText);
    }

    /// <summary>
    /// Maps the sale-receipt layout switches onto a ticket config. Section positions map Header to
    /// Header, BeforeTotals to BeforeLines and AfterTotals to AfterLines, and any other position
    /// goes to Footer. Example: with no print footer and a printer footer of only spaces,
    /// NullIfBlank turns the printer footer into null and the template's FooterText is printed.
    /// </summary>
    internal static PreparationTicketConfig InfoTicketConfig(
        ReceiptTemplateSettings settings, ReceiptCompanyInfo? company, string? printerFooterText) =>
        PreparationTicketConfig.Default with
        {
            ShowTarihSaat = settings.Layout.ShowDateTime,
            ShowKasa = settings.Layout.ShowTerminal,
            ShowKasiyer = settings.Layout.ShowCashier,
            FooterText = settings.PrintFooterText ?? NullIfBlank(printerFooterText) ?? settings.FooterText,
            FooterText2 = settings.FooterText2,
            CustomSections = settings.CustomSections
                .Select(section => new PreparationCustomSection(section.Title, section.Body,
                    section.Position switch
                    {
                        ReceiptSectionPosition.Header => PrepSectionPosition.Header,
                        ReceiptSectionPosition.BeforeTotals => PrepSectionPosition.BeforeLines,
                        ReceiptSectionPosition.AfterTotals => PrepSectionPosition.AfterLines,
                        _ => PrepSectionPosition.Footer
                    }))
                .ToList(),
            BoldText = settings.Layout.BoldText,
            Company = company,
            CompanyVisibility = settings.CompanyVisibility,
            ShowLogo = settings.Layout.ShowLogo
        };

    /// <summary>
    /// Only active, undeleted templates of one document type are considered. The CASE ranks a
    /// terminal-specific template 0, branch-wide 1 and tenant-wide 2, and LIMIT 1 keeps the most
    /// specific. With a null branchId, branch_id = NULL never holds in SQL, so only terminal or
    /// tenant-wide templates can match.
    /// </summary>
    private static Task<string?> ResolveTemplateJsonAsync(
        IDbConnection conn, string? tenantId, string? branchId, string terminalId,
        string documentType, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            """
SELECT config FROM receipt_templates
WHERE tenant_id = @TenantId AND document_type = @DocumentType
  AND is_active = 1 AND deleted_at IS NULL
  AND (register_id = @TerminalId
       OR (register_id IS NULL AND branch_id = @BranchId)
       OR (register_id IS NULL AND branch_id IS NULL))
ORDER BY
  CASE
    WHEN register_id = @TerminalId THEN 0
    WHEN register_id IS NULL AND branch_id = @BranchId THEN 1
    ELSE 2
  END
LIMIT 1
""", new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, DocumentType = documentType }, cancellationToken: ct));

    /// <summary>
    /// Whitespace-only strings count as absent, so they do not block the next fallback in a ??
    /// chain.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    /// <summary>
    /// Missing or mistyped keys fall back: booleans to true, font size to Normal, texts to null.
    /// Only JsonException is caught, and it returns PreparationTicketConfig.Default.
    /// </summary>
    internal static PreparationTicketConfig ParsePreparationConfig(string configJson)
    {
        try
        {
            using var document = JsonDocument.Parse(configJson);
            var root = document.RootElement;
            var fontName = JsonString("prepFontSize");
            // "kucuk" maps to Small and "buyuk" to Large. Any other value, or no prepFontSize key,
            // gives Normal.
            var fontSize = fontName switch
            {
                "kucuk" => PrepFontSize.Small,
                "buyuk" => PrepFontSize.Large,
                _ => PrepFontSize.Normal
            };
            var sections = new List<PreparationCustomSection>();
            if (root.TryGetProperty("customSections", out var customSections)
                && customSections.ValueKind == JsonValueKind.Array)
            {
                // Each section's fields are read defensively: a non-string title or body becomes
                // empty, and an unknown position becomes Footer. A section whose title and body
                // are both blank is dropped, so {"title":" ","body":""} adds nothing.
                foreach (var section in customSections.EnumerateArray())
                {
                    var title = section.TryGetProperty("title", out var titleElement)
                        && titleElement.ValueKind == JsonValueKind.String
                        ? titleElement.GetString() ?? ""
                        : "";
                    var body = section.TryGetProperty("body", out var bodyElement)
                        && bodyElement.ValueKind == JsonValueKind.String
                        ? bodyElement.GetString() ?? ""
                        : "";
                    var position = section.TryGetProperty("position", out var positionElement)
                        && positionElement.ValueKind == JsonValueKind.String
                        ? positionElement.GetString()
                        : null;
                    var mappedPosition = position switch
                    {
                        "header" => PrepSectionPosition.Header,
                        "before-lines" => PrepSectionPosition.BeforeLines,
                        "after-lines" => PrepSectionPosition.AfterLines,
                        _ => PrepSectionPosition.Footer
                    };
                    if (!string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(body))
                        sections.Add(new PreparationCustomSection(title, body, mappedPosition));
                }
            }

            // Positional construction: the nulls and the false fill slots this parser leaves
            // unset. fontDensity sets bold text through ReceiptTemplateSettings.IsBold, and the
            // blocks come from ReceiptBlockParser reading the same root element.
            return new PreparationTicketConfig(
                fontSize,
                Bool("showFisNo", true), Bool("showTarihSaat", true),
                Bool("showKasa", true), Bool("showKasiyer", true),
                Bool("showMasa", true), Bool("showSatirNot", true),
                Bool("showModifiers", true),
                NullIfBlank(JsonString("altBilgi")),
                NullIfBlank(JsonString("altBilgi2")),
                sections,
                null,
                ReceiptTemplateSettings.IsBold(JsonString("fontDensity")),
                null,
                null,
                false,
                ReceiptBlockParser.FromConfig(root));

            // Only a JSON true or false is read. A string "true" or a number yields the fallback.
            bool Bool(string name, bool fallback) =>
                root.TryGetProperty(name, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? value.GetBoolean()
                    : fallback;
            // A value that is not a JSON string yields null, exactly like a missing key.
            string? JsonString(string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return PreparationTicketConfig.Default;
        }
    }

    /// <summary>
    /// job holds the row as loaded before the claim, so AttemptCount + 1 equals the attempt count
    /// the claim just wrote. With max_attempts 3, a retryable error on attempts 1 and 2 goes to
    /// Retrying, and on attempt 3 the job fails. A non-retryable error fails it at once.
    /// </summary>
    private async Task HandleFailureAsync(
        IDbConnection conn, PrintJobRow job, PrinterProfileRow printer,
        PrinterError error, CancellationToken ct)
    {
        var attempts = job.AttemptCount + 1;
        var willRetry = error.IsRetryable && attempts < job.MaxAttempts;

        if (willRetry)
        {
            // Retrying is not a finished status, so the next run loads it and can claim it with
            // its current attempt count.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE print_jobs SET status='Retrying', last_error=@Error WHERE id=@Id",
                new { job.Id, Error = error.TechnicalDetail }));

            // Wait is min(10, 2 × attempts) seconds: attempt 1 waits 2 s, attempt 2 waits 4 s, and
            // from attempt 5 on it stays at 10 s. Max(1, …) keeps the wait above zero for a zero
            // attempt count.
            var backoffSeconds = Math.Min(10, 2 * Math.Max(1, attempts));
            var backoff = TimeSpan.FromSeconds(backoffSeconds);
            var t = DescribeFailureTarget(job, printer, _localTerminalId);
            _logger.LogWarning(
                "Yazdırma işi yeniden denenecek. jobId={JobId} kod={Code} deneme={Attempt}/{Max} " +
                "bekleme={BackoffMs}ms yazıcı={PrinterName} bağlantı={ConnectionType} hedef={Target} " +
                "yazıcıKasası={PrinterTerminalId} buKasa={LocalTerminalId} işiÜreten={JobTerminalId} " +
                "başkaKasaYazıcısı={ForeignLocalPrinter} amaç={Purpose} tür={ReceiptType} detay={Detail}",
                job.Id, error.Code, attempts, job.MaxAttempts, (int)backoff.TotalMilliseconds,
                t.PrinterName, t.ConnectionType, t.Target, t.PrinterTerminalId, t.LocalTerminalId,
                job.TerminalId, t.ForeignLocalPrinter, job.PrintPurpose, job.ReceiptType,
                error.TechnicalDetail);
            // The status update above is written before the timer starts, so if the process stops
            // during the wait, a Retrying row is left for GetPendingJobIdsAsync to pick up.
            ScheduleRetry(job.Id, backoff);
        }
        else
        {
            // Exhausted or non-retryable: the user-facing message goes into last_error, and the
            // technical detail appears only in the log.
            await FailJobAsync(conn, job, printer, error.UserMessage, error.IsRetryable, ct,
                code: error.Code, technicalDetail: error.TechnicalDetail);
        }
    }

    /// <summary>
    /// Re-signals a job after <paramref name="backoff"/>. It is fire-and-forget and
    /// swallows every failure, which only gets logged: a job that could not be
    /// re-signalled is left to the startup scan.
    /// </summary>
    private void ScheduleRetry(string jobId, TimeSpan backoff)
    {
        // Not awaited, and the delay runs on _clock, so a substitute TimeProvider decides when the
        // id is written. No cancellation token is passed to the channel write.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(backoff, _clock);
                await _signal.Writer.WriteAsync(jobId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Yazdırma işi yeniden sinyallenemedi; açılış taramasına bırakıldı. jobId={JobId}",
                    jobId);
            }
        });
    }

    /// <summary>
    /// Failed is a finished status that ProcessJobAsync ignores from then on, until RetryJobAsync
    /// sets the row back to Pending. completed_at records when the job was given up.
    /// </summary>
    private async Task FailJobAsync(
        IDbConnection conn, PrintJobRow job, PrinterProfileRow? printer,
        string userMessage, bool isRetryable, CancellationToken ct,
        Exception? ex = null, string? code = null, string? technicalDetail = null)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_jobs SET status='Failed', last_error=@Error, completed_at=@Now WHERE id=@Id",
            new { job.Id, Error = userMessage, Now = _clock.GetUtcNow() }));

        var t = DescribeFailureTarget(job, printer, _localTerminalId);
        _logger.LogError(ex,
            "Yazdırma işi kalıcı olarak başarısız. jobId={JobId} retryable={Retryable} kod={Code} " +
            "deneme={Attempt}/{Max} yazıcı={PrinterName} bağlantı={ConnectionType} hedef={Target} " +
            "yazıcıKasası={PrinterTerminalId} buKasa={LocalTerminalId} işiÜreten={JobTerminalId} " +
            "başkaKasaYazıcısı={ForeignLocalPrinter} amaç={Purpose} tür={ReceiptType} mesaj={UserMessage} detay={Detail}",
            job.Id, isRetryable, code ?? "-", job.AttemptCount + 1, job.MaxAttempts,
            t.PrinterName, t.ConnectionType, t.Target, t.PrinterTerminalId, t.LocalTerminalId,
            job.TerminalId, t.ForeignLocalPrinter, job.PrintPurpose, job.ReceiptType,
            userMessage, technicalDetail ?? "-");
    }

    /// <summary>
    /// The printer the job aimed at and the terminal that owns that printer, so logs
    /// can name the exact cause instead of printing an opaque connection blob. When a
    /// job is owned by another terminal but runs here, the resolver has fallen back to
    /// one of THIS terminal's local printers — the classic cause of a copy coming out
    /// of whichever register happens to be running this worker.
    /// </summary>
    internal sealed record PrintFailureTarget(
        string PrinterName, string ConnectionType, string Target,
        string PrinterTerminalId, string LocalTerminalId, bool ForeignLocalPrinter);

    /// <summary>
    /// The target text depends on the connection type: the spooler name or "-", "host:port" for a
    /// network printer, or the USB ids as four uppercase hex digits (a vendor id of 10 gives
    /// VID=000A). Unknown types give "-". A missing profile returns placeholders that carry the
    /// job's printer id.
    /// </summary>
    internal static PrintFailureTarget DescribeFailureTarget(
        PrintJobRow job, PrinterProfileRow? printer, string? localTerminalId)
    {
        var local = string.IsNullOrEmpty(localTerminalId) ? "-" : localTerminalId;
        if (printer == null)
            return new("(profil yok: " + job.PrinterId + ")", "-", "-", "-", local, false);

        var target = printer.ConnectionType switch
        {
            "WINDOWS_SPOOLER" => string.IsNullOrWhiteSpace(printer.WindowsPrinterName) ? "-" : printer.WindowsPrinterName,
            "NETWORK_TCP" => $"{printer.Host}:{printer.Port}",
            "USB_DIRECT" => $"VID={printer.UsbVendorId:X4} PID={printer.UsbProductId:X4}",
            _ => "-"
        };

        // Only a device that exists on this machine can be THIS terminal's fallback:
        // network printers can follow a job to any register.
        var foreign = !string.IsNullOrEmpty(localTerminalId)
            && printer.TerminalId != localTerminalId
            && printer.ConnectionType is "WINDOWS_SPOOLER" or "USB_DIRECT";

        return new PrintFailureTarget(printer.Name, printer.ConnectionType, target,
            printer.TerminalId, local, foreign);
    }

    /// <summary>
    /// Linear backoff capped at 10s: 2s, 4s, ... 10s. Floored above zero so a
    /// zero/negative attempt count can never produce an immediate retry loop with no pause.
    /// </summary>
    internal static TimeSpan RetryBackoff(long attempts) =>
        TimeSpan.FromSeconds(Math.Min(10, 2 * Math.Max(1, attempts)));

    /// <summary>One-shot connectivity check: connect, read the status, disconnect.</summary>
    public async Task<PrinterResult<PrinterStatus>> TestConnectionAsync(
        PrinterDeviceConfig config, CancellationToken ct)
    {
        // The status is read only after a successful connect. An exception from GetStatusAsync
        // propagates, but the adapter is still disconnected and disposed.
        var adapter = _adapterFactory.Create(config);
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrinterStatus>.Fail(connectResult.Error!);

            var status = await adapter.GetStatusAsync(ct);
            return PrinterResult<PrinterStatus>.Ok(status);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    public async Task<PrinterResult<PrintResult>> TestPrintAsync(
        PrinterProfileRow printer, string? tenantName, string? branchName, string? terminalName,
        string? cashierName, CancellationToken ct)
    {
        var config = PrinterProfileMapper.ToDeviceConfig(printer);
        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var locale = CurrentLocale();
        var strings = ReceiptStrings.For(locale);
        // Spooler and USB connection labels are localised through ReceiptStrings for the current
        // locale. The network label is fixed text, and an unknown connection type prints its raw
        // code.
        var connectionType = printer.ConnectionType switch
        {
            "WINDOWS_SPOOLER" => strings.ConnectionSpooler,
            "NETWORK_TCP" => "Ethernet (TCP/IP)",
            "USB_DIRECT" => strings.ConnectionUsbDirect,
            _ => printer.ConnectionType
        };

        // The port is passed only when a host is set. Spooler and USB printers therefore show no
        // port on the test page.
        var data = ReceiptDataBuilder.BuildTestReceipt(
            tenantName, branchName, terminalName, cashierName,
            profile.PaperWidth, encoding, (int)printer.CodePageNumber,
            connectionType, printer.Host, printer.Host != null ? (int?)printer.Port : null,
            printer.WindowsPrinterName,
            ReceiptDisplayTime.ToLocal(_clock.GetUtcNow()), locale);

        // The test page never opens the drawer, so the fixed pin and pulse values here only
        // satisfy the render signature.
        var document = ReceiptRenderer.Render(data, profile, false,
            DrawerPin.Pin2, 60, 120);

        var payload = EscPosReceiptWriter.Write(document, profile, encoding,
            (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(config);
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Renders an arbitrary ESC/POS document with the device's real profile and
    /// encoding and sends it.
    /// </summary>
    public async Task<PrinterResult<PrintResult>> SendRenderedAsync(
        PrinterProfileRow printer, Func<ReceiptPrinterProfile, ReceiptDocument> render,
        CancellationToken ct)
    {
        // The caller's render callback receives the printer's real profile, so widths and cut
        // settings come from the device being printed to. No job row or printer log is written.
        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var document = render(profile);
        var payload = EscPosReceiptWriter.Write(document, profile, encoding,
            (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>Sends the code-page scan page to the printer.</summary>
    public async Task<PrinterResult<PrintResult>> CodePageScanAsync(
        PrinterProfileRow printer, CancellationToken ct)
    {
        var config = PrinterProfileMapper.ToDeviceConfig(printer);
        // The scan page is built directly as bytes. No profile, encoding or code page from this
        // printer is applied to it.
        var payload = CodePageScanReceipt.Build();

        var adapter = _adapterFactory.Create(config);
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>Prints a ticket for a paused/parked cart. No inventory impact.</summary>
    public async Task<PrinterResult<PrintResult>?> PrintParkedSaleTicketAsync(
        string tenantId, string? branchId, string terminalId, string parkId,
        string? customerName, string? cashierName,
        IReadOnlyList<PreparationTicketItem> items, CancellationToken ct,
        string? parkedCode = null, long? grandTotalMinor = null, DateTimeOffset? parkedAt = null,
        string? orderNote = null)
    {
        using var conn = _factory.Create();
        conn.Open();

        // BEKLET_FISI is checked before printer resolution. A disabled code returns a failed
        // result, while null is kept for the case where no printer resolves.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, "BEKLET_FISI", ct))
            return DocumentPrintCatalog.DisabledResult("BEKLET_FISI");

        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", null, null, ct);

        if (!resolution.Found) return null;
        var printer = resolution.Printer!;

        // A terminal id with no row leaves terminalName null, and the ticket prints without a
        // terminal name.
        var terminalName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM terminals WHERE id=@Id", new { Id = terminalId });

        // A parked ticket carries no sale number; the park code identifies it, and
        // the caller's parkedCode wins over the park id.
        var ticket = new PreparationTicketData(
            SaleId: parkId,
            ReceiptNumber: parkId,
            ParkedCode: parkedCode ?? parkId,
            PrinterProfileId: printer.Id,
            PrinterName: printer.Name,
            CreatedAt: ReceiptDisplayTime.ToLocal(parkedAt ?? _clock.GetUtcNow()),
            CashierName: cashierName,
            TerminalName: terminalName,
            OrderType: "Parked",
            TableName: null,
            CustomerName: customerName,
            SaleNote: orderNote,
            Items: items,
            IsReprint: false,
            GrandTotalMinor: grandTotalMinor,
            Locale: CurrentLocale());

        var receiptProfile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var groupItems = await IsLineGroupingEnabledAsync(conn, tenantId, branchId, terminalId,
            Pos.PrintLineGroupingDocument.Parked, ct);
        var config = await ResolveParkedTicketConfigAsync(conn, tenantId, branchId, terminalId, ct);
        var document = PreparationTicketRenderer.Render(ticket, receiptProfile, config, groupItems);

        var payload = EscPosReceiptWriter.Write(
            document, receiptProfile, encoding, (int)printer.CodePageNumber);

        // Printed directly, with no print_jobs row. There is no retry, no printer log and no
        // payload hash, and the adapter's outcome goes straight back to the caller.
        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>Prints a gift receipt — line/unit prices and VAT are omitted.</summary>
    public async Task<PrinterResult<PrintResult>?> PrintGiftReceiptAsync(
        string tenantId, string? branchId, string terminalId, string saleId,
        string? requestedPrinterId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, "HEDIYE_FISI", ct))
            return DocumentPrintCatalog.DisabledResult("HEDIYE_FISI");

        // Only Completed or PartiallyRefunded sales of this tenant qualify. Any other sale, or an
        // unknown id, throws KeyNotFoundException before a printer is resolved.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND status IN ('Completed','PartiallyRefunded')",
            new { SaleId = saleId, TenantId = tenantId }, cancellationToken: ct));
        if (exists == 0)
            throw new KeyNotFoundException("Satış bulunamadı.");

        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", requestedPrinterId, null, ct);

        if (!resolution.Found) return null;

        // gift: true asks the builder for the gift variant. It is built as a first print with no
        // reprint time, whatever was printed for this sale before.
        var data = await ReceiptDataBuilder.BuildForSaleAsync(
            conn, null, _dialect, saleId, ReceiptKind.Sale, false, null, ct, gift: true);

        return await SendDirectAsync(resolution.Printer!, data with { Locale = CurrentLocale() }, ct);
    }

    /// <summary>
    /// Collection receipt (tahsilat makbuzu) — the document handed over at the
    /// moment money changes hands. Paper only, no fiscal device.
    /// </summary>
    public async Task<PrinterResult<PrintResult>?> PrintCollectionReceiptAsync(
        string tenantId, string? branchId, string terminalId, string cariId, string hareketId,
        CancellationToken ct, string? requestedByUserId = null)
    {
        using var conn = _factory.Create();
        conn.Open();

        // A disabled TAHSILAT_MAKBUZU code returns a failed result before any lookup, so null
        // still means that no printer was found.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, "TAHSILAT_MAKBUZU", ct))
            return DocumentPrintCatalog.DisabledResult("TAHSILAT_MAKBUZU");

        // Only movements with kaynak 'tahsilat' under the given account and tenant match. The date
        // comes back as text through TimestampAsText and is converted with
        // ReceiptDisplayTime.ToLocal below.
        var row = await conn.QuerySingleOrDefaultAsync<CollectionRow>(new CommandDefinition($"""
SELECT h.id AS "Id", h.tutar_kurus AS "TutarKurus", h.odeme_turu AS "OdemeTuru", h.aciklama AS "Aciklama",
       {_dialect.TimestampAsText("h.tarih")} AS "Tarih", c.unvan AS "Unvan",
       u.full_name AS "CashierName", te.name AS "TerminalName", b.name AS "BranchName"
FROM cari_hareket h
JOIN cari_hesap c ON c.id = h.cari_id
LEFT JOIN users u ON u.id = h.user_id
LEFT JOIN terminals te ON te.id = h.terminal_id
LEFT JOIN branches b ON b.id = h.branch_id
WHERE h.id = @Id AND h.cari_id = @CariId AND h.tenant_id = @TenantId AND h.kaynak = 'tahsilat'
""", new { Id = hareketId, CariId = cariId, TenantId = tenantId }, cancellationToken: ct));
        if (row == null) throw new KeyNotFoundException("Tahsilat bulunamadı.");

        // A reversed collection must not be receipted as valid.
        var reversed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM cari_hareket WHERE ters_kayit_hedef_id=@Id AND tenant_id=@TenantId",
            new { Id = hareketId, TenantId = tenantId }, cancellationToken: ct));
        // A movement that another row reverses through ters_kayit_hedef_id yields a non-retryable
        // failed result with code COLLECTION_CANCELLED. This is checked before a printer is
        // resolved.
        if (reversed > 0)
            return PrinterResult<PrintResult>.Fail(new PrinterError(
                PrinterErrorKind.InvalidConfiguration, "COLLECTION_CANCELLED",
                "İptal edilmiş tahsilatın makbuzu basılamaz.", $"collection reversed: {hareketId}", false));

        // Same printer resolution as the sale receipt.
        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", null, null, ct);
        if (!resolution.Found) return null;

        // Any earlier audit row for this movement marks the print as a reprint. The marker is
        // written only after a successful print, so a failed first attempt does not turn the next
        // one into a reprint.
        var wasPrinted = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM audit_logs WHERE tenant_id=@TenantId AND action='cari.tahsilat_makbuzu.print' AND entity_id=@Id",
            new { TenantId = tenantId, Id = hareketId }, cancellationToken: ct)) > 0;
        var template = await ReceiptDataBuilder.ResolveTemplateSettingsAsync(
            conn, null, tenantId, branchId, terminalId, "TAHSILAT_MAKBUZU", ct);
        // Missing company info is replaced by an empty record, so the renderer always receives a
        // company.
        var company = await ReceiptDataBuilder.LoadCompanyInfoAsync(conn, tenantId, branchId, ct)
            ?? new ReceiptCompanyInfo(string.Empty, null, null, null, null, null, null, null);
        // The balance query runs only when both template switches are on; otherwise no balance
        // line is printed.
        MoneyMinor? balance = template.ShowCari && template.ShowCariBakiye
            ? new MoneyMinor(await CariLedger.GetBakiyeKurusAsync(conn, null, cariId, ct))
            : null;

        var tutar = new MoneyMinor(row.TutarKurus);
        // Only "KART" counts as card. Any other payment type, null included, prints as cash.
        var method = row.OdemeTuru == "KART" ? "CARD" : "CASH";
        // A collection receipt has no lines: subtotal and grand total are both the collected
        // amount, discount and VAT are zero, and there is a single payment. QrContent is filled
        // from the template only when wasPrinted is true.
        var data = new ReceiptData(
            Kind: ReceiptKind.CollectionReceipt,
            Company: company,
            BranchName: row.BranchName,
            TerminalName: row.TerminalName,
            CashierName: row.CashierName,
            DocumentNo: row.Id,
            SaleId: null,
            IssuedAtLocal: ReceiptDisplayTime.ToLocal(row.Tarih),
            CustomerName: template.ShowCari ? row.Unvan : null,
            CustomerPhone: null,
            CustomerBalance: balance,
            Lines: Array.Empty<ReceiptLine>(),
            SubtotalNet: tutar,
            TotalDiscount: MoneyMinor.Zero,
            VatBreakdown: Array.Empty<ReceiptVatBucket>(),
            TotalVat: MoneyMinor.Zero,
            GrandTotal: tutar,
            Payments: new[] { new ReceiptPayment(method, tutar, MoneyMinor.Zero) },
            FiscalReceiptNo: null,
            HeaderText: null,
            FooterText: null,
            QrContent: wasPrinted ? template.EffectiveQrContent : null,
            IsReprint: wasPrinted,
            ReprintedAtLocal: wasPrinted ? ReceiptDisplayTime.ToLocal(_clock.GetUtcNow()) : null,
            CompanyVisibility: template.CompanyVisibility,
            Note: row.Aciklama,
            Title: template.Title,
            FooterText2: template.FooterText2,
            CustomSections: template.CustomSections,
            Layout: template.Layout,
            Locale: CurrentLocale(),
            Blocks: template.Blocks);
        var result = await SendDirectAsync(resolution.Printer!, data, ct);

        // The audit marker records that this collection's receipt was printed once,
        // so a later print carries the reprint stamp.
        if (result.IsSuccess)
        {
            try
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, created_at)\r\n" +
                    "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'cari.tahsilat_makbuzu.print', 'CariHareket', @HareketId, @Now)",
                    new { Id = Ulid.NewUlid(), TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, UserId = requestedByUserId, HareketId = hareketId, Now = _clock.GetUtcNow() },
                    cancellationToken: ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed audit insert is logged and swallowed, so the caller still gets the
                // print result. The next print of this collection is then not stamped as a
                // reprint. Cancellation still propagates.
                _logger.LogWarning(ex, "Tahsilat makbuzu basıldı ama denetim kaydı yazılamadı. hareketId={HareketId}", hareketId);
            }
        }
        return result;
    }

    /// <summary>
    /// Shared by the gift and collection receipts. Printer header and footer texts are applied, and
    /// the drawer flag is always false, so these prints never open the drawer.
    /// </summary>
    private async Task<PrinterResult<PrintResult>> SendDirectAsync(
        PrinterProfileRow printer, ReceiptData data, CancellationToken ct)
    {
        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var document = ReceiptRenderer.Render(ApplyPrinterTexts(data, printer), profile, false,
            PrinterProfileMapper.ParseDrawerPin(printer.DrawerPin), (int)printer.DrawerPulseOnMs, (int)printer.DrawerPulseOffMs);
        var payload = EscPosReceiptWriter.Write(document, profile, encoding,
            (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess) return PrinterResult<PrintResult>.Fail(connectResult.Error!);
            var result = await adapter.SendAsync(payload, ct);
            return result.Sent ? PrinterResult<PrintResult>.Ok(result) : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Printer-level header/footer texts, applied at print time where the receipt
    /// template left them empty; the footer finally falls back to the default of the
    /// receipt's document type.
    /// </summary>
    internal static ReceiptData ApplyPrinterTexts(ReceiptData data, PrinterProfileRow printer) =>
        data with
        {
            HeaderText = data.HeaderText ?? NullIfBlank(printer.HeaderText),
            FooterText = data.FooterText
                ?? NullIfBlank(printer.FooterText)
                ?? ReceiptTemplateSettings.Default(
                    ReceiptTemplateSettings.DocumentTypeFor(data.Kind)).FooterText
        };

    public async Task<PrinterResult<PrintResult>?> PrintSaleInfoTicketAsync(
        string tenantId, string? branchId, string terminalId,
        string? customerName, string? cashierName,
        IReadOnlyList<PreparationTicketItem> items, long grandTotalMinor, CancellationToken ct,
        ReceiptProCari? proCari = null, string? orderNote = null)
    {
        using var conn = _factory.Create();
        conn.Open();

        // A disabled BILGI_FISI code returns a failed result, while null is kept for the case
        // where no printer resolves.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, "BILGI_FISI", ct))
            return DocumentPrintCatalog.DisabledResult("BILGI_FISI");

        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", null, null, ct);

        if (!resolution.Found) return null;
        var printer = resolution.Printer!;

        var terminalName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM terminals WHERE id=@Id", new { Id = terminalId });

        var now = _clock.GetUtcNow();
        // The sale id, receipt number and park code all take the UTC time formatted as
        // yyyyMMddHHmmss, so two calls within the same second print the same number. Example:
        // 14:05:09 ends the number in 140509.
        var tempId = now.ToString("yyyyMMddHHmmss");
        // CreatedAt reads the clock a second time. The discount adjustment comes from
        // InfoTicketDiscount, using the same items and total.
        var ticket = new PreparationTicketData(
            SaleId: tempId,
            ReceiptNumber: tempId,
            ParkedCode: tempId,
            PrinterProfileId: printer.Id,
            PrinterName: printer.Name,
            CreatedAt: ReceiptDisplayTime.ToLocal(_clock.GetUtcNow()),
            CashierName: cashierName,
            TerminalName: terminalName,
            OrderType: "Info",
            TableName: null,
            CustomerName: customerName,
            SaleNote: orderNote,
            Items: items,
            IsReprint: false,
            GrandTotalMinor: grandTotalMinor,
            Locale: CurrentLocale(),
            ProCari: proCari,
            Adjustments: InfoTicketDiscount(items, grandTotalMinor, proCari));

        var receiptProfile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var groupItems = await IsLineGroupingEnabledAsync(conn, tenantId, branchId, terminalId,
            Pos.PrintLineGroupingDocument.Info, ct);
        // The layout comes from a HESAP_FISI design with blocks or from the sale receipt's
        // settings, exactly as for the account bill.
        var config = await ResolveInfoTicketConfigAsync(conn, printer, tenantId, branchId, terminalId, ct);
        var document = PreparationTicketRenderer.Render(ticket, receiptProfile, config, groupItems);

        var payload = EscPosReceiptWriter.Write(
            document, receiptProfile, encoding, (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Discount line of the info ticket. The rows carry pre-discount prices, so the
    /// discount is their sum (less the account discount) minus what is owed. A
    /// non-positive spread prints no discount line.
    /// </summary>
    internal static IReadOnlyList<TicketAdjustment>? InfoTicketDiscount(
        IReadOnlyList<PreparationTicketItem> items, long grandTotalMinor, ReceiptProCari? proCari)
    {
        // If any line has no total, no discount line is attempted at all.
        if (items.Any(i => i.LineTotalMinor == null)) return null; // not pre-priced
        var preDiscount = items.Sum(i => i.LineTotalMinor!.Value) - (proCari?.DiscountAmount.Minor ?? 0);
        // Example: lines of 1500 and 2500 minor units with an account discount of 500 give a
        // preDiscount of 3500. With a grand total of 3000, a Discount adjustment of 500 is
        // printed. A spread of zero or less gives null.
        var indirim = preDiscount - grandTotalMinor;
        return indirim > 0 ? new[] { new TicketAdjustment("Discount", indirim) } : null;
    }

    /// <summary>
    /// Prints the account bill for a table or customer, with fiscal shares,
    /// adjustments, other payments and the remaining amount.
    /// </summary>
    public async Task<PrinterResult<PrintResult>?> PrintCheckAccountTicketAsync(
        string tenantId, string? branchId, string terminalId, string? requestedPrinterId,
        string? tableName, string? customerName, string? cashierName,
        IReadOnlyList<PreparationTicketItem> items, long grandTotalMinor, CancellationToken ct,
        ReceiptProCari? proCari = null, string? orderNote = null,
        IReadOnlyList<TicketFiscalShare>? fiscalShares = null, long? remainingMinor = null,
        IReadOnlyList<TicketAdjustment>? adjustments = null, long? otherPaidMinor = null)
    {
        using var conn = _factory.Create();
        conn.Open();

        // A disabled HESAP_FISI code returns a failed result before printer resolution.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, "HESAP_FISI", ct))
            return DocumentPrintCatalog.DisabledResult("HESAP_FISI");

        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", requestedPrinterId, null, ct);

        if (!resolution.Found) return null;
        var printer = resolution.Printer!;

        var terminalName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM terminals WHERE id=@Id", new { Id = terminalId });

        var now = _clock.GetUtcNow();
        var tempId = now.ToString("yyyyMMddHHmmss");
        // OtherPaidMinor is kept only when positive, so a zero or negative value prints no
        // other-payment line. The same test also decides whether RemainingMinor is kept.
        var ticket = new PreparationTicketData(
            SaleId: tempId,
            ReceiptNumber: tempId,
            ParkedCode: tempId,
            PrinterProfileId: printer.Id,
            PrinterName: printer.Name,
            CreatedAt: ReceiptDisplayTime.ToLocal(_clock.GetUtcNow()),
            CashierName: cashierName,
            TerminalName: terminalName,
            OrderType: "Account",
            TableName: tableName,
            CustomerName: customerName,
            SaleNote: orderNote,
            Items: items,
            IsReprint: false,
            GrandTotalMinor: grandTotalMinor,
            Locale: CurrentLocale(),
            ProCari: proCari,
            FiscalShares: fiscalShares,
            // Without a fiscal share or another payment nothing has been paid, so the
            // remaining amount is dropped rather than printed as a bare column.
            RemainingMinor: fiscalShares is { Count: > 0 } || (otherPaidMinor ?? 0) > 0 ? remainingMinor : null,
            Adjustments: adjustments,
            OtherPaidMinor: (otherPaidMinor ?? 0) > 0 ? otherPaidMinor : null);

        var receiptProfile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        // Uses the Account grouping setting, which is separate from the Info ticket's setting,
        // even though both share ResolveInfoTicketConfigAsync.
        var groupItems = await IsLineGroupingEnabledAsync(conn, tenantId, branchId, terminalId,
            Pos.PrintLineGroupingDocument.Account, ct);
        var config = await ResolveInfoTicketConfigAsync(conn, printer, tenantId, branchId, terminalId, ct);
        var document = PreparationTicketRenderer.Render(ticket, receiptProfile, config, groupItems);

        var payload = EscPosReceiptWriter.Write(
            document, receiptProfile, encoding, (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Prints a pre-composed report (<see cref="ReportTicketSection"/>s) as one
    /// receipt job on the resolved printer.
    /// </summary>
    public async Task<PrinterResult<PrintResult>?> PrintReportTicketAsync(
        string tenantId, string? branchId, string terminalId, string? requestedPrinterId,
        string title, string? cashierName, IReadOnlyList<ReportTicketMeta> meta,
        IReadOnlyList<ReportTicketSection> sections, ReportTicketLabels labels, CancellationToken ct,
        string documentCode = "RAPOR_CIKTISI")
    {
        using var conn = _factory.Create();
        conn.Open();

        // The document code is a parameter that defaults to RAPOR_CIKTISI, so each caller can gate
        // its report under its own code.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, tenantId, branchId, documentCode, ct))
            return DocumentPrintCatalog.DisabledResult(documentCode);

        var resolution = await _resolver.ResolveAsync(
            conn, tenantId, branchId, terminalId, "SALE", requestedPrinterId, null, ct);

        if (!resolution.Found) return null;
        var printer = resolution.Printer!;

        // Three separate scalar lookups. A missing row, or a null branchId (which never equals an
        // id in SQL), leaves that name null in the header.
        var businessName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM tenants WHERE id=@Id", new { Id = tenantId });
        var branchName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM branches WHERE id=@Id", new { Id = branchId });
        var terminalName = await conn.ExecuteScalarAsync<string>(
            "SELECT name FROM terminals WHERE id=@Id", new { Id = terminalId });

        var data = new ReportTicketData(
            title,
            new ReportTicketHeader(businessName, branchName, terminalName, cashierName),
            ReceiptDisplayTime.ToLocal(_clock.GetUtcNow()),
            meta, sections, labels);

        var receiptProfile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        // Only ReceiptTooLargeException is turned into a result. Its message serves as both the
        // user message and the technical detail, and it is marked not retryable.
        byte[] payload;
        try
        {
            var document = ReportTicketRenderer.Render(data, receiptProfile);
            payload = EscPosReceiptWriter.Write(document, receiptProfile, encoding,
                (int)printer.CodePageNumber);
        }
        catch (ReceiptTooLargeException ex)
        {
            // An oversized report is refused before any device is opened.
            return PrinterResult<PrintResult>.Fail(new PrinterError(
                PrinterErrorKind.PayloadTooLarge,
                "RECEIPT_TOO_LARGE",
                ex.Message, ex.Message, false));
        }

        var adapter = _adapterFactory.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            if (!connectResult.IsSuccess)
                return PrinterResult<PrintResult>.Fail(connectResult.Error!);

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrintResult>.Ok(result)
                : PrinterResult<PrintResult>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>Opens the cash drawer without printing anything else.</summary>
    public async Task<PrinterResult<PrinterUnit>> OpenDrawerAsync(
        PrinterProfileRow printer, CancellationToken ct)
    {
        // DrawerEnabled and DrawerOpenOn are not consulted: the pulse is sent whenever this method
        // is called.
        var config = PrinterProfileMapper.ToDeviceConfig(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);

        // A standalone drawer kick, not part of any receipt flow: no template, no
        // customer, no totals — just the opening pulse.
        var document = ReceiptRenderer.RenderDrawerPulseOnly(
            PrinterProfileMapper.ParseDrawerPin(printer.DrawerPin),
            (int)printer.DrawerPulseOnMs, (int)printer.DrawerPulseOffMs);

        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var payload = EscPosReceiptWriter.Write(document, profile, encoding,
            (int)printer.CodePageNumber);

        var adapter = _adapterFactory.Create(config);
        try
        {
            var connectResult = await adapter.ConnectAsync(ct);
            // The connect result already has the PrinterResult<PrinterUnit> type, so it is
            // returned as is.
            if (!connectResult.IsSuccess) return connectResult;

            var result = await adapter.SendAsync(payload, ct);
            return result.Sent
                ? PrinterResult<PrinterUnit>.Ok(PrinterUnit.Value)
                : PrinterResult<PrinterUnit>.Fail(result.Error!);
        }
        finally
        {
            await adapter.DisconnectAsync(ct);
            (adapter as IDisposable)?.Dispose();
        }
    }

    /// <summary>Returns the latest receipt print job for a sale.</summary>
    public async Task<PrintJobSummary?> GetLatestJobForSaleAsync(
        string tenantId, string? branchId, string terminalId, string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // DESC with LIMIT 1 returns the newest receipt job, so a later reprint hides the first
        // print. Preparation jobs are excluded by print_purpose.
        var row = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + """
WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND sale_id=@SaleId AND print_purpose='RECEIPT'
ORDER BY created_at DESC LIMIT 1
""",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, SaleId = saleId },
            cancellationToken: ct));
        return row == null ? null : ToSummary(row);
    }

    /// <summary>Latest print job for an inventory document; same
    /// machine/tenant filter as <see cref="GetLatestJobForSaleAsync"/>.</summary>
    public async Task<PrintJobSummary?> GetLatestJobForDocumentAsync(
        string tenantId, string? branchId, string terminalId, string documentId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Same filters and ordering as the sale lookup, keyed by document_id. A reprint of the
        // document is returned ahead of its first print.
        var row = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + """
WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND document_id=@DocumentId AND print_purpose='RECEIPT'
ORDER BY created_at DESC LIMIT 1
""",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, DocumentId = documentId },
            cancellationToken: ct));
        return row == null ? null : ToSummary(row);
    }

    /// <summary>
    /// Startup recovery: job ids that were still Pending/Retrying when the process last
    /// stopped. Their in-memory signals died with the process; without this scan they sit
    /// on the order screen forever even though the worker can print them.
    ///
    /// Scoped to the terminal that owns each job's printer: replaying a job written at
    /// another register would print that register's ticket on this terminal's printer.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingJobIdsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Without a local terminal id, every Pending or Retrying job in the table is returned,
        // whichever printer it targets.
        if (string.IsNullOrEmpty(_localTerminalId))
        {
            _logger.LogWarning(
                "Terminal:Id yapılandırılmamış; yazdırma kuyruğu taraması terminal-sahibi süzgeci OLMADAN çalışıyor.");
            return (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM print_jobs WHERE status IN ('Pending','Retrying') ORDER BY created_at",
                cancellationToken: ct))).ToList();
        }

        // In client mode the jobs of the paired client terminals are recovered here as well.
        var terminalIds = new List<string> { _localTerminalId };
        // In client mode the active client terminals' ids join the local one. When the listener is
        // off or the device service is absent, only the local terminal is used.
        if (_clientListener?.Enabled == true && _clientDevices is not null)
            terminalIds.AddRange(await _clientDevices.ListActiveTerminalIdsAsync(ct));
        // Ownership is judged by the printer profile's terminal, not the job's terminal_id. The
        // inner join drops jobs whose profile row no longer exists. Dapper expands the array into
        // an IN list, and Distinct removes the local id if it also appears among the clients.
        return (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT j.id FROM print_jobs j
JOIN printer_profiles p ON p.id = j.printer_id
WHERE j.status IN ('Pending','Retrying') AND p.terminal_id IN @TerminalIds
ORDER BY j.created_at
""", new { TerminalIds = terminalIds.Distinct(StringComparer.Ordinal).ToArray() }, cancellationToken: ct)))
            .ToList();
    }

    /// <summary>
    /// QuerySingleAsync throws when the id has no row, so callers pass ids they have just found or
    /// written.
    /// </summary>
    private async Task<PrintJobSummary> GetSummaryAsync(IDbConnection conn, string jobId, CancellationToken ct)
    {
        var row = await conn.QuerySingleAsync<PrintJobRow>(new CommandDefinition(
            BuildSelectPrintJobSql(_dialect) + "WHERE id=@Id", new { Id = jobId }, cancellationToken: ct));
        return ToSummary(row);
    }

    /// <summary>
    /// Preparation jobs report "PREPARATION" in the type slot, although their stored receipt_type
    /// is SALE. The id slot takes the sale id, else the document id, and the ninth value is always
    /// null.
    /// </summary>
    public static PrintJobSummary ToSummary(PrintJobRow row) =>
        new(row.Id, row.PrinterId, row.SaleId ?? row.DocumentId,
            row.PrintPurpose == "PREPARATION" ? "PREPARATION" : row.ReceiptType,
            row.Status, row.AttemptCount, row.MaxAttempts, row.LastError, null, row.CreatedAt);

    /// <summary>
    /// ALWAYS opens for any receipt kind. CASH_ONLY opens only for sale receipts with at least one
    /// CASH payment, so a card-plus-cash sale opens it and a card-only sale does not. Any other
    /// value, or null, never opens it.
    /// </summary>
    private static bool ShouldOpenDrawer(string? drawerOpenOn, ReceiptData data) => drawerOpenOn switch
    {
        "ALWAYS" => true,
        "CASH_ONLY" => data.Kind == ReceiptKind.Sale && data.Payments.Any(p => p.Method == "CASH"),
        _ => false
    };

    /// <summary>
    /// For a first print the input looks like "P1|S1|R1|1250|False|": the interpolation formats a
    /// null ReprintedAtLocal as an empty string. A reprint adds True and its timestamp, so two
    /// reprints made at different moments hash differently. Locale is not part of the input.
    /// </summary>
    private static string ComputePayloadHash(PrinterProfileRow printer, ReceiptData data)
    {
        // Reprints must never collide with the first-print idempotency key.
        var input = $"{printer.Id}|{data.SaleId}|{data.DocumentNo}|{data.GrandTotal.Minor}|{data.IsReprint}|{data.ReprintedAtLocal:O}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Host, port and spooler name come from the device config built for this delivery, so the log
    /// records where the bytes were actually sent. retry_count is always written as 0.
    /// </summary>
    private async Task LogAsync(
        IDbConnection conn, PrinterProfileRow printer, string jobId, string level,
        string eventName, PrinterDeviceConfig config, int bytesSent, int durationMs,
        PrinterError? error, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO printer_logs
 (id, printer_id, print_job_id, occurred_at, level, event, connection_type, host, port,
  windows_printer_name, bytes_sent, duration_ms, error_code, error_detail, retry_count)
VALUES
 (@Id, @PrinterId, @JobId, @Now, @Level, @Event, @ConnType, @Host, @Port,
  @WindowsPrinterName, @BytesSent, @DurationMs, @ErrorCode, @ErrorDetail, 0)
""",
            new
            {
                Id = Ulid.NewUlid(), PrinterId = printer.Id, JobId = jobId,
                Now = _clock.GetUtcNow(), Level = level, Event = eventName,
                ConnType = printer.ConnectionType, Host = config.Host,
                Port = config.Port,
                config.WindowsPrinterName, BytesSent = bytesSent, DurationMs = durationMs,
                ErrorCode = error?.Code, ErrorDetail = error?.TechnicalDetail
            }, cancellationToken: ct));
    }

    /// <summary>
    /// When no accessor was injected, a null context is passed to PrintLocale.FromRequest.
    /// </summary>
    private string? CurrentLocale() => PrintLocale.FromRequest(_http?.HttpContext);

    /// <summary>
    /// print_jobs column aliases to the PascalCase of <see cref="PrintJobRow"/>, with a
    /// trailing space so a WHERE clause can follow directly.
    /// </summary>
    internal static string BuildSelectPrintJobSql(SqlDialect dialect) => $"""
SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", terminal_id AS "TerminalId",
       printer_id AS "PrinterId", sale_id AS "SaleId", document_id AS "DocumentId", receipt_type AS "ReceiptType",
       print_purpose AS "PrintPurpose", payload_json AS "PayloadJson", status AS "Status",
       attempt_count AS "AttemptCount", max_attempts AS "MaxAttempts", payload_hash AS "PayloadHash",
       {dialect.BoolAsInt("is_reprint")} AS "IsReprintValue",
       requested_by_user_id AS "RequestedByUserId", last_error AS "LastError",
       {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("first_attempt_at")} AS "FirstAttemptAt",
       {dialect.TimestampAsText("last_attempt_at")} AS "LastAttemptAt", {dialect.TimestampAsText("completed_at")} AS "CompletedAt",
       ui_locale AS "UiLocale"
FROM print_jobs
""" + " ";

    /// <summary>
    /// printer_profiles column aliases to the PascalCase of <see cref="PrinterProfileRow"/>,
    /// with a trailing space so a WHERE clause can follow directly.
    /// </summary>
    internal static string BuildSelectPrinterSql(SqlDialect dialect) => $"""
SELECT p.id AS "Id", p.tenant_id AS "TenantId", p.branch_id AS "BranchId",
       p.terminal_id AS "TerminalId", p.name AS "Name", p.role AS "Role",
       p.connection_type AS "ConnectionType",
       {dialect.BoolAsInt("p.is_default")} AS "IsDefaultValue",
       {dialect.BoolAsInt("p.is_active")} AS "IsActiveValue",
       p.windows_printer_name AS "WindowsPrinterName",
       p.usb_vendor_id AS "UsbVendorId", p.usb_product_id AS "UsbProductId",
       p.usb_interface AS "UsbInterface", p.usb_endpoint AS "UsbEndpoint",
       p.host AS "Host", p.port AS "Port",
       p.connect_timeout_ms AS "ConnectTimeoutMs", p.print_timeout_ms AS "PrintTimeoutMs",
       p.paper_width_mm AS "PaperWidthMm", p.characters_per_line AS "CharactersPerLine",
       p.encoding AS "Encoding", p.code_page_number AS "CodePageNumber",
       {dialect.BoolAsInt("p.cut_enabled")} AS "CutEnabledValue",
       p.cut_type AS "CutType", p.feed_lines_before_cut AS "FeedLinesBeforeCut",
       {dialect.BoolAsInt("p.drawer_enabled")} AS "DrawerEnabledValue",
       p.drawer_open_on AS "DrawerOpenOn", p.drawer_pin AS "DrawerPin",
       p.drawer_pulse_on_ms AS "DrawerPulseOnMs", p.drawer_pulse_off_ms AS "DrawerPulseOffMs",
       {dialect.BoolAsInt("p.auto_print")} AS "AutoPrintValue",
       p.copies AS "Copies", p.header_text AS "HeaderText", p.footer_text AS "FooterText",
       p.logo_base64 AS "LogoBase64", p.logo_width_px AS "LogoWidthPx",
       p.raster_font_scale AS "RasterFontScale",
       p.raster_font_pt AS "RasterFontPt",
       {dialect.BoolAsInt("p.is_global_default")} AS "IsGlobalDefaultValue",
       {dialect.BoolAsInt("p.is_shared")} AS "IsSharedValue",
       {dialect.TimestampAsText("p.created_at")} AS "CreatedAt", {dialect.TimestampAsText("p.updated_at")} AS "UpdatedAt", p.row_version AS "RowVersion"
FROM printer_profiles p
""" + " ";

    /// <summary>
    /// Dapper fills this from the quoted aliases of the collection query. Tarih is a string because
    /// the query formats the timestamp through TimestampAsText, and ReceiptDisplayTime.ToLocal
    /// converts it for printing.
    /// </summary>
    private sealed class CollectionRow
    {
        public long TutarKurus { get; set; }
        public string? OdemeTuru { get; set; }
        public string? Aciklama { get; set; }
        public string? CashierName { get; set; }
        public string? TerminalName { get; set; }
        public string? BranchName { get; set; }
        public string Id { get; set; } = string.Empty;
        public string Tarih { get; set; } = string.Empty;
        public string Unvan { get; set; } = string.Empty;
    }
}
