/*
 * Loads one sale from the local database and turns it into a loyalty quote request. LoadSaleAsync
 * reads the sale and its lines, the latest completed fiscal receipt number and the customer's
 * contact details, all over one connection. It returns null when the sale does not exist for the
 * tenant. Its SaleForLoyalty result goes to the static BuildSnapshot, which copies the amounts and
 * derives the sales channel and a UTC timestamp. ResolvedLoyaltySettings stands apart and only
 * reports whether the settings are complete enough to use.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Loyalty.Contract;

namespace Drabeno.LocalCore.Loyalty;

public sealed record ResolvedLoyaltySettings(bool Enabled, string? BaseUrl, string? AgentToken, DateTimeOffset? EnabledSince, bool CommandsEnabled = false)
{
    /// <summary>
    /// True only when Enabled is set and both BaseUrl and AgentToken are non-blank; EnabledSince
    /// and CommandsEnabled do not affect it.
    /// </summary>
    public bool IsUsable => Enabled && !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(AgentToken);
}

public sealed class LoyaltySnapshotBuilder
{
    private readonly IDbConnectionFactory _factory;
    public LoyaltySnapshotBuilder(IDbConnectionFactory factory) => _factory = factory;

    public async Task<SaleForLoyalty?> LoadSaleAsync(string tenantId, string saleId, CancellationToken ct)
    {
        // The connection is opened once and shared by every query below, then disposed when the
        // method returns.
        using var conn = _factory.Create();
        conn.Open();

        // The LEFT JOIN keeps sales that have no restaurant check, in which case CheckType and
        // OrderSource come back null. ChannelOf then maps that sale to RETAIL. Only this query
        // filters by tenant.
        var sale = await conn.QuerySingleOrDefaultAsync<SaleRow>(new CommandDefinition(
            @"SELECT s.id AS Id, s.tenant_id AS TenantId, s.branch_id AS BranchId, s.terminal_id AS TerminalId,
       s.customer_id AS CustomerId, s.document_no AS DocumentNo, s.status AS Status,
       s.fiscal_status AS FiscalStatus, s.subtotal_net AS SubtotalNet, s.total_vat AS TotalVat,
       s.total_discount AS TotalDiscount, s.grand_total AS GrandTotal, s.currency AS Currency,
       s.completed_at AS CompletedAt, s.created_at AS CreatedAt,
       c.check_type AS CheckType, c.order_source AS OrderSource
FROM sales s
LEFT JOIN restaurant_checks c ON c.sale_id = s.id
WHERE s.id=@SaleId AND s.tenant_id=@TenantId",
            new { SaleId = saleId, TenantId = tenantId }, cancellationToken: ct));
        // A missing sale stops the method here, so no further queries run.
        if (sale == null) return null;

        // The inner join with products drops any line whose product row is missing. Ordering by
        // line_no keeps the snapshot lines in the sale's order.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            @"SELECT l.id AS Id, l.product_id AS ProductId, l.product_name AS ProductName, l.quantity AS Quantity,
       l.unit AS Unit, l.unit_price AS UnitPrice, l.discount_amount AS DiscountAmount,
       l.line_net AS LineNet, l.vat_amount AS VatAmount, l.line_total AS LineTotal,
       l.vat_rate_bp AS VatRateBp, l.source_barcode AS SourceBarcode,
       p.category_id AS CategoryId
FROM sale_lines l
JOIN products p ON p.id = l.product_id
WHERE l.sale_id=@SaleId
ORDER BY l.line_no",
            new { SaleId = saleId }, cancellationToken: ct))).ToList();

        // Takes the most recently finished FiscalCompleted transaction, or null when there is
        // none.
        var fiscalReceiptNo = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@SaleId AND status='FiscalCompleted' ORDER BY finished_at DESC LIMIT 1",
            new { SaleId = saleId }, cancellationToken: ct));

        string? customerPhone = null, customerName = null, customerEmail = null;
        // The customer lookup runs only when a customer is set. If the row is not found, all three
        // contact fields stay null through the ?. operators.
        if (!string.IsNullOrWhiteSpace(sale.CustomerId))
        {
            var cari = await conn.QuerySingleOrDefaultAsync<CariRow>(new CommandDefinition(
                @"SELECT unvan AS Unvan, telefon AS Telefon, eposta AS Eposta FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = sale.CustomerId, TenantId = tenantId }, cancellationToken: ct));
            customerName = cari?.Unvan;
            customerPhone = LoyaltyPhone.ToE164(cari?.Telefon);
            customerEmail = cari?.Eposta;
        }

        return new SaleForLoyalty(sale, lines, fiscalReceiptNo, customerName, customerPhone, customerEmail);
    }

    public static QuoteRequestDto BuildSnapshot(SaleForLoyalty sale, string memberId)
    {
        var s = sale.Sale;
        // Falls back to the creation time when the sale has no completion time.
        var completedRaw = s.CompletedAt ?? s.CreatedAt;
        return new QuoteRequestDto
        {
            ExternalSaleId = s.Id,
            MemberId = memberId,
            BranchId = s.BranchId,
            TerminalId = s.TerminalId,
            IndustryType = "RESTAURANT",
            SalesChannel = ChannelOf(s.CheckType, s.OrderSource),
            Timestamp = ToIso(completedRaw),
            Currency = string.IsNullOrWhiteSpace(s.Currency) ? "TRY" : s.Currency,
            GrossTotalKurus = s.SubtotalNet + s.TotalVat + s.TotalDiscount,
            DiscountTotalKurus = s.TotalDiscount,
            NetTotalKurus = s.GrandTotal,
            TaxTotalKurus = s.TotalVat,
            Lines = sale.Lines.Select(l => new SaleLineSnapshotDoc
            {
                ExternalLineId = l.Id,
                Sku = l.ProductId,
                ProductName = l.ProductName,
                Barcode = l.SourceBarcode,
                Quantity = checked((int)l.Quantity),
                Unit = l.Unit,
                UnitPriceKurus = l.UnitPrice,
                GrossKurus = l.LineTotal + l.DiscountAmount,
                DiscountKurus = l.DiscountAmount,
                NetKurus = l.LineTotal,
                TaxRateBp = checked((int)l.VatRateBp)
            }).ToList()
        };
    }

    /// <summary>
    /// Order source takes precedence over check type, so ("Table", "QR") yields ONLINE_ORDER.
    /// Matching is exact and case-sensitive, and any unknown check type yields RETAIL.
    /// </summary>
    public static string ChannelOf(string? checkType, string? orderSource)
    {
        if (orderSource is "Online" or "QR" or "ThirdParty") return "ONLINE_ORDER";
        return checkType switch
        {
            "Table" => "DINE_IN",
            "Takeaway" => "TAKEAWAY",
            "Delivery" => "DELIVERY",
            _ => "RETAIL"
        };
    }

    /// <summary>
    /// Handles whichever value type the mapper produced. A DateTime of any Kind is relabelled as
    /// UTC without shifting its clock value. A string without an offset is parsed as UTC. A null or
    /// unparseable value falls back to the current UTC time.
    /// </summary>
    private static string ToIso(object? value) => value switch
    {
        DateTimeOffset dto => dto.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        string s when DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var p)
            => p.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        _ => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
    };

    /// <summary>
    /// Dapper fills these properties by the column aliases in the sale query. The long amounts are
    /// copied unscaled into the snapshot's Kurus fields. For example, SubtotalNet 10000, TotalVat
    /// 1800 and TotalDiscount 500 give a gross total of 12300.
    /// </summary>
    public sealed class SaleRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string? CustomerId { get; set; }
        public string DocumentNo { get; set; } = "";
        public string Status { get; set; } = "";
        public string FiscalStatus { get; set; } = "";
        public long SubtotalNet { get; set; }
        public long TotalVat { get; set; }
        public long TotalDiscount { get; set; }
        public long GrandTotal { get; set; }
        public string? Currency { get; set; }
        public object? CompletedAt { get; set; }
        public object? CreatedAt { get; set; }
        public string? CheckType { get; set; }
        public string? OrderSource { get; set; }
    }

    /// <summary>
    /// Filled by the column aliases in the line query. GrossKurus is built as LineTotal plus
    /// DiscountAmount, so 900 plus 100 gives 1000.
    /// </summary>
    public sealed class LineRow
    {
        public string Id { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public long Quantity { get; set; }
        public string Unit { get; set; } = "";
        public long UnitPrice { get; set; }
        public long DiscountAmount { get; set; }
        public long LineNet { get; set; }
        public long VatAmount { get; set; }
        public long LineTotal { get; set; }
        public long VatRateBp { get; set; }
        public string? SourceBarcode { get; set; }
        public string? CategoryId { get; set; }
    }

    /// <summary>
    /// Holds the name, phone and email columns of the customer account row read in LoadSaleAsync.
    /// </summary>
    private sealed class CariRow
    {
        public string? Unvan { get; set; }
        public string? Telefon { get; set; }
        public string? Eposta { get; set; }
    }
}

/// <summary>
/// Bundles everything LoadSaleAsync gathered. The phone has already been passed through
/// LoyaltyPhone.ToE164.
/// </summary>
public sealed record SaleForLoyalty(
    LoyaltySnapshotBuilder.SaleRow Sale,
    IReadOnlyList<LoyaltySnapshotBuilder.LineRow> Lines,
    string? FiscalReceiptNo,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerEmail);
