/*
 * Turns an incoming caller's phone number into a customer picture for one tenant. ResolveAsync
 * normalizes the number, opens one connection and runs its queries in order: the customer lookup,
 * a count of other accounts sharing the number, the addresses, and two recent-order queries
 * (restaurant delivery checks and retail package orders). The two order lists are merged, sorted
 * by opening time and cut to the limit. Each remaining order then gets its own item-summary query
 * and a status from Classify, judged against the injected clock. Timestamps travel as text;
 * ParseInstant reads them and Iso writes them back as round-trip ISO strings.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// CallerID müşteri çözümleyici.
///
/// Bir arayan telefon numarasından <c>customers</c> + <c>customer_addresses</c> + son siparişleri
/// tek veritabanı bağlantısı üzerinden çözer.
/// </summary>
public sealed class CallerIdCustomerResolver
{
    /// <summary>
    /// Used twice: as the SQL LIMIT for each order source and as the in-memory Take after merging,
    /// so up to ten rows are fetched but at most five are returned.
    /// </summary>
    private const int RecentOrderLimit = 5;
    /// <summary>
    /// Number of order lines named in a summary; any further lines appear only as a "+N" count.
    /// </summary>
    private const int ItemsInSummary = 3;

    /// <summary>Yakın zamanda kapatıldı: bu eşiğin altındaki kapanmış sipariş <c>Closed</c>.</summary>
    internal static readonly TimeSpan RecentClosedWindow = TimeSpan.FromMinutes(60);

    /// <summary>"Aktif" sayılan siparişin en eski açılış süresi (güvenlik tavanı).</summary>
    internal static readonly TimeSpan ActiveMaxAge = TimeSpan.FromHours(24);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies "now" for the age windows in Classify; the constructor falls back to the system
    /// clock when none is passed.
    /// </summary>
    private readonly TimeProvider _clock;

    public CallerIdCustomerResolver(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider? clock = null)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Normalize telefon üzerinden <c>customers</c> + adres + son siparişleri çözümler.
    /// Telefon hiçbir müşteriyle eşleşmezse <see cref="Resolution.Customer"/> null döner.
    /// </summary>
    public async Task<Resolution> ResolveAsync(string tenantId, string? rawPhone, CancellationToken ct)
    {
        // A null result means the number could not be normalized; the method then returns before
        // opening a connection, with Normalized and Customer both null.
        var normalized = PhoneNormalization.Normalize(rawPhone);
        if (normalized is null)
        {
            return new Resolution(null, null, false, null,
                Array.Empty<CallerAddressDto>(), Array.Empty<CallerRecentOrderDto>());
        }

        // This one connection serves every query below, including the per-order queries in
        // BuildItemsSummaryAsync, and is disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();

        // 1) Normalize numarayla aktif müşteri; ilk eşleşen kayıt birincil kabul edilir.
        var matches = (await SafeListQuery.QueryListSafeAsync<CustomerRow>(conn, new CommandDefinition("""
            SELECT c.id AS "Id", c.name AS "Unvan",
                   (SELECT ch.id FROM cari_hesap ch
                     WHERE ch.tenant_id=c.tenant_id AND ch.customer_id=c.id AND ch.is_active=1) AS "CariId"
              FROM customers c
             WHERE c.tenant_id=@TenantId AND c.phone_normalized=@Norm AND c.is_active=1
            """,
            new { TenantId = tenantId, Norm = normalized }, cancellationToken: ct))).ToList();

        // Unknown but valid number: Normalized is filled while Customer stays null, so callers can
        // tell this case apart from an unusable number.
        if (matches.Count == 0)
        {
            return new Resolution(normalized, null, false, null,
                Array.Empty<CallerAddressDto>(), Array.Empty<CallerRecentOrderDto>());
        }

        // The query has no ORDER BY, so when several customers share the number, the database
        // decides which one comes first and becomes primary.
        var primary = matches[0];

        // 2) Multiple-match: aynı tenant'taki başka bir cari aynı normalize numarayı taşıyor mu?
        var hiddenSiblings = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
            SELECT COUNT(*) FROM cari_hesap
             WHERE tenant_id=@TenantId AND normalized_phone=@Norm AND is_active=1
               AND (customer_id IS NULL OR customer_id <> @CustomerId)
            """,
            new { TenantId = tenantId, Norm = normalized, CustomerId = primary.Id }, cancellationToken: ct));
        // True if more than one customer row matched or any active account with the same number is
        // not linked to the primary customer; unlinked accounts (customer_id NULL) count too.
        // Example: one customer plus one unlinked account gives true.
        var multiple = matches.Count > 1 || hiddenSiblings > 0;

        // 3) Bu müşterinin adresleri — varsayılan/son kullanılan öncelikli.
        var addressRows = await SafeListQuery.QueryListSafeAsync<AddressRow>(conn, new CommandDefinition("""
            SELECT id AS "Id", title AS "Title", address AS "Address", region AS "Region",
                   phone AS "Phone"
              FROM customer_addresses
             WHERE customer_id=@CustomerId AND deleted_at IS NULL
             ORDER BY is_default DESC, last_used_at DESC, created_at DESC
            """,
            new { CustomerId = primary.Id }, cancellationToken: ct));
        // Row order comes from the ORDER BY (default first, then most recently used, then newest),
        // so IsPrimary marks only index 0. Region is mapped to District and City is always null.
        var addresses = addressRows.Select((a, i) => new CallerAddressDto(
            Id: a.Id,
            Title: NullIfBlank(a.Title),
            Address: a.Address,
            District: NullIfBlank(a.Region),
            City: null,
            Phone: NullIfBlank(a.Phone),
            IsPrimary: i == 0)).ToList();

        // 4) Son siparişler — restoran Delivery adisyonu + retail paket siparişi birleşik.
        //    Restoran adisyonu için mutfak durumu kitchen_status sayaçlarından; her iki kaynak için
        //    teslimat durumu courier_dispatches'ten türetilir.
        var ts = _dialect.TimestampAsText;
        // One parameter object shared by both order queries.
        var args = new { TenantId = tenantId, CustomerId = primary.Id, Limit = RecentOrderLimit };
        // Only Delivery-type checks are read. The join takes the latest dispatch in one of four
        // statuses. The courier name falls back from the courier record to the user to the check's
        // own column. Both kitchen counts skip voided lines.
        var restaurantRows = (await SafeListQuery.QueryListSafeAsync<OrderRow>(conn, new CommandDefinition(
            $$$"""
            SELECT rc.id AS "Id", rc.check_no AS "CheckNo", {{{ts("rc.opened_at")}}} AS "OpenedAt",
                   {{{ts("rc.closed_at")}}} AS "ClosedAt",
                   rc.grand_total AS "GrandTotal", rc.lifecycle_status AS "LifecycleStatus",
                   rc.settlement_status AS "SettlementStatus", rc.fulfillment_status AS "FulfillmentStatus",
                   rc.delivery_address_snapshot AS "DeliveryAddressSnapshot",
                   COALESCE(cc.name, cu.full_name, rc.delivery_courier_name) AS "CourierName",
                   cd.delivery_status AS "DispatchStatus",
                   COALESCE({{{ts("cd.departed_at")}}}, {{{ts("rc.courier_departed_at")}}}) AS "DepartedAt",
                   COALESCE({{{ts("cd.delivered_at")}}}, {{{ts("rc.delivered_at")}}}) AS "DeliveredAt",
                   {{{_dialect.BoolAsInt("brs.delivery_tracking_enabled")}}} AS "TrackingEnabled",
                   (SELECT COUNT(*) FROM restaurant_check_lines l
                     WHERE l.check_id=rc.id AND NOT l.is_voided AND l.kitchen_status IN ('Queued','Sent')) AS "KitchenPending",
                   (SELECT COUNT(*) FROM restaurant_check_lines l
                     WHERE l.check_id=rc.id AND NOT l.is_voided AND l.kitchen_status IN ('Ready','Served')) AS "KitchenReady"
              FROM restaurant_checks rc
              LEFT JOIN branch_restaurant_settings brs ON brs.branch_id = rc.branch_id
              LEFT JOIN users cu ON cu.id = rc.courier_user_id
              LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x
                                                          WHERE x.source_type='RestaurantCheck' AND x.source_id=rc.id
                                                            AND x.delivery_status IN ('Assigned','Out','Delivered','Failed')
                                                          ORDER BY x.dispatched_at DESC LIMIT 1)
              LEFT JOIN couriers cc ON cc.id = cd.courier_id
             WHERE rc.tenant_id=@TenantId AND rc.customer_id=@CustomerId AND rc.check_type='Delivery'
             ORDER BY rc.opened_at DESC
             LIMIT @Limit
            """, args, cancellationToken: ct))).ToList();

        // Retail rows select no CheckNo, FulfillmentStatus, TrackingEnabled or kitchen counts, so
        // those keep their defaults (null or 0). ClosedAt falls back to the cancellation time.
        var retailRows = (await SafeListQuery.QueryListSafeAsync<OrderRow>(conn, new CommandDefinition(
            $$$"""
            SELECT rpo.id AS "Id", {{{ts("rpo.created_at")}}} AS "OpenedAt",
                   COALESCE({{{ts("rpo.closed_at")}}}, {{{ts("rpo.cancelled_at")}}}) AS "ClosedAt",
                   rpo.grand_total AS "GrandTotal", rpo.status AS "LifecycleStatus",
                   rpo.delivery_address_snapshot AS "DeliveryAddressSnapshot",
                   cc.name AS "CourierName", cd.delivery_status AS "DispatchStatus",
                   {{{ts("cd.departed_at")}}} AS "DepartedAt", {{{ts("cd.delivered_at")}}} AS "DeliveredAt"
              FROM retail_package_orders rpo
              LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x
                                                          WHERE x.source_type='RetailPackage' AND x.source_id=rpo.id
                                                            AND x.delivery_status IN ('Assigned','Out','Delivered','Failed')
                                                          ORDER BY x.dispatched_at DESC LIMIT 1)
              LEFT JOIN couriers cc ON cc.id = cd.courier_id
             WHERE rpo.tenant_id=@TenantId AND rpo.customer_id=@CustomerId
             ORDER BY rpo.created_at DESC
             LIMIT @Limit
            """, args, cancellationToken: ct))).ToList();

        // Source decides which line table BuildItemsSummaryAsync reads.
        foreach (var r in restaurantRows) r.Source = "restaurant";
        foreach (var r in retailRows)
        {
            r.Source = "retail";
            // Retail statuses are folded into three values: anything other than Open or Cancelled
            // becomes Closed. The next line reads this folded value, so the two lines must stay in
            // this order.
            r.LifecycleStatus = r.LifecycleStatus == "Open" ? "Open" : r.LifecycleStatus == "Cancelled" ? "Cancelled" : "Closed";
            r.SettlementStatus = r.LifecycleStatus == "Closed" ? "Paid" : "Unpaid";
        }

        // Read once so that every order is classified against the same instant.
        var now = _clock.GetUtcNow();
        // Unparseable opening times sort last through MinValue. Example: five restaurant rows plus
        // three retail rows give eight, and the five newest are kept.
        var recentRows = restaurantRows.Concat(retailRows)
            .OrderByDescending(r => ParseInstant(r.OpenedAt) ?? DateTimeOffset.MinValue)
            .Take(RecentOrderLimit)
            .ToList();

        var orders = new List<CallerRecentOrderDto>(recentRows.Count);
        foreach (var o in recentRows)
        {
            // One extra query per order, run one after another on the shared connection.
            var summary = await BuildItemsSummaryAsync(conn, o, ct);
            var (status, isActive) = Classify(o, now);
            // CreatedAt falls back to the raw text when the opening time cannot be parsed; the
            // other timestamps become null instead.
            orders.Add(new CallerRecentOrderDto(
                Id: o.Id,
                OrderNo: NullIfBlank(o.CheckNo),
                CreatedAt: Iso(o.OpenedAt) ?? o.OpenedAt,
                Total: o.GrandTotal,
                LifecycleStatus: o.LifecycleStatus,
                SettlementStatus: o.SettlementStatus,
                ItemsSummary: summary,
                AddressSummary: NullIfBlank(o.DeliveryAddressSnapshot),
                Source: o.Source,
                Stage: status,
                IsActive: isActive,
                ClosedAt: Iso(o.ClosedAt),
                CourierName: NullIfBlank(o.CourierName),
                DepartedAt: Iso(o.DepartedAt),
                DeliveredAt: Iso(o.DeliveredAt)));
        }

        // PrimaryAddress is the same object as the first entry of Addresses, or null when the
        // customer has no addresses.
        return new Resolution(
            Normalized: normalized,
            Customer: new CallerCustomerDto(primary.Id, primary.Unvan, primary.CariId),
            MultipleMatches: multiple,
            PrimaryAddress: addresses.Count > 0 ? addresses[0] : null,
            Addresses: addresses,
            RecentOrders: orders);
    }

    // ── Sıcak durum türeticisi ──────────────────────────────────────────────

    /// <summary>
    /// Sipariş satırını tek bir durum değerine indirger. <c>courier_dispatches</c>'in canlı
    /// <c>delivery_status</c>'u <c>fulfillment_status</c>'dan önceliklidir; açık adisyonda mutfak
    /// sayaçlarından <c>Ready</c> (bekleyen yok, hazır var) / <c>Open</c> türetilir;
    /// kapalı sipariş sadece yakın zamanlıysa (<see cref="RecentClosedWindow"/>) aktif sayılır.
    /// </summary>
    internal static (string Status, bool IsActive) Classify(OrderRow o, DateTimeOffset now)
    {
        var openLifecycle = o.LifecycleStatus == "Open";

        // Cancellation in either column wins over every other signal, and the order is never
        // active.
        if (o.LifecycleStatus == "Cancelled" || o.FulfillmentStatus == "Cancelled")
            return ("Cancelled", false);

        // A live dispatch status has first priority; only the four statuses the order queries
        // allow are mapped.
        string? status = o.DispatchStatus switch
        {
            "Assigned" => "CourierAssigned",
            "Out" => "OutForDelivery",
            "Delivered" => "Delivered",
            "Failed" => "DeliveryFailed",
            _ => null,
        };

        // Consulted only when dispatch gave nothing. Preparing counts only when the branch's
        // tracking flag is exactly 1. Retail rows have no fulfillment status, so they always fall
        // through here.
        status ??= o.FulfillmentStatus switch
        {
            "ReadyForPickup" or "Ready" => "Ready",
            "OutForDelivery" => "OutForDelivery",
            "Delivered" or "Completed" or "Served" => "Delivered",
            "DeliveryFailed" => "DeliveryFailed",
            "Preparing" or "PartiallyReady"
                when o.TrackingEnabled == 1 => "Preparing",
            _ => null,
        };

        var opened = ParseInstant(o.OpenedAt);
        // Inclusive 24-hour check. An unparseable opening time gives false, so such an order is
        // never active, whatever its status.
        var openedRecent = opened.HasValue && now - opened.Value <= ActiveMaxAge;

        if (status is not null)
            // Delivered aktif sayılmaz; diğer değerler 24 saat tavanı içindeyse aktif.
            return (status, openedRecent && status != "Delivered");

        if (openLifecycle)
        {
            // Example: 0 pending and 2 ready gives Ready; 1 pending and 3 ready gives Open; 0 and
            // 0 also gives Open.
            var ready = o.KitchenPending == 0 && o.KitchenReady > 0;
            return (ready ? "Ready" : "Open", openedRecent);
        }

        // Closed orders are active only if opened within 24 hours and closed within 60 minutes.
        // Example: opened 3 h ago and closed 45 min ago is active, but closed 90 min ago is not. A
        // missing close time means inactive.
        var closed = ParseInstant(o.ClosedAt);
        var closedRecent = closed.HasValue && now - closed.Value <= RecentClosedWindow;

        return ("Closed", openedRecent && closedRecent);
    }

    /// <summary>
    /// Zaman damgasını UTC olarak ayrıştırır. Geçersiz değer null.
    /// </summary>
    internal static DateTimeOffset? ParseInstant(string? value)
        => DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var t)
            ? t
            : null;

    /// <summary>Ham adisyon zaman damgasını kanon UTC ISO yazımına çevirir; geçersizse null.</summary>
    private static string? Iso(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : ParseInstant(value) is { } t ? t.ToString("o", CultureInfo.InvariantCulture) : null;

    // ── İçerik özeti ────────────────────────────────────────────────────────

    private static async Task<string> BuildItemsSummaryAsync(IDbConnection conn, OrderRow order, CancellationToken ct)
    {
        // Restaurant lines exclude voided entries; both queries keep line_no order so the first
        // lines named are the first entered.
        var sql = order.Source == "retail"
            ? """
              SELECT product_name AS "ProductName", quantity AS "Quantity"
                FROM retail_package_order_lines
               WHERE package_order_id=@CheckId
               ORDER BY line_no
              """
            : """
              SELECT product_name AS "ProductName", quantity AS "Quantity"
                FROM restaurant_check_lines
               WHERE check_id=@CheckId AND NOT is_voided
               ORDER BY line_no
              """;

        var lines = (await SafeListQuery.QueryListSafeAsync<LineRow>(
            conn, new CommandDefinition(sql, new { CheckId = order.Id }, cancellationToken: ct))).ToList();

        // No lines gives an empty string, not null.
        if (lines.Count == 0) return string.Empty;

        // Example: quantities 2000, 1500, 1000, 1000 with products A to D give "2x A · 1.5x B · 1x
        // C · +1".
        var parts = lines.Take(ItemsInSummary).Select(l => $"{FormatQuantity(l.Quantity)}x {l.ProductName}").ToList();
        if (lines.Count > ItemsInSummary) parts.Add($"+{lines.Count - ItemsInSummary}");
        return string.Join(" · ", parts);
    }

    /// <summary>Binde bir birimli miktar: 1000 katları tam sayı, diğerleri en fazla 3 ondalık.</summary>
    private static string FormatQuantity(long q1000) => q1000 % 1000 == 0
        ? (q1000 / 1000).ToString(CultureInfo.InvariantCulture)
        : ((decimal)q1000 / 1000.0m).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Kept values are returned trimmed; null, empty and whitespace-only strings all become null.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    // ── Alt sınıflar ────────────────────────────────────────────────────────

    private sealed class CustomerRow
    {
        public string Id { get; set; } = string.Empty;
        public string Unvan { get; set; } = string.Empty;
        /// <summary>
        /// Null when the customer has no active linked account, since the scalar subquery then
        /// yields no row.
        /// </summary>
        public string? CariId { get; set; }
    }

    private sealed class AddressRow
    {
        public string Id { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string Address { get; set; } = string.Empty;
        public string? Region { get; set; }
        public string? Phone { get; set; }
    }

    /// <summary>
    /// Shared shape for both order sources; timestamps are text as produced by the dialect's
    /// TimestampAsText, and ResolveAsync overwrites Source and, for retail rows, both status fields
    /// after loading.
    /// </summary>
    internal sealed class OrderRow
    {
        public string Id { get; set; } = string.Empty;
        public string? CheckNo { get; set; }
        public string OpenedAt { get; set; } = string.Empty;
        public string? ClosedAt { get; set; }
        public long GrandTotal { get; set; }
        public string LifecycleStatus { get; set; } = string.Empty;
        public string SettlementStatus { get; set; } = string.Empty;
        public string? FulfillmentStatus { get; set; }
        public string? DeliveryAddressSnapshot { get; set; }
        public string? CourierName { get; set; }
        public string Source { get; set; } = "restaurant";
        public string? DispatchStatus { get; set; }
        public string? DepartedAt { get; set; }
        public string? DeliveredAt { get; set; }
        /// <summary>
        /// Integer from the dialect's BoolAsInt; null for retail rows and when the branch has no
        /// settings row because of the LEFT JOIN.
        /// </summary>
        public long? TrackingEnabled { get; set; }
        /// <summary>
        /// Both kitchen counters stay 0 for retail rows, so Classify's open path can only yield
        /// Open for them.
        /// </summary>
        public long KitchenPending { get; set; }
        public long KitchenReady { get; set; }
    }

    private sealed class LineRow
    {
        public string ProductName { get; set; } = string.Empty;
        /// <summary>
        /// Thousandths of a unit, as FormatQuantity divides by 1000.
        /// </summary>
        public long Quantity { get; set; }
    }

    /// <summary>Müşteri, adresler, son siparişler ve multi-match sinyalini taşıyan sonuç kaydı.</summary>
    public sealed record Resolution(
        string? Normalized,
        CallerCustomerDto? Customer,
        bool MultipleMatches,
        CallerAddressDto? PrimaryAddress,
        IReadOnlyList<CallerAddressDto> Addresses,
        IReadOnlyList<CallerRecentOrderDto> RecentOrders);
}
