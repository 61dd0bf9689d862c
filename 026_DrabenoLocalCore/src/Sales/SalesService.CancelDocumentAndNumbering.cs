/*
 * Records a cancelled sale document for a cart that was never paid, and provides the numbering and
 * id helpers that the sale-writing code uses. The cancel path runs in one serializable
 * transaction. It validates the cart and resolves the sale id from the idempotency key. If that id
 * already exists, it returns the stored sale. Otherwise it enforces a cancel reason where a
 * restaurant branch requires one, prices the lines, takes the terminal's next document number, and
 * writes the sale, its lines, an outbox event and an audit row before committing. The numbering
 * helpers are a per-terminal document counter, a per-branch daily kitchen queue number that wraps,
 * and fixed-length ids built from a sale id and an index.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Products;
using Microsoft.Data.Sqlite;
using Npgsql;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    /// <summary>Ödeme veya maliyet kaydı yapmadan evrak/sepet iptali.</summary>
    private async Task<CancelDocumentResult> CancelDocumentInnerAsync(CancelDocumentCommand cmd, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // All reads and writes below share this serializable transaction. Any exception reaches
        // the catch, which rolls back and rethrows, so a failed cancel leaves no sale, line,
        // outbox row or consumed document number behind.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Validation runs inside the try, so even a rejected request goes through the rollback
            // path.
            if (cmd.Lines.Count == 0)
                throw new SaleValidationException("İptal edilecek sepette en az bir ürün olmalıdır.", "EMPTY_SALE");
            // Zero discounts and a missing price override are accepted, but quantity must be
            // strictly positive. For example, a line with Quantity.Scaled = 0 fails with
            // INVALID_SALE_REQUEST.
            if (cmd.TotalDiscount.Minor < 0 || cmd.Lines.Any(line =>
                    line.Quantity.Scaled <= 0
                    || line.DiscountAmount.Minor < 0
                    || (line.UnitPriceOverride is { Minor: < 0 })))
                throw new SaleValidationException("Satış tutarları veya miktarları geçersiz.", "INVALID_SALE_REQUEST");

            // The sale id is the idempotency key itself, used verbatim when it is a valid ULID. A
            // repeated request therefore targets the same sales row.
            var saleId = SaleIdFromIdempotencyKey(cmd.IdempotencyKey);

            var existing = await conn.QuerySingleOrDefaultAsync<ExistingSaleRow>(
                new CommandDefinition("""
                    SELECT id, tenant_id, branch_id, terminal_id, document_no,
                           grand_total, subtotal_net, total_vat, total_discount, fiscal_status, queue_no
                    FROM sales WHERE id = @SaleId
                    """, new { SaleId = saleId }, tx, cancellationToken: ct));
            // On a replay for the same tenant, branch and terminal, the stored document number and
            // grand total come back with the replay flag set to true, and nothing is written. The
            // incoming lines are not compared with the stored sale. A matching id owned by another
            // tenant, branch or terminal is rejected instead.
            if (existing != null)
            {
                if (existing.tenant_id != cmd.TenantId || existing.branch_id != cmd.BranchId || existing.terminal_id != cmd.TerminalId)
                    throw new SaleValidationException("Geçersiz işlem anahtarı.", "INVALID_IDEMPOTENCY_KEY");
                tx.Commit();
                return new CancelDocumentResult(existing.id, existing.document_no,
                    new MoneyMinor(existing.grand_total), true);
            }

            // A null, empty or whitespace-only reason becomes null. The length limit applies after
            // trimming, so "  abc  " counts as 3 characters.
            var cancelReason = string.IsNullOrWhiteSpace(cmd.Reason) ? null : cmd.Reason.Trim();
            if (cancelReason is not null && cancelReason.Length > MaxCancelReasonLength)
                throw new SaleValidationException($"İptal nedeni {MaxCancelReasonLength} karakteri geçemez.", "INVALID_SALE_REQUEST");
            // The branch setting is consulted only for restaurant tenants that gave no reason.
            if (cancelReason is null)
            {
                var tenantCaps = await TenantCapabilities.LoadAsync(conn, tx, cmd.TenantId, ct, _capabilities);
                if (tenantCaps?.IndustryType == "restaurant")
                {
                    var promptCancel = await conn.ExecuteScalarAsync<long?>(
                        new CommandDefinition(
                            "SELECT " + _dialect.BoolAsInt("cancel_reason_prompt")
                            + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                            new { cmd.BranchId }, tx, cancellationToken: ct));
                    // A null result (no branch_restaurant_settings row) also fails this check. For
                    // restaurant tenants, a branch without a settings row therefore requires a
                    // reason just like one with the prompt enabled.
                    if (promptCancel is not 0)
                        throw new SaleValidationException("İptal nedeni zorunludur.", "CANCEL_REASON_REQUIRED");
                }
            }

            // One timestamp is shared by the sale, its lines, the payload and the audit row, so
            // they all carry the same time.
            var now = _clock.GetUtcNow();

            // Ids are deduplicated before the IN query. Each product's effective price is its
            // branch price when one exists that is not deleted, and its base sale price otherwise.
            var productIds = cmd.Lines.Select(l => l.ProductId).Distinct().ToArray();
            var products = (await conn.QueryAsync<ProductRow>(
                new CommandDefinition($"""
                    SELECT p.id, p.name, p.unit, p.sale_price, p.vat_rate_bp, p.tax_mode, p.is_active,
                           {_dialect.Coalesce}(bp.sale_price, p.sale_price) AS effective_price,
                           c.name AS category_name, p.category_id
                    FROM products p
                    LEFT JOIN branch_prices bp
                      ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
                    LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id
                    WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.deleted_at IS NULL
                    """, new { Ids = productIds, cmd.TenantId, cmd.BranchId }, tx, cancellationToken: ct)))
                .ToDictionary(p => p.id, StringComparer.Ordinal);

            // A product of another tenant or a soft-deleted product is filtered out by the query,
            // so it is reported here as not found.
            foreach (var id in productIds)
            {
                if (!products.ContainsKey(id))
                    throw new SaleValidationException("Ürün bulunamadı. Ürün silinmiş olabilir.", "PRODUCT_NOT_FOUND");
            }

            // Both names are stored as snapshots on the sale. Each is null when no row matches the
            // id within the tenant.
            var cashierName = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT full_name FROM users WHERE id=@UserId AND tenant_id=@TenantId",
                    new { cmd.UserId, cmd.TenantId }, tx, cancellationToken: ct));
            var terminalName = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT name FROM terminals WHERE id=@TerminalId AND tenant_id=@TenantId",
                    new { cmd.TerminalId, cmd.TenantId }, tx, cancellationToken: ct));

            // Cancel lines are converted to CreateSaleLine, so variant pricing and PricingEngine
            // compute the same amounts a completed sale would.
            var lines = await VariantLinePricing.ApplyAsync(
                conn, tx, cmd.TenantId,
                cmd.Lines
                    .Select(l => new CreateSaleLine(l.ProductId, l.Quantity, l.UnitPriceOverride, l.DiscountAmount, l.SourceBarcode, VariantId: l.VariantId))
                    .ToList(), ct);

            var computed = PricingEngine.Calculate(lines, products, cmd.TotalDiscount);

            // The counter increment is part of this transaction, so a rollback returns the number
            // to the terminal.
            var (documentNo, terminalCode) = await NextDocumentNoAsync(conn, tx, cmd.TenantId, cmd.BranchId, cmd.TerminalId, ct);
            // The row is inserted directly as Cancelled with fiscal status NotRequired, no
            // customer, currency TRY and cancel_kind User.
            const string sql = """
                INSERT INTO sales
                 (id, tenant_id, branch_id, terminal_id, shift_id, user_id, customer_id, document_no,
                  status, fiscal_status, subtotal_net, total_vat, total_discount, grand_total,
                  currency, note, completed_at, created_at, updated_at,
                  cashier_name_snapshot, terminal_name_snapshot, terminal_code_snapshot, cancel_reason, cancel_kind)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @ShiftId, @UserId, NULL, @DocumentNo,
                  'Cancelled', 'NotRequired', @SubtotalNet, @TotalVat, @TotalDiscount, @GrandTotal,
                  'TRY', @Note, @Now, @Now, @Now,
                  @CashierName, @TerminalName, @TerminalCode, @CancelReason, 'User')
                """;
            await conn.ExecuteAsync(new CommandDefinition(sql, new
            {
                Id = saleId, cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.ShiftId, cmd.UserId,
                DocumentNo = documentNo,
                SubtotalNet = computed.SubtotalNet.Minor, TotalVat = computed.TotalVat.Minor,
                TotalDiscount = computed.TotalDiscount.Minor, GrandTotal = computed.GrandTotal.Minor,
                Note = "Evrak iptal (ödeme alınmadan sepet iptali)", Now = now,
                CashierName = cashierName, TerminalName = terminalName, TerminalCode = terminalCode,
                CancelReason = cancelReason,
            }, tx, cancellationToken: ct));

            // Line numbers start at 1 and follow computed.Lines order, matching the lineNo values
            // written into the payload items.
            var lineNo = 0;
            foreach (var l in computed.Lines)
            {
                lineNo++;
                const string lineSql = """
                    INSERT INTO sale_lines
                     (id, sale_id, line_no, product_id, product_name, quantity, unit, unit_price,
                      vat_rate_bp, tax_mode, discount_amount, line_net, vat_amount, line_total,
                      source_barcode, created_at, category_name_snapshot)
                    VALUES
                     (@Id, @SaleId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
                      @VatRateBp, @TaxMode, @DiscountAmount, @LineNet, @VatAmount, @LineTotal,
                      @SourceBarcode, @Now, @CategoryName)
                    """;
                await conn.ExecuteAsync(new CommandDefinition(lineSql, new
                {
                    Id = Ulid.NewUlid(), SaleId = saleId, LineNo = lineNo, l.ProductId, l.ProductName,
                    Quantity = l.Quantity.Scaled, l.Unit, UnitPrice = l.UnitPrice.Minor,
                    VatRateBp = l.VatRate.BasisPoints, l.TaxMode,
                    DiscountAmount = l.DiscountAmount.Minor, LineNet = l.LineNet.Minor,
                    VatAmount = l.VatAmount.Minor, LineTotal = l.LineTotal.Minor, l.SourceBarcode, Now = now,
                    CategoryName = l.CategoryName,
                }, tx, cancellationToken: ct));
            }

            // This payload is the outbox event body and also the base of the audit record.
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                saleId, documentNo, cmd.TenantId,
                cmd.BranchId, cmd.TerminalId, grandTotal = computed.GrandTotal.Minor,
                itemCount = computed.Lines.Count, cmd.UserId,
                items = computed.Lines.Select((l, i) => new
                {
                    lineNo = i + 1, productId = l.ProductId,
                    productName = l.ProductName, quantity = l.Quantity.Scaled,
                    unitPrice = l.UnitPrice.Minor, lineTotal = l.LineTotal.Minor,
                }),
                finishedAt = now,
            });
            // The sale id serves as both the envelope id and the entity id, and the event type
            // SaleDocumentCancelled is written with version 1.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                saleId, cmd.TenantId, cmd.BranchId, cmd.TerminalId, "Sale", saleId,
                "SaleDocumentCancelled", 1, null, payload, now), ct);

            // The audit value is the outbox payload plus cancelReason, which serializes as null
            // when no reason was given.
            var auditObj = System.Text.Json.Nodes.JsonNode.Parse(payload)!.AsObject();
            auditObj["cancelReason"] = cancelReason;
            const string auditSql = """
                INSERT INTO audit_logs
                 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.document_cancel', 'Sale', @SaleId, @NewValue, @Now)
                """;
            await conn.ExecuteAsync(new CommandDefinition(auditSql, new
            {
                Id = Ulid.NewUlid(), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, SaleId = saleId,
                NewValue = auditObj.ToJsonString(),
                Now = now,
            }, tx, cancellationToken: ct));

            tx.Commit();
            return new CancelDocumentResult(saleId, documentNo, computed.GrandTotal, false);
        }
        catch { SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Adapts a CreateSaleCommand to the counter overload by passing its tenant, branch and
    /// terminal ids.
    /// </summary>
    private Task<(string DocumentNo, string TerminalCode)> NextDocumentNoAsync(
        IDbConnection conn, IDbTransaction tx, CreateSaleCommand cmd, CancellationToken ct)
        => NextDocumentNoAsync(conn, tx, cmd.TenantId, cmd.BranchId, cmd.TerminalId, ct);

    private async Task<(string DocumentNo, string TerminalCode)> NextDocumentNoAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string terminalId, CancellationToken ct)
    {
        // The increment and read happen in one UPDATE … RETURNING statement. If no terminal
        // matches the id, tenant and branch, no row comes back and QuerySingleAsync throws,
        // rolling back the caller.
        var row = await conn.QuerySingleAsync<CounterCodeRow>(
            new CommandDefinition(
                "UPDATE terminals SET document_counter = document_counter + 1 WHERE id=@TerminalId AND tenant_id=@TenantId AND branch_id=@BranchId "
                + "RETURNING document_counter, code",
                new { TerminalId = terminalId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // Zero-pads the counter to at least 8 digits. For example, code "T1" with counter 42 gives
        // "T1-00000042".
        return ($"{row.code}-{row.document_counter:D8}", row.code);
    }

    /// <summary>Gün içi mutfak queue_no; gün değişince 1'den başlar.</summary>
    internal async Task<int> NextQueueNoAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // The business date is the local receipt date, so the sequence restarts at the local
        // midnight rather than the UTC one.
        var businessDate = ReceiptDisplayTime.ToLocal(nowUtc)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The first call for a branch, key and date inserts 1. Later calls increment, except that
        // once last_value has reached QueueNoMax the next value is 1 again.
        var sql = $"""
            INSERT INTO branch_daily_sequences (tenant_id, branch_id, sequence_key, business_date, last_value, updated_at)
            VALUES (@TenantId, @BranchId, @Key, @BusinessDate, 1, @Now)
            ON CONFLICT (tenant_id, branch_id, sequence_key, business_date)
            DO UPDATE SET last_value = CASE WHEN branch_daily_sequences.last_value >= {QueueNoMax} THEN 1
                                ELSE branch_daily_sequences.last_value + 1 END,
              updated_at = @Now
            RETURNING last_value
            """;
        var next = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                BranchId = branchId,
                Key = QueueSequenceKey,
                BusinessDate = businessDate,
                Now = nowUtc,
            }, tx, cancellationToken: ct));
        // The returned value always lies between 1 and QueueNoMax once that limit is reached, so
        // it fits in an int.
        return (int)next;
    }

    /// <summary>
    /// No hashing or mapping takes place. An invalid ULID fails instead of producing a derived id.
    /// </summary>
    internal static string SaleIdFromIdempotencyKey(string key)
    {
        if (Ulid.IsValid(key))
            return key;

        throw new SaleValidationException("Geçersiz işlem anahtarı.", "INVALID_IDEMPOTENCY_KEY");
    }
    internal static string DeterministicMovementEventId(string saleId, int lineNo)
    {
        var s = $"{saleId[..20]}L{lineNo:D5}";
        return s[..26];
    }
    /// <summary>
    /// Uses the same 26-character layout as movement ids, but with "C" and the component sequence
    /// number.
    /// </summary>
    internal static string DeterministicComponentMovementEventId(string saleId, int componentSeq)
    {
        var s = $"{saleId[..20]}C{componentSeq:D5}";
        return s[..26];
    }
    /// <summary>
    /// Builds 21 characters of the sale id, then "K", then 4 digits, giving 26 characters for
    /// payment indexes up to 9999.
    /// </summary>
    private static string DeterministicPaymentHareketId(string saleId, int paymentIndex)
        => $"{saleId[..21]}K{paymentIndex:D4}";

    /// <summary>
    /// Builds 20 characters of the sale id, then "CR", then 4 digits, giving 26 characters.
    /// </summary>
    private static string DeterministicSaleHareketId(string saleId, int creditIndex)
        => $"{saleId[..20]}CR{creditIndex:D4}";

    /// <summary>
    /// Built from the payment id rather than the sale id, as 20 characters, then "A", then 5
    /// digits.
    /// </summary>
    private static string DeterministicAllocationId(string paymentId, int allocationIndex)
        => $"{paymentId[..20]}A{allocationIndex:D5}";

    private static async Task ValidateVariantSelectionAsync(
        IDbConnection conn,
        IDbTransaction tx,
        CreateSaleCommand cmd,
        IReadOnlyDictionary<string, ProductRow> products,
        string[] productIds,
        CancellationToken ct)
    {
        // Products missing from the dictionary are named by their id in the guard's message.
        var violation = await VariantSelectionGuard.FindViolationAsync(
            conn,
            tx,
            cmd.TenantId,
            cmd.Lines.Select(l => (l.ProductId, (string?)l.VariantId)).ToList(),
            id => products.TryGetValue(id, out var p) ? p.name : id,
            ct);
        // Rethrows the guard's message and code unchanged as a validation error.
        if (violation is not null)
            throw new SaleValidationException(violation.Message, violation.Code);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "cash" is not accepted.
    /// </summary>
    private static bool IsSupportedPaymentMethod(string method)
        => method is "CASH" or "CARD" or "CREDIT" or "GIFT" or "MEAL_CARD" or "IKRAM";

    /// <inheritdoc />
    public Task<SaleFinalizeOutcome> FinalizeSaleAfterFiscalSuccessAsync(string saleId, CancellationToken ct) =>
        ExecuteWithSerializationRetryAsync(() => FinalizeInnerAsync(saleId, ct), ct);
}
