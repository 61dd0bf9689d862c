/*
 * Builds sync-out events for a restaurant check and appends them to the cloud outbox using the
 * caller's connection and transaction. EmitClosedAsync reads the check header scoped to the
 * tenant, then its lines, their modifiers, non-cancelled adjustments, posted IKRAM payments and
 * matching gift reason ids. It folds these into totals and a nested payload and writes one
 * RestaurantCheckClosed envelope. EmitCancelledAsync looks up a cancel reason id by label and
 * writes a smaller RestaurantCheckCancelled envelope. Neither method commits, so each outbox row
 * is kept or rolled back together with the caller's other work in tx.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// <c>RestaurantCheck</c> aggregate sync-out — hesap kapatılıp satışa çevrildiğinde (<c>Closed</c>) ve hiç
/// satılmadan iptal edildiğinde gönderir. Alan adları <c>DrabenoRestaurant.RestaurantCheckSyncDto</c> ile
/// eşleşmeli.
/// </summary>
public static class RestaurantCheckEvents
{
    /// <summary>
    /// Written as the outbox AggregateType for both events. The two event names below are used both
    /// as EventType and as the first input to the event id derivation.
    /// </summary>
    public const string Aggregate = "RestaurantCheck";
    public const string ClosedEvent = "RestaurantCheckClosed";
    public const string CancelledEvent = "RestaurantCheckCancelled";

    // Merkezin ortak indirim jargonu — düzeltme tipleri bu compact set'e katlanır,
    // gerçek tip AdjustmentType'ta duruyor.
    private const string KindGift = "GIFT";
    /// <summary>
    /// Bucket labels placed on each adjustment entry in the payload. BucketOf maps AdjustmentType
    /// values onto these three.
    /// </summary>
    private const string KindDiscount = "DISCOUNT";
    private const string KindCharge = "CHARGE";

    /// <summary>
    /// The check id is resolved within scope.TenantId. netMinor and vatMinor are passed through
    /// unchanged as NetTotal and VatTotal rather than recomputed here. All reads and the outbox
    /// write run on tx, so they see the caller's uncommitted changes to the check.
    /// </summary>
    public static async Task EmitClosedAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string checkId, string saleId, long netMinor, long vatMinor, DateTimeOffset now, CancellationToken ct)
    {
        // Timestamps are read as text through the dialect and parsed later by Iso. Table and hall
        // come from LEFT JOINs, so TableName and HallName are null for checks without a table.
        var header = await conn.QuerySingleOrDefaultAsync<CheckHeaderRow>(new CommandDefinition($"""
            SELECT c.id AS Id, c.check_no AS CheckNo,
                   {dialect.TimestampAsText("c.business_date")} AS BusinessDate,
                   c.check_type AS CheckType, c.order_source AS OrderSource,
                   c.table_id AS TableId, t.name AS TableName, h.name AS HallName,
                   c.waiter_user_id AS WaiterUserId, c.courier_user_id AS CourierUserId,
                   c.guest_count AS GuestCount, c.shift_id AS ShiftId, c.cari_id AS CustomerId,
                   {dialect.TimestampAsText("c.opened_at")} AS OpenedAt,
                   {dialect.TimestampAsText("c.closed_at")} AS ClosedAt,
                   {dialect.TimestampAsText("c.promised_at")} AS PromisedAt,
                   {dialect.TimestampAsText("c.delivered_at")} AS DeliveredAt,
                   c.tip_amount AS TipAmount, c.grand_total AS GrandTotal
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id = c.table_id
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
             WHERE c.id=@Id AND c.tenant_id=@TenantId
            """, new { Id = checkId, scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A check not found for this tenant produces no event and no error.
        if (header is null) return;

        // These reads are sequential because they share one connection and transaction. Modifiers
        // need the line ids, and reason codes need the loaded adjustments.
        var lines = await LoadLinesAsync(conn, tx, dialect, checkId, ct);
        var modifiers = await LoadModifiersAsync(conn, tx, lines.Select(l => l.Id).ToList(), ct);
        var adjustments = await LoadAdjustmentsAsync(conn, tx, dialect, checkId, ct);
        var giftPayments = await LoadGiftPaymentsAsync(conn, tx, dialect, checkId, ct);
        var reasonCodes = await LoadReasonCodesAsync(conn, tx, scope.TenantId, adjustments, ct);

        // Complimentary adjustments count as gifts. ManualPriceOverride is summed together with
        // Discount, and only the three types accepted by IsCharge reach chargeTotal.
        long giftTotal = adjustments.Where(a => a.AdjustmentType == "Complimentary").Sum(a => a.Amount);
        long discountTotal = adjustments.Where(a => a.AdjustmentType is "Discount" or "ManualPriceOverride").Sum(a => a.Amount);
        long chargeTotal = adjustments.Where(a => IsCharge(a.AdjustmentType)).Sum(a => a.Amount);
        // Net per payment is tendered minus change, computed in SQL. For example, 1000 tendered
        // with 200 change adds 800.
        long paymentTotal = giftPayments.Sum(p => p.Net);
        // Voided lines are excluded from SubTotal but are still sent in Lines with IsVoided set.
        long subTotal = lines.Where(l => l.IsVoided == 0).Sum(l => l.LineTotal);

        // Per-line sums of adjustment amounts keyed by line id. Adjustments with no CheckLineId
        // are left out of these maps but still count in the check-level totals.
        var lineGift = GroupByLine(adjustments, a => a.AdjustmentType == "Complimentary");
        var lineDiscount = GroupByLine(adjustments, a => a.AdjustmentType is "Discount" or "ManualPriceOverride");

        // Each entry is cast to object so the list can also hold the differently shaped gift
        // payment entries appended below. ExternalReasonCodeId is found only for Complimentary
        // rows, because LoadReasonCodesAsync stores keys only under that type.
        var adjustmentPayload = adjustments.Select(a => (object)new
        {
            Id = a.Id,
            AdjustmentType = a.AdjustmentType,
            Bucket = BucketOf(a.AdjustmentType),
            ReasonCodeId = a.AdjustmentType == "Complimentary" ? "LINE_COMPLIMENTARY" : null,
            Amount = a.Amount,
            PercentBp = a.PercentBp,
            Reason = a.Reason,
            ExternalReasonCodeId = reasonCodes.GetValueOrDefault(ReasonKey(a.AdjustmentType, a.Reason)),
            CheckLineId = a.CheckLineId,
            RequestedByUserId = a.RequestedByUserId,
            AuthorizedByUserId = a.AuthorizedByUserId,
            CreatedAt = Iso(a.CreatedAt)
        }).ToList();

        // Each IKRAM payment is sent as an extra adjustment entry of type IkramPayment in the GIFT
        // bucket. Only these entries carry OdenmezKisiId and OdenmezKisiAdi.
        adjustmentPayload.AddRange(giftPayments.Select(p => (object)new
        {
            Id = p.Id,
            AdjustmentType = "IkramPayment",
            Bucket = KindGift,
            ReasonCodeId = "PAYMENT_IKRAM",
            Amount = p.Net,
            PercentBp = (long?)null,
            Reason = p.Note,
            ExternalReasonCodeId = (string?)null,
            CheckLineId = (string?)null,
            RequestedByUserId = p.ReceivedByUserId,
            AuthorizedByUserId = p.AuthorizedByUserId,
            CreatedAt = Iso(p.ReceivedAt),
            OdenmezKisiId = p.OdenmezKisiId,
            OdenmezKisiAdi = p.OdenmezKisiAdi
        }));

        // GiftTotal combines line gifts and gift payments, and the next two fields keep them
        // apart. For example, Complimentary adjustments of 500 and 300 plus one IKRAM payment
        // netting 1000 give GiftTotal 1800, LineGiftTotal 800 and PaymentGiftTotal 1000. ClosedAt
        // falls back to now when the stored value is missing or does not parse. StationRouting is
        // TRANSFERRED when either source id is set. GiftQuantity and DiscountAmount default to 0
        // for lines without matching adjustments, and lines without modifiers get an empty list.
        var payload = new
        {
            HeaderId = header.Id, SaleId = saleId, DocumentNo = header.CheckNo,
            BusinessDate = header.BusinessDate, OrderType = header.CheckType, OrderSource = header.OrderSource,
            TableId = header.TableId, TableName = header.TableName, RoomName = header.HallName,
            WaiterUserId = header.WaiterUserId, CourierUserId = header.CourierUserId,
            CustomerId = header.CustomerId, ShiftId = header.ShiftId, GuestCount = header.GuestCount,
            OpenedAt = Iso(header.OpenedAt), ClosedAt = Iso(header.ClosedAt) ?? now,
            PromisedAt = Iso(header.PromisedAt), DeliveredAt = Iso(header.DeliveredAt),
            SubTotal = subTotal, DiscountTotal = discountTotal, GiftTotal = giftTotal + paymentTotal,
            LineGiftTotal = giftTotal, PaymentGiftTotal = paymentTotal,
            ExtraChargeTotal = chargeTotal, NetTotal = netMinor,
            VatTotal = vatMinor, TipAmount = header.TipAmount,
            Adjustments = adjustmentPayload,
            Lines = lines.Select(l => new
            {
                l.LineNo, Id = l.Id, ProductId = l.ProductId, ProductName = l.ProductName, BarcodeSnapshot = (string?)null,
                l.Quantity, l.UnitPrice, l.LineTotal,
                KitchenStatus = l.KitchenStatus, CourseNo = l.CourseNo,
                IsVoided = l.IsVoided != 0L, l.VoidedReason, VoidedAt = Iso(l.VoidedAt),
                VoidedByUserId = l.VoidedByUserId, AuthorizedByUserId = l.AuthorizedByUserId,
                SentToKitchenAt = Iso(l.SentToKitchenAt), PreparedAt = Iso(l.PreparedAt),
                StationRouting = l.SourceCheckId is null && l.SourceTableId is null ? (string?)null : "TRANSFERRED",
                SourceCheckId = l.SourceCheckId, SourceTableId = l.SourceTableId,
                GiftQuantity = lineGift.GetValueOrDefault(l.Id, 0L),
                DiscountAmount = lineDiscount.GetValueOrDefault(l.Id, 0L),
                Modifiers = modifiers.GetValueOrDefault(l.Id, new List<ModifierRow>()).Select(m => new
                {
                    ModifierId = m.ModifierId, GroupId = m.GroupId, ModifierName = m.ModifierNameSnapshot,
                    m.Quantity, m.TotalPriceDelta, m.UnitPriceDelta
                }).ToList()
            }).ToList(),
            EditedByUserId = scope.UserId
        };

        // The event id is derived from the event name and the sale id rather than generated
        // randomly, and AggregateId stays the check id.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive(ClosedEvent, saleId),
            TenantId: scope.TenantId, BranchId: scope.BranchId, TerminalId: scope.TerminalId,
            AggregateType: Aggregate, AggregateId: checkId, EventType: ClosedEvent,
            SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: OutboxWriter.Serialize(payload),
            OccurredAt: now), ct);
    }

    /// <summary>
    /// Only a single reason lookup is done before writing the outbox row. The check itself is not
    /// read here.
    /// </summary>
    public static async Task EmitCancelledAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string checkId, string saleId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        // Iptal nedeni adisyonda serbest metin olarak yaziliyor; burada kendi tablosundaki ayni metinle
        // eslesen kaydin id'si bulunuyor — bulunamazsa null.
        string? reasonCodeId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT id FROM restaurant_cancel_reasons
             WHERE tenant_id=@TenantId AND label=@Label
             ORDER BY is_active DESC, sort_order LIMIT 1
            """, new { scope.TenantId, Label = reason }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // CancelledAt is the caller's now, not a value read from the database.
        var payload = new { CheckId = checkId, SaleId = saleId, Reason = reason, ReasonCodeId = reasonCodeId, CancelledByUserId = scope.UserId, CancelledAt = now };
        // Unlike the closed event, the id here is derived from the check id.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive(CancelledEvent, checkId),
            TenantId: scope.TenantId, BranchId: scope.BranchId, TerminalId: scope.TerminalId,
            AggregateType: Aggregate, AggregateId: checkId, EventType: CancelledEvent,
            SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: OutboxWriter.Serialize(payload),
            OccurredAt: now), ct);
    }

    /// <summary>
    /// Lines are filtered only by check id. The tenant check happened on the header read, which
    /// runs first. PreparedAt is the latest ready_at among this line's kitchen ticket rows with
    /// action ADD, and it is null when there are none. Rows come back in line_no order.
    /// </summary>
    private static async Task<List<LineRow>> LoadLinesAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string checkId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<LineRow>(new CommandDefinition($"""
            SELECT l.id AS Id, l.line_no AS LineNo, l.product_id AS ProductId, l.product_name AS ProductName,
                   l.quantity AS Quantity, l.unit_price AS UnitPrice, l.line_total AS LineTotal,
                   l.kitchen_status AS KitchenStatus, l.course_no AS CourseNo,
                   {dialect.BoolAsInt("l.is_voided")} AS IsVoided, l.voided_reason AS VoidedReason,
                   {dialect.TimestampAsText("l.voided_at")} AS VoidedAt,
                   l.voided_by_user_id AS VoidedByUserId, l.authorized_by_user_id AS AuthorizedByUserId,
                   {dialect.TimestampAsText("l.sent_to_kitchen_at")} AS SentToKitchenAt,
                   l.source_check_id AS SourceCheckId, l.source_table_id AS SourceTableId,
                   {dialect.TimestampAsText("(SELECT MAX(k.ready_at) FROM kitchen_ticket_lines k WHERE k.check_line_id = l.id AND k.action = 'ADD')")} AS PreparedAt
              FROM restaurant_check_lines l
             WHERE l.check_id=@Id
             ORDER BY l.line_no
            """, new { Id = checkId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Buffered query results are materialised once so that the caller can enumerate them
        // several times.
        return rows.ToList();
    }

    /// <summary>
    /// Returns modifiers grouped by line id. Within each line they keep the created_at, id order of
    /// the query.
    /// </summary>
    private static async Task<Dictionary<string, List<ModifierRow>>> LoadModifiersAsync(IDbConnection conn, IDbTransaction tx, IReadOnlyList<string> lineIds, CancellationToken ct)
    {
        // With no lines, the method returns an empty map without querying. It uses the same
        // ordinal comparer as the normal path.
        if (lineIds.Count == 0) return new Dictionary<string, List<ModifierRow>>(StringComparer.Ordinal);

        // Dapper expands IN @Ids into one parameter per id. The LEFT JOIN leaves GroupId null when
        // the option row no longer matches.
        var rows = await conn.QueryAsync<ModifierRow>(new CommandDefinition("""
            SELECT m.check_line_id AS CheckLineId, m.modifier_id AS ModifierId, o.group_id AS GroupId,
                   m.modifier_name_snapshot AS ModifierNameSnapshot, m.quantity AS Quantity,
                   m.unit_price_delta AS UnitPriceDelta, m.total_price_delta AS TotalPriceDelta
              FROM restaurant_check_line_modifiers m
              LEFT JOIN restaurant_modifier_options o ON o.id = m.modifier_id
             WHERE m.check_line_id IN @Ids
             ORDER BY m.created_at, m.id
            """, new { Ids = lineIds.ToArray() }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Grouping is case-sensitive ordinal, which matches the lookups by line id in
        // EmitClosedAsync.
        return rows.GroupBy(r => r.CheckLineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// İkram / indirim / fiyat değişikliği + servis/kurye ücreti — restaurant_check_adjustments'tan tek akışta okunur.
    /// İptal edilmiş düzeltmeler elenir.
    /// </summary>
    private static async Task<List<AdjustmentRow>> LoadAdjustmentsAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string checkId, CancellationToken ct)
    {
        // Rows with cancelled_at set are excluded, so cancelled adjustments affect neither the
        // totals nor the payload. The created_at, id order fixes the order of adjustment entries
        // in the payload.
        var rows = await conn.QueryAsync<AdjustmentRow>(new CommandDefinition($"""
            SELECT a.id AS Id, a.check_line_id AS CheckLineId, a.adjustment_type AS AdjustmentType,
                   a.amount AS Amount, a.percent_bp AS PercentBp, a.reason AS Reason,
                   a.requested_by_user_id AS RequestedByUserId, a.authorized_by_user_id AS AuthorizedByUserId,
                   {dialect.TimestampAsText("a.created_at")} AS CreatedAt
              FROM restaurant_check_adjustments a
             WHERE a.check_id=@Id AND a.cancelled_at IS NULL
             ORDER BY a.created_at, a.id
            """, new { Id = checkId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>Ödeme yöntemi IKRAM olan, kaydedilmiş ödemeler — net tutar (verilen - para üstü) ile okunur.</summary>
    private static async Task<List<GiftPaymentRow>> LoadGiftPaymentsAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string checkId, CancellationToken ct)
    {
        // The filter requires status Posted, payment kind Payment and method IKRAM together.
        // Refunds or other kinds do not match.
        var rows = await conn.QueryAsync<GiftPaymentRow>(new CommandDefinition($"""
            SELECT p.id AS Id, (p.tendered_amount - p.change_amount) AS Net, p.note AS Note,
                   p.received_by_user_id AS ReceivedByUserId, p.authorized_by_user_id AS AuthorizedByUserId,
                   {dialect.TimestampAsText("p.received_at")} AS ReceivedAt,
                   p.odenmez_kisi_id AS OdenmezKisiId, p.odenmez_kisi_adi AS OdenmezKisiAdi
              FROM restaurant_check_payments p
             WHERE p.check_id=@Id AND p.status='Posted' AND p.payment_kind='Payment' AND p.method='IKRAM'
             ORDER BY p.received_at, p.id
            """, new { Id = checkId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>Satır ikramlarının serbest metin nedeni için <c>restaurant_ikram_reasons</c>'taki kaydın id'si
    /// aranıyor. Eşleşmezse kodsuz kalır.</summary>
    private static async Task<Dictionary<string, string>> LoadReasonCodesAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, List<AdjustmentRow> adjustments, CancellationToken ct)
    {
        // Keys use ReasonKey with the type Complimentary, so only Complimentary adjustments can
        // resolve to an id.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Blank reasons are skipped, and duplicates are removed ordinally so each label is sent
        // once in the IN list.
        var gifts = adjustments.Where(a => a.AdjustmentType == "Complimentary" && !string.IsNullOrWhiteSpace(a.Reason))
            .Select(a => a.Reason!).Distinct(StringComparer.Ordinal).ToArray();
        // With no usable gift reasons, the method skips the query and returns the empty map.
        if (gifts.Length == 0) return map;

        var rows = await conn.QueryAsync<ReasonRow>(new CommandDefinition(
            "SELECT id AS Id, label AS Label FROM restaurant_ikram_reasons WHERE tenant_id=@TenantId AND label IN @Labels",
            new { TenantId = tenantId, Labels = gifts }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // If several reason rows share a label, TryAdd keeps the first one returned and ignores
        // the rest.
        foreach (var r in rows) map.TryAdd(ReasonKey("Complimentary", r.Label), r.Id);
        return map;
    }

    /// <summary>
    /// The predicate selects the adjustment kind. The result maps each line id to the summed Amount
    /// of matching adjustments. For example, two Discount rows of 150 and 50 on line L give L
    /// mapped to 200.
    /// </summary>
    private static Dictionary<string, long> GroupByLine(List<AdjustmentRow> adjustments, Func<AdjustmentRow, bool> predicate)
        => adjustments.Where(a => predicate(a) && a.CheckLineId is not null)
            .GroupBy(a => a.CheckLineId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount), StringComparer.Ordinal);

    /// <summary>
    /// A Complimentary adjustment with reason X gets the key "Complimentary|X". A null reason gives
    /// a key ending in the bar.
    /// </summary>
    private static string ReasonKey(string adjustmentType, string? reason) => $"{adjustmentType}|{reason}";

    private static bool IsCharge(string type) => type is "ServiceCharge" or "CoverCharge" or "DeliveryFee";

    /// <summary>
    /// Any type other than the listed gift and discount types falls to CHARGE, including the three
    /// charge types.
    /// </summary>
    private static string BucketOf(string type) => type switch
    {
        "Complimentary" => KindGift,
        "Discount" or "ManualPriceOverride" => KindDiscount,
        _ => KindCharge
    };

    /// <summary>
    /// Returns null for blank or unparsable text. Text without an offset is read as UTC, and every
    /// parsed result is shifted to offset zero.
    /// </summary>
    private static DateTimeOffset? Iso(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? null : DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;

    /// <summary>
    /// Dapper fills these rows by matching the SQL aliases to property names. The timestamp columns
    /// arrive as strings from TimestampAsText.
    /// </summary>
    private sealed class CheckHeaderRow
    {
        public string Id { get; set; } = string.Empty;
        public string CheckNo { get; set; } = string.Empty;
        public string? BusinessDate { get; set; }
        public string CheckType { get; set; } = string.Empty;
        public string OrderSource { get; set; } = string.Empty;
        public string? TableId { get; set; }
        public string? TableName { get; set; }
        public string? HallName { get; set; }
        public string? WaiterUserId { get; set; }
        public string? CourierUserId { get; set; }
        public string? CustomerId { get; set; }
        public string? ShiftId { get; set; }
        public long GuestCount { get; set; }
        public string? OpenedAt { get; set; }
        public string? ClosedAt { get; set; }
        public string? PromisedAt { get; set; }
        public string? DeliveredAt { get; set; }
        public long TipAmount { get; set; }
        public long GrandTotal { get; set; }
    }

    private sealed class LineRow
    {
        public string Id { get; set; } = string.Empty;
        public long LineNo { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public long Quantity { get; set; }
        public long UnitPrice { get; set; }
        public long LineTotal { get; set; }
        public string KitchenStatus { get; set; } = string.Empty;
        public long CourseNo { get; set; }
        /// <summary>
        /// Integer form of the flag produced by BoolAsInt. Zero means not voided.
        /// </summary>
        public long IsVoided { get; set; }
        public string? VoidedReason { get; set; }
        public string? VoidedAt { get; set; }
        public string? VoidedByUserId { get; set; }
        public string? AuthorizedByUserId { get; set; }
        public string? SentToKitchenAt { get; set; }
        public string? PreparedAt { get; set; }
        public string? SourceCheckId { get; set; }
        public string? SourceTableId { get; set; }
    }

    private sealed class ModifierRow
    {
        public string CheckLineId { get; set; } = string.Empty;
        public string? ModifierId { get; set; }
        public string? GroupId { get; set; }
        public string ModifierNameSnapshot { get; set; } = string.Empty;
        public long Quantity { get; set; }
        public long UnitPriceDelta { get; set; }
        public long TotalPriceDelta { get; set; }
    }

    private sealed class AdjustmentRow
    {
        public string Id { get; set; } = string.Empty;
        public string? CheckLineId { get; set; }
        public string AdjustmentType { get; set; } = string.Empty;
        public long Amount { get; set; }
        public long? PercentBp { get; set; }
        public string? Reason { get; set; }
        public string RequestedByUserId { get; set; } = string.Empty;
        public string? AuthorizedByUserId { get; set; }
        public string? CreatedAt { get; set; }
    }

    private sealed class GiftPaymentRow
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Already net of change, since it is computed in the query.
        /// </summary>
        public long Net { get; set; }
        public string ReceivedByUserId { get; set; } = string.Empty;
        public string? Note { get; set; }
        public string? AuthorizedByUserId { get; set; }
        public string? ReceivedAt { get; set; }
        public string? OdenmezKisiId { get; set; }
        public string? OdenmezKisiAdi { get; set; }
    }

    /// <summary>
    /// One row from restaurant_ikram_reasons, used only to build the label-to-id map.
    /// </summary>
    private sealed class ReasonRow
    {
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }
}
