/*
 * Builds the history of restaurant checks for one tenant and branch, either for a single check id
 * or for table checks whose business date falls within a from/to text range. ComposeAsync runs a
 * series of queries for checks, tables, users, lines, adjustments, payments, table events, reopens
 * and returns. It then feeds each row set into a Builder keyed by check id, and each Builder
 * yields one ComposedCheck. Most queries share one WHERE fragment and one parameter object, so
 * every row set is tied to the same set of checks. Timestamps are read as text and turned into UTC
 * values by Parse. Event metadata JSON goes through Meta, Str, Long and StrArray, which give null
 * or empty on anything malformed.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Masa bazlı tarihçe derleyicisi. Adisyonları, kalemleri, düzeltme kayıtlarını, ödemeleri, masa olaylarını, yeniden açmaları ve
/// iadeleri birleştirir. date_time_offset sütunları TEXT ISO olarak okunur (Dapper uyumu); burada DateTimeOffset'e (UTC) parse edilir.
/// </summary>
public static partial class TableHistoryComposer
{
    public const int MaxRangeDays = 31;

    public sealed partial record HistoryItem(string Name, long Quantity, string Unit, long Amount, bool Voided);

    /// <summary>
    /// String keys for history groups; All holds the 14 keys in their declared order.
    /// </summary>
    public static class Groups
    {
        public const string OpenClose = "open_close", Lines = "lines", Void = "void", Price = "price", Discount = "discount", Ikram = "ikram";
        public const string Payment = "payment", Transfer = "transfer", Merge = "merge", ItemsMoved = "items_moved";
        public const string Reopen = "reopen", Refund = "refund", Cancel = "cancel", Other = "other";

        public static readonly IReadOnlyList<string> All =
        [
            OpenClose, Lines, Void, Price, Discount, Ikram, Payment, Transfer, Merge, ItemsMoved, Reopen, Refund, Cancel, Other,
        ];
    }

    /// <summary>
    /// Returns the table dictionary even when no check matches, so callers always receive table
    /// information.
    /// </summary>
    public static async Task<Composition> ComposeAsync(IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, string? checkId, string? from, string? to, CancellationToken ct)
    {
        // With a check id, only tenant, branch and id are filtered, so a check that is not of type
        // Table is still returned. Otherwise both date bounds are inclusive and go through the
        // dialect's date conversion.
        var where = checkId is not null
            ? "c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.id=@CheckId"
            : $"c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.check_type='Table' AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}";
        // One anonymous parameter object serves every query that uses the shared WHERE; unused
        // members such as CheckId stay null in range mode.
        var p = new { scope.TenantId, scope.BranchId, CheckId = checkId, From = from, To = to };

        // The subquery takes the receipt number of the most recently started fiscal transaction
        // with status FiscalCompleted for the check's sale, or null if there is none.
        var checks = (await conn.QueryAsync<CheckRow>(new CommandDefinition($"""
            SELECT c.id, c.check_no, c.check_type, c.table_id, c.lifecycle_status, c.settlement_status, c.guest_count,
                   c.waiter_user_id, c.opened_by_user_id, c.last_modified_by_user_id,
                   {TsText("c.opened_at")} AS opened_at, {TsText("c.closed_at")} AS closed_at, {TsText("c.cancelled_at")} AS cancelled_at,
                   c.cancel_reason, c.grand_total, c.discount_total, c.tip_amount, c.sale_id, c.merged_into_check_id,
                   c.supplement_of_check_id, {TsText("c.business_date")} AS business_date,
                   s.document_no, s.status AS sale_status, s.fiscal_status,
                   (SELECT ft.fiscal_receipt_no FROM fiscal_transactions ft
                     WHERE ft.sale_id = c.sale_id AND ft.status = 'FiscalCompleted'
                     ORDER BY ft.started_at DESC LIMIT 1) AS fiscal_receipt_no
              FROM restaurant_checks c
              LEFT JOIN sales s ON s.id = c.sale_id
             WHERE {where}
            """, p, cancellationToken: ct))).AsList();

        // A table counts as active only when is_active is 1 and deleted_at is null; a missing hall
        // sort order becomes 0.
        var tables = (await conn.QueryAsync<TableRow>(new CommandDefinition($"""
            SELECT t.id, t.name, t.hall_id, h.name AS hall_name, t.sort_order, h.sort_order AS hall_sort_order,
                   {dialect.BoolAsInt("t.is_active")} AS is_active, {TsText("t.deleted_at")} AS deleted_at
              FROM restaurant_tables t
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
             WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId
            """, p, cancellationToken: ct))).ToDictionary(t => t.id, t => new TableInfo(t.id, t.name, t.hall_id, t.hall_name, t.sort_order, t.hall_sort_order ?? 0, t.is_active == 1 && t.deleted_at is null), StringComparer.Ordinal);

        // With no checks, every remaining query is skipped and an empty composition is returned.
        if (checks.Count == 0) return new Composition(Array.Empty<ComposedCheck>(), tables);

        // Users are loaded for the whole tenant, not just the branch, so names resolve for staff
        // of any branch.
        var users = (await conn.QueryAsync<UserRow>(new CommandDefinition("SELECT id, full_name FROM users WHERE tenant_id=@TenantId", p, cancellationToken: ct)))
            .ToDictionary(u => u.id, u => u.full_name, StringComparer.Ordinal);

        // Joining on check_id or source_check_id also brings in lines moved into or out of the
        // matched checks. A line whose both ids match comes back twice, so DistinctBy keeps the
        // first row per line id.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition($"""
            SELECT l.id, l.check_id, l.source_check_id, l.source_table_id, l.line_no, l.product_name, l.quantity, l.unit,
                   l.unit_price, l.line_total, {dialect.BoolAsInt("l.is_voided")} AS is_voided, l.voided_reason,
                   {TsText("l.voided_at")} AS voided_at, l.voided_by_user_id, l.authorized_by_user_id,
                   {TsText("l.sent_to_kitchen_at")} AS sent_to_kitchen_at, {TsText("l.added_at")} AS added_at, l.added_by_user_id,
                   {dialect.BoolAsInt("l.price_overridden")} AS price_overridden, l.price_override_original_unit_price,
                   l.price_overridden_by_user_id, l.price_override_approved_by_user_id, {TsText("l.price_overridden_at")} AS price_overridden_at
              FROM restaurant_check_lines l
              JOIN restaurant_checks c ON (c.id = l.check_id OR c.id = l.source_check_id)
             WHERE {where}
            """, p, cancellationToken: ct))).DistinctBy(l => l.id, StringComparer.Ordinal).ToList();

        var adjustments = (await conn.QueryAsync<AdjustmentRow>(new CommandDefinition($"""
            SELECT a.id, a.check_id, a.check_line_id, a.adjustment_type, a.amount, a.percent_bp, a.reason,
                   a.requested_by_user_id, a.authorized_by_user_id, {TsText("a.created_at")} AS created_at, {TsText("a.cancelled_at")} AS cancelled_at,
                   (SELECT x.product_name FROM restaurant_check_lines x WHERE x.id = a.check_line_id) AS line_name
              FROM restaurant_check_adjustments a
              JOIN restaurant_checks c ON c.id = a.check_id
             WHERE {where}
            """, p, cancellationToken: ct))).AsList();

        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            $"""
            SELECT pm.id, pm.check_id, pm.payment_kind, pm.method, pm.applied_amount, pm.status, pm.payer_name, pm.odenmez_kisi_adi,
                   pm.received_by_user_id, pm.authorized_by_user_id, {TsText("pm.received_at")} AS received_at,
                   {TsText("pm.cancelled_at")} AS cancelled_at, pm.cancelled_by_user_id, pm.cancellation_reason
              FROM restaurant_check_payments pm
              JOIN restaurant_checks c ON c.id = pm.check_id
             WHERE {where}
            """, p, cancellationToken: ct))).AsList();

        // Only events whose check_id belongs to a matched check are loaded here.
        var tableEvents = (await conn.QueryAsync<TableEventRow>(new CommandDefinition(
            "SELECT e.id, e.event_type, e.table_id, e.check_id, e.user_id, e.metadata_json, " + TsText("e.created_at") + " AS created_at\r\n  FROM restaurant_table_events e\r\n  JOIN restaurant_checks c ON c.id = e.check_id\r\n WHERE " + where,
            p,
            cancellationToken: ct))).AsList();
        // For a single check, merge and item-transfer events recorded under another check are
        // found by a text match on destinationCheckId in their metadata. The match assumes compact
        // JSON with no space after the colon, and events already loaded are filtered out by id.
        if (checkId is not null)
        {
            var hostMerges = (await conn.QueryAsync<TableEventRow>(new CommandDefinition(
                "SELECT e.id, e.event_type, e.table_id, e.check_id, e.user_id, e.metadata_json, " + TsText("e.created_at") + " AS created_at\r\n  FROM restaurant_table_events e\r\n WHERE e.tenant_id=@TenantId AND e.branch_id=@BranchId\r\n   AND e.event_type IN ('TABLE_MERGED','TABLE_ITEMS_TRANSFERRED') AND e.metadata_json LIKE @Pattern",
                new
                {
                    scope.TenantId,
                    scope.BranchId,
                    Pattern = "%\"destinationCheckId\":\"" + checkId + "\"%"
                },
                cancellationToken: ct))).Where(e => !tableEvents.Any(t => t.id == e.id));
            tableEvents.AddRange(hostMerges);
        }

        var reopens = (await conn.QueryAsync<ReopenRow>(new CommandDefinition($"""
            SELECT r.id, r.check_id, r.method, r.original_sale_id, r.original_total, {TsText("r.original_closed_at")} AS original_closed_at,
                   r.return_id, r.new_check_id, r.reason_code, r.reason, r.from_table_id, r.to_table_id, r.user_id,
                   {TsText("r.created_at")} AS created_at,
                   (SELECT s.document_no FROM sales s WHERE s.id = r.original_sale_id) AS original_document_no,
                   (SELECT rt.total_amount FROM returns rt WHERE rt.id = r.return_id) AS refund_amount
              FROM restaurant_check_reopens r
              JOIN restaurant_checks c ON c.id = r.check_id
             WHERE {where} AND r.status = 'Completed'
            """, p, cancellationToken: ct))).AsList();

        // Maps sale ids to check ids. A check's current sale is written first, and TryAdd keeps it
        // when a reopen names the same sale as its original.
        var saleToCheck = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in checks.Where(c => c.sale_id is not null)) saleToCheck[c.sale_id!] = c.id;
        foreach (var r in reopens.Where(r => r.original_sale_id is not null)) saleToCheck.TryAdd(r.original_sale_id!, r.check_id);
        // The query is skipped when no sale id is known. Its subqueries repeat the shared WHERE so
        // returns cover both current and pre-reopen sales of the matched checks.
        var returns = saleToCheck.Count == 0
            ? new List<ReturnRow>()
            : (await conn.QueryAsync<ReturnRow>(new CommandDefinition($"""
                SELECT rt.id, rt.original_sale_id, rt.total_amount, rt.reason, rt.performed_by, {TsText("rt.created_at")} AS created_at
                  FROM returns rt
                 WHERE rt.tenant_id=@TenantId AND rt.original_sale_id IN (
                       SELECT c.sale_id FROM restaurant_checks c WHERE {where} AND c.sale_id IS NOT NULL
                       UNION
                       SELECT r.original_sale_id FROM restaurant_check_reopens r JOIN restaurant_checks c ON c.id = r.check_id
                        WHERE {where} AND r.original_sale_id IS NOT NULL)
                """, p, cancellationToken: ct))).AsList();

        // Check numbers start with the loaded checks. Ids referenced by merges, supplements,
        // reopens and event metadata are gathered, and only the unknown ones are fetched in a
        // single query.
        var knownNos = checks.ToDictionary(c => c.id, c => c.check_no, StringComparer.Ordinal);
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in checks)
        {
            if (c.merged_into_check_id is { } mi) referenced.Add(mi);
            if (c.supplement_of_check_id is { } so) referenced.Add(so);
        }
        foreach (var r in reopens) { if (r.new_check_id is { } nc) referenced.Add(nc); }
        foreach (var e in tableEvents)
        {
            var meta = Meta(e.metadata_json);
            if (Str(meta, "sourceCheckId") is { } a) referenced.Add(a);
            if (Str(meta, "destinationCheckId") is { } b) referenced.Add(b);
        }
        referenced.ExceptWith(knownNos.Keys);
        if (referenced.Count > 0)
        {
            // Dapper expands the array into an IN list; rows found here only supply numbers and do
            // not become builders.
            var extra = await conn.QueryAsync<CheckNoRow>(new CommandDefinition(
                "SELECT id, check_no FROM restaurant_checks WHERE tenant_id=@TenantId AND id IN @Ids", new { scope.TenantId, Ids = referenced.ToArray() }, cancellationToken: ct));
            foreach (var e in extra) knownNos[e.id] = e.check_no;
        }

        // Rows are applied in a fixed order: lines, adjustments, payments, events, reopens,
        // returns. Adjustments, payments and reopens whose check id has no builder are dropped,
        // while AddLine and AddTableEvent receive the whole dictionary and route rows themselves.
        var ctx = new Context(users, tables, knownNos, lines);
        var builders = checks.ToDictionary(c => c.id, c => new Builder(c, ctx), StringComparer.Ordinal);
        foreach (var l in lines) Builder.AddLine(builders, l);
        foreach (var a in adjustments)
            if (builders.TryGetValue(a.check_id, out var b)) b.AddAdjustment(a);
        foreach (var p2 in payments)
            if (builders.TryGetValue(p2.check_id, out var b)) b.AddPayment(p2);
        // Events are sorted by their created_at text using ordinal comparison, which is
        // chronological only while every value shares the same timestamp format.
        foreach (var ev in tableEvents.OrderBy(e => e.created_at, StringComparer.Ordinal))
            Builder.AddTableEvent(builders, ev);
        foreach (var r in reopens)
            if (builders.TryGetValue(r.check_id, out var b)) b.AddReopen(r);
        // Ids of returns that a reopen points to; AddReturn gets a flag saying whether the return
        // is one of these.
        var refundedReturns = reopens.Where(r => r.return_id is not null).Select(r => r.return_id!).ToHashSet(StringComparer.Ordinal);
        foreach (var rt in returns)
            if (saleToCheck.TryGetValue(rt.original_sale_id, out var cid) && builders.TryGetValue(cid, out var b)) b.AddReturn(rt, refundedReturns.Contains(rt.id));

        var composed = builders.Values.Select(b => b.Build()).ToList();

        return new Composition(composed, tables);

        // Local helper so that every query renders timestamp columns as text through the current
        // dialect.
        string TsText(string column) => dialect.TimestampAsText(column);
    }

    /// <summary>
    /// Blank or unparseable text gives null. Text without an offset is taken as UTC, and text with
    /// an offset is shifted, so a value at +03:00 comes back three hours earlier in UTC.
    /// </summary>
    internal static DateTimeOffset? Parse(string? value) =>
        string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? null
            : d.ToUniversalTime();

    /// <summary>
    /// Blank input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the root only when it is a JSON object; arrays, scalars and invalid JSON give null.
    /// </summary>
    private static JsonElement? Meta(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is required because the document and its elements are disposed when the using
            // scope ends.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only string-valued properties are returned; a number or a missing property gives null.
    /// </summary>
    private static string? Str(JsonElement? meta, string name) => meta is { } m && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only integers that fit in Int64 are returned, so 1.5 or a quoted "5" gives null.
    /// </summary>
    private static long? Long(JsonElement? meta, string name) => meta is { } m && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;

    /// <summary>
    /// Non-string elements are skipped, and a missing or non-array property gives an empty list,
    /// never null.
    /// </summary>
    private static IReadOnlyList<string> StrArray(JsonElement? meta, string name) => meta is { } m && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
        : new List<string>();
}
