/*
 * Keeps a check's pro cari discount adjustment in step with the rule engine, and reads it back
 * when the check is closed. SyncAsync loads the check, its active snapshot-bearing adjustments and
 * its posted payments. When the check qualifies, it builds an order through BuildOrderAsync,
 * calculates the discount, and then keeps, cancels or replaces the stored adjustment.
 * LoadForCloseAsync turns the newest stored snapshot into a sale request. SetDisabledAsync sets
 * the per-check flag that SyncAsync reads. Every query runs on the caller's connection and
 * transaction, and an adjustment counts as pro cari when its pro_cari_snapshot is not null.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Pro cari fiş fiyatlaması: idempotent senkron, close için aktif eksilmenin okunması, manager override.
/// Mevcut İndirim/İkram eksilmelerine dokunmaz — ayrı <c>pro_cari_snapshot</c> satırı.
/// </summary>
public static class ProCariCheckPricing
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// and deserialize stored snapshots, so they round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// İdempotent senkron: olması gereken = (uygun ve tahsilat yok) ? pro-cari eksilmesi : yok.
    /// Snapshot değişmemişse dokunmaz.
    /// </summary>
    public static async Task SyncAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, DateTimeOffset now, CancellationToken ct)
    {
        // The flag is selected through dialect.BoolAsInt under its own name, so it binds to the
        // long field of CheckRow.
        CheckRow? check = await conn.QuerySingleOrDefaultAsync<CheckRow>(new CommandDefinition(
            $"SELECT cari_id, check_type, order_source, branch_id, lifecycle_status, {dialect.BoolAsInt("pro_cari_disabled")} AS pro_cari_disabled\r\n"
            + "  FROM restaurant_checks WHERE id=@Id",
            new { Id = checkId }, tx, cancellationToken: ct));
        // A missing check, or one that is not Open, is left exactly as it is, including any
        // existing pro cari adjustment.
        if (check is null || check.lifecycle_status != "Open")
        {
            return;
        }

        // This is normally zero or one row, but it is kept as a list so that every active pro cari
        // row is cancelled below.
        var existing = (await conn.QueryAsync<ExistingRow>(new CommandDefinition(
            "SELECT id, amount, pro_cari_snapshot FROM restaurant_check_adjustments WHERE check_id=@Id AND cancelled_at IS NULL AND pro_cari_snapshot IS NOT NULL",
            new { Id = checkId }, tx, cancellationToken: ct))).ToList();

        // The discount is wanted only when the check has a non-blank cari and the override flag is
        // 0.
        bool wantsPro = !string.IsNullOrWhiteSpace(check.cari_id) && check.pro_cari_disabled == 0;
        // With nothing wanted and nothing to remove, the payment and pricing queries are skipped.
        if (!wantsPro && existing.Count == 0)
        {
            return;
        }

        long paid = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(applied_amount),0) FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment'",
            new { Id = checkId }, tx, cancellationToken: ct));
        // Once any posted Payment exists, the adjustment is frozen: no recalculation, and no
        // cancellation even if the cari is removed or the flag is set.
        if (paid > 0)
        {
            return;
        }

        ProCariCheckSnapshot? target = null;
        if (wantsPro)
        {
            // A null context leaves target null, so any existing pro cari adjustment is cancelled
            // below.
            ProCariContext? context = await ProCariStore.ResolveAsync(conn, tx, dialect, scope.TenantId, check.cari_id!, now, TimeZoneInfo.Local, ct);
            if (context is not null)
            {
                // For a check with no marketplace order this is null; it is combined with check
                // type and source to pick the channel.
                string? orderId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT provider_code FROM online_marketplace_orders WHERE check_id=@Id",
                    new { Id = checkId }, tx, cancellationToken: ct));
                string channel = ProCariChannelMapper.FromCheck(check.check_type, check.order_source, orderId);
                ProCariRule rule = context.Rule;
                ProCariStats stats = context.Stats;
                ProCariOrder order = await BuildOrderAsync(conn, tx, checkId, check.branch_id, channel, now, ct);
                ProCariCalculation c = ProCariDiscountEngine.Calculate(rule, stats, order);
                // An ineligible result or a zero amount also leaves target null, which removes the
                // current discount.
                if (c.Eligible && c.DiscountAmount > 0)
                {
                    target = new ProCariCheckSnapshot(context.Rule, c, Channel: channel, MembershipId: context.Membership.Id);
                }
            }
        }

        // Snapshot değişmediyse dokunma.
        if (existing.Count == 1 && target is not null && existing[0].amount == target.Calculation.DiscountAmount)
        {
            // The stored row is kept only when there is exactly one, its amount matches and its
            // rule id matches. For example, 1500 under R1 against a new 1500 under R1 returns
            // early, while 1500 under R2 is replaced. An unreadable snapshot deserializes to null
            // and is replaced.
            ProCariCheckSnapshot? cur = Deserialize(existing[0].pro_cari_snapshot);
            if (cur?.Rule.Id == target.Rule.Id)
            {
                return;
            }
        }

        // Eski pro cari eksilmeleri iptal.
        if (existing.Count > 0)
        {
            // Rows are cancelled by timestamp rather than deleted, and the cancelled_at guard
            // keeps an earlier cancellation time; Dapper expands the array into the IN list.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id IN @Ids AND cancelled_at IS NULL",
                new { Ids = existing.Select(e => e.id).ToArray(), Now = now }, tx, cancellationToken: ct));
        }

        // Reaching here with no target means the discount was removed and nothing new is written.
        if (target is null)
        {
            return;
        }

        ProCariCalculation c2 = target.Calculation;
        // The new row is a check-wide Discount with no line and no authorizer; percent_bp is set
        // only for PERCENT results, and the serialized target is stored so later syncs and close
        // can compare and rebuild it.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO restaurant_check_adjustments
             (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
              requested_by_user_id, authorized_by_user_id, created_at, client_request_id, pro_cari_snapshot)
            VALUES
             (@Id, @CheckId, NULL, 'Discount', @Amount, @PercentBp, @Reason, @UserId, NULL, @Now, @Crid, @Snapshot)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                CheckId = checkId,
                Amount = c2.DiscountAmount,
                PercentBp = c2.DiscountType == "PERCENT" ? (int?)c2.AppliedValue : null,
                Reason = "Pro Cari • " + target.Rule.Name,
                UserId = scope.UserId,
                Now = now,
                Crid = Ulid.NewUlid(now),
                Snapshot = JsonSerializer.Serialize(target, Json)
            }, tx, cancellationToken: ct));
    }

    /// <summary>Close için aktif pro cari eksilmesini okur (varsa); yoksa null.</summary>
    public static async Task<ProCariSaleRequest?> LoadForCloseAsync(IDbConnection conn, IDbTransaction tx,
        string checkId, CancellationToken ct)
    {
        // If several active pro cari rows exist, the newest by created_at wins.
        ExistingRow? row = (await conn.QueryAsync<ExistingRow>(new CommandDefinition(
            "SELECT id, amount, pro_cari_snapshot FROM restaurant_check_adjustments WHERE check_id=@Id AND cancelled_at IS NULL AND pro_cari_snapshot IS NOT NULL ORDER BY created_at DESC",
            new { Id = checkId }, tx, cancellationToken: ct))).FirstOrDefault();
        // An empty or malformed snapshot returns null just as a missing row does, so close
        // proceeds without a pro cari discount.
        ProCariCheckSnapshot? snap = Deserialize(row?.pro_cari_snapshot);
        if (row is null || snap is null)
        {
            return null;
        }

        // The amount comes from the stored row rather than from the snapshot's calculation.
        var pre = new ProCariPrecomputed(snap.Rule, snap.Calculation, snap.MembershipId, row.amount, "NONE", null, null);
        return new ProCariSaleRequest(snap.Channel, false, null, null, pre);
    }

    /// <summary>Pro cari indirimini kapatır/açar (manager override); yetki kontrolü çağıran tarafta.</summary>
    public static Task SetDisabledAsync(IDbConnection conn, IDbTransaction tx, string checkId, bool disabled, string? reason, string? userId,
        CancellationToken ct)
    {
        // Reason and user are stored only when disabling; enabling clears both. The change affects
        // pricing on the next SyncAsync.
        return conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE restaurant_checks SET pro_cari_disabled=@Disabled, pro_cari_disabled_reason=@Reason, pro_cari_disabled_by_user_id=@UserId
             WHERE id=@Id
            """,
            new { Id = checkId, Disabled = disabled ? 1 : 0, Reason = disabled ? reason : null, UserId = disabled ? userId : null }, tx, cancellationToken: ct));
    }

    /// <summary>Bir eksilme düzeltmesinin pro cari olup olmadığını söyler.</summary>
    public static async Task<bool> IsProAdjustmentAsync(IDbConnection conn, IDbTransaction tx, string checkId, string adjustmentId, CancellationToken ct)
    {
        // Both ids must match, so an adjustment from another check gives false; cancelled rows
        // still count because cancelled_at is not filtered.
        long count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_check_adjustments WHERE id=@AdjId AND check_id=@CheckId AND pro_cari_snapshot IS NOT NULL",
            new { AdjId = adjustmentId, CheckId = checkId }, tx, cancellationToken: ct));
        return count > 0;
    }

    private static async Task<ProCariOrder> BuildOrderAsync(IDbConnection conn, IDbTransaction tx, string checkId,
        string? branchId, string channel, DateTimeOffset now, CancellationToken ct)
    {
        // Voided lines are skipped; the left join keeps lines whose product row is absent, with a
        // null category.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT l.id, l.product_id, l.quantity, l.unit_price, p.category_id
              FROM restaurant_check_lines l
              LEFT JOIN products p ON p.id = l.product_id
             WHERE l.check_id=@Id AND NOT l.is_voided
             ORDER BY l.line_no
            """, new { Id = checkId }, tx, cancellationToken: ct))).ToList();

        // Pro cari olmayan İndirim/İkram eksilmeleri beyaz liste ile alınır; sadakat kullanımları hariç.
        var adj = (await conn.QueryAsync<AdjustmentRow>(new CommandDefinition(
            """
            SELECT a.check_line_id, a.amount FROM restaurant_check_adjustments a
             WHERE a.check_id=@Id AND a.cancelled_at IS NULL AND a.adjustment_type IN ('Discount','Complimentary') AND a.pro_cari_snapshot IS NULL
               AND NOT EXISTS (SELECT 1 FROM loyalty_redemptions r WHERE r.id = a.client_request_id AND r.check_id = a.check_id)
            """, new { Id = checkId }, tx, cancellationToken: ct))).ToList();
        // Line-bound discounts are summed per line id; for example, 200 and 300 on line L1 give
        // 500.
        Dictionary<string, long> lineDiscounts = adj.Where(a => a.check_line_id is not null)
            .GroupBy(a => a.check_line_id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.amount), StringComparer.Ordinal);
        // Unlike line discounts, this check-wide total is passed on without a cap.
        long discountBeyondLines = adj.Where(a => a.check_line_id is null).Sum(a => a.amount); // fiş çapı eksilmeleri

        var orderLines = lines.Select(l =>
        {
            // The net is unit price times scaled quantity in minor units, rounded half to even.
            long net = Drabeno.Primitives.MoneyMath.MultiplyByQuantity(new Drabeno.Primitives.MoneyMinor(l.unit_price), new Drabeno.Primitives.QuantityScaled(l.quantity), Drabeno.Primitives.RoundingMode.HalfToEven).Minor;
            // The line discount is capped at the line net, so a net of 1000 with 1200 of discounts
            // gives 1000; lines without discounts get 0.
            return new ProCariOrderLine(l.id, l.product_id, l.category_id, net, Math.Min(lineDiscounts.GetValueOrDefault(l.id), net));
        }).ToList();

        return new ProCariOrder(branchId, channel, now, orderLines, discountBeyondLines);
    }

    /// <summary>
    /// Blank or malformed JSON yields null instead of throwing, and callers treat that as no
    /// snapshot.
    /// </summary>
    private static ProCariCheckSnapshot? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try { return JsonSerializer.Deserialize<ProCariCheckSnapshot>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Property names match the selected column names so Dapper maps each row by name.
    /// </summary>
    private sealed record CheckRow(string? cari_id, string check_type, string? order_source, string? branch_id, string lifecycle_status, long pro_cari_disabled);
    private sealed record ExistingRow(string id, long amount, string? pro_cari_snapshot);
    private sealed record LineRow(string id, string product_id, long quantity, long unit_price, string? category_id);
    private sealed record AdjustmentRow(string? check_line_id, long amount);
}
