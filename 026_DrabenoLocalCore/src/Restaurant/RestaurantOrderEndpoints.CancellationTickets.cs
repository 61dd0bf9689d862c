/*
 * Queues kitchen cancellation tickets for cancelled lines of a restaurant check, and opens checks.
 * The per-line path, IssueCancellationTicketsAsync, finds the printers that got each line's ADD
 * dispatch or its open INFO ticket lines. It writes CANCEL dispatch rows, voids or reduces those
 * INFO lines, and builds one ticket per printer. The whole-check path covers printers that
 * received a preparation job without any ADD dispatch. Both paths consult
 * CancellationPaperEnabledAsync and hand tickets to InsertPreparationPrintJobAsync, passing the
 * caller's connection and transaction to every query. OpenCheckAsync only wires services and
 * defers the work to RunCheckMutationAsync.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Security.Claims;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using System.Text.Json;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Inside the check transaction: finds the printers that received each line's ADD dispatch,
    /// records a CANCEL dispatch per line and printer, voids or reduces the line's open INFO
    /// ticket lines, and queues a cancellation ticket per printer when the paper gate is on.
    /// Returns the newly queued print job ids.
    /// </summary>
    private static async Task<List<string>> IssueCancellationTicketsAsync(
        IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string checkId,
        IReadOnlyList<CancelTicketLine> lines, string? customerName, string reason,
        DateTimeOffset now, CancellationToken ct)
    {
        // Returned unchanged on each early exit, so callers get an empty list rather than null.
        var newlyQueuedJobIds = new List<string>();
        // Printers that got an ADD dispatch of each line, and the line's unvoided INFO ticket lines.
        if (lines.Count == 0) return newlyQueuedJobIds;
        // The Count check above keeps an empty array out of Dapper's IN expansion. DISTINCT
        // collapses repeated ADD dispatches of one line to the same printer.
        var dispatchRows = (await conn.QueryAsync<LinePrinterRow>(new CommandDefinition("""
SELECT DISTINCT check_line_id AS LineId, printer_id AS PrinterId FROM restaurant_line_dispatches WHERE check_line_id IN @LineIds AND action='ADD'
""", new { LineIds = lines.Select(l => l.LineId).ToArray() }, tx, commandType: CommandType.Text, cancellationToken: ct))).ToList();
        // Only unvoided INFO lines that have a printer are read, oldest first, so the void/reduce
        // loop below handles them in creation order.
        var infoRows = await SafeListQuery.QueryListSafeAsync<InfoLineRow>(conn, new CommandDefinition("""
SELECT kl.id AS Id, kl.check_line_id AS LineId, kt.printer_id AS PrinterId, kl.quantity_snapshot AS Quantity
  FROM kitchen_ticket_lines kl
  JOIN kitchen_tickets kt ON kt.id=kl.kitchen_ticket_id
 WHERE kl.check_line_id IN @LineIds AND kl.action='INFO' AND kl.status<>'Voided' AND kt.printer_id IS NOT NULL
 ORDER BY kl.created_at
""", new { LineIds = lines.Select(l => l.LineId).ToArray() }, tx, commandType: CommandType.Text, cancellationToken: ct));
        // With neither ADD dispatches nor INFO lines there is no printer to notify, so nothing is
        // written.
        if (dispatchRows.Count == 0 && infoRows.Count == 0) return newlyQueuedJobIds;
        // Lines with no ADD dispatch are absent from this map, and the lookups below treat that
        // like an empty set.
        var printersByLine = dispatchRows.GroupBy(r => r.LineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(r => r.PrinterId).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);

        // Union of ADD printers and INFO printers, deduplicated. Example: line A added on P1 with
        // an INFO line on P2 gives [P1, P2].
        var printerIds = lines.SelectMany(l => printersByLine.TryGetValue(l.LineId, out var p) ? p : Enumerable.Empty<string>())
            .Concat(lines.SelectMany(l => infoRows.Where(r => r.LineId == l.LineId).Select(r => r.PrinterId)))
            .Distinct(StringComparer.Ordinal).ToList();
        // Names are needed only for info items, so they are loaded only when INFO rows exist. They
        // are loaded for the ADD-dispatch printers, which are the ones StationNameFor labels.
        var stationNames = infoRows.Count == 0 ? new Dictionary<string, string>(StringComparer.Ordinal)
            : await PreparationInfoRouting.LoadPrinterNamesAsync(conn, tx, dispatchRows.Select(r => r.PrinterId), ct);

        // Example: line on P1 named "Grill" and unnamed P2 gives "Grill, P2". A line without ADD
        // dispatch gives null.
        string? StationNameFor(string lineId) =>
            printersByLine.TryGetValue(lineId, out var set) && set.Count > 0
                ? string.Join(", ", set.Select(p => stationNames.TryGetValue(p, out var name) ? name : p))
                : null;

        // The inner joins to users and terminals mean a missing user or terminal yields no row,
        // and QuerySingleAsync then throws.
        var checkInfo = await conn.QuerySingleAsync<CheckPrintInfoRow>(new CommandDefinition("""
SELECT c.check_no, c.check_type, t.name AS table_name, u.full_name AS cashier_name,
       tm.name AS terminal_name
  FROM restaurant_checks c
  LEFT JOIN restaurant_tables t ON t.id=c.table_id
  JOIN users u ON u.id=@UserId
  JOIN terminals tm ON tm.id=c.terminal_id
 WHERE c.id=@CheckId
""", new { CheckId = checkId, scope.UserId }, tx, commandType: CommandType.Text, cancellationToken: ct));
        // Evaluated once with courierSlip false, so delivery checks also need the delivery switch.
        // The gate only stops queuing; dispatch rows and INFO updates below are written either
        // way.
        var printPaper = await CancellationPaperEnabledAsync(conn, tx, scope, checkId, courierSlip: false, ct);
        var labels = ReceiptStrings.For(PrintLocale.Current());
        var platform = await OnlinePlatformForCheckAsync(conn, tx, checkId, ct);
        foreach (var printerId in printerIds)
        {
            var items = new List<PreparationTicketItem>();
            foreach (var line in lines)
            {
                // A printer reached only through INFO lines gets no CANCEL dispatch and no
                // cancelled item for this line.
                if (!printersByLine.TryGetValue(line.LineId, out var set) || !set.Contains(printerId)) continue;
                // On PostgreSQL an error aborts the whole transaction, so the insert runs inside a
                // savepoint that can be rolled back alone.
                var npgsqlTx = tx as NpgsqlTransaction;
                try
                {
                    if (npgsqlTx is not null) await npgsqlTx.SaveAsync("cancel_dispatch", ct);
                    // The CANCEL dispatch is attached to the check's highest batch_no. If the
                    // check has no batch, the SELECT yields no row, nothing is inserted, and the
                    // item is still added.
                    await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_line_dispatches
 (id, check_line_id, line_revision, batch_id, printer_id, action, quantity, created_at)
SELECT @Id, @LineId, @LineRevision, kdb.id, @PrinterId, 'CANCEL', @Quantity, @Now
  FROM kitchen_dispatch_batches kdb WHERE kdb.check_id=@CheckId
 ORDER BY kdb.batch_no DESC LIMIT 1
""",
                            new { Id = Ulid.NewUlid(now), LineId = line.LineId, LineRevision = line.SentRevision, PrinterId = printerId, line.Quantity, Now = now, CheckId = checkId },
                            tx, commandType: CommandType.Text, cancellationToken: ct));
                    if (npgsqlTx is not null) await npgsqlTx.ReleaseAsync("cancel_dispatch", ct);
                }
                catch (Exception ex) when (IsUniqueViolation(ex))
                {
                    // A unique-key violation is undone to the savepoint and the line is left off
                    // this printer's ticket. Any other exception propagates and fails the caller's
                    // transaction.
                    if (npgsqlTx is not null) await npgsqlTx.RollbackAsync("cancel_dispatch", ct);
                    continue;
                }
                // Cancelled items reuse the preparation item shape, with labels.Cancelled in place
                // of a note and no modifiers.
                items.Add(new PreparationTicketItem(line.LineId, "", line.ProductName, null,
                    new Drabeno.Primitives.QuantityScaled(line.Quantity), line.Unit,
                    labels.Cancelled, Array.Empty<string>(), null, null));
            }
            var infoItems = new List<PreparationTicketInfoItem>();
            foreach (var line in lines)
            {
                // Only INFO lines printed on this printer are touched here; the same line's INFO
                // rows on other printers are handled in their own iteration.
                var removed = infoRows.Where(r => r.LineId == line.LineId && r.PrinterId == printerId).ToList();
                if (removed.Count == 0) continue;
                foreach (var info in removed)
                {
                    // Each matching INFO line is compared with the full cancelled quantity.
                    // Example: snapshot 3, cancel 2 leaves 1; cancel 3 or 5 sets Voided.
                    await conn.ExecuteAsync(new CommandDefinition(
                        line.Quantity >= info.Quantity ? "UPDATE kitchen_ticket_lines SET status='Voided' WHERE id=@Id"
                        : "UPDATE kitchen_ticket_lines SET quantity_snapshot=quantity_snapshot-@Removed WHERE id=@Id",
                        new { Id = info.Id, Removed = line.Quantity }, tx, cancellationToken: ct));
                }
                // One info item per line and printer, however many INFO rows were changed.
                infoItems.Add(new PreparationTicketInfoItem(line.ProductName,
                    new Drabeno.Primitives.QuantityScaled(line.Quantity), line.Unit,
                    StationNameFor(line.LineId), true));
            }
            // Printers with nothing to report for these lines are skipped.
            if (items.Count == 0 && infoItems.Count == 0) continue;
            if (!printPaper) continue;

            // A missing printer profile leaves the name null, and the printer id is shown instead.
            var printerName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM printer_profiles WHERE id=@Id", new { Id = printerId }, tx, commandType: CommandType.Text, cancellationToken: ct));
            // A ticket with only info items gets the InfoCancelledStamp banner. The reason text is
            // prefixed with the localized cancel label.
            var ticket = new PreparationTicketData(checkInfo.check_no, checkInfo.check_no, printerId, printerName ?? printerId,
                now, checkInfo.cashier_name, checkInfo.terminal_name, checkInfo.check_type, checkInfo.table_name,
                customerName, labels.CancelPrefix + ": " + reason, items, false,
                Locale: labels.Locale,
                Banner: items.Count == 0 ? labels.InfoCancelledStamp : null, InfoItems: infoItems.Count == 0 ? null : infoItems,
                PlatformCode: platform?.Code, PlatformOrderCode: platform?.OrderCode);
            // Each queued job is flagged as a cancellation. That flag is what the whole-check
            // query's NOT EXISTS looks for.
            newlyQueuedJobIds.Add(await InsertPreparationPrintJobAsync(
                conn, tx, scope, printerId, checkId, null, ticket, isCancellation: true, now, ct));
        }
        return newlyQueuedJobIds;
    }


    /// <summary>
    /// Whole-check companion of <see cref="IssueCancellationTicketsAsync"/>: queues a cancellation
    /// ticket listing all given lines on every printer that received a non-cancellation
    /// preparation print job of this check without any ADD dispatch of its lines, and that has
    /// not yet received a cancellation job for the check. Returns the newly queued job ids.
    /// No such printers, no lines, or the paper gate off → nothing.
    /// </summary>
    private static async Task<List<string>> IssueWholeCheckCancellationTicketsAsync(
        IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string checkId,
        IReadOnlyList<CancelTicketLine> lines, string? customerName, string reason,
        DateTimeOffset now, CancellationToken ct)
    {
        var jobIds = new List<string>();
        if (lines.Count == 0) return jobIds;

        // Printers with an active preparation job for the check, no ADD dispatch, and no cancellation job yet.
        var printerIds = (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT DISTINCT pj.printer_id
  FROM print_jobs pj
 WHERE pj.check_id=@CheckId AND pj.print_purpose='PREPARATION' AND pj.kitchen_ticket_id IS NULL
   AND pj.is_cancellation=0 AND pj.status<>'Cancelled' AND pj.printer_id IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM restaurant_line_dispatches d
                     JOIN restaurant_check_lines l ON l.id=d.check_line_id
                    WHERE l.check_id=@CheckId AND d.printer_id=pj.printer_id AND d.action='ADD')
   AND NOT EXISTS (SELECT 1 FROM print_jobs x
                    WHERE x.check_id=@CheckId AND x.printer_id=pj.printer_id
                      AND x.print_purpose='PREPARATION' AND x.is_cancellation=1)
 ORDER BY pj.printer_id
""", new { CheckId = checkId }, tx, commandType: CommandType.Text, cancellationToken: ct))).ToList();
        // The NOT EXISTS on is_cancellation=1 matches any earlier cancellation job regardless of
        // its status, so a printer gets at most one such ticket per check. ORDER BY printer_id
        // keeps job order stable.
        if (printerIds.Count == 0) return jobIds;
        // Checked after the printer lookup, so the settings queries run only when some printer
        // qualifies. courierSlip true skips the delivery switch and uses the KURYE_FISI code.
        var printPaper = await CancellationPaperEnabledAsync(conn, tx, scope, checkId, courierSlip: true, ct);
        if (!printPaper) return jobIds;

        var checkInfo = await conn.QuerySingleAsync<CheckPrintInfoRow>(new CommandDefinition("""
SELECT c.check_no, c.check_type, t.name AS table_name, u.full_name AS cashier_name,
       tm.name AS terminal_name
  FROM restaurant_checks c
  LEFT JOIN restaurant_tables t ON t.id=c.table_id
  JOIN users u ON u.id=@UserId
  JOIN terminals tm ON tm.id=c.terminal_id
 WHERE c.id=@CheckId
""", new { CheckId = checkId, scope.UserId }, tx, commandType: CommandType.Text, cancellationToken: ct));
        var labels = ReceiptStrings.For(PrintLocale.Current());
        var platform = await OnlinePlatformForCheckAsync(conn, tx, checkId, ct);
        // Built once and shared by every printer's ticket. Every line is listed on each ticket,
        // and no dispatch rows are written on this path.
        var items = lines.Select(l => new PreparationTicketItem(l.LineId, "", l.ProductName, null,
            new Drabeno.Primitives.QuantityScaled(l.Quantity), l.Unit,
            labels.Cancelled, Array.Empty<string>(), null, null)).ToList();
        foreach (var printerId in printerIds)
        {
            var printerName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM printer_profiles WHERE id=@Id", new { Id = printerId }, tx, commandType: CommandType.Text, cancellationToken: ct));
            // Unlike the per-line tickets, there is no banner and no info items here.
            var ticket = new PreparationTicketData(checkInfo.check_no, checkInfo.check_no, printerId, printerName ?? printerId,
                now, checkInfo.cashier_name, checkInfo.terminal_name, checkInfo.check_type, checkInfo.table_name,
                customerName, labels.CancelPrefix + ": " + reason, items, false,
                Locale: labels.Locale,
                PlatformCode: platform?.Code, PlatformOrderCode: platform?.OrderCode);
            jobIds.Add(await InsertPreparationPrintJobAsync(
                conn, tx, scope, printerId, checkId, null, ticket, isCancellation: true, now, ct));
        }
        return jobIds;
    }


    /// <summary>
    /// Paper gate for cancellation tickets. The ticket is printed only when:
    /// <list type="number">
    ///   <item><description>the branch's preparation ticket switch is on and, unless
    ///     <paramref name="courierSlip"/> is set, a delivery check also has the branch's
    ///     delivery preparation ticket switch on</description></item>
    ///   <item><description>the document setting <c>KURYE_FISI</c> (courier slip) or the
    ///     check's preparation document code is enabled</description></item>
    ///   <item><description>the document setting <c>IPTAL_FISI</c> is enabled</description></item>
    /// </list>
    /// </summary>
    private static async Task<bool> CancellationPaperEnabledAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, bool courierSlip, CancellationToken ct)
    {
        // Counts a settings row that disables printing. If the branch has no settings row, the
        // count is 0 and this step does not block. Example: a Delivery check with preparation on
        // and delivery off is blocked only when courierSlip is false.
        if (await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT COUNT(*) FROM branch_restaurant_settings brs
 WHERE brs.branch_id=@BranchId
   AND (brs.preparation_ticket_enabled=0
        OR (@CourierSlip=0 AND brs.delivery_preparation_ticket_enabled=0
            AND EXISTS (SELECT 1 FROM restaurant_checks c WHERE c.id=@CheckId AND c.check_type='Delivery')))
""", new { scope.BranchId, CheckId = checkId, CourierSlip = courierSlip ? 1 : 0 }, tx, commandType: CommandType.Text, cancellationToken: ct)) > 0) return false;
        // The courier slip uses its own document code. Otherwise the check's preparation document
        // code decides.
        var printCode = courierSlip ? "KURYE_FISI"
            : await DocumentPrintCatalog.PreparationCodeForCheckAsync(conn, tx, checkId, ct);
        // Both the document code and IPTAL_FISI must be on. && skips the second lookup when the
        // first is off.
        return await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId, printCode, ct)
            && await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId, "IPTAL_FISI", ct);
    }

    /// <summary>
    /// Work is passed as a lambda, so RunCheckMutationAsync controls when OpenCheckOnceAsync runs.
    /// </summary>
    private static Task<IResult> OpenCheckAsync(
        OpenRestaurantCheckRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, HttpContext http, System.TimeProvider clock,
        CancellationToken ct)
    {
        // The as-cast yields null when the cache is not registered, and that null is passed on to
        // OpenCheckOnceAsync.
        var capabilities = http.RequestServices.GetService(typeof(TenantCapabilityCache))
            as TenantCapabilityCache;
        return RunCheckMutationAsync(http, [], () => OpenCheckOnceAsync(
            request, user, factory, dialect, clock, capabilities, ct), ct);
    }
}
