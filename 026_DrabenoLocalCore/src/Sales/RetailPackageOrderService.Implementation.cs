/*
 * Runs the life cycle of retail delivery-package orders: it creates an Open order with priced
 * lines, closes it into a sale, cancels it, reopens it after an abandoned sale, and lists or reads
 * orders. CreateAsync validates the request and prices the lines with PricingEngine. It then
 * records the customer and address and deducts stock at once, writing one movement, outbox event
 * and snapshot change per line. CloseAsync later reads the stored lines back, builds payments and
 * calls SalesService in the same transaction with stock movements skipped, so stock is deducted
 * only once. CancelAsync writes reversal movements that point back to the originals through
 * deterministic source event ids.
 */
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.TerminalModes;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Kayıtlı kurye/paket satişi: masa/adişyon olmadan ödeme hedefi işaretler; kapanişta
/// mevcut checkout sale olusturma akisi çağrilir (fiş, KDV, stok, fiskal).
/// </summary>
public sealed class RetailPackageOrderService
{
    /// <summary>
    /// Connection factory and SQL dialect serve every query here; the dialect supplies the COALESCE
    /// keyword and timestamp, boolean and long casts that differ per database.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Single time source: each operation reads it once, and that one instant stamps every row, id
    /// and event the operation writes.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Used for stock snapshot upserts, sale creation on close, and abandoning unfiscalized sales
    /// on reopen.
    /// </summary>
    private readonly SalesService _sales;
    /// <summary>
    /// Read only by BranchWideAsync to learn the terminal's mode.
    /// </summary>
    private readonly TerminalModeService _modes;

