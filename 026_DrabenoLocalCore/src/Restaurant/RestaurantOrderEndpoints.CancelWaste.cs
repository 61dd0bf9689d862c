using Microsoft.AspNetCore.Http.HttpResults;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant.Recipes;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Cancels an open, unpaid Table check that has no live lines, closes its table session and
    /// logs the change, all in one transaction. Every rule failure rolls back before returning.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> CloseEmptyOnceAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable keeps the payment and line checks below consistent with the status update,
        // so a concurrent payment or new line cannot slip in between the check and the close.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open")
            {
                // Idempotent.
                var existing = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Microsoft.AspNetCore.Http.Results.Ok(existing);
            }
            var checkType = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT check_type FROM restaurant_checks WHERE id=@Id", new { Id = id },
                tx, cancellationToken: ct));
            if (checkType != "Table")
                return Rollback(tx, Invalid("Yalnızca masa adisyonu bu yolla kapatılabilir.", "NOT_TABLE_CHECK"));
            // Paid amount is the total minus what remains. For example, 100 total with 100
            // remaining passes, but 100 total with 60 remaining means 40 was paid and the close is
            // refused.
            if (check.grand_total - check.remaining_amount > 0)
                return Rollback(tx, Microsoft.AspNetCore.Http.Results.Conflict(new { error = "Bu adisyona ödeme alınmış — masa boş kapatılamaz.", code = "CHECK_HAS_PAYMENT" }));
            // "Boş" means no live product lines — voided-only tables are the
            // intended shape of this action. Any unsent-but-live line blocks too.
            var productLines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided",
                new { Id = id }, tx, cancellationToken: ct));
            if (productLines > 0)
                return Rollback(tx, Microsoft.AspNetCore.Http.Results.Conflict(new { error = "Masada ürün var — adisyonu Evrak İptal ile iptal edin.", code = "CHECK_NOT_EMPTY" }));
            // No live lines are left at this point, so this counts voided lines that had reached
            // the kitchen (sent_revision > 0).
            var sentVoidedLines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND sent_revision>0",
                new { Id = id }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_checks
                   SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1,
                       last_modified_by_user_id=@UserId
                 WHERE id=@Id
                """,
                new { Id = id, Now = now, UserId = scope.UserId }, tx, cancellationToken: ct));
            await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, scope, id, scope.UserId, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "EmptyCheckClosed", now, ct);
            // Only tables whose voided lines were printed raise a cancellation event. A table
            // whose lines were never sent closes silently.
            if (sentVoidedLines > 0)
                await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, scope, id, check.sale_id, "Boş masa kapatıldı", now, ct);
            var detailEmpty = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Microsoft.AspNetCore.Http.Results.Ok(detailEmpty);
        }
        catch
        {
            // Roll back and rethrow so a failed step never leaves a partial close.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Whether a line with this kitchen status had already been printed — i.e.
    /// a ticket saying "this must not be prepared" is now useful. A line the
    /// waiter never sent was cancelled on paper; there is nothing to take back.
    /// Lines without any status fall into the "not sent" branch.
    /// </summary>
    internal static bool WasSentToKitchen(string? kitchenStatus) =>
        kitchenStatus is "Queued" or "Sent" or "Ready" or "Served";

    /// <summary>
    /// The branch's waste-on-cancel mode and grace window. Absent settings row
    /// (or absent column values) mean the seeded defaults: "restock" / 5 min.
    /// </summary>
    private static async Task<CancelStockSettings> LoadCancelStockSettingsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        AuthenticatedScope scope, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<CancelStockSettingsRow>(new CommandDefinition(
            "SELECT recipe_cancel_prepared_mode, recipe_cancel_waste_after_minutes " +
            "FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = scope.BranchId }, tx, cancellationToken: ct));
        var mode = string.IsNullOrWhiteSpace(row?.recipe_cancel_prepared_mode)
            ? "restock" : row!.recipe_cancel_prepared_mode;
        var minutes = (int)(row?.recipe_cancel_waste_after_minutes ?? 5);
        return new CancelStockSettings(mode, minutes);
    }

    /// <summary>
    /// First print per line — the MIN of an ADD-action dispatch row's
    /// created_at, as text so the caller can hand it to .NET's
    /// DateTimeOffset.TryParse. The grace window is "minutes since the line
    /// was first printed".
    /// </summary>
    private static async Task<Dictionary<string, string>> LoadFirstSentAtAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, IReadOnlyCollection<string> lineIds, CancellationToken ct)
    {
        // With no lines there is nothing to look up, so return an empty ordinal map without
        // querying.
        if (lineIds.Count == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        var rows = await SafeListQuery.QueryListSafeAsync<FirstSentRow>(conn, new CommandDefinition(
            "SELECT check_line_id AS LineId, " + dialect.TimestampAsText("MIN(created_at)") + " AS FirstSentAt\r\n" +
            "  FROM restaurant_line_dispatches\r\n" +
            " WHERE check_line_id IN @Ids AND action='ADD'\r\n" +
            " GROUP BY check_line_id",
            new { Ids = lineIds }, tx, cancellationToken: ct));
        // GROUP BY gives one row per line, so ToDictionary never meets a duplicate key.
        return rows.ToDictionary(r => r.LineId, r => r.FirstSentAt, StringComparer.Ordinal);
    }

    /// <summary>
    /// Decides a cancel-void's waste wiring from the settings, the first-print
    /// timestamps, and the caller's explicit disposition. Pure.
    /// Returns (needsDisposition, wasteLines).
    /// </summary>
    private static (bool NeedsDisposition, List<CancelWasteLine> WasteLines) DecideCancelWaste(
        IReadOnlyList<LineForVoidRow> sentLines, CancelStockSettings settings,
        IReadOnlyDictionary<string, string> firstSentAtByLine,
        string? explicitDisposition, DateTimeOffset now) =>
        DecideCancelWaste(
            sentLines.Select(l => new CancelCandidate(l.id, l.product_id, l.unit, l.quantity)).ToList(),
            settings, firstSentAtByLine, explicitDisposition, now);

    private static (bool NeedsDisposition, List<CancelWasteLine> WasteLines) DecideCancelWaste(
        IReadOnlyList<CancelCandidate> candidates, CancelStockSettings settings,
        IReadOnlyDictionary<string, string> firstSentAtByLine,
        string? explicitDisposition, DateTimeOffset now)
    {
        static CancelWasteLine ToWasteLine(CancelCandidate c) =>
            new CancelWasteLine(c.ProductId, c.Unit, c.QuantityScaled, c.Id, null);
        if (candidates.Count == 0)
            return (false, []); // the common branch: never printed → no disposition
        switch (settings.Mode)
        {
            case "auto_time":
                // A line with no first-print row, or with a timestamp that does not parse, is
                // never wasted here. The limit is inclusive: with 5 minutes, a line printed at
                // 12:00 is wasted from 12:05 on.
                var expired = candidates.Where(c =>
                    firstSentAtByLine.TryGetValue(c.Id, out var sentAt) &&
                    DateTimeOffset.TryParse(sentAt, out var parsed) &&
                    (now - parsed).TotalMinutes >= settings.WasteAfterMinutes);
                return (false, expired.Select(ToWasteLine).ToList());
            case "ask":
                // No waste lines are returned until the caller supplies a disposition.
                if (string.IsNullOrWhiteSpace(explicitDisposition))
                    return (true, []); // request "needs_disposition" — decide, then re-call
                // The comparison is exact and case-sensitive, so "Waste" or " waste" restocks.
                return explicitDisposition == "waste"
                    ? (false, candidates.Select(ToWasteLine).ToList())
                    : (false, []);     // "restock" (or anything unexpected)
            default:
                return (false, []);    // restock (or a mode column this server does not know)
        }
    }

    /// <summary>
    /// Per-line waste → modifier rows: ProductModifierResolver expands a row's
    /// Modifiers only, so without this a waste line carries its parent product
    /// but none of the modifiers it was sent with. Rows without a modifier_id
    /// are skipped.
    /// </summary>
    private static async Task<List<CancelWasteLine>> AttachModifiersToWasteAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        List<CancelWasteLine> lines, CancellationToken ct)
    {
        if (lines.Count == 0) return lines;
        // Only the distinct line ids are sent to the IN list.
        var ids = lines.Select(l => l.LineId).Distinct(StringComparer.Ordinal).ToArray();
        var modifierRows = await conn.QueryAsync<CloseLineModifierRow>(new CommandDefinition(
            "SELECT check_line_id, modifier_id, quantity FROM restaurant_check_line_modifiers WHERE check_line_id IN @Ids AND modifier_id IS NOT NULL",
            new { Ids = ids }, tx, cancellationToken: ct));
        // The integer part is kept with a floor of 1. For example, 2500 gives 2 and 400 gives 1.
        var byLine = modifierRows
            .GroupBy(r => r.check_line_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<SelectedModifierLine>)g.Select(r =>
                    new SelectedModifierLine(r.modifier_id!,
                        // step ×1000 qty → units (at least 1): the resolver
                        // scales each modifier by the parent's whole quantity
                        (int)Math.Max(1, r.quantity / 1000))).ToList(),
                StringComparer.Ordinal);
        // No modifier rows were found, so the input list itself is returned.
        if (byLine.Count == 0) return lines;
        // A line without modifier rows is passed through as it is. Only lines that have modifiers
        // get a copy with Modifiers set.
        return lines.Select(l => byLine.TryGetValue(l.LineId, out var mods) ? l with { Modifiers = mods } : l).ToList();
    }

    /// <summary>
    /// Single-line convenience overload that wraps the line in a one-element batch.
    /// </summary>
    private static Task<List<string>> IssueCancellationTicketsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, AuthenticatedScope scope,
        string checkId, string lineId, long lineSentRevision, long quantity, string productName, string unit,
        string? customerName, string? reason, DateTimeOffset now, CancellationToken ct)
        => IssueCancellationTicketsAsync(conn, tx, scope, checkId,
            [new CancelTicketLine(lineId, lineSentRevision, quantity, productName, unit)],
            customerName, reason, now, ct);
}
