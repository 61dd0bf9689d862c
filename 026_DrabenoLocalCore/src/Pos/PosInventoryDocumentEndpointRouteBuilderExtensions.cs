/*
 * Records purchases and sale returns made at the POS. Each one becomes an inventory document whose
 * lines each add stock to the session's warehouse. The authenticated POST handler checks the
 * request shape and permissions, then passes it to a core that has no HTTP context. For a sale
 * return, the core may first run the return on a fiscal device or refund a card terminal on its
 * own connections. It then opens one serializable transaction that writes stock movements,
 * snapshots, sale status, ledger and treasury entries, quick refunds, an outbox event and an audit
 * row. The Idempotency-Key header becomes the document id, and every derived row id is built from
 * its prefix, so a replay is answered from the stored movements. A receipt print job is queued
 * only after commit.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Treasury;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// Holds the route mapping, the validation layers and the private row shapes used to read products,
/// sale lines and cari accounts.
/// </summary>
public static class PosInventoryDocumentEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper bound on line count. The request check rejects an empty list or more than this many
    /// lines as a whole.
    /// </summary>
    private const int MaxLines = 200;
    /// <summary>
    /// Quantities are integers in thousandths of a unit, as the division by 1000 in cost and fiscal
    /// line maths shows, so this caps one line at one billion whole units.
    /// </summary>
    private const long MaxQuantityScaled = 1_000_000_000_000;
    /// <summary>
    /// Written as the stock disposition of every quick-refund line in the sync payload.
    /// </summary>
    internal const string QuickRefundStockDisposition = "STOCK_MOVEMENT";
    /// <summary>
    /// Written as the source of every quick-refund sync payload built by QuickRefundPayload.
    /// </summary>
    internal const string QuickRefundSource = "QUICK_RETURN";

    /// <summary>
    /// Registers the single POST route. RequireAuthorization keeps unauthenticated callers from
    /// reaching CreateAsync, so http.User carries the claims the permission checks read.
    /// </summary>
    public static IEndpointRouteBuilder MapPosInventoryDocumentEndpoints(this IEndpointRouteBuilder app)
    {
        // Only creation is exposed here. The Location header built in the core points at a
        // per-document path under the same prefix.
        app.MapPost("/pos/inventory-documents", CreateAsync).RequireAuthorization();
        return app;
    }

    private static async Task<IResult> CreateAsync(
        CreatePosInventoryDocumentRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        PrintQueueService printQueue,
        CardRefundGateway cardRefunds,
        FiscalCoordinator fiscal,
        ILogger<PrintQueueService> log,
        CancellationToken ct)
    {
        // Normalises the type by trimming and upper-casing it. A missing type stays null and falls
        // into the default arm below, giving a 400 instead of an exception.
        var documentType = request.DocumentType?.Trim().ToUpperInvariant();
        // Each accepted document type maps to the permission it needs. Any other value maps to
        // null, which doubles as the invalid-type signal.
        var requiredPermission = documentType switch
        {
            "PURCHASE" => "stock.adjust",
            "SALE_RETURN" => "sale.refund",
            _ => null,
        };
        if (requiredPermission is null) return Invalid("Belge türü geçersiz.", "INVALID_DOCUMENT_TYPE");
        // Permission is checked only after the type is known valid, so an unknown type answers 400
        // rather than 403.
        if (!Permissions.Has(http.User, requiredPermission)) return Results.Forbid();

        // Fields that belong to the other document type stay null. The core and the ledgers branch
        // on these nulls to decide which side effects apply.
        string? paymentMethod = null;
        string? supplierId = null;
        string? refundMethod = null;
        string? customerId = null;
        long? refundAmountMinor = null;
        if (documentType == "PURCHASE")
        {
            // For a purchase the payment method is mandatory. NONE means a stock-only receipt with
            // no money movement, and a null method fails the pattern below.
            paymentMethod = request.PaymentMethod?.Trim().ToUpperInvariant();
            if (paymentMethod is not ("NONE" or "CASH" or "CARD" or "CREDIT"))
                return Invalid("Ödeme yöntemi yalnız stok, nakit, kredi kartı veya tedarikçi (veresiye) olmalıdır.", "INVALID_PAYMENT_METHOD");
            // NONE moves no money, so it needs no method permission. Every other method must map
            // to a permission the user holds, and an unmapped method is forbidden too.
            if (paymentMethod != "NONE")
            {
                var methodPermission = Permissions.ForPaymentMethod(paymentMethod);
                if (methodPermission is null || !Permissions.Has(http.User, methodPermission)) return Results.Forbid();
            }
            // A blank supplier id counts as no supplier. A supplier is optional for stock-only,
            // cash and card purchases.
            supplierId = string.IsNullOrWhiteSpace(request.SupplierId) ? null : request.SupplierId.Trim();
            // A CREDIT purchase posts the debt to the supplier's cari account, so without a
            // supplier there is nowhere to record it.
            if (paymentMethod == "CREDIT" && supplierId is null)
                return Invalid("Tedarikçiye açık alışta tedarikçi seçimi zorunludur.", "SUPPLIER_REQUIRED");
            if (supplierId is not null && !Ulid.IsValid(supplierId))
                return Invalid("Geçersiz tedarikçi kimliği.", "INVALID_SUPPLIER_ID");
            // Refund fields on a purchase are rejected outright rather than ignored, so a client
            // mixing up the two document shapes gets told.
            if (!string.IsNullOrWhiteSpace(request.RefundMethod) || !string.IsNullOrWhiteSpace(request.CustomerId) || request.RefundAmountMinor is not null)
                return Invalid("RefundMethod/CustomerId/RefundAmountMinor yalnızca satış iadesinde kullanılır.", "REFUND_METHOD_NOT_APPLICABLE");
        }
        else if (documentType == "SALE_RETURN")
        {
            // The refund method is optional. A null method means a stock-only return with no money
            // handed back.
            refundMethod = string.IsNullOrWhiteSpace(request.RefundMethod) ? null : request.RefundMethod.Trim().ToUpperInvariant();
            if (refundMethod is not (null or "CASH" or "CARD" or "CREDIT"))
                return Invalid("İade ödeme yöntemi nakit, kredi kartı veya cari (veresiye) olmalıdır.", "INVALID_REFUND_METHOD");
            if (refundMethod is not null)
            {
                var methodPermission = Permissions.ForPaymentMethod(refundMethod);
                if (methodPermission is null || !Permissions.Has(http.User, methodPermission)) return Results.Forbid();
            }
            // A refund method disabled for the tenant is rejected before any device or database
            // write. The tenant id comes from the same claims-based scope used later in the core.
            if (refundMethod is not null &&
                await PaymentMethodAvailability.FindInactiveAsync(factory, dialect,
                    AuthenticatedScope.From(http.User).TenantId, [refundMethod], ct) is { } inactiveMethod)
            {
                return PaymentMethodAvailability.InactiveResult(inactiveMethod);
            }
            // A customer is tied strictly to CREDIT refunds. CREDIT needs one to reduce that
            // customer's debt, and any other method must not name one.
            customerId = string.IsNullOrWhiteSpace(request.CustomerId) ? null : request.CustomerId.Trim();
            if (refundMethod == "CREDIT" && customerId is null)
                return Invalid("Cariye (veresiye) iadede müşteri seçimi zorunludur.", "CUSTOMER_REQUIRED");
            if (customerId is not null && refundMethod != "CREDIT")
                return Invalid("Müşteri yalnızca cariye (veresiye) iadede belirtilebilir.", "CUSTOMER_NOT_APPLICABLE");
            if (customerId is not null && !Ulid.IsValid(customerId))
                return Invalid("Geçersiz müşteri kimliği.", "INVALID_CUSTOMER_ID");
            // RefundAmountMinor is only meaningful with a money refund. Whether it is required or
            // forbidden also depends on the line mix, which is checked inside the transaction.
            refundAmountMinor = request.RefundAmountMinor;
            if (refundAmountMinor is not null && refundMethod is null)
                return Invalid("RefundAmountMinor yalnızca bir iade ödeme yöntemiyle birlikte gönderilebilir.", "REFUND_AMOUNT_NOT_APPLICABLE");
            // The pattern `is <= 0` on a nullable matches only a present non-positive value, so an
            // absent amount passes here.
            if (refundAmountMinor is <= 0)
                return Invalid("İade tutarı sıfırdan büyük olmalıdır.", "INVALID_REFUND_AMOUNT");
            // Purchase-only fields on a return are rejected, mirroring the check in the purchase
            // branch.
            if (!string.IsNullOrWhiteSpace(request.PaymentMethod) || !string.IsNullOrWhiteSpace(request.SupplierId))
                return Invalid("PaymentMethod/SupplierId yalnızca alışta kullanılır.", "PAYMENT_METHOD_NOT_APPLICABLE");
        }

        // The idempotency key must be a valid ULID because movement, event, ledger and refund ids
        // are all cut from its first 20 or 21 characters.
        var documentId = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(documentId))
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        // Any single bad line rejects the whole document. ProductId must be 26 ASCII letters or
        // digits, and Quantity must be from 1 to MaxQuantityScaled. SaleId and SaleLineId must
        // both be present or both absent, must be valid ULIDs when given, and may only appear on a
        // SALE_RETURN.
        if (request.Lines is null || request.Lines.Count is < 1 or > MaxLines ||
            request.Lines.Any(line =>
                !IsPersistedId(line.ProductId) || line.Quantity <= 0 || line.Quantity > MaxQuantityScaled ||
                (line.SaleId is null) != (line.SaleLineId is null) ||
                (line.SaleId is not null && !Ulid.IsValid(line.SaleId)) ||
                (line.SaleLineId is not null && !Ulid.IsValid(line.SaleLineId)) ||
                (documentType != "SALE_RETURN" && line.SaleId is not null)))
        {
            // One generic message and code covers every line-shape failure, including a null or
            // empty Lines list.
            return Invalid($"Belge 1 ile {MaxLines} arasında geçerli satır içermelidir.", "INVALID_DOCUMENT_LINES");
        }

        // A line without a sale link is a receiptless return, which needs its own permission on
        // top of sale.refund. A single such line is enough to require it.
        if (documentType == "SALE_RETURN" && request.Lines.Any(line => line.SaleLineId is null) && !Permissions.Has(http.User, "sale.refund.receiptless"))
            return Results.Forbid();

        // The note is trimmed and a blank one becomes null. It is capped at 500 characters after
        // trimming and is copied into movements, ledger descriptions and payloads.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        if (note?.Length > 500)
            return Invalid("Belge notu 500 karakteri geçemez.", "INVALID_NOTE");

        // The trailing null means the HTTP path never injects a beforeDocument hook into the
        // transaction.
        var scope = AuthenticatedScope.From(http.User);
        return await ExecuteDocumentCoreAsync(scope, documentType, paymentMethod, supplierId,
            refundMethod, customerId, refundAmountMinor, documentId, note, request.Lines,
            factory, dialect, clock, printQueue, log, ct,
            cardRefunds, fiscal, null);
    }

    /// <summary>
    /// POS alış/iade belge çekirdeği — HTTP bağlamsız; çağıran scope'u verir.
    /// Aynı belge (documentId) ikinci kez gelirse Duplicate=true döner.
    /// </summary>
    internal static async Task<IResult> ExecuteDocumentCoreAsync(
        AuthenticatedScope scope,
        string? documentType,
        string? paymentMethod,
        string? supplierId,
        string? refundMethod,
        string? customerId,
        long? refundAmountMinor,
        string documentId,
        string? note,
        List<CreatePosInventoryDocumentLineRequest> lines,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        PrintQueueService printQueue,
        ILogger log,
        CancellationToken ct,
        CardRefundGateway? cardRefunds = null,
        FiscalCoordinator? fiscal = null,
        Func<IDbConnection, IDbTransaction, CancellationToken, Task>? beforeDocument = null)
    {
        // One timestamp is read here and reused for every row, event and ledger entry of the
        // document, so they all share the same occurred/created time.
        var now = clock.GetUtcNow();
        // The transaction step fills this in, and the response is built from it after commit. The
        // same fields carry either the new totals or a replay's stored totals.
        var state = new PosInventoryDocumentState();
        string? cardRefundWarning = null;
        string? cardRefundStatus = null;
        string? fiscalReturnReceiptNo = null;
        // Set when the fiscal device completed at least one sale's return. The card-terminal
        // refund is then skipped and the card status is reported as Refunded.
        var deviceHandledRefund = false;

        // Prevalidation runs only when a device may be called and the document is not yet stored.
        // Bad links or over-returns are then rejected before a device acts, while a replay skips
        // straight to the duplicate path.
        if (documentType == "SALE_RETURN" && (cardRefunds is not null || fiscal is not null) &&
            !await DocumentAlreadyWrittenAsync(factory, documentId, ct))
        {
            var prevalidationFailure = await PrevalidateLinkedReturnLinesAsync(scope, lines, factory, dialect, ct);
            if (prevalidationFailure is not null)
                return prevalidationFailure.ToHttpResult();
        }

        // The fiscal device goes first. When it returns the sale, it is treated as having done the
        // refund, so the card gateway is not called for this document.
        if (documentType == "SALE_RETURN" && fiscal is not null)
        {
            var (handled, receiptNo, warning, fiscalFailure) = await TryFiscalReturnOnDeviceAsync(scope, documentId,
                lines, refundMethod, factory, fiscal, ct);
            // A fiscal failure is returned as-is, before the transaction opens, so nothing about
            // the document is stored.
            if (fiscalFailure is not null)
                return fiscalFailure;
            deviceHandledRefund = handled;
            fiscalReturnReceiptNo = receiptNo;
            cardRefundWarning = warning;
        }
        if (documentType == "SALE_RETURN" && refundMethod == "CARD" && !deviceHandledRefund)
        {
            // A card return without a gateway throws rather than writing the document as if the
            // card had been refunded.
            if (cardRefunds is null)
                throw new InvalidOperationException("Kartlı SALE_RETURN belgesi CardRefundGateway olmadan işlenemez — kart iadesi sessizce atlanamaz.");
            var (status, warning, cardFailure) = await TryRefundCardsOnDeviceAsync(scope, documentId, lines,
                factory, dialect, cardRefunds, ct);
            if (cardFailure is not null)
                return cardFailure;
            cardRefundStatus = status;
            // The `??=` keeps a fiscal warning, if one exists, in preference to a card warning.
            // Only one warning travels in the response and payload.
            cardRefundWarning ??= warning;
        }
        else if (deviceHandledRefund)
        {
            cardRefundStatus = "Refunded";
        }

        // The device steps used their own short-lived connections. This connection and its
        // serializable transaction cover all database writes of the document, so they commit or
        // roll back together.
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // An internal caller's hook runs first, inside the same transaction. Its writes roll
            // back with the document if a later step fails.
            if (beforeDocument is not null)
                await beforeDocument(conn, tx, ct);
            var failure = await ExecuteDocumentInTransactionAsync(conn, tx, dialect, scope,
                documentType, paymentMethod, supplierId, refundMethod, customerId, refundAmountMinor,
                documentId, note, lines, state, now, ct, cardRefundStatus, cardRefundWarning,
                fiscalReturnReceiptNo);
            // A business-rule failure rolls back every insert already made, including movements
            // written before the refund-mix checks, and is mapped to an HTTP result.
            if (failure is not null) { tx.Rollback(); return failure.ToHttpResult(); }
            tx.Commit();
        }
        catch
        {
            // Any exception also rolls back and is rethrown, so a partial document is never
            // committed.
            tx.Rollback();
            throw;
        }

        // Belge fişi işi transaction DIŞI — para/stok commit'inden sonra.
        PrintJobSummary? printJob = null;
        // Printing happens after commit. A printer-queue problem therefore cannot undo stock or
        // money that has already been recorded.
        if (documentType is "SALE_RETURN" or "PURCHASE")
        {
            // A replay looks up the print job already created for the document instead of queueing
            // a second receipt.
            if (state.Duplicate)
            {
                printJob = await printQueue.GetLatestJobForDocumentAsync(
                    scope.TenantId, scope.BranchId, scope.TerminalId, documentId, ct);
            }
            else
            {
                // A failure to enqueue is logged and swallowed. The response still reports success
                // with null print job fields, because the document is already committed.
                try
                {
                    printJob = await printQueue.EnqueueInventoryDocumentReceiptAsync(
                        scope.TenantId, scope.BranchId, scope.TerminalId, documentId, scope.UserId, ct);
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Belge fişi yazdırma işi kuyruğa alınamadı. documentId={DocumentId} type={DocumentType}", documentId, documentType);
                }
            }
        }

        // The totals come from state, so a replay reports the stored figures rather than
        // recomputing them from the replayed request.
        var result = Result(documentId, documentType, state.LineCount, state.TotalQuantity, state.TotalCost, state.Duplicate,
            printJob?.Id, printJob?.Status, cardRefundWarning, fiscalReturnReceiptNo);
        // A replay answers 200 OK. A new document answers 201 Created with a Location under the
        // route prefix.
        return state.Duplicate ? Results.Ok(result) :
            Results.Created("/pos/inventory-documents/" + documentId, result);
    }

    /// <summary>
    /// Runs inside the caller's transaction and never commits or rolls back itself. It returns null
    /// on success (including a replay) and a failure record otherwise, and the caller must roll
    /// back on that failure.
    /// </summary>
    internal static async Task<PosInventoryDocumentFailure?> ExecuteDocumentInTransactionAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string? documentType,
        string? paymentMethod,
        string? supplierId,
        string? refundMethod,
        string? customerId,
        long? refundAmountMinor,
        string documentId,
        string? note,
        List<CreatePosInventoryDocumentLineRequest> lines,
        PosInventoryDocumentState state,
        DateTimeOffset now,
        CancellationToken ct,
        string? cardRefundStatus = null,
        string? cardRefundWarning = null,
        string? fiscalReturnReceiptNo = null)
    {
        // Existing movements for the document id are the idempotency record. Finding any means
        // this request is a replay of a stored document.
        var existing = (await conn.QueryAsync<ExistingMovementRow>(new CommandDefinition(
            """
            SELECT tenant_id AS "TenantId", branch_id AS "BranchId", terminal_id AS "TerminalId",
                   warehouse_id AS "WarehouseId", document_type AS "DocumentType",
                   quantity AS "Quantity", total_cost AS "TotalCost"
              FROM stock_movements WHERE document_id=@DocumentId ORDER BY occurred_at, id
            """,
            new { DocumentId = documentId }, tx, cancellationToken: ct))).AsList();
        if (existing.Count > 0)
        {
            // A key reused from another tenant, branch, terminal, warehouse or document type is
            // refused rather than reported as a duplicate of someone else's document.
            if (existing.Any(row =>
                    row.TenantId != scope.TenantId || row.BranchId != scope.BranchId ||
                    row.TerminalId != scope.TerminalId || row.WarehouseId != scope.WarehouseId ||
                    row.DocumentType != documentType))
            {
                return Fail("İşlem anahtarı başka bir bağlamda kullanılmış.", "INVALID_IDEMPOTENCY_KEY");
            }
            // A replay writes nothing: no movements, ledgers, refunds or events. It only reports
            // the line count and totals summed from the stored rows.
            state.Duplicate = true;
            state.LineCount = existing.Count;
            state.TotalQuantity = existing.Sum(row => row.Quantity);
            state.TotalCost = existing.Sum(row => row.TotalCost);
            return null;
        }

        // The session's warehouse must exist in the session's tenant and branch and must not be
        // soft-deleted, or no stock can be booked.
        var warehouseCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM warehouses
             WHERE id=@WarehouseId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
            """,
            new { scope.WarehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (warehouseCount == 0)
            return NotFoundFail("Oturuma bağlı depo bulunamadı.", "WAREHOUSE_NOT_FOUND");

        if (supplierId is not null)
        {
            // dialect.BoolAsInt renders is_active as an integer, so IsActiveValue is 0 for an
            // inactive supplier. A supplier is valid when its tip is tedarikci or her_ikisi.
            var supplier = await conn.QuerySingleOrDefaultAsync<SupplierRow>(new CommandDefinition(
                "SELECT tip AS \"Tip\", " + dialect.BoolAsInt("is_active") + " AS \"IsActiveValue\" FROM cari_hesap WHERE id=@SupplierId AND tenant_id=@TenantId",
                new { SupplierId = supplierId, scope.TenantId }, tx, cancellationToken: ct));
            if (supplier is null)
                return NotFoundFail("Tedarikçi bulunamadı.", "SUPPLIER_NOT_FOUND");
            if (supplier.Tip is not ("tedarikci" or "her_ikisi"))
                return Fail("Seçilen cari bir tedarikçi değil.", "SUPPLIER_TYPE_MISMATCH");
            if (supplier.IsActiveValue == 0)
                return Fail("Tedarikçi pasif.", "SUPPLIER_INACTIVE");
        }

        if (customerId is not null)
        {
            // The customer check reuses the supplier row shape. Here the tip must be musteri or
            // her_ikisi.
            var customer = await conn.QuerySingleOrDefaultAsync<SupplierRow>(new CommandDefinition(
                "SELECT tip AS \"Tip\", " + dialect.BoolAsInt("is_active") + " AS \"IsActiveValue\" FROM cari_hesap WHERE id=@CustomerId AND tenant_id=@TenantId",
                new { CustomerId = customerId, scope.TenantId }, tx, cancellationToken: ct));
            if (customer is null)
                return NotFoundFail("Müşteri bulunamadı.", "CUSTOMER_NOT_FOUND");
            if (customer.Tip is not ("musteri" or "her_ikisi"))
                return Fail("Seçilen cari bir müşteri değil.", "CUSTOMER_TYPE_MISMATCH");
            if (customer.IsActiveValue == 0)
                return Fail("Müşteri pasif.", "CUSTOMER_INACTIVE");
        }

        // Products are loaded once per distinct id. The query returns only active, undeleted rows,
        // so a count mismatch means one is missing or inactive.
        var productIds = lines.Select(line => line.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        var products = await LoadActiveProductsAsync(conn, tx, scope, productIds, ct);
        if (products.Count != productIds.Length)
            return NotFoundFail("Belgedeki ürünlerden biri bulunamadı veya pasif.", "PRODUCT_NOT_FOUND");

        // Only linked lines take part in sale-line loading. For a purchase, or a fully receiptless
        // return, this array is empty and both lookups below return empty dictionaries.
        var saleLineIds = lines
            .Where(line => line.SaleLineId is not null)
            .Select(line => line.SaleLineId!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var saleLinesById = await LoadSaleLinesAsync(conn, tx, scope, saleLineIds, ct);
        var alreadyReturnedByLine = await LoadReturnedQuantitiesAsync(conn, tx, dialect, saleLineIds, ct);
        // Tracks quantity claimed by earlier lines of this same document. Two lines on one sale
        // line therefore cannot together exceed what was sold.
        var pendingReturnedByLine = new Dictionary<string, long>(StringComparer.Ordinal);
        // Refund amounts summed per original sale, later passed once per sale to the ProCari
        // ledger.
        var proCariRefundBySale = new Dictionary<string, long>(StringComparer.Ordinal);
        // Linked lines collected for the quick-refund records and their sync payloads.
        var quickRefundLines = new List<QuickRefundLine>();
        long totalQuantity = 0;
        long totalCost = 0;
        long totalRefundAmount = 0;
        var hasReceiptlessLine = false;
        var hasLinkedLine = false;
        var eventLines = new List<object>(lines.Count);

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // This indexer cannot miss, because the count check above proved every requested
            // product id was loaded.
            var product = products[line.ProductId];
            if (!TryCalculateTotalCost(product.PurchasePrice, line.Quantity, out var lineCost))
                return Fail("Belge maliyeti desteklenen aralığın dışında.", "INVALID_DOCUMENT_COST");

            long lineRefund = 0;
            if (line.SaleLineId is not null)
            {
                hasLinkedLine = true;
                // The sale line must exist in this tenant and branch, belong to the stated SaleId
                // and carry the same ProductId. Otherwise the link is treated as not found.
                if (!saleLinesById.TryGetValue(line.SaleLineId, out var saleLine) ||
                    saleLine.SaleId != line.SaleId || saleLine.ProductId != line.ProductId)
                {
                    return NotFoundFail("İadeye konu satış satırı bulunamadı.", "SALE_LINE_NOT_FOUND");
                }
                if (!ReturnedQuantityLedger.IsReturnableSaleStatus(saleLine.SaleStatus))
                    return Fail("Bu fiş iade için uygun değil.", "SALE_NOT_RETURNABLE");
                // Example: 5000 sold, 2000 already returned, 1000 on an earlier line of this
                // document. A 2500 line gives 3000 + 2500 = 5500, which exceeds 5000 and fails.
                var returnedSoFar = alreadyReturnedByLine.GetValueOrDefault(line.SaleLineId, 0) +
                    pendingReturnedByLine.GetValueOrDefault(line.SaleLineId, 0);
                if (returnedSoFar + line.Quantity > saleLine.SoldQuantity)
                    return Fail("İade miktarı, bu satış satırı için kalan iade edilebilir miktarı aşıyor.", "RETURN_EXCEEDS_SOLD_QUANTITY");
                pendingReturnedByLine[line.SaleLineId] = returnedSoFar + line.Quantity;
                // The refund is pro-rata on the sale line total. A total of 1000 for 3000 sold,
                // returning 1000, gives 1000 × 1000 / 3000 = 333.33, rounded to 333.
                lineRefund = AllocateRefund(saleLine.LineTotal, line.Quantity, saleLine.SoldQuantity);
                proCariRefundBySale[saleLine.SaleId] = proCariRefundBySale.GetValueOrDefault(saleLine.SaleId) + lineRefund;
                // A null VariantId is stored as an empty string, matching what the movement and
                // snapshot rows get.
                quickRefundLines.Add(new QuickRefundLine(saleLine.SaleId, saleLine.SaleLineId, line.ProductId,
                    line.VariantId ?? "", line.Quantity, saleLine.UnitPrice, lineRefund));
            }
            else if (documentType == "SALE_RETURN")
            {
                // Remembered so the money rules after the loop can reject a mix of linked and
                // receiptless lines.
                hasReceiptlessLine = true;
            }

            // Totals are summed under checked arithmetic. An overflow becomes a clean failure
            // instead of a wrapped number.
            try
            {
                totalQuantity = checked(totalQuantity + line.Quantity);
                totalCost = checked(totalCost + lineCost);
                totalRefundAmount = checked(totalRefundAmount + lineRefund);
            }
            catch (OverflowException)
            {
                return Fail("Belge toplamı desteklenen aralığın dışında.", "INVALID_DOCUMENT_TOTAL");
            }

            // The movement id is also used as SourceEventId, so the movement row and its emitted
            // event share one deterministic id.
            var movementId = MovementId(documentId, index + 1);
            var lineVariantId = line.VariantId ?? "";
            // Only purchase movements carry the supplier. Return movements store null there even
            // though supplierId is always null for returns.
            var lineSupplierId = documentType == "PURCHASE" ? supplierId : null;
            // MovementType and DocumentType both hold the document type. Quantity is stored
            // positive for both kinds, because a purchase and a return each put stock into the
            // warehouse.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO stock_movements
                 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                  unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                  source_event_id, source_sale_id, source_sale_line_id, supplier_id, note, occurred_at, created_at, product_name)
                VALUES
                 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @MovementType, @Quantity, @Unit,
                  @UnitCost, @TotalCost, @DocumentId, @DocumentType, @UserId, @TerminalId,
                  @SourceEventId, @SourceSaleId, @SourceSaleLineId, @SupplierId, @Note, @Now, @Now, @ProductName)
                """,
                new
                {
                    Id = movementId,
                    scope.TenantId,
                    scope.BranchId,
                    scope.WarehouseId,
                    line.ProductId,
                    VariantId = lineVariantId,
                    MovementType = documentType,
                    line.Quantity,
                    product.Unit,
                    ProductName = product.Name,
                    UnitCost = product.PurchasePrice,
                    TotalCost = lineCost,
                    DocumentId = documentId,
                    DocumentType = documentType,
                    scope.UserId,
                    scope.TerminalId,
                    SourceEventId = movementId,
                    SourceSaleId = line.SaleId,
                    SourceSaleLineId = line.SaleLineId,
                    SupplierId = lineSupplierId,
                    Note = note,
                    Now = now,
                },
                tx, cancellationToken: ct));

            // Emits the stock movement event with the same figures and ids as the inserted row,
            // inside the same transaction.
            await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                new StockMovementEvents.Movement(movementId, scope.WarehouseId, line.ProductId, lineVariantId,
                    product.Name, documentType, line.Quantity, product.Unit, product.PurchasePrice, lineCost,
                    documentId, documentType, null, line.SaleId, line.SaleLineId, null, movementId,
                    lineSupplierId, null, note, scope.UserId),
                now, ct, false);

            // The snapshot upsert adds the positive line quantity as its delta. Purchases and
            // returns therefore both raise the on-hand quantity for the product and variant.
            await conn.ExecuteAsync(new CommandDefinition(
                dialect.UpsertStockSnapshot,
                new
                {
                    scope.TenantId,
                    scope.BranchId,
                    scope.WarehouseId,
                    line.ProductId,
                    VariantId = lineVariantId,
                    Delta = line.Quantity,
                    MovementId = movementId,
                    Now = now,
                },
                tx, cancellationToken: ct));

            // Collected for the document payload. Each entry has only product, name, quantity,
            // unit and cost, with no sale link.
            eventLines.Add(new
            {
                line.ProductId,
                ProductName = product.Name,
                line.Quantity,
                product.Unit,
                UnitCost = product.PurchasePrice,
                TotalCost = lineCost,
            });
        }

        // These money rules are checked after the inserts. A failure here still rolls back those
        // movements, because the caller rolls back the whole transaction.
        if (documentType == "SALE_RETURN" && refundMethod is not null)
        {
            if (hasLinkedLine && hasReceiptlessLine)
                return Fail("Parasal iadede belge ya tamamen fişe bağlı ya da tamamen fişsiz satırlardan oluşmalıdır.", "REFUND_REQUIRES_UNIFORM_LINES");
            // A receiptless refund takes its total from RefundAmountMinor, replacing the zero sum
            // built from unlinked lines. A linked refund uses the computed pro-rata sum and must
            // not send an amount.
            if (hasReceiptlessLine)
            {
                if (refundAmountMinor is null)
                    return Fail("Fişsiz iadede iade tutarı (RefundAmountMinor) belirtilmelidir.", "REFUND_AMOUNT_REQUIRED");
                totalRefundAmount = refundAmountMinor.Value;
            }
            else if (refundAmountMinor is not null)
            {
                return Fail("Fişe bağlı iadede iade tutarı otomatik hesaplanır; RefundAmountMinor gönderilmemelidir.", "REFUND_AMOUNT_NOT_APPLICABLE");
            }
        }
        // A return with linked lines but no refund method is refused, so a receipt-linked return
        // always records how the money went back.
        if (documentType == "SALE_RETURN" && refundMethod is null && hasLinkedLine)
            return Fail("Fişe bağlı satırlar için iade ödeme yöntemi seçimi zorunludur.", "REFUND_METHOD_REQUIRED");

        // Runs after this document's movements were inserted in the same transaction. Each sale
        // touched becomes Refunded when fully returned and PartiallyRefunded otherwise.
        var fullyReturnedBySale = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var saleId in saleLinesById.Values.Select(row => row.SaleId).Distinct(StringComparer.Ordinal))
        {
            var fullyReturned = await IsSaleFullyReturnedAsync(conn, tx, dialect, saleId, ct);
            fullyReturnedBySale[saleId] = fullyReturned;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sales SET status=@Status, updated_at=@Now, row_version=row_version+1 WHERE id=@SaleId",
                new { Status = fullyReturned ? "Refunded" : "PartiallyRefunded", SaleId = saleId, Now = now },
                tx, cancellationToken: ct));
        }

        // Passed once per sale, with documentId:saleId as the key and the fully-returned flag from
        // the status step above.
        foreach (var (saleId, amount) in proCariRefundBySale)
        {
            var fullyReturned = fullyReturnedBySale.GetValueOrDefault(saleId);
            await ProCariLedger.RecordReturnAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, saleId, documentId + ":" + saleId, amount, fullyReturned, ProCariRefundPolicy.Default, now, ct);
        }

        // A purchase with NONE or no method moves no money. A zero-cost purchase is also skipped,
        // so no ledger row is written with a zero amount.
        var hasPayment = paymentMethod is not null && !string.Equals(paymentMethod, "NONE", StringComparison.Ordinal);
        if (documentType == "PURCHASE" && totalCost > 0 && hasPayment)
        {
            var businessDay = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
            var description = note is null ? "POS alışı" : "POS alışı (" + note + ")";
            // A CREDIT purchase books an alacak movement on the supplier's cari account. The
            // deterministic id ties it to this document.
            if (paymentMethod == "CREDIT")
            {
                await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, DeterministicCariHareketId(documentId),
                    supplierId!, now, "alacak", totalCost, "alis", documentId, description, now, ct, null);
            }
            else
            {
                // Cash and card purchases are paid out of the kasa account resolved for the
                // terminal and method. When none resolves, no treasury row is written but the
                // document still commits.
                var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId,
                    scope.TerminalId, scope.BranchId, paymentMethod!, ct);
                if (kasaHesapId is not null)
                {
                    await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, DeterministicKasaHareketId(documentId),
                        kasaHesapId, "CIKIS", totalCost, "ODEME", "TEK", "InventoryDocument", documentId, null,
                        description, businessDay, now, ct, null);
                }
            }
        }

        // Money-side effects of a return need a method and a positive total. A linked return of
        // lines whose pro-rata share rounds to zero records no refund.
        if (documentType == "SALE_RETURN" && refundMethod is not null && totalRefundAmount > 0)
        {
            var businessDay = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
            // The open shift may be absent. A null shift id is then carried into the refund
            // payload and the kasa movement.
            var shiftId = await ShiftService.FindOpenShiftIdAsync(conn, tx, scope.TenantId, scope.TerminalId, ct);
            await RecordQuickRefundsAsync(conn, tx, dialect, scope, documentId, refundMethod, totalRefundAmount,
                hasReceiptlessLine, quickRefundLines, shiftId, note, now, ct);
            if (refundMethod == "CREDIT")
            {
                // A CREDIT refund lowers the customer's debt through an alacak movement on their
                // cari account, instead of paying cash out.
                await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, DeterministicCariHareketId(documentId),
                    customerId!, now, "alacak", totalRefundAmount, "manuel", documentId,
                    note is null ? "Hızlı iade: veresiye borcu azaltma" : "Hızlı iade: veresiye borcu azaltma (" + note + ")",
                    now, ct, null);
            }
            else
            {
                // Cash and card refunds leave the resolved kasa account as an IADE outflow tied to
                // the shift. If no account resolves, only the quick-refund rows record the money.
                var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId,
                    scope.TerminalId, scope.BranchId, refundMethod, ct);
                if (kasaHesapId is not null)
                {
                    await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, DeterministicKasaHareketId(documentId),
                        kasaHesapId, "CIKIS", totalRefundAmount, "IADE", "TEK", "InventoryDocument", documentId, shiftId,
                        note is null ? "Hızlı iade" : "Hızlı iade (" + note + ")", businessDay, now, ct, null);
                }
            }
        }

        // One serialized payload serves both the outbox event and the audit row, so both carry
        // identical content, including device status and receipt number.
        var payload = JsonSerializer.Serialize(new
        {
            DocumentId = documentId,
            DocumentType = documentType,
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            scope.WarehouseId,
            scope.UserId,
            TotalQuantity = totalQuantity,
            TotalCost = totalCost,
            TotalRefundAmount = totalRefundAmount,
            Note = note,
            PaymentMethod = paymentMethod,
            SupplierId = supplierId,
            RefundMethod = refundMethod,
            CustomerId = customerId,
            CardRefundStatus = cardRefundStatus,
            CardRefundWarning = cardRefundWarning,
            FiscalReturnReceiptNo = fiscalReturnReceiptNo,
            Lines = eventLines,
            OccurredAt = now,
        });
        // Exactly one document event per document, using the deterministic E00001 id. Its name
        // depends on whether this is a purchase or a sale return.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId(documentId), scope.TenantId, scope.BranchId, scope.TerminalId, "InventoryDocument", documentId,
            documentType == "PURCHASE" ? "PurchaseCompleted" : "SaleReturnCompleted", 1, null, payload, now,
            null, null, false), ct);

        // The audit row gets a fresh ULID, but its correlation id is the document id, linking it
        // to the movements and events above.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              new_value, correlation_id, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'InventoryDocument',
              @DocumentId, @Payload, @DocumentId, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = documentType == "PURCHASE" ? "purchase.complete" : "sale.return.complete",
                DocumentId = documentId,
                Payload = payload,
                Now = now,
            },
            tx, cancellationToken: ct));

        // State is set only after every write succeeded. On a failure return, the caller discards
        // state along with the rolled-back transaction.
        state.LineCount = lines.Count;
        state.TotalQuantity = totalQuantity;
        state.TotalCost = totalCost;
        return null;
    }

    /// <summary>
    /// Builds the response body. It is an anonymous object, so property names come out exactly as
    /// the parameter names.
    /// </summary>
    private static object Result(string documentId, string? documentType, int lineCount, long totalQuantity, long totalCost,
        bool duplicate, string? printJobId, string? printStatus, string? warning = null, string? fiscalReturnReceiptNo = null) =>
        new
        {
            documentId,
            documentType,
            lineCount,
            totalQuantity,
            totalCost,
            duplicate,
            printJobId,
            printStatus,
            warning,
            fiscalReturnReceiptNo,
        };

    /// <summary>
    /// Unit cost is per whole unit and quantity is in thousandths, so cost = unitCost × quantity /
    /// 1000, rounded away from zero. Example: 999 × 1500 / 1000 = 1498.5, which becomes 1499.
    /// </summary>
    private static bool TryCalculateTotalCost(long unitCost, long quantity, out long totalCost)
    {
        var total = decimal.Round((decimal)unitCost * quantity / 1000m, 0, MidpointRounding.AwayFromZero);
        // The product is computed in decimal, then range-checked, so a result outside long gives
        // false instead of a wrapped value.
        if (total < long.MinValue || total > long.MaxValue)
        {
            totalCost = 0;
            return false;
        }
        totalCost = decimal.ToInt64(total);
        return true;
    }

    /// <summary>
    /// Returns Handled=false with no failure whenever it does not use the device, letting the card
    /// path or a plain write proceed. A Failure result stops the document before the transaction
    /// opens.
    /// </summary>
    private static async Task<(bool Handled, string? ReceiptNo, string? Warning, IResult? Failure)> TryFiscalReturnOnDeviceAsync(
        AuthenticatedScope scope,
        string documentId,
        List<CreatePosInventoryDocumentLineRequest> lines,
        string? refundMethod,
        IDbConnectionFactory factory,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // A stored document means this is a replay, so the device must not print a second return
        // receipt.
        var existingCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM stock_movements WHERE document_id=@DocumentId",
            new { DocumentId = documentId }, cancellationToken: ct));
        if (existingCount > 0)
            return (false, null, null, null);
        // Only fully linked documents go to the fiscal device. A single receiptless line sends the
        // whole return down the non-fiscal path.
        if (lines.Count == 0 || lines.Any(line => line.SaleLineId is null || line.SaleId is null))
            return (false, null, null, null);

        var saleLineIds = lines.Select(line => line.SaleLineId!).Distinct(StringComparer.Ordinal).ToArray();
        // Reads the stored price, VAT rate in basis points and tax mode of each sale line, scoped
        // to the session's tenant and branch.
        var details = (await conn.QueryAsync<ReturnLineDetailRow>(new CommandDefinition(
            """
            SELECT sl.id AS "SaleLineId", sl.sale_id AS "SaleId", sl.product_name AS "ProductName",
                   sl.unit AS "Unit", sl.unit_price AS "UnitPrice", sl.vat_rate_bp AS "VatRateBp",
                   sl.variant_name AS "VariantName", sl.tax_mode AS "TaxMode"
              FROM sale_lines sl
              JOIN sales s ON s.id = sl.sale_id
             WHERE sl.id IN @SaleLineIds AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
            """,
            new { SaleLineIds = saleLineIds, scope.TenantId, scope.BranchId }, cancellationToken: ct)))
            .ToDictionary(row => row.SaleLineId, StringComparer.Ordinal);
        // When variant naming is on, the line name combines product and variant and is limited to
        // 32 characters.
        var variantNaming = await VariantLineNaming.IsEnabledAsync(conn, null, scope.TenantId, ct);

        var linesBySale = new Dictionary<string, List<FiscalReturnLine>>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // A link that does not resolve here skips the device quietly. The transaction step
            // then reports the line error.
            if (!details.TryGetValue(line.SaleLineId!, out var detail))
                return (false, null, null, null);
            var unitPrice = FiscalLinePricing.DeviceUnitPrice(detail.UnitPrice, detail.VatRateBp, detail.TaxMode);
            // The line total uses the same thousandths scaling as cost. Example: unit price 1999
            // and quantity 1500 give 2998.5, rounded to 2999.
            var lineTotal = (long)Math.Round(unitPrice * (line.Quantity / 1000d), MidpointRounding.AwayFromZero);
            // Lines are grouped by original sale, because the device return is made once per sale.
            if (!linesBySale.TryGetValue(detail.SaleId, out var saleLines))
            {
                saleLines = new List<FiscalReturnLine>();
                linesBySale[detail.SaleId] = saleLines;
            }
            saleLines.Add(new FiscalReturnLine(line.SaleLineId!,
                variantNaming ? VariantLineNaming.FiscalName(detail.ProductName, detail.VariantName, 32) : detail.ProductName,
                line.Quantity, detail.Unit ?? "Adet", unitPrice, (int)detail.VatRateBp, lineTotal));
        }

        var handled = false;
        string? receiptNo = null;
        string? warning = null;
        // A linked return without a refund method is rejected in the transaction, so the device
        // is not used for it.
        if (refundMethod is null)
            return (false, null, null, null);
        // One device return per original sale.
        foreach (var (saleId, saleLines) in linesBySale)
        {
            var outcome = await fiscal.ReturnOnDeviceAsync(scope.TenantId, saleId, saleLines, refundMethod, ct);
            switch (outcome.Status)
            {
                case FiscalReturnStatus.Returned:
                    handled = true;
                    // The first receipt number wins, and only it is reported when several sales
                    // are returned.
                    receiptNo ??= outcome.ReceiptNo;
                    break;
                // A block stops at this sale and returns 409. Nothing is written to the database.
                // After an earlier sale was returned on the device, a block is kept as a warning
                // instead, so that return is still recorded.
                case FiscalReturnStatus.Blocked when !handled:
                    return (false, null, null, Results.Conflict(new
                    {
                        message = outcome.Message ?? "Mali cihaz iadeyi reddetti; iade kaydedilmedi.",
                        code = "FISCAL_RETURN_DECLINED",
                    }));
                // WarnAndProceed, and a Blocked that comes after an earlier success, keep only the
                // first message. The return is still recorded as handled.
                case FiscalReturnStatus.WarnAndProceed or FiscalReturnStatus.Blocked:
                    warning ??= outcome.Message;
                    break;
            }
        }
        return (handled, receiptNo, warning, null);
    }

    /// <summary>
    /// Computes per-sale, per-sale-line card amounts with the same pro-rata rule as the
    /// transaction, then asks the gateway to refund each sale. A returned Failure aborts before any
    /// database write.
    /// </summary>
    private static async Task<(string? Status, string? Warning, IResult? Failure)> TryRefundCardsOnDeviceAsync(
        AuthenticatedScope scope,
        string documentId,
        List<CreatePosInventoryDocumentLineRequest> lines,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CardRefundGateway cardRefunds,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var existingCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM stock_movements WHERE document_id=@DocumentId",
            new { DocumentId = documentId }, cancellationToken: ct));
        // A replay must not refund the card again. It returns no status and lets the duplicate
        // path answer.
        if (existingCount > 0)
            return (null, null, null);
        // A receiptless line has no original card payment to reverse. The document proceeds with a
        // MissingBankReference status and a warning to refund by hand.
        if (lines.Any(line => line.SaleLineId is null))
            return ("MissingBankReference", "Fişsiz kart iadesi cihazdan yapılamaz; kart iadesini cihazdan ELLE yapın.", null);

        var saleLineIds = lines.Select(line => line.SaleLineId!).Distinct(StringComparer.Ordinal).ToArray();
        var saleLines = await LoadSaleLinesAsync(conn, null, scope, saleLineIds, ct);
        var alreadyReturned = await LoadReturnedQuantitiesAsync(conn, null, dialect, saleLineIds, ct);
        var amountsBySale = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
        var pendingByLine = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // A bad link or an over-return returns no status and no failure. The card is not
            // touched, and the transaction step then reports the precise error.
            if (!saleLines.TryGetValue(line.SaleLineId!, out var saleLine) ||
                saleLine.SaleId != line.SaleId || saleLine.ProductId != line.ProductId)
            {
                return (null, null, null);
            }
            var returned = alreadyReturned.GetValueOrDefault(line.SaleLineId!);
            var pending = pendingByLine.GetValueOrDefault(line.SaleLineId!) + line.Quantity;
            if (returned + pending > saleLine.SoldQuantity)
                return (null, null, null);
            pendingByLine[line.SaleLineId!] = pending;
            if (!amountsBySale.TryGetValue(saleLine.SaleId, out var amounts))
                amountsBySale[saleLine.SaleId] = amounts = new Dictionary<string, long>(StringComparer.Ordinal);
            // Amounts are summed per sale line within each sale, so two request lines on one sale
            // line are refunded as one figure.
            amounts[saleLine.SaleLineId] = amounts.GetValueOrDefault(saleLine.SaleLineId) +
                AllocateRefund(saleLine.LineTotal, line.Quantity, saleLine.SoldQuantity);
        }

        var warnings = new List<string>();
        var statuses = new List<string>();
        foreach (var (saleId, saleAmounts) in amountsBySale)
        {
            // One gateway call per original sale. Its amounts dictionary is keyed by sale line id.
            var refund = await cardRefunds.RefundAsync(scope.TenantId, scope.BranchId, saleId, saleAmounts, ct);
            // A declined refund returns 400 before the database is touched, unless an earlier sale
            // was already refunded on the terminal; then the document is still written and the
            // decline is kept in its status and warning.
            if (refund.IsDeclined && !statuses.Contains(nameof(CardRefundGatewayStatus.Refunded)))
            {
                return (null, null, Results.BadRequest(new
                {
                    message = refund.Message ?? "Kart iadesi cihazdan reddedildi.",
                    code = "CARD_REFUND_DECLINED",
                }));
            }
            // Distinct statuses are joined with "+" and distinct warnings with spaces. Two sales
            // ending in different statuses A and B report "A+B".
            var status = refund.Status.ToString();
            if (!statuses.Contains(status))
                statuses.Add(status);
            if (refund.Warning is not null && !warnings.Contains(refund.Warning))
                warnings.Add(refund.Warning);
        }
        return (string.Join("+", statuses), warnings.Count == 0 ? null : string.Join(" ", warnings), null);
    }

    /// <summary>
    /// Shared by the core to tell a replay from a new document before any device work. It uses its
    /// own connection outside the transaction.
    /// </summary>
    private static async Task<bool> DocumentAlreadyWrittenAsync(IDbConnectionFactory factory, string documentId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM stock_movements WHERE document_id=@DocumentId",
            new { DocumentId = documentId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Pro-rata share of a line total: lineTotal × quantity / soldQuantity, rounded half away from
    /// zero. A zero sold quantity yields 0 instead of dividing by zero.
    /// </summary>
    private static long AllocateRefund(long lineTotal, long quantity, long soldQuantity) =>
        soldQuantity != 0
            ? MoneyMath.DivideRounded(lineTotal * quantity, soldQuantity, RoundingMode.HalfAwayFromZero)
            : 0;

    /// <summary>
    /// Checks only for 26 ASCII letters or digits. It does not check the ULID alphabet the way the
    /// sale ids are checked.
    /// </summary>
    private static bool IsPersistedId(string? value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    private static string MovementId(string documentId, int lineNumber) =>
        $"{documentId.Substring(0, 20)}M{lineNumber:D5}";

    /// <summary>
    /// Same 20-character prefix with a fixed E00001 suffix, since each document emits exactly one
    /// outbox event.
    /// </summary>
    private static string EventId(string documentId) =>
        documentId.Substring(0, 20) + "E00001";

    /// <summary>
    /// A 21-character prefix plus PKSA0 gives a 26-character id. The purchase payment and the
    /// refund payout share it, since one document is only ever one type.
    /// </summary>
    private static string DeterministicKasaHareketId(string documentId) =>
        documentId.Substring(0, 21) + "PKSA0";

    /// <summary>
    /// A 21-character prefix plus PCAR0. It is used both for a supplier credit purchase and for a
    /// customer credit refund.
    /// </summary>
    private static string DeterministicCariHareketId(string documentId) =>
        documentId.Substring(0, 21) + "PCAR0";

    /// <summary>
    /// Builds the 400 body of message and code used by the HTTP layer before the core runs.
    /// </summary>
    private static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { message, code });

    /// <summary>
    /// The false flag marks an ordinary business-rule failure. NotFoundFail sets it true for
    /// missing entities, so the mapping to HTTP can differ.
    /// </summary>
    private static PosInventoryDocumentFailure Fail(string message, string code) =>
        new(code, message, false);

    private static PosInventoryDocumentFailure NotFoundFail(string message, string code) =>
        new(code, message, true);

    /// <summary>
    /// The transaction is optional so prevalidation can call this outside one. Dapper expands the
    /// id array into the IN list, and the filters drop inactive and deleted products.
    /// </summary>
    private static async Task<Dictionary<string, ProductRow>> LoadActiveProductsAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string[] productIds, CancellationToken ct) =>
        (await conn.QueryAsync<ProductRow>(new CommandDefinition(
            """
            SELECT id AS "Id", name AS "Name", unit AS "Unit", purchase_price AS "PurchasePrice"
              FROM products
             WHERE tenant_id=@TenantId AND id IN @ProductIds AND is_active AND deleted_at IS NULL
            """,
            new { scope.TenantId, ProductIds = productIds }, tx, cancellationToken: ct)))
            .ToDictionary(product => product.Id, StringComparer.Ordinal);

    private static async Task<Dictionary<string, SaleLineRow>> LoadSaleLinesAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string[] saleLineIds, CancellationToken ct)
    {
        // With no linked lines there is nothing to look up, so the query is skipped and an empty
        // dictionary returned.
        if (saleLineIds.Length == 0)
            return new Dictionary<string, SaleLineRow>(StringComparer.Ordinal);

        var rows = await conn.QueryAsync<SaleLineRow>(new CommandDefinition(
            """
            SELECT sl.id AS "SaleLineId", sl.sale_id AS "SaleId", sl.product_id AS "ProductId",
                   sl.quantity AS "SoldQuantity", sl.line_total AS "LineTotal", s.status AS "SaleStatus",
                   sl.unit_price AS "UnitPrice"
              FROM sale_lines sl
              JOIN sales s ON s.id = sl.sale_id
             WHERE sl.id IN @SaleLineIds AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
            """,
            new { SaleLineIds = saleLineIds, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return rows.ToDictionary(row => row.SaleLineId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs one scalar query per sale line, using SQL built by ReturnedQuantityLedger for the
    /// dialect. A missing line therefore still appears in the result with whatever that query
    /// yields.
    /// </summary>
    private static async Task<Dictionary<string, long>> LoadReturnedQuantitiesAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, IEnumerable<string> saleLineIds, CancellationToken ct)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var saleLineId in saleLineIds)
        {
            result[saleLineId] = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT " + ReturnedQuantityLedger.Sql(dialect, "@SaleLineId"),
                new { SaleLineId = saleLineId }, tx, cancellationToken: ct));
        }
        return result;
    }

    /// <summary>
    /// Looks at every line of the sale, not just those in this document. A sale counts as fully
    /// returned only when each line's returned quantity reaches its sold quantity, and a sale with
    /// no lines counts as fully returned.
    /// </summary>
    private static async Task<bool> IsSaleFullyReturnedAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string saleId, CancellationToken ct)
    {
        var lines = (await conn.QueryAsync<(string Id, long Quantity)>(new CommandDefinition(
            "SELECT id AS Id, quantity AS Quantity FROM sale_lines WHERE sale_id=@SaleId",
            new { SaleId = saleId }, tx, cancellationToken: ct))).AsList();
        var returned = await LoadReturnedQuantitiesAsync(conn, tx, dialect, lines.Select(l => l.Id), ct);
        return lines.All(l => returned.GetValueOrDefault(l.Id) >= l.Quantity);
    }

    /// <summary>
    /// Repeats the transaction's product, link, status and quantity checks on a separate read-only
    /// connection, so a device is never called for a document that would then be refused. It checks
    /// products on all lines, but sale links only on linked lines.
    /// </summary>
    private static async Task<PosInventoryDocumentFailure?> PrevalidateLinkedReturnLinesAsync(
        AuthenticatedScope scope,
        List<CreatePosInventoryDocumentLineRequest> lines,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var linked = lines.Where(line => line.SaleLineId is not null).ToList();
        // A fully receiptless document has nothing to prevalidate here. Its rules are enforced
        // inside the transaction.
        if (linked.Count == 0)
            return null;

        using var conn = factory.Create();
        conn.Open();
        var productIds = lines.Select(line => line.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        if ((await LoadActiveProductsAsync(conn, null, scope, productIds, ct)).Count != productIds.Length)
            return NotFoundFail("Belgedeki ürünlerden biri bulunamadı veya pasif.", "PRODUCT_NOT_FOUND");
        var saleLineIds = linked.Select(line => line.SaleLineId!).Distinct(StringComparer.Ordinal).ToArray();
        var saleLines = await LoadSaleLinesAsync(conn, null, scope, saleLineIds, ct);
        var alreadyReturned = await LoadReturnedQuantitiesAsync(conn, null, dialect, saleLineIds, ct);
        var pending = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in linked)
        {
            if (!saleLines.TryGetValue(line.SaleLineId!, out var saleLine) ||
                saleLine.SaleId != line.SaleId || saleLine.ProductId != line.ProductId)
            {
                return NotFoundFail("İadeye konu satış satırı bulunamadı.", "SALE_LINE_NOT_FOUND");
            }
            if (!ReturnedQuantityLedger.IsReturnableSaleStatus(saleLine.SaleStatus))
                return Fail("Bu fiş iade için uygun değil.", "SALE_NOT_RETURNABLE");
            var requested = alreadyReturned.GetValueOrDefault(line.SaleLineId!) +
                pending.GetValueOrDefault(line.SaleLineId!) + line.Quantity;
            if (requested > saleLine.SoldQuantity)
                return Fail("İade miktarı, bu satış satırı için kalan iade edilebilir miktarı aşıyor.", "RETURN_EXCEEDS_SOLD_QUANTITY");
            // Accumulates per sale line, exactly like pendingReturnedByLine in the transaction, so
            // duplicate lines are judged together.
            pending[line.SaleLineId!] = pending.GetValueOrDefault(line.SaleLineId!) + line.Quantity;
        }
        return null;
    }

    /// <summary>
    /// Writes one quick-refund row and one sync event per refund group, inside the caller's
    /// transaction.
    /// </summary>
    private static async Task RecordQuickRefundsAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string documentId,
        string refundMethod,
        long totalRefundAmount,
        bool receiptless,
        IReadOnlyList<QuickRefundLine> lines,
        string? refundShiftId,
        string? note,
        DateTimeOffset now,
        CancellationToken ct)
    {
        List<(string? SaleId, long Amount, IReadOnlyList<QuickRefundLine> Lines)> groups;
        // For linked refunds there is one group per sale, ordered by sale id. A replayed or
        // rebuilt document therefore gets the same index and id for each sale.
        if (!receiptless)
        {
            groups = lines
                .GroupBy(l => l.SaleId, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => ((string?)g.Key, g.Sum(l => l.AmountMinor), (IReadOnlyList<QuickRefundLine>)g.ToList()))
                .ToList();
        }
        else
        {
            // A receiptless refund is a single group with no sale, the caller-supplied total and
            // no lines.
            groups = new List<(string? SaleId, long Amount, IReadOnlyList<QuickRefundLine> Lines)>();
            groups.Add((null, totalRefundAmount, Array.Empty<QuickRefundLine>()));
        }

        var index = 0;
        foreach (var (saleId, amount, saleLines) in groups)
        {
            // The index advances before a zero-amount group is skipped. Each group keeps the id of
            // its position even when an earlier group wrote nothing.
            index++;
            if (amount <= 0)
                continue;

            var id = QuickRefundId(documentId, index);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO quick_refunds
                 (id, tenant_id, branch_id, terminal_id, user_id, document_id, original_sale_id, method, amount, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @DocumentId, @SaleId, @Method, @Amount, @Now)
                """,
                new
                {
                    Id = id,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    scope.UserId,
                    DocumentId = documentId,
                    SaleId = saleId,
                    Method = refundMethod,
                    Amount = amount,
                    Now = now,
                },
                tx, cancellationToken: ct));

            // The refund id doubles as the outbox event id. Bootstrap is left null for refunds
            // recorded at the POS.
            var payload = QuickRefundPayload(id, saleId, refundShiftId, amount, refundMethod, scope.UserId, note, saleLines, now, null);
            // Published as version 2 of SaleRefundCompleted under the Return aggregate, keyed by
            // the refund id.
            await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
                id, scope.TenantId, scope.BranchId, scope.TerminalId, "Return", id, "SaleRefundCompleted", 2, null,
                payload, now, null, null, false), ct);
        }
    }

    /// <summary>
    /// Places the whole amount in the column of its method and zero in the others. A CARD refund of
    /// 2500 gives cash 0, card 2500, credit 0, and the fourth amount is always 0.
    /// </summary>
    internal static string QuickRefundPayload(string id, string? saleId, string? shiftId, long amount, string method,
        string userId, string? note, IReadOnlyList<QuickRefundLine> lines, DateTimeOffset createdAt, bool? bootstrap) =>
        SyncPayloadJson.SerializeExact(new SaleRefundCompletedV2Wire(
            id,
            saleId,
            shiftId,
            amount,
            method == "CASH" ? amount : 0,
            method == "CARD" ? amount : 0,
            method == "CREDIT" ? amount : 0,
            0,
            userId,
            QuickRefundSource,
            note,
            lines.Select(l => new RefundLineV2Wire(l.SaleLineId, l.ProductId, l.VariantId, l.Quantity, l.UnitPrice,
                l.AmountMinor, QuickRefundStockDisposition, null)).ToList(),
            createdAt,
            bootstrap,
            null));

    /// <summary>
    /// Twenty characters of the key, then Q, then a five-digit group index. The first group of a
    /// document ends in Q00001.
    /// </summary>
    internal static string QuickRefundId(string documentId, int index) =>
        $"{documentId.Substring(0, 20)}Q{index:D5}";

    /// <summary>
    /// Sale line data needed to build fiscal return lines. TaxMode defaults to null when the query
    /// yields none.
    /// </summary>
    private sealed record ReturnLineDetailRow(
        string SaleLineId,
        string SaleId,
        string ProductName,
        string? Unit,
        long UnitPrice,
        long VatRateBp,
        string? VariantName,
        string? TaxMode = null);

    /// <summary>
    /// Stored movement fields used to confirm a replay comes from the same context and to rebuild
    /// its totals.
    /// </summary>
    private sealed record ExistingMovementRow(
        string TenantId,
        string BranchId,
        string TerminalId,
        string WarehouseId,
        string DocumentType,
        long Quantity,
        long TotalCost);

    /// <summary>
    /// Purchase price is the per-unit cost used for movement cost and the document total.
    /// </summary>
    private sealed record ProductRow(string Id, string Name, string Unit, long PurchasePrice);

    /// <summary>
    /// The sold quantity and line total feed the pro-rata refund split, and the status decides
    /// whether the sale can still be returned.
    /// </summary>
    private sealed record SaleLineRow(
        string SaleLineId,
        string SaleId,
        string ProductId,
        long SoldQuantity,
        long LineTotal,
        string SaleStatus,
        long UnitPrice);

    /// <summary>
    /// Shared by supplier and customer lookups. IsActiveValue is a long because the dialect renders
    /// the boolean as an integer.
    /// </summary>
    private sealed record SupplierRow(string Tip, long IsActiveValue);
}