    public RetailPackageOrderService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, SalesService sales, TerminalModeService modes)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _sales = sales;
        _modes = modes;
    }

    /// <summary>
    /// Retail paket kapanışı sonrası fiş basılsın mı? Otomatik yazdırma politikası açık
    /// ve satış Settled ise evet.
    /// </summary>
    public async Task<bool> ShouldEnqueueSaleReceiptAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // Checks the auto-print policy first, so the sale status lookup runs only when printing is
        // enabled at all.
        if (!await ReceiptAutoPrintPolicy.ShouldEnqueuePackageCloseReceiptAsync(_factory, _dialect, scope, ct))
        {
            return false;
        }

        // Result depends on the sale's settled state alone; a missing or unsettled sale gives
        // false.
        return await ReceiptAutoPrintPolicy.IsSaleSettledAsync(_factory, scope, saleId, ct);
    }

    private async Task<int> BranchWideAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        var mode = await _modes.GetAsync(scope.TerminalId, ct);
        return mode.Kind == "DELIVERY" ? 1 : 0;
    }

    /// <summary>
    /// Validates the request, prices the lines and writes the order, its lines and the stock
    /// deductions in one serializable transaction. Any exception rolls everything back, so no order
    /// is left without its stock movements. Returns the new id, the grand total, status "Open" and
    /// whether negative stock was allowed with a warning.
    /// </summary>
    public async Task<RetailPackageOrderResult> CreateAsync(
        CreateRetailPackageOrderCommand cmd,
        CancellationToken ct)
    {
        // Input checks run before any connection is opened, so bad requests never touch the
        // database.
        if (cmd.Lines.Count == 0)
        {
            throw new RetailPackageOrderValidationException("Pakette en az bir ürün olmalıdır.", "EMPTY_PACKAGE");
        }
        if (cmd.DeclaredMethod is not ("CASH" or "CARD"))
        {
            throw new RetailPackageOrderValidationException("Geçersiz ödeme yöntemi.", "INVALID_PAYMENT_METHOD");
        }

        // A declared tendered amount is only accepted for cash packages and must be positive; for
        // example CARD with 5000 or CASH with 0 are both rejected.
        if (cmd.DeclaredTendered is { } dt && (cmd.DeclaredMethod != "CASH" || dt <= 0))
        {
            throw new RetailPackageOrderValidationException(
                "Müşterinin vereceği tutar yalnız nakit pakette ve sıfırdan büyük girilebilir.",
                "PACKAGE_TENDERED_INVALID");
        }

        // Rejects negative amounts and non-positive quantities. A null unit price override
        // compares as false and passes. Ikram is treated as part of the line discount and may not
        // exceed it; for example discount 300 with ikram 500 is rejected, while ikram 300 is
        // accepted.
        if (cmd.TotalDiscount.Minor < 0 || cmd.Lines.Any(line =>
                line.Quantity.Scaled <= 0
                || line.DiscountAmount.Minor < 0
                || line.UnitPriceOverride?.Minor < 0
                || (line.IkramAmount?.Minor ?? 0) < 0
                || (line.IkramAmount?.Minor ?? 0) > line.DiscountAmount.Minor))
        {
            throw new RetailPackageOrderValidationException("Paket tutarları veya miktarları geçersiz.", "INVALID_PACKAGE_REQUEST");
        }

        // Whitespace-only addresses count as missing; the stored address is trimmed.
        var address = string.IsNullOrWhiteSpace(cmd.CustomerAddress) ? null : cmd.CustomerAddress.Trim();
        if (address is null)
        {
            throw new RetailPackageOrderValidationException("Paket servisi için teslimat adresi zorunludur.", "ADDRESS_REQUIRED");
        }
        // Telefon önce doğrulanır; kayıtlarda kırpılmış ham değer kullanılır.
        var phone = PhoneNormalization.Normalize(cmd.CustomerPhone);
        if (phone is null)
        {
            throw new RetailPackageOrderValidationException("Paket servisi için geçerli bir müşteri telefonu zorunludur.", "PHONE_REQUIRED");
        }
        // The null check above guarantees CustomerPhone is non-null here, which the null-forgiving
        // operator relies on.
        phone = cmd.CustomerPhone!.Trim();
        // A blank name becomes null and is stored as null in the customer snapshot.
        var name = string.IsNullOrWhiteSpace(cmd.CustomerName) ? null : cmd.CustomerName.Trim();

        var now = _clock.GetUtcNow();
        // The order id is a ULID built from the current instant; the line and movement ids built
        // later use the same instant.
        var id = Ulid.NewUlid(now);

        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation keeps the product, stock and snapshot reads consistent with the
        // writes that follow in this transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Duplicate product ids are collapsed, so a product appearing on several lines is
            // fetched and checked once.
            var productIds = cmd.Lines.Select(l => l.ProductId).Distinct().ToArray();
            // Each product row carries effective_price, which is the branch-specific price when an
            // undeleted branch_prices row exists and the catalog price otherwise. It also carries
            // the category name used as the line snapshot.
            var productsQuery = await conn.QueryAsync<ProductRow>(
                new CommandDefinition(
                    "SELECT p.id, p.name, p.unit, p.sale_price, p.vat_rate_bp, p.tax_mode, p.is_active,\n       " + _dialect.Coalesce + "(bp.sale_price, p.sale_price) AS effective_price,\n       c.name AS category_name\nFROM products p\nLEFT JOIN branch_prices bp\n  ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL\nLEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id\nWHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.deleted_at IS NULL",
                    new { TenantId = cmd.TenantId, BranchId = cmd.BranchId, Ids = productIds }, tx, cancellationToken: ct));
            // Ordinal comparison makes the lookup case-sensitive, matching the ids exactly as they
            // came back from the query.
            var products = productsQuery.ToDictionary(p => p.id, p => p, StringComparer.Ordinal);

            // Every requested product must exist for the tenant, be undeleted and be active; the
            // first failure aborts the whole order.
            foreach (var id2 in productIds)
            {
                if (!products.TryGetValue(id2, out var product))
                {
                    throw new RetailPackageOrderValidationException("Ürün bulunamadı. Ürün silinmiş olabilir.", "PRODUCT_NOT_FOUND");
                }
                if (!product.IsActive)
                {
                    throw new RetailPackageOrderValidationException(
                        $"'{product.name}' satışa kapalı.",
                        "PRODUCT_INACTIVE");
                }
            }

            // Checks the product and variant pairs of all lines. The name callback falls back to
            // the raw id when a product is not in the dictionary, so the error message always has
            // some text.
            if (await VariantSelectionGuard.FindViolationAsync(
                    conn, tx, cmd.TenantId,
                    cmd.Lines.Select(l => (l.ProductId, l.VariantId)).ToList(),
                    id2 => products.TryGetValue(id2, out var p) ? p.name : id2,
                    ct) is { } rejected)
            {
                throw new RetailPackageOrderValidationException(rejected.Message, rejected.Code);
            }

            // Lines are replaced by their variant-priced form before pricing. Every later step,
            // including the stored lines, works on these adjusted lines.
            cmd = cmd with { Lines = await VariantLinePricing.ApplyAsync(conn, tx, cmd.TenantId, cmd.Lines, ct) };

            // Tükenmiş ürün bayat listeden seçilmiş olabilir — işlemden önce reddet.
            var soldOut = await ProductAvailability.SoldOutAsync(conn, tx, _dialect, cmd.TenantId,
                productIds, now, ct);
            // Only the first sold-out product is named in the error, even when several are sold
            // out.
            if (soldOut.Count > 0)
            {
                var soldName = products[soldOut.Keys.First()].name;
                throw new RetailPackageOrderValidationException(
                    ProductAvailability.SoldOutMessage(soldName),
                    "PRODUCT_SOLD_OUT");
            }

            // A branch row that is missing or deleted, or a null mode, falls back to "BLOCK", the
            // strictest setting.
            var negativeStockMode = await conn.ExecuteScalarAsync<string?>(
                                        new CommandDefinition(
                                            "SELECT negative_stock_mode FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
                                            new { BranchId = cmd.BranchId, TenantId = cmd.TenantId }, tx, cancellationToken: ct))
                                    ?? "BLOCK";

            // Set when a line drives stock below zero under the WARN mode; returned to the caller
            // instead of failing the order.
            var negativeStockWarning = false;

            // Holds the operator's full name, stored on the order as cashier_name_snapshot; it is
            // null when the user row is not found.
            var operatorPin = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT full_name FROM users WHERE id=@UserId AND tenant_id=@TenantId",
                    new { UserId = cmd.UserId, TenantId = cmd.TenantId }, tx, cancellationToken: ct));

            // Built only to pass the lines to PricingEngine; its empty idempotency key, missing
            // payments and null fields are never used to create a sale here.
            var prepared = new CreateSaleCommand(
                string.Empty,
                cmd.TenantId,
                cmd.BranchId,
                cmd.TerminalId,
                cmd.WarehouseId,
                cmd.UserId,
                cmd.ShiftId,
                null,
                cmd.TotalDiscount,
                null,
                cmd.Lines,
                Array.Empty<CreateSalePayment>(),
                null,
                null);

            // Pricing uses the product rows, so effective branch prices, VAT rates and tax modes
            // come from the database and not from the request.
            var computed = PricingEngine.Calculate(prepared.Lines, products, cmd.TotalDiscount);
            // The tendered amount is kept only when it exceeds the grand total. For example, with
            // a total of 12000, a declared 15000 is stored and 12000 becomes null, because there
            // is no change to give.
            var declaredTendered = cmd.DeclaredTendered is { } tent && tent > computed.GrandTotal.Minor
                ? tent
                : (long?)null;
            // Guards against implausible change. With a total of 12000 and 15000 tendered, the
            // change is 3000, which must not exceed SalesService.MaxChangeGivenMinor.
            if (declaredTendered is { } dtm && (dtm - computed.GrandTotal.Minor) > SalesService.MaxChangeGivenMinor)
            {
                throw new RetailPackageOrderValidationException(
                    "Para üstü tutarı gerçekçi değil — verilecek tutar yanlış girilmiş olabilir (barkod okutulmuş?).",
                    "CHANGE_GIVEN_TOO_LARGE");
            }

            // Finds the customer by phone or creates one; a null result means the phone was not
            // accepted at this stage and fails the order as PHONE_REQUIRED.
            var customerId = await CustomerResolver.ResolveOrCreateByPhoneAsync(
                conn, tx, cmd.TenantId, phone, name, "RETAIL", now, ct);
            if (customerId is null)
            {
                throw new RetailPackageOrderValidationException(
                    "Paket servisi için geçerli bir müşteri telefonu zorunludur.", "PHONE_REQUIRED");
            }

            // Records the delivery address against the customer; the returned value is not needed
            // because the order stores its own address snapshot.
            _ = await CustomerResolver.ResolveAddressAsync(
                conn, tx, cmd.TenantId, customerId, address, null, phone, now, ct);

            // The order starts as 'Open' in TRY with totals taken from the pricing result. The
            // declared payment method is only an intention; the real payment is chosen when the
            // order is closed.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "INSERT INTO retail_package_orders\n (id, tenant_id, branch_id, terminal_id, shift_id, user_id, declared_method, status,\n  subtotal_net, total_vat, total_discount, grand_total, currency, note,\n  customer_id, customer_name_snapshot, customer_phone_snapshot, delivery_address_snapshot,\n  cashier_name_snapshot, created_at, updated_at, order_note, warehouse_id, declared_tendered_amount)\nVALUES\n (@Id, @TenantId, @BranchId, @TerminalId, @ShiftId, @UserId, @DeclaredMethod, 'Open',\n  @SubtotalNet, @TotalVat, @TotalDiscount, @GrandTotal, 'TRY', @Note,\n  @CustomerId, @CustomerName, @CustomerPhone, @DeliveryAddress,\n  @CashierName, @Now, @Now, @OrderNote, @WarehouseId, @DeclaredTendered)",
                    new
                    {
                        Id = id,
                        TenantId = cmd.TenantId,
                        BranchId = cmd.BranchId,
                        TerminalId = cmd.TerminalId,
                        ShiftId = cmd.ShiftId,
                        UserId = cmd.UserId,
                        DeclaredMethod = cmd.DeclaredMethod,
                        WarehouseId = cmd.WarehouseId,
                        SubtotalNet = computed.SubtotalNet.Minor,
                        TotalVat = computed.TotalVat.Minor,
                        TotalDiscount = computed.TotalDiscount.Minor,
                        GrandTotal = computed.GrandTotal.Minor,
                        Note = string.IsNullOrWhiteSpace(cmd.Note) ? null : cmd.Note.Trim(),
                        OrderNote = OrderNotes.Normalize(cmd.OrderNote),
                        CustomerId = customerId,
                        CustomerName = name,
                        CustomerPhone = phone,
                        DeliveryAddress = address,
                        CashierName = operatorPin,
                        Now = now,
                        DeclaredTendered = declaredTendered,
                    }, tx, cancellationToken: ct));

            // One-based counter that serves as line_no and as the index into cmd.Lines. This
            // assumes the computed lines keep the count and order of cmd.Lines.
            var movementIndex = 0;
            foreach (var line in computed.Lines)
            {
                movementIndex++;
                var lineId = Ulid.NewUlid(now);
                // Ikram, note and variant are not part of the computed line, so they are read from
                // the matching request line.
                var chosenLine = cmd.Lines[movementIndex - 1];
                // Ikram is capped at the line's computed discount; for example ikram 500 against a
                // computed discount of 300 stores 300.
                var effectiveIkram = Math.Min(chosenLine.IkramAmount?.Minor ?? 0, line.DiscountAmount.Minor);
                // The ikram reason is stored only when an effective ikram remains, so a reason
                // without an amount is dropped.
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        "INSERT INTO retail_package_order_lines\n (id, package_order_id, line_no, product_id, product_name, quantity, unit, unit_price,\n  vat_rate_bp, tax_mode, discount_amount, line_net, vat_amount, line_total,\n  source_barcode, category_name_snapshot, created_at, ikram_amount, ikram_reason, note, variant_id)\nVALUES\n (@Id, @PackageOrderId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,\n  @VatRateBp, @TaxMode, @DiscountAmount, @LineNet, @VatAmount, @LineTotal,\n  @SourceBarcode, @CategoryName, @Now, @IkramAmount, @IkramReason, @Note, @VariantId)",
                        new
                        {
                            Id = lineId,
                            PackageOrderId = id,
                            LineNo = movementIndex,
                            ProductId = line.ProductId,
                            ProductName = line.ProductName,
                            Quantity = line.Quantity.Scaled,
                            Unit = line.Unit,
                            UnitPrice = line.UnitPrice.Minor,
                            VatRateBp = line.VatRate.BasisPoints,
                            TaxMode = line.TaxMode,
                            DiscountAmount = line.DiscountAmount.Minor,
                            LineNet = line.LineNet.Minor,
                            VatAmount = line.VatAmount.Minor,
                            LineTotal = line.LineTotal.Minor,
                            SourceBarcode = line.SourceBarcode,
                            CategoryName = line.CategoryName,
                            Now = now,
                            IkramAmount = effectiveIkram,
                            IkramReason = effectiveIkram > 0 && !string.IsNullOrWhiteSpace(chosenLine.IkramReason) ? chosenLine.IkramReason.Trim() : null,
                            Note = OrderNotes.Normalize(chosenLine.Note),
                            VariantId = chosenLine.VariantId,
                        }, tx, cancellationToken: ct));

                // Stock leaves at order time, not at close: each line writes a negative 'SALE'
                // movement with document type RETAIL_PACKAGE and zero cost.
                var movementId = Ulid.NewUlid(now);
                // The source event id comes from the order id and line number. CancelAsync
                // rebuilds this same id to find the movement it reverses, so line_no and this
                // index must stay in step.
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        "INSERT INTO stock_movements\n (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,\n  unit_cost, total_cost, document_id, document_type, user_id, terminal_id,\n  source_event_id, occurred_at, created_at)\nVALUES\n (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE', @Quantity, @Unit,\n  0, 0, @PackageOrderId, 'RETAIL_PACKAGE', @UserId, @TerminalId, @SourceEventId, @Now, @Now)",
                        new
                        {
                            Id = movementId,
                            TenantId = cmd.TenantId,
                            BranchId = cmd.BranchId,
                            WarehouseId = cmd.WarehouseId,
                            ProductId = line.ProductId,
                            VariantId = chosenLine.VariantId,
                            Quantity = -line.Quantity.Scaled,
                            Unit = line.Unit,
                            PackageOrderId = id,
                            UserId = cmd.UserId,
                            TerminalId = cmd.TerminalId,
                            SourceEventId = SalesService.DeterministicMovementEventId(id, movementIndex),
                            Now = now,
                        }, tx, cancellationToken: ct));

                // Queues the same movement as an outbox event inside this transaction, so the
                // event is committed or rolled back together with the movement row.
                await StockMovementEvents.EmitAsync(
                    conn,
                    tx,
                    _dialect,
                    cmd.TenantId,
                    cmd.BranchId,
                    cmd.TerminalId,
                    new StockMovementEvents.Movement(
                        MovementId: movementId,
                        WarehouseId: cmd.WarehouseId,
                        ProductId: line.ProductId,
                        VariantId: chosenLine.VariantId,
                        ProductName: line.ProductName,
                        MovementType: "SALE",
                        QuantityScaled: -line.Quantity.Scaled,
                        Unit: line.Unit,
                        UnitCostMinor: 0,
                        TotalCostMinor: 0,
                        DocumentId: id,
                        DocumentType: "RETAIL_PACKAGE",
                        Note: null,
                        SourceEventId: SalesService.DeterministicMovementEventId(id, movementIndex),
                        UserId: cmd.UserId),
                    now,
                    ct);

                // Applies the negative quantity to the stock snapshot and returns the remaining
                // quantity, which drives the negative-stock rule below.
                var remaining = await _sales.UpsertSnapshotAsync(
                    conn,
                    tx,
                    cmd.TenantId,
                    cmd.BranchId,
                    cmd.WarehouseId,
                    line.ProductId,
                    -line.Quantity.Scaled,
                    movementId,
                    now,
                    ct,
                    chosenLine.VariantId);
                // BLOCK throws, which rolls back the whole order. WARN only raises the flag. ALLOW
                // and MANAGER_PIN pass silently, and any other mode value matches no case and also
                // passes.
                if (remaining < 0)
                {
                    switch (negativeStockMode)
                    {
                        case "ALLOW":
                        case "MANAGER_PIN":
                            break;
                        case "BLOCK":
                            throw new RetailPackageOrderValidationException(
                                $"'{line.ProductName}' için yeterli stok yok.",
                                "INSUFFICIENT_STOCK");
                        case "WARN":
                            negativeStockWarning = true;
                            break;
                    }
                }
            }

            // Commit happens only after every line's movement, event and snapshot update has
            // succeeded.
            tx.Commit();
            return new RetailPackageOrderResult(id, computed.GrandTotal, "Open", negativeStockWarning);
        }
        catch
        {
            // Rolls back the order, lines, customer writes and stock changes together before
            // rethrowing.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Closes an Open package by creating a sale in the same transaction and marking the order
    /// ClosedCash or ClosedCard. The body runs through a serialization retry, so each attempt opens
    /// a fresh connection and transaction. Optional arguments allow a card part collected outside
    /// the till and a cash amount tendered by the customer.
    /// </summary>
    public async Task<RetailPackageOrderCloseResult> CloseAsync(
        string packageOrderId,
        string method,
        AuthenticatedScope scope,
        CancellationToken ct,
        bool cardCollectedExternally = false,
        long externalCardAmount = 0,
        long? tendered = null)
    {
        if (method is not ("CASH" or "CARD"))
        {
            throw new RetailPackageOrderValidationException("Geçersiz ödeme yöntemi.", "INVALID_PAYMENT_METHOD");
        }

        // The split case is only cash with a card flag and a positive card amount. For example
        // CASH, external card, 3000 gives a split, while CARD with 3000 or CASH with 3000 but no
        // card flag is rejected below.
        var splitCashAndExternalCard = method == "CASH" && cardCollectedExternally && externalCardAmount > 0;
        if (externalCardAmount < 0 || (externalCardAmount > 0 && !splitCashAndExternalCard))
        {
            throw new RetailPackageOrderValidationException("Geçersiz kart tutarı.", "INVALID_PAYMENT_AMOUNT");
        }

        // A tendered amount is refused for card closes, for non-positive values and in the split
        // case, because the cash part there is derived and not counted.
        if (tendered is { } tcash && ((method != "CASH" || tcash <= 0) || splitCashAndExternalCard))
        {
            throw new RetailPackageOrderValidationException(
                "Müşterinin verdiği tutar yalnız nakit kapanışta ve sıfırdan büyük girilebilir.",
                "PACKAGE_TENDERED_INVALID");
        }

        // The time and branch-wide flag are read once, outside the retry, so every retry attempt
        // uses the same values.
        var now = _clock.GetUtcNow();
        var branchWide = await BranchWideAsync(scope, ct);
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The terminal filter matches CancelAsync and ListAsync, so a non-delivery
                // terminal can only close its own packages.
                var order = await conn.QuerySingleOrDefaultAsync<PackageOrderRow>(
                    new CommandDefinition(
                        "SELECT id, status, total_discount, note, cari_id, order_note, warehouse_id\nFROM retail_package_orders\nWHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND (@BranchWide=1 OR terminal_id=@TerminalId)",
                        new { Id = packageOrderId, scope.TenantId, scope.BranchId, scope.TerminalId, BranchWide = branchWide }, tx, cancellationToken: ct));
                if (order is null)
                {
                    throw new RetailPackageOrderValidationException("Paket sipariş bulunamadı.", "PACKAGE_ORDER_NOT_FOUND");
                }
                // Only Open orders can be closed; closed or cancelled ones fail with
                // PACKAGE_ORDER_NOT_OPEN.
                if (order.status != "Open")
                {
                    throw new RetailPackageOrderValidationException("Paket sipariş zaten kapatılmış veya iptal edilmiş.", "PACKAGE_ORDER_NOT_OPEN");
                }

                // Lines are read in line_no order, which keeps the sale lines in the same order as
                // the order lines.
                var lines = (await conn.QueryAsync<PackageOrderLineRow>(
                    new CommandDefinition(
                        "SELECT product_id, quantity, unit_price, discount_amount, source_barcode, ikram_amount, ikram_reason, note, variant_id\nFROM retail_package_order_lines WHERE package_order_id=@Id ORDER BY line_no",
                        new { Id = packageOrderId }, tx, cancellationToken: ct))).ToArray();
                // Stored values are passed as they are: the stored unit price and discount go in,
                // ikram is passed only when positive, and a missing variant becomes an empty
                // string.
                var saleLines = lines.Select(l => new CreateSaleLine(
                    l.product_id,
                    new QuantityScaled(l.quantity),
                    new MoneyMinor(l.unit_price),
                    new MoneyMinor(l.discount_amount),
                    l.source_barcode,
                    IkramAmount: l.ikram_amount > 0 ? new MoneyMinor(l.ikram_amount) : null,
                    IkramReason: l.ikram_reason,
                    Note: l.note,
                    VariantId: l.variant_id ?? "")).ToList();

                // The grand total comes from the stored order, so payments match the amount fixed
                // at creation and not a fresh pricing.
                var grandTotal = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(
                        "SELECT grand_total FROM retail_package_orders WHERE id=@Id",
                        new { Id = packageOrderId }, tx, cancellationToken: ct));

                // The card part must leave a positive cash part; for example, with a total of
                // 10000, a card amount of 10000 or more is rejected.
                if (splitCashAndExternalCard && externalCardAmount >= grandTotal)
                {
                    throw new RetailPackageOrderValidationException("Kart tutarı paket tutarından küçük olmalı.", "INVALID_PAYMENT_AMOUNT");
                }

                // For plain cash, a tendered amount above the total becomes the paid amount. For
                // example, 15000 against 12000 pays 15000; otherwise the paid amount equals the
                // total.
                var paidTotal = method == "CASH" && !splitCashAndExternalCard && tendered is { } t && t > grandTotal
                    ? t
                    : grandTotal;

                List<CreateSalePayment> payments;
                // A zero or negative total creates the sale with no payments at all.
                if (grandTotal <= 0)
                {
                    payments = [];
                }
                else if (splitCashAndExternalCard)
                {
                    // With a total of 10000 and 3000 on card, this gives a cash payment of 7000
                    // and an externally collected card payment of 3000, neither with change.
                    var cashComponent = grandTotal - externalCardAmount;
                    payments =
                    [
                        new CreateSalePayment("CASH", new MoneyMinor(cashComponent),
                            MoneyMinor.Zero, null),
                        new CreateSalePayment("CARD", new MoneyMinor(externalCardAmount),
                            MoneyMinor.Zero, null, ExternallyCollected: true),
                    ];
                }
                else if (method != "CASH")
                {
                    // Covers card closes. The payment is marked externally collected only when the
                    // caller set the flag.
                    payments =
                    [
                        new CreateSalePayment(method, new MoneyMinor(grandTotal),
                            MoneyMinor.Zero, null, ExternallyCollected: cardCollectedExternally && method == "CARD"),
                    ];
                }
                else
                {
                    // Plain cash records the change as the paid amount minus the total; for
                    // example 15000 paid on 12000 gives 3000 change.
                    payments =
                    [
                        new CreateSalePayment("CASH", new MoneyMinor(paidTotal),
                            new MoneyMinor(paidTotal - grandTotal), null),
                    ];
                }

                // Whether the sale waits for fiscal registration is a tenant setting read inside
                // this transaction.
                var deferUntilFiscal = await FiscalSaleFlow.IsDeferUntilFiscalEnabledAsync(conn, tx, scope.TenantId, ct);
                // The sale id doubles as the idempotency key, and it starts from the package id so
                // that retries of the same close reach the same sale.
                var saleId = await NextSaleKeyAsync(conn, tx, packageOrderId, ct);

                // The order-level discount is passed as zero; only the stored per-line discounts
                // reach the sale. The shift is null, and the customer is the order's cari_id.
                var createCmd = new CreateSaleCommand(
                    IdempotencyKey: saleId,
                    TenantId: scope.TenantId,
                    BranchId: scope.BranchId,
                    TerminalId: scope.TerminalId,
                    WarehouseId: scope.WarehouseId,
                    UserId: scope.UserId,
                    ShiftId: null,
                    CustomerId: order.cari_id,
                    TotalDiscount: MoneyMinor.Zero,
                    Note: order.note,
                    Lines: saleLines,
                    Payments: payments,
                    // Stok sipariş anında düşüldü; kapanıştaki satış ikinci kez düşmez.
                    SkipStockMovements: true,
                    SaleChannel: "package",
                    DeferUntilFiscal: deferUntilFiscal,
                    OrderNote: order.order_note);

                // The sale is created on this connection and transaction, so the sale and the
                // order status change are committed or rolled back together.
                var saleResult = await _sales.CreateSaleWithinTransactionAsync(
                    createCmd, conn, tx, now, ct);

                // A split close counts as ClosedCash because the requested method is CASH.
                var newStatus = method == "CASH" ? "ClosedCash" : "ClosedCard";
                const string closeSql = "UPDATE retail_package_orders\nSET status=@Status, sale_id=@SaleId, closed_at=@Now, closed_by_user_id=@UserId, updated_at=@Now\nWHERE id=@Id";
                await conn.ExecuteAsync(
                    new CommandDefinition(closeSql,
                        new
                        {
                            Status = newStatus,
                            SaleId = saleResult.SaleId,
                            Now = now,
                            UserId = scope.UserId,
                            Id = packageOrderId,
                        }, tx, cancellationToken: ct));

                // After the commit, the result carries the order id, its new status and the sale
                // result, which callers use to print or to reopen the order.
                tx.Commit();
                return new RetailPackageOrderCloseResult(packageOrderId, newStatus, saleResult);
            }
            catch
            {
                // The rollback goes through the retry helper's safe variant before the exception
                // is rethrown to the retry loop.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Picks the sale key for a close. If no sale uses the package id, or the sale with that id is
    /// not Cancelled, the package id itself is returned. Each cancelled hit derives a new key from
    /// "PKGRETRY" plus the attempt number and the package id, and checks it again. After 20
    /// attempts the last derived key is returned without another check.
    /// </summary>
    private static async Task<string> NextSaleKeyAsync(
        IDbConnection conn, IDbTransaction tx, string packageOrderId, CancellationToken ct)
    {
        var key = packageOrderId;
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT status FROM sales WHERE id=@Id", new { Id = key }, tx, cancellationToken: ct));
            if (existing != "Cancelled") return key;
            key = Ulid.Derive($"PKGRETRY{attempt}", packageOrderId);
        }
        return key;
    }

    /// <summary>
    /// Kapanışta bağlanan satış mali kayda düşmeden iptal edilirse paketi yeniden açar
    /// (status='Open', satış bağı kaldırılır). Satış iptal edilemezse ya da paket artık
    /// bu satışa bağlı değilse false döner.
    /// </summary>
    public async Task<bool> ReopenAfterAbandonedSaleAsync(
        string packageOrderId, string saleId, AuthenticatedScope scope, CancellationToken ct)
    {
        // The sale must first be abandoned successfully; if SalesService refuses, the package is
        // left untouched and false is returned.
        if (!await _sales.AbandonUnfiscalizedSaleAsync(saleId, ct)) return false;

        var now = _clock.GetUtcNow();
        var branchWide = await BranchWideAsync(scope, ct);
        using var conn = _factory.Create();
        conn.Open();
        // Runs without a transaction. The sale_id condition reopens the order only if it is still
        // linked to this sale, so a package already bound to another sale reports false even
        // though the sale was abandoned.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE retail_package_orders\n   SET status='Open', sale_id=NULL, closed_at=NULL, closed_by_user_id=NULL, updated_at=@Now\n WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND (@BranchWide=1 OR terminal_id=@TerminalId)\n   AND sale_id=@SaleId",
            new { Id = packageOrderId, scope.TenantId, scope.BranchId, scope.TerminalId, BranchWide = branchWide, SaleId = saleId, Now = now },
            cancellationToken: ct));
        return updated > 0;
    }

    /// <summary>
    /// Cancels an Open package and returns its stock in one serializable transaction: each line
    /// gets a positive reversal movement, an outbox event that points at the original movement, and
    /// a snapshot increase, and then the order is marked Cancelled.
    /// </summary>
    public async Task CancelAsync(
        string packageOrderId,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var branchWide = await BranchWideAsync(scope, ct);
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var order = await conn.QuerySingleOrDefaultAsync<PackageOrderRow>(
                new CommandDefinition(
                    "SELECT id, status, total_discount, note, cari_id, order_note, warehouse_id\nFROM retail_package_orders\nWHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND (@BranchWide=1 OR terminal_id=@TerminalId)",
                    new { Id = packageOrderId, scope.TenantId, scope.BranchId, scope.TerminalId, BranchWide = branchWide }, tx, cancellationToken: ct));
            if (order is null)
            {
                throw new RetailPackageOrderValidationException("Paket sipariş bulunamadı.", "PACKAGE_ORDER_NOT_FOUND");
            }
            if (order.status != "Open")
            {
                throw new RetailPackageOrderValidationException("Paket sipariş zaten kapatılmış veya iptal edilmiş.", "PACKAGE_ORDER_NOT_OPEN");
            }

            // Only the fields needed to restore stock are read, in line_no order; line_no is
            // needed to rebuild the deterministic event ids.
            var lines = (await conn.QueryAsync<PackageOrderLineRowWithWarehouse>(
                new CommandDefinition(
                    "SELECT l.line_no, l.product_id, l.quantity, l.unit, l.product_name, l.variant_id\nFROM retail_package_order_lines l WHERE l.package_order_id=@Id ORDER BY l.line_no",
                    new { Id = packageOrderId }, tx, cancellationToken: ct))).ToArray();

            // Stock returns to the warehouse recorded on the order; if none was recorded, the
            // caller's warehouse is used.
            var warehouseId = string.IsNullOrEmpty(order.warehouse_id) ? scope.WarehouseId : order.warehouse_id;

            foreach (var line in lines)
            {
                var reversalId = Ulid.NewUlid(now);
                // The reversal keeps movement type 'SALE' but uses document type
                // RETAIL_PACKAGE_CANCEL and the stored positive quantity, which undoes the
                // negative quantity written at creation.
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        "INSERT INTO stock_movements\n (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,\n  unit_cost, total_cost, document_id, document_type, user_id, terminal_id,\n  source_event_id, occurred_at, created_at)\nVALUES\n (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE', @Quantity, @Unit,\n  0, 0, @PackageOrderId, 'RETAIL_PACKAGE_CANCEL', @UserId, @TerminalId, @SourceEventId, @Now, @Now)",
                        new
                        {
                            Id = reversalId,
                            scope.TenantId,
                            scope.BranchId,
                            WarehouseId = warehouseId,
                            ProductId = line.product_id,
                            VariantId = line.VariantId,
                            Quantity = line.quantity,
                            Unit = line.unit,
                            PackageOrderId = packageOrderId,
                            UserId = scope.UserId,
                            TerminalId = scope.TerminalId,
                            SourceEventId = DeterministicReversalMovementEventId(packageOrderId, line.LineNo),
                            Now = now,
                        }, tx, cancellationToken: ct));

                // Finds the original sale movement through the event id that CreateAsync built
                // from the same order id and line number; a null result leaves
                // ReversalOfMovementId null in the event.
                var originalMovementId = await conn.ExecuteScalarAsync<string?>(
                    new CommandDefinition("SELECT id FROM stock_movements WHERE source_event_id=@Sid",
                        new { Sid = SalesService.DeterministicMovementEventId(packageOrderId, line.LineNo) }, tx, cancellationToken: ct));

                await StockMovementEvents.EmitAsync(
                    conn,
                    tx,
                    _dialect,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    new StockMovementEvents.Movement(
                            MovementId: reversalId,
                            WarehouseId: warehouseId,
                            ProductId: line.product_id,
                            VariantId: line.VariantId,
                            ProductName: line.product_name,
                            MovementType: "SALE",
                            QuantityScaled: line.quantity,
                            Unit: line.unit,
                            UnitCostMinor: 0,
                            TotalCostMinor: 0,
                            DocumentId: packageOrderId,
                            DocumentType: "RETAIL_PACKAGE_CANCEL",
                            Note: null,
                            ReversalOfMovementId: originalMovementId,
                            SourceEventId: DeterministicReversalMovementEventId(packageOrderId, line.LineNo),
                            UserId: scope.UserId),
                    now,
                    ct);

                // Adds the quantity back to the stock snapshot; unlike CreateAsync, the remaining
                // quantity is not checked.
                await _sales.UpsertSnapshotAsync(conn, tx, scope.TenantId, scope.BranchId, warehouseId, line.product_id, line.quantity, reversalId, now, ct, line.VariantId);
            }

            // The status update has no status condition of its own; the Open check above, inside
            // the same serializable transaction, is what guards it.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "UPDATE retail_package_orders\nSET status='Cancelled', cancelled_at=@Now, cancelled_by_user_id=@UserId, updated_at=@Now\nWHERE id=@Id",
                    new { Now = now, UserId = scope.UserId, Id = packageOrderId }, tx, cancellationToken: ct));

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        finally
        {
            tx.Dispose();
        }
    }

    private const int MaxRows = 500;

    /// <summary>
    /// Lists packages in a half-open creation time range [fromUtc, toUtc) with optional status and
    /// courier filters, newest first. Each row carries its current courier dispatch, its refund
    /// total and its terminal name. The flag is true when the result filled the MaxRows limit.
    /// </summary>
    public async Task<(IReadOnlyList<RetailPackageOrderListItem> Items, bool Truncated)> ListAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, string? status, AuthenticatedScope scope, CancellationToken ct, string? courierId = null)
    {
        var branchWide = await BranchWideAsync(scope, ct);
        using var conn = _factory.Create();
        conn.Open();
        var queryParams = new
        {
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            BranchWide = branchWide,
            Status = status,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            MaxRows,
            CourierId = courierId,
        };

        // A cheap EXISTS query runs first, so an empty range returns at once without the heavy
        // joined query. Its courier filter matches any dispatch in an active or Failed status for
        // the package.
        var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT EXISTS(
    SELECT 1 FROM retail_package_orders rpo
     WHERE rpo.tenant_id=@TenantId AND rpo.branch_id=@BranchId AND (@BranchWide=1 OR rpo.terminal_id=@TerminalId)
       AND (@Status IS NULL OR rpo.status=@Status)
       AND (@CourierId IS NULL OR EXISTS (SELECT 1 FROM courier_dispatches cdx WHERE cdx.source_type='RetailPackage' AND cdx.source_id=rpo.id AND cdx.courier_id=@CourierId AND cdx.delivery_status IN ('Assigned','Out','Delivered','Failed')))
       AND rpo.created_at >= @FromUtc AND rpo.created_at < @ToUtc)",
            queryParams, cancellationToken: ct));
        if (total == 0) return ([], false);

        // The courier filter here uses only the single latest dispatch joined below, so the two
        // queries can judge the same package differently.
        var rows = (await conn.QueryAsync<RetailPackageOrderListRow>(
            new CommandDefinition(
                $@"SELECT rpo.id AS PackageOrderId, {_dialect.TimestampAsText("rpo.created_at")} AS CreatedAt,
       COALESCE(rpo.cashier_name_snapshot, u.full_name) AS Cashier,
       rpo.declared_method AS DeclaredMethod, rpo.status AS Status,
       rpo.grand_total AS GrandTotal, rpo.sale_id AS SaleId, s.document_no AS DocumentNo,
       CAST((SELECT COUNT(*) FROM retail_package_order_lines l WHERE l.package_order_id = rpo.id) AS INTEGER) AS LineCount,
       cd.id AS DispatchId, cd.courier_id AS CourierId, cc.name AS CourierName,
       cd.delivery_status AS DispatchStatus, cd.settlement_status AS DispatchSettlementStatus,
       {_dialect.TimestampAsText("cd.dispatched_at")} AS DispatchedAt,
       {_dialect.TimestampAsText("cd.departed_at")} AS DepartedAt,
       {_dialect.TimestampAsText("cd.delivered_at")} AS DeliveredAt,
       {_dialect.BoolAsInt("rpo.settled_at_order")} AS SettledAtOrder,
       COALESCE((SELECT {_dialect.AsLong("SUM(r.total_amount)")} FROM returns r WHERE r.original_sale_id=rpo.sale_id), 0) AS RefundedTotal,
       tm.name AS TerminalName,
       rpo.declared_tendered_amount AS DeclaredTenderedAmount
  FROM retail_package_orders rpo
  JOIN users u ON u.id = rpo.user_id
  LEFT JOIN sales s ON s.id = rpo.sale_id
  -- Güncel zimmet (0322): aktif (Assigned/Out/Delivered) ya da iade bekleyen (Failed); Returned/Cancelled → paket serbest.
  LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x WHERE x.source_type='RetailPackage' AND x.source_id=rpo.id
                                               AND x.delivery_status IN ('Assigned','Out','Delivered','Failed') ORDER BY x.dispatched_at DESC LIMIT 1)
  LEFT JOIN couriers cc ON cc.id = cd.courier_id
  LEFT JOIN terminals tm ON tm.id = rpo.terminal_id
 WHERE rpo.tenant_id=@TenantId AND rpo.branch_id=@BranchId AND (@BranchWide=1 OR rpo.terminal_id=@TerminalId)
   AND (@Status IS NULL OR rpo.status=@Status)
   AND (@CourierId IS NULL OR cd.courier_id=@CourierId)
   AND rpo.created_at >= @FromUtc AND rpo.created_at < @ToUtc
 ORDER BY rpo.created_at DESC
 LIMIT @MaxRows",
                queryParams, cancellationToken: ct))).ToArray();
        // CreatedAt comes back as dialect-formatted text and is parsed with the invariant culture;
        // the other timestamps stay as text. SettledAtOrder becomes true only when the value is 1.
        var items = rows.Select(r => new RetailPackageOrderListItem(r.PackageOrderId, DateTimeOffset.Parse(r.CreatedAt, System.Globalization.CultureInfo.InvariantCulture), r.Cashier, r.DeclaredMethod, r.Status, r.GrandTotal, (int)r.LineCount, r.DocumentNo, r.SaleId, r.DispatchId, r.CourierId, r.CourierName, r.DispatchStatus, r.DispatchSettlementStatus, r.DispatchedAt, r.DepartedAt, r.DeliveredAt, r.SettledAtOrder == 1, r.RefundedTotal, r.TerminalName, r.DeclaredTenderedAmount)).ToList();
        // The result is flagged as truncated whenever exactly MaxRows rows came back, even when no
        // further rows exist.
        return (items, rows.Length >= MaxRows);
    }

    // Dapper eşlemesi: özellik adları SQL kolon adlarıyla birebir (snake_case).
