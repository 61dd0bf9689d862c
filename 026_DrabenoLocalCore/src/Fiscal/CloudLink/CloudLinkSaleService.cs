/*
 * Records a sale that a fiscal device reports for an open restaurant check or retail package
 * order, and closes that order in the same database transaction. RecordSaleAsync resolves the
 * order source from the device channel, handles cancellation, and checks payments and the document
 * total before opening a transaction. It then hands off to the restaurant or package path. Each
 * path reloads the order, compares its total with the device total, builds a CreateSaleCommand,
 * and creates the sale through SalesService. It then writes the fiscal transaction row and marks
 * the order closed. Every exit returns a Result with an Outcome, and optionally a short
 * confirmation code or a Turkish error text.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

public sealed class CloudLinkSaleService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SalesService _sales;
    /// <summary>
    /// Passed to the partial-sale total lookup and to the check-closed and online-order event
    /// writers so they build SQL for the active database.
    /// </summary>
    private readonly SqlDialect _dialect;

    public CloudLinkSaleService(IDbConnectionFactory factory, SalesService sales, SqlDialect dialect)
    {
        _factory = factory;
        _sales = sales;
        _dialect = dialect;
    }

    /// <summary>
    /// Checks run in a fixed order: order resolution, then cancellation, then payments, then total.
    /// A cancelled request with bad payments therefore still returns Cancelled, and it does so
    /// without touching the database.
    /// </summary>
    public async Task<Result> RecordSaleAsync(
        FiscalDeviceProfileRow profile, string orderId, CloudLinkSaleRequest request,
        DateTimeOffset now, CancellationToken ct)
    {
        if (!CloudLinkOrderService.TryResolveForChannel(profile.Channel, orderId, out var source, out var rawId))
            return new Result(Outcome.OrderNotFound);
        if (string.Equals(request.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
            return new Result(Outcome.Cancelled, ConfirmationCode: ShortCode(rawId));

        if (!TryMapPayments(request.Payments, out var payments, out var payError))
            return new Result(Outcome.BadRequest, Detail: payError);
        // A missing Totals object or documentTotal fails here, because TryParseTl rejects null or
        // blank text.
        if (!TryParseTl(request.Totals?.DocumentTotal, out var deviceTotalMinor))
            return new Result(Outcome.BadRequest, Detail: "Geçersiz belge toplamı (documentTotal).");

        // The whole read–check–write sequence runs inside the retry helper, which receives a
        // delegate that opens its own connection and transaction. A retry therefore starts clean.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
            var result = source == CloudLinkOrderSource.Package
                ? await RecordPackageAsync(conn, tx, profile, rawId, payments, deviceTotalMinor, request, now, ct)
                : await RecordRestaurantAsync(conn, tx, profile, rawId, payments, deviceTotalMinor, request, now, ct);
            // The transaction is committed even for early non-Recorded results from the inner
            // methods. Those returns all happen before the sale is created, so the commit then
            // only ends a read. An exception from a resolver or from sale creation skips Commit,
            // and the transaction is disposed uncommitted.
            tx.Commit();
            return result;
        }, ct);
    }

    /// <summary>
    /// Builds a sale from a restaurant check. The sale lines are the non-voided check lines, with
    /// their own discounts, plus one extra line per active service, cover or delivery charge. It
    /// then closes the check and, when the check belongs to an online marketplace order, links that
    /// order to the sale.
    /// </summary>
    private async Task<Result> RecordRestaurantAsync(
        IDbConnection conn, IDbTransaction tx, FiscalDeviceProfileRow profile, string checkId,
        List<CreateSalePayment> payments, long deviceTotalMinor,
        CloudLinkSaleRequest request, DateTimeOffset now, CancellationToken ct)
    {
        const string orderSql = """
SELECT id, branch_id, terminal_id, opened_by_user_id, cari_id, note, grand_total,
       lifecycle_status, sale_id
  FROM restaurant_checks
 WHERE id=@Id AND tenant_id=@TenantId AND (@BranchId IS NULL OR branch_id=@BranchId)
""";
        var check = await conn.QuerySingleOrDefaultAsync<RestaurantOrderRow>(
            new CommandDefinition(orderSql, new { Id = checkId, profile.TenantId, profile.BranchId }, tx, cancellationToken: ct));
        // The BranchId filter is skipped when the profile has no branch, so a tenant-wide device
        // can close checks in any branch of that tenant.
        if (check is null) return new Result(Outcome.OrderNotFound);
        if (check.lifecycle_status != "Open")
            return new Result(Outcome.AlreadyRecorded, ShortCode(check.sale_id ?? checkId));
        var partialSaleMinor = await RestaurantOrderEndpoints.ActivePartialSaleTotalAsync(conn, tx, _dialect, checkId, ct);
        // A check whose share was already sold partially at the till cannot be settled from the
        // device. This is reported as AmountMismatch before the totals are compared.
        if (partialSaleMinor > 0)
            return new Result(Outcome.AmountMismatch,
                Detail: "Adisyonun bir payının mali fişi kasadan kesildi; kalan tutar kasadan kapatılmalıdır.");
        // The totals must match exactly in minor units. For example, a device documentTotal of
        // "150.00" parses to 15000 and matches only a grand_total of 15000.
        if (check.grand_total != deviceTotalMinor)
            return new Result(Outcome.AmountMismatch,
                Detail: $"Cihaz toplamı {Tl(deviceTotalMinor)} ≠ adisyon {Tl(check.grand_total)}.");

        const string linesSql = """
SELECT l.id, l.product_id, l.quantity, l.unit_price, l.tax_mode, l.product_name, l.vat_rate_bp,
       p.is_online_placeholder, l.external_item_ref
  FROM restaurant_check_lines l JOIN products p ON p.id = l.product_id
 WHERE l.check_id=@Id AND l.is_voided=0 ORDER BY l.line_no
""";
        var lines = (await conn.QueryAsync<RestaurantLineRow>(
            new CommandDefinition(linesSql, new { Id = checkId }, tx, cancellationToken: ct))).ToList();

        const string discountSql = """
SELECT check_line_id, amount FROM restaurant_check_adjustments
 WHERE check_id=@Id AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')
""";
        var adjustments = (await conn.QueryAsync<CheckAdjustmentRow>(
            new CommandDefinition(discountSql, new { Id = checkId }, tx, cancellationToken: ct))).ToList();
        // Discounts and complimentary items tied to a line are summed per line id. Those with no
        // line id form the whole-sale discount. For example, the rows (L1,200), (L1,50) and
        // (null,100) give lineDiscounts[L1]=250 and discountMinor=100.
        var lineDiscounts = adjustments.Where(a => a.check_line_id is not null)
            .GroupBy(a => a.check_line_id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.amount), StringComparer.Ordinal);
        var discountMinor = adjustments.Where(a => a.check_line_id is null).Sum(a => a.amount);

        // Throws when the branch has no warehouse. The exception leaves the lambda before Commit,
        // so nothing is saved.
        var warehouseId = await ResolveWarehouseAsync(conn, tx, profile.TenantId, check.branch_id, ct);
        var saleTerminalId = await ResolveSaleTerminalAsync(conn, tx, profile, check.branch_id, check.terminal_id, ct);
        // Lines with no entry in lineDiscounts get a zero discount. FromCheckLine carries the tax
        // mode, placeholder flag, name, VAT rate and external reference alongside the base sale
        // line.
        var createLines = lines.Select(l => RestaurantCheckSaleLine.FromCheckLine(
                new CreateSaleLine(
                    ProductId: l.product_id,
                    Quantity: new QuantityScaled(l.quantity),
                    UnitPriceOverride: new MoneyMinor(l.unit_price),
                    DiscountAmount: new MoneyMinor(lineDiscounts.TryGetValue(l.id, out var d) ? d : 0), SourceBarcode: null),
                l.tax_mode, l.is_online_placeholder != 0, l.product_name, l.vat_rate_bp, l.external_item_ref))
            .ToList();

        // Hizmet (servis ücreti), kuver ve teslimat ücreti; her biri vergili fiş satırı olarak
        // eklenir böylece mali toplam hem GrandTotal'a hem de KDV ayırımına girer.
        const string chargesSql = """
SELECT adjustment_type, amount FROM restaurant_check_adjustments
 WHERE check_id=@Id AND cancelled_at IS NULL AND adjustment_type IN ('ServiceCharge','CoverCharge','DeliveryFee')
""";
        var charges = (await conn.QueryAsync<CheckChargeRow>(
            new CommandDefinition(chargesSql, new { Id = checkId }, tx, cancellationToken: ct))).ToList();
        if (charges.Count > 0)
        {
            const string chargeProductsSql = """
SELECT service_charge_product_id AS ServiceProductId, cover_charge_product_id AS CoverProductId,
       default_delivery_fee_product_id AS DeliveryProductId
  FROM branch_restaurant_settings WHERE branch_id=@BranchId
""";
            var cfgChargeProducts = await conn.QuerySingleOrDefaultAsync<ChargeSettingsRow>(
                new CommandDefinition(chargeProductsSql, new { BranchId = check.branch_id }, tx, cancellationToken: ct));
            // Each charge becomes its own sale line, priced at the charge amount with no discount.
            // The query admits only the three types, so any type other than ServiceCharge or
            // CoverCharge takes the delivery product.
            foreach (var charge in charges)
            {
                var chargeProductId = charge.adjustment_type switch
                {
                    "ServiceCharge" => cfgChargeProducts?.ServiceProductId,
                    "CoverCharge" => cfgChargeProducts?.CoverProductId,
                    _ => cfgChargeProducts?.DeliveryProductId,
                };
                // A missing branch settings row or a missing product id for any charge aborts the
                // whole sale. This return still happens before anything is written.
                if (chargeProductId is null)
                    return new Result(Outcome.BadRequest,
                        Detail: "Servis/kuver/teslimat ücreti ürünü tanımlı değil; adisyon kapatılamıyor.");
                createLines.Add(new CreateSaleLine(
                    ProductId: chargeProductId,
                    Quantity: new QuantityScaled(1000),
                    UnitPriceOverride: new MoneyMinor(charge.amount),
                    DiscountAmount: MoneyMinor.Zero, SourceBarcode: null));
            }
        }

        const string onlineLinkSql = "SELECT id AS OrderId, provider_code AS ProviderCode, provider_order_id AS ProviderOrderId FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@TenantId";
        var online = await conn.QuerySingleOrDefaultAsync<OnlineLinkRow>(
            new CommandDefinition(onlineLinkSql, new { Id = checkId, profile.TenantId }, tx, cancellationToken: ct));

        // The check id is the command's first argument. The sales channel is "online:" plus the
        // provider code when a marketplace order points at this check, otherwise "restaurant". The
        // provider order id is passed only in the online case.
        var command = new CreateSaleCommand(
            checkId, profile.TenantId, check.branch_id, saleTerminalId, warehouseId,
            check.opened_by_user_id, null, check.cari_id, new MoneyMinor(discountMinor), check.note,
            createLines, payments, null, null, false,
            online is null ? "restaurant" : $"online:{online.ProviderCode}",
            online?.ProviderOrderId);

        // Sale creation can report that the sale already existed. In that case FinalizeFiscalAsync
        // writes nothing, and the result below becomes AlreadyRecorded.
        var sale = await _sales.CreateSaleWithinTransactionAsync(command, conn, tx, now, ct);
        await FinalizeFiscalAsync(conn, tx, sale, profile, check.branch_id, saleTerminalId, request, now, ct);

        // The check is closed and stamped with the sale id even when the sale already existed, and
        // row_version is bumped on each run.
        const string checkSql = @"UPDATE restaurant_checks
   SET sale_id=@SaleId, lifecycle_status='Closed', settlement_status='Paid',
       closed_at=@Now, row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Id";
        await conn.ExecuteAsync(new CommandDefinition(checkSql,
            new { SaleId = sale.SaleId, Now = Iso(now), UserId = check.opened_by_user_id, Id = checkId }, tx, cancellationToken: ct));
        // The closed event carries the sale's computed grand total and VAT, not the device total,
        // although the two were already checked as equal against the check total.
        await RestaurantCheckEvents.EmitClosedAsync(
            conn,
            tx,
            _dialect,
            new Auth.AuthenticatedScope(profile.TenantId, check.branch_id, saleTerminalId, warehouseId, check.opened_by_user_id),
            checkId,
            sale.SaleId,
            sale.GrandTotal.Minor,
            sale.TotalVat.Minor,
            now,
            ct);

        // The linked marketplace order gets the sale id and an order event. An empty check
        // terminal id is passed to the event as null.
        if (online is not null)
        {
            const string onlineOrderSql = "UPDATE online_marketplace_orders SET sale_id=@SaleId, updated_at=@Now, row_version=row_version+1 WHERE id=@OrderId AND tenant_id=@TenantId";
            await conn.ExecuteAsync(new CommandDefinition(onlineOrderSql, new { SaleId = sale.SaleId, Now = now, OrderId = online.OrderId, profile.TenantId }, tx, cancellationToken: ct));
            await OnlineOrderEvents.EmitForOrderAsync(
                conn, tx, _dialect, profile.TenantId, string.IsNullOrEmpty(check.terminal_id) ? null : check.terminal_id,
                online.OrderId, now, ct);
        }
        return new Result(sale.WasAlreadyCreated ? Outcome.AlreadyRecorded : Outcome.Recorded,
            ConfirmationCode: ShortCode(sale.DocumentNo));
    }

    /// <summary>
    /// Builds a sale from a retail package order. Its lines already hold per-line discounts and
    /// barcodes, and the order carries its own total discount. Unlike the restaurant path, it has
    /// no partial-sale check, no charge lines and no online link.
    /// </summary>
    private async Task<Result> RecordPackageAsync(
        IDbConnection conn, IDbTransaction tx, FiscalDeviceProfileRow profile, string packageId,
        List<CreateSalePayment> payments, long deviceTotalMinor,
        CloudLinkSaleRequest request, DateTimeOffset now, CancellationToken ct)
    {
        const string orderSql = """
SELECT id, branch_id, terminal_id, user_id, note, total_discount, grand_total, status, sale_id
  FROM retail_package_orders
 WHERE id=@Id AND tenant_id=@TenantId AND (@BranchId IS NULL OR branch_id=@BranchId)
""";
        var order = await conn.QuerySingleOrDefaultAsync<PackageOrderRow>(
            new CommandDefinition(orderSql, new { Id = packageId, profile.TenantId, profile.BranchId }, tx, cancellationToken: ct));
        if (order is null) return new Result(Outcome.OrderNotFound);
        // Any status other than Open, including either closed status set below, returns
        // AlreadyRecorded with a code from the sale id or the package id.
        if (order.status != "Open")
            return new Result(Outcome.AlreadyRecorded, ShortCode(order.sale_id ?? packageId));
        if (order.grand_total != deviceTotalMinor)
            return new Result(Outcome.AmountMismatch,
                Detail: $"Cihaz toplamı {Tl(deviceTotalMinor)} ≠ sipariş {Tl(order.grand_total)}.");

        const string linesSql = """
SELECT product_id, quantity, unit_price, discount_amount, source_barcode
  FROM retail_package_order_lines WHERE package_order_id=@Id ORDER BY line_no
""";
        var lines = (await conn.QueryAsync<OrderLineRow>(
            new CommandDefinition(linesSql, new { Id = packageId }, tx, cancellationToken: ct))).ToList();

        var warehouseId = await ResolveWarehouseAsync(conn, tx, profile.TenantId, order.branch_id, ct);
        var saleTerminalId = await ResolveSaleTerminalAsync(conn, tx, profile, order.branch_id, order.terminal_id, ct);
        var createLines = lines.Select(l => new CreateSaleLine(
                l.product_id, new QuantityScaled(l.quantity), new MoneyMinor(l.unit_price),
                new MoneyMinor(l.discount_amount), l.source_barcode))
            .ToList();

        var command = new CreateSaleCommand(
            packageId, profile.TenantId, order.branch_id, saleTerminalId, warehouseId,
            order.user_id, null, null, new MoneyMinor(order.total_discount), order.note,
            createLines, payments, null, null, true, null, null);

        var sale = await _sales.CreateSaleWithinTransactionAsync(command, conn, tx, now, ct);
        await FinalizeFiscalAsync(conn, tx, sale, profile, order.branch_id, saleTerminalId, request, now, ct);

        // A single card or meal-card payment is enough to close the order as ClosedCard. For
        // example, CASH plus EFT_POS gives ClosedCard, while only CASH gives ClosedCash.
        var paidByCard = payments.Any(p => p.Method is "CARD" or "MEAL_CARD");
        const string closeSql = """
UPDATE retail_package_orders
   SET status=@Status, sale_id=@SaleId, closed_at=@Now, closed_by_user_id=@UserId, updated_at=@Now
 WHERE id=@Id
""";
        await conn.ExecuteAsync(new CommandDefinition(closeSql,
            new { Status = paidByCard ? "ClosedCard" : "ClosedCash", SaleId = sale.SaleId, Now = Iso(now), UserId = order.user_id, Id = packageId },
            tx, cancellationToken: ct));
        return new Result(sale.WasAlreadyCreated ? Outcome.AlreadyRecorded : Outcome.Recorded,
            ConfirmationCode: ShortCode(sale.DocumentNo));
    }

    /// <summary>
    /// Marks the sale as fiscally completed and inserts one fiscal transaction row for it. Nothing
    /// is done when the sale already existed, so repeating the same request adds no second fiscal
    /// row.
    /// </summary>
    private async Task FinalizeFiscalAsync(
        IDbConnection conn, IDbTransaction tx, SaleResult saleResult, FiscalDeviceProfileRow profile,
        string branchId, string terminalId, CloudLinkSaleRequest request, DateTimeOffset now, CancellationToken ct)
    {
        if (saleResult.WasAlreadyCreated) return;

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sales SET fiscal_status='FiscalCompleted' WHERE id=@Id",
            new { Id = saleResult.SaleId }, tx, cancellationToken: ct));

        // The VAT breakdown groups the request items by VAT rate, with a null rate counted as 0,
        // and sums the parsed amounts. Unparseable amounts add 0. For example, items (18,"10.00"),
        // (18,"5.50") and (null,"2") give [{VatRate:18,Amount:1550},{VatRate:0,Amount:200}].
        var vatJson = JsonSerializer.Serialize(
            (request.Items ?? new List<CloudLinkSaleItem>())
                .GroupBy(i => i.VatRate.GetValueOrDefault())
                .Select(g => new { VatRate = g.Key, Amount = g.Sum(x => TryParseTl(x.Amount, out var m) ? m : 0L) }));

        const string insertSql = """
INSERT INTO fiscal_transactions
  (id, tenant_id, branch_id, terminal_id, sale_id, device_serial, device_model,
   device_transaction_id, amount_sent, vat_breakdown_json, started_at, finished_at,
   status, device_response_code, fiscal_receipt_no)
VALUES
  (@Id, @TenantId, @BranchId, @TerminalId, @SaleId, @Serial, 'HUGIN_S1',
   @DevTxn, @Amount, @Vat, @Now, @Now, 'FiscalCompleted', 'OK', NULL)
""";
        // The row id is a ULID made from now. The device transaction id reuses the sale id, and
        // amount_sent is the sale's grand total in minor units.
        await conn.ExecuteAsync(new CommandDefinition(insertSql, new
        {
            Id = Ulid.NewUlid(now),
            profile.TenantId,
            BranchId = branchId,
            TerminalId = terminalId,
            SaleId = saleResult.SaleId,
            Serial = profile.SerialNumber,
            DevTxn = saleResult.SaleId,
            Amount = saleResult.GrandTotal.Minor,
            Vat = vatJson,
            Now = Iso(now),
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Chooses the terminal for the sale. It keeps the order's terminal unless the profile names a
    /// different one that exists in the same tenant and branch. An unknown profile terminal
    /// silently falls back to the order's terminal.
    /// </summary>
    private static async Task<string> ResolveSaleTerminalAsync(
        IDbConnection conn, IDbTransaction tx, FiscalDeviceProfileRow profile,
        string branchId, string orderTerminalId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(profile.TerminalId)
            || string.Equals(profile.TerminalId, orderTerminalId, StringComparison.Ordinal))
            return orderTerminalId;

        const string sql = "SELECT COUNT(*) FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId";
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql,
            new { Id = profile.TerminalId, profile.TenantId, BranchId = branchId }, tx, cancellationToken: ct));
        return count > 0 ? profile.TerminalId : orderTerminalId;
    }

    /// <summary>
    /// Picks a warehouse of the branch, preferring the one flagged as default, and throws when the
    /// branch has none.
    /// </summary>
    private static async Task<string> ResolveWarehouseAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, CancellationToken ct)
    {
        const string sql = """
SELECT id FROM warehouses
 WHERE tenant_id=@TenantId AND branch_id=@BranchId
 ORDER BY is_default DESC LIMIT 1
""";
        var warehouseId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql,
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        return warehouseId ?? throw new InvalidOperationException("Şube için depo bulunamadı.");
    }

    /// <summary>
    /// Converts every device payment or none. The first unsupported type or unparseable amount
    /// stops the loop and returns an error, and a null or empty list is rejected. Each payment is
    /// created with a zero second amount, and a blank bank reference becomes null.
    /// </summary>
    private static bool TryMapPayments(
        IReadOnlyList<CloudLinkSalePayment>? devicePayments, out List<CreateSalePayment> payments, out string? error)
    {
        payments = new List<CreateSalePayment>();
        error = null;
        if (devicePayments is null || devicePayments.Count == 0)
        {
            error = "Ödeme bilgisi yok.";
            return false;
        }
        foreach (var payment in devicePayments)
        {
            var method = MapPaymentMethod(payment.Type);
            if (method is null)
            {
                error = "Desteklenmeyen ödeme türü: " + payment.Type;
                return false;
            }
            if (!TryParseTl(payment.Amount, out var amountMinor))
            {
                error = "Geçersiz ödeme tutarı.";
                return false;
            }
            payments.Add(new CreateSalePayment(
                method, new MoneyMinor(amountMinor), MoneyMinor.Zero,
                string.IsNullOrWhiteSpace(payment.BankReferenceNo) ? null : payment.BankReferenceNo));
        }
        return true;
    }

    /// <summary>
    /// Maps device payment type names to sale payment methods. Any other value, including null,
    /// gives null, which TryMapPayments reports as an unsupported type.
    /// </summary>
    private static string? MapPaymentMethod(string? huginType) => huginType switch
    {
        "EFT_POS" => "CARD",
        "CASH" => "CASH",
        "VOUCHER_POS" => "MEAL_CARD",
        _ => null,
    };

    /// <summary>
    /// Parses a decimal lira amount into minor units with the invariant culture, rounding half away
    /// from zero. For example, "12.345" gives 1235, and "1,234.50" gives 123450, because thousands
    /// separators are allowed. Blank input or a failed parse returns false with minor set to 0.
    /// </summary>
    private static bool TryParseTl(string? tl, out long minor)
    {
        minor = 0;
        if (string.IsNullOrWhiteSpace(tl)) return false;
        if (!decimal.TryParse(tl, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return false;
        minor = (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Formats minor units back to a lira string with two decimals, for example 123450 becomes
    /// "1234.50". It is used only in mismatch messages.
    /// </summary>
    private static string Tl(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text form of the timestamp at whole-second precision, used for the closed_at, updated_at,
    /// started_at and finished_at columns written here.
    /// </summary>
    private static string Iso(DateTimeOffset now) => now.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Builds a short confirmation code from the last six digits of the input when it has at least
    /// six digits. Otherwise it uses the last six characters, or the whole string if shorter, in
    /// upper case. For example, "abc-12" has only two digits and so gives "ABC-12".
    /// </summary>
    private static string ShortCode(string s)
    {
        var digits = new string(s.Where(char.IsDigit).ToArray());
        if (digits.Length >= 6) return digits.Substring(digits.Length - 6);
        var tail = s.Length >= 6 ? s.Substring(s.Length - 6) : s;
        return tail.ToUpperInvariant();
    }

    /// <summary>
    /// Carries the outcome to the caller. ConfirmationCode is set for Cancelled, AlreadyRecorded
    /// and Recorded, and Detail holds the human-readable reason for BadRequest and AmountMismatch.
    /// </summary>
    public sealed record Result(Outcome Outcome, string? ConfirmationCode = null, string? Detail = null);

    /// <summary>
    /// Parameter names match the selected column names so that Dapper can map each row by name.
    /// </summary>
    private sealed record RestaurantOrderRow(
        string id, string branch_id, string terminal_id, string opened_by_user_id, string? cari_id,
        string? note, long grand_total, string lifecycle_status, string? sale_id);

    private sealed record PackageOrderRow(
        string id, string branch_id, string terminal_id, string user_id, string? note,
        long total_discount, long grand_total, string status, string? sale_id);

    private sealed record OrderLineRow(
        string product_id, long quantity, long unit_price, long discount_amount, string? source_barcode);

    /// <summary>
    /// is_online_placeholder is read as a number and treated as true when it is nonzero.
    /// </summary>
    private sealed record RestaurantLineRow(
        string id, string product_id, long quantity, long unit_price, string tax_mode, string product_name,
        long vat_rate_bp, long is_online_placeholder, string? external_item_ref);

    private sealed record OnlineLinkRow(string OrderId, string ProviderCode, string? ProviderOrderId);

    private sealed record CheckAdjustmentRow(string? check_line_id, long amount);

    private sealed record CheckChargeRow(string adjustment_type, long amount);

    /// <summary>
    /// Filled through the AS aliases in the charge products query. A missing branch settings row
    /// leaves the whole record null.
    /// </summary>
    private sealed record ChargeSettingsRow(string? ServiceProductId, string? CoverProductId, string? DeliveryProductId);

    /// <summary>
    /// Each member has an explicit number, so reordering or inserting members does not change the
    /// stored or transmitted values.
    /// </summary>
    public enum Outcome
    {
        Recorded = 0,
        AlreadyRecorded = 1,
        Cancelled = 2,
        OrderNotFound = 3,
        AmountMismatch = 4,
        BadRequest = 5,
    }
}