#pragma warning disable IDE1006
    private sealed record PackageOrderRow(string id, string status, long total_discount, string? note, string? cari_id = null, string? order_note = null, string? warehouse_id = null);
    /// <summary>
    /// Ikram is read as a plain long here, and CloseAsync treats a value of 0 as no ikram.
    /// </summary>
    private sealed record PackageOrderLineRow(string product_id, long quantity, long unit_price, long discount_amount, string? source_barcode, long ikram_amount, string? ikram_reason, string? note = null, string? variant_id = null);
    private sealed record PackageOrderLineRowWithWarehouse(long line_no, string product_id, long quantity, string unit, string? product_name = null, string? variant_id = null)
    {
        /// <summary>
        /// Checked conversion throws OverflowException for a line number outside the int range
        /// instead of wrapping.
        /// </summary>
        public int LineNo => checked((int)line_no);
        /// <summary>
        /// A missing variant is given as an empty string, the same form CloseAsync passes for
        /// variant-less lines.
        /// </summary>
        public string VariantId => variant_id ?? string.Empty;
    }
    // Dapper kolon=property (case-insensitive) → PascalCase alanlar SQL aliasleri ile uyumludur.
    private sealed record RetailPackageOrderListRow(
        string PackageOrderId,
        string CreatedAt,
        string? Cashier,
        string DeclaredMethod,
        string Status,
        long GrandTotal,
        string? SaleId,
        string? DocumentNo,
        long LineCount,
        string? DispatchId,
        string? CourierId,
        string? CourierName,
        string? DispatchStatus,
        string? DispatchSettlementStatus,
        string? DispatchedAt,
        string? DepartedAt,
        string? DeliveredAt,
        long SettledAtOrder,
        long RefundedTotal = 0,
        string? TerminalName = null,
        long? DeclaredTenderedAmount = null);
#pragma warning restore IDE1006

    /// <summary>Paket iptalinde her satırın stok iade hareketi için deterministik olay kimliği.</summary>
    private static string DeterministicReversalMovementEventId(string packageOrderId, int lineNo)
        => packageOrderId[..20] + "C" + lineNo.ToString("D5", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets the settled_at_order flag, shown in the list as SettledAtOrder, only on Open orders of
    /// the tenant. A closed, cancelled or missing order is silently left unchanged, because the
    /// affected row count is not returned.
    /// </summary>
    public async Task SetSettledAtOrderAsync(string packageOrderId, bool value, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE retail_package_orders SET settled_at_order=@Value, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND status='Open'",
                new { Id = packageOrderId, scope.TenantId, Value = value ? 1 : 0, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Paket siparişin ham durumu (Open/ClosedCash/ClosedCard/Cancelled) ya da yoksa null.</summary>
    public async Task<string?> GetStatusAsync(string packageOrderId, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Filters by tenant only and not by branch or terminal; returns null when no such order
        // exists.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = packageOrderId, scope.TenantId }, cancellationToken: ct));
    }
}
