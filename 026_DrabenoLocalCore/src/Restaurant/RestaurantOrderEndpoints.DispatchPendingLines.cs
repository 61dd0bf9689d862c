/*
 * Sends a restaurant check's pending kitchen lines as one dispatch batch inside the caller's
 * transaction. It first checks the check's state and any replay, then loads the pending lines with
 * their printer routing data and projects each line's printer and info placement. It then writes a
 * batch, one kitchen ticket per printer group with ADD and INFO lines, per-printer dispatch rows
 * and optional print jobs. Finally it bumps the check's row version, marks the lines Sent and logs
 * SentToKitchen. Every write uses the passed transaction, so the caller's commit or rollback
 * covers all of them.
 */
using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// The fields are named after the columns, so Dapper can map the check row straight from the
    /// query.
    /// </summary>
    private sealed record DispatchCheckRow(string lifecycle_status, string? customer_name_snapshot, string? note);

    /// <summary>
    /// Inside the caller's transaction: sends the check's pending lines to the kitchen as one
    /// batch. Each preparation printer (or none) gets a kitchen ticket with the lines routed to
    /// it, each line an ADD dispatch per printer, and a printer a preparation print job when the
    /// branch prints preparation tickets. The lines become Sent. A request id already used for a
    /// batch of this check replays as <see cref="KitchenDispatchCoreResult.ReplayOrEmpty"/>.
    /// </summary>
    internal static async Task<KitchenDispatchCoreResult> DispatchPendingLinesCoreAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId, string? clientRequestId,
        IPrinterResolver resolver, SqlDialect dialect, TimeProvider clock, CancellationToken ct,
        string? preMessages = null)
    {
        // Both tenant and branch bound the lookup, so a check from another branch reads as not
        // found.
        var check = await conn.QuerySingleOrDefaultAsync<DispatchCheckRow>(new CommandDefinition(
            "SELECT lifecycle_status, customer_name_snapshot, note FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = checkId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (check is null) return KitchenDispatchCoreResult.NotFoundR;
        if (check.lifecycle_status != "Open") return KitchenDispatchCoreResult.NotOpenR;
        // The replay test runs only after the check is found open, and only when a request id is
        // given; a repeated id on a closed check therefore returns NotOpenR.
        if (clientRequestId is not null && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kitchen_dispatch_batches WHERE check_id=@CheckId AND client_request_id=@Rid",
                new { CheckId = checkId, Rid = clientRequestId }, tx, cancellationToken: ct)) > 0)
            return KitchenDispatchCoreResult.ReplayOrEmpty;

        // Takes only non-voided lines that are still Pending, in line order. Printer profiles join
        // only when they belong to this branch and are not deleted; otherwise their role columns
        // stay null.
        var lines = (await conn.QueryAsync<PendingLineRow>(new CommandDefinition("""
SELECT l.id, l.product_id, l.product_name, l.quantity, l.unit, l.note, l.sent_revision, l.unit_price, l.line_total,
       p.preparation_printer_mode AS mode,
       p.preparation_printer_profile_id AS product_printer_id, c.preparation_printer_profile_id AS category_printer_id,
       p.preparation_label_printer_profile_id AS product_label_printer_id,
       c.preparation_label_printer_profile_id AS category_label_printer_id,
       l.kitchen_name, pp.role AS product_printer_role, cp.role AS category_printer_role
  FROM restaurant_check_lines l
  LEFT JOIN products p ON p.id=l.product_id
  LEFT JOIN categories c ON c.id=p.category_id
  LEFT JOIN printer_profiles pp ON pp.id=p.preparation_printer_profile_id AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL
  LEFT JOIN printer_profiles cp ON cp.id=c.preparation_printer_profile_id AND cp.branch_id=@BranchId AND cp.deleted_at IS NULL
 WHERE l.check_id=@CheckId AND l.kitchen_status='Pending' AND NOT l.is_voided
 ORDER BY l.line_no
""", new { CheckId = checkId, scope.BranchId }, tx, cancellationToken: ct)))
            // The mode is read as the bare column (an expression has no declared type on SQLite, and an
            // empty result then cannot be mapped); a missing mode means 'inherit'.
            .Select(l => l.mode is null ? l with { mode = "inherit" } : l).ToList();
        // Returning here writes nothing, so an empty call consumes no batch number.
        if (lines.Count == 0) return KitchenDispatchCoreResult.Empty;

        var now = clock.GetUtcNow();
        // extraPreparationPrinters must be set before WithEligibility runs over the lines. The
        // printer_id used from here on is read from the projected lines.
        var projections = new PendingLineProjections
        {
            extraPreparationPrinters = await PreparationPrintingEndpointExtensions.LoadPreparationExtraRolePrinterIdsAsync(
                conn, tx, lines.SelectMany(l => new[] { l.product_printer_id, l.category_printer_id }).OfType<string>(), ct),
        };
        lines = lines.Select(projections.WithEligibility).ToList();
        // Modifier names are loaded for the projected lines, keyed by line id.
        projections.modifierNamesByLine = await LoadLineModifierNamesAsync(conn, tx, lines.Select(l => l.id), ct);
        // Station names, keyed by printer id, feed the ticket header. When info routing is off for
        // the branch, the info plan just below is empty, so no INFO lines appear.
        projections.infoStationNames = await PreparationInfoRouting.LoadPrinterNamesAsync(
            conn, tx, lines.Select(l => l.printer_id).OfType<string>(), ct);
        // Info lines: a line whose product lists another printer of this batch is shown there too.
        var infoPlan = await PreparationInfoRouting.IsEnabledAsync(conn, tx, dialect, scope.BranchId, ct)
            ? PreparationInfoRouting.Place(
                lines.Select(l => new PreparationInfoRouting.Line(l.id, l.product_id, l.printer_id)).ToList(),
                await PreparationInfoRouting.LoadInfoPrintersAsync(conn, tx, scope.TenantId, scope.BranchId, lines.Select(l => l.product_id), ct))
            : new Dictionary<string, List<string>>(StringComparer.Ordinal);

        var batchId = Ulid.NewUlid(now);
        // Batch numbers count up per check: with batches 1 and 2 present the next is 3, and the
        // first batch is 1 through COALESCE(MAX, 0).
        var batchNo = 1 + await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(batch_no),0) FROM kitchen_dispatch_batches WHERE check_id=@CheckId",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // The request id is stored on the batch, which is what the replay test above finds on the
        // next call; the pre-messages are kept as the batch's round note.
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO kitchen_dispatch_batches (id, tenant_id, branch_id, check_id, batch_no, client_request_id, round_note, created_by_user_id, created_at)
VALUES (@Id, @TenantId, @BranchId, @CheckId, @BatchNo, @Rid, @RoundNote, @UserId, @Now)
""", new { Id = batchId, scope.TenantId, scope.BranchId, CheckId = checkId, BatchNo = batchNo, Rid = clientRequestId,
            RoundNote = preMessages, scope.UserId, Now = now }, tx, cancellationToken: ct));

        // Paper is printed only if the preparation_ticket_enabled feature is on and the document
        // setting for the check's preparation code allows it. The second query runs only when the
        // first returns true.
        var printPaper = await IsFeatureEnabledAsync(conn, tx, dialect, scope, "preparation_ticket_enabled", ct)
            && await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId,
                await DocumentPrintCatalog.PreparationCodeForCheckAsync(conn, tx, checkId, ct), ct);
        // The print header data and the platform reference are loaded lazily, at most once, and
        // only when some group actually prints.
        CheckPrintInfoRow? info = null;
        OnlinePlatformRef? platform = null;
        var jobIds = new List<string>();
        var labels = ReceiptStrings.For(PrintLocale.Current());
        // Lines are grouped by projected printer. The null group (no printer) still gets a kitchen
        // ticket with ADD lines, but no dispatch rows, info lines or print job.
        foreach (var group in lines.GroupBy(l => l.printer_id))
        {
            var printerId = group.Key;
            var ticketId = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO kitchen_tickets (id, tenant_id, branch_id, check_id, batch_id, printer_id, created_by_user_id, created_at, order_note)
VALUES (@Id, @TenantId, @BranchId, @CheckId, @BatchId, @PrinterId, @UserId, @Now, @OrderNote)
""", new { Id = ticketId, scope.TenantId, scope.BranchId, CheckId = checkId, BatchId = batchId, PrinterId = printerId,
                scope.UserId, Now = now, OrderNote = check.note }, tx, cancellationToken: ct));
            // INFO lines come from the info plan for this printer, and only for a real printer;
            // they can be any lines of the whole batch, not just this group.
            var infoLines = printerId is not null && infoPlan.TryGetValue(printerId, out var infoIds)
                ? lines.Where(new InfoLineFilter { infoLineIds = infoIds }.IsInfoLine).ToList() : [];
            // Each ticket line snapshots the quantity, kitchen label, unit and note, plus the
            // modifier names joined by ", ", or null when the line has none.
            foreach (var (line, action) in group.Select(l => (l, "ADD")).Concat(infoLines.Select(l => (l, "INFO"))))
            {
                await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO kitchen_ticket_lines (id, kitchen_ticket_id, check_line_id, action, quantity_snapshot, product_name_snapshot,
  unit_snapshot, note_snapshot, modifier_snapshot, created_at)
VALUES (@Id, @TicketId, @LineId, @Action, @Quantity, @Name, @Unit, @Note, @Modifiers, @Now)
""", new { Id = Ulid.NewUlid(now), TicketId = ticketId, LineId = line.id, Action = action, Quantity = line.quantity,
                    Name = line.kitchen_label, Unit = line.unit, Note = line.note,
                    Modifiers = projections.modifierNamesByLine.TryGetValue(line.id, out var names) && names.Count > 0 ? string.Join(", ", names) : null,
                    Now = now }, tx, cancellationToken: ct));
            }
            if (printerId is null) continue;
            foreach (var line in group)
            {
                // The dispatch revision is sent_revision + 1, the same value the final line update
                // writes, so dispatch rows and lines agree on the new revision.
                await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_line_dispatches (id, check_line_id, line_revision, batch_id, printer_id, action, quantity, created_at)
VALUES (@Id, @LineId, @Revision, @BatchId, @PrinterId, 'ADD', @Quantity, @Now)
""", new { Id = Ulid.NewUlid(now), LineId = line.id, Revision = line.sent_revision + 1, BatchId = batchId, PrinterId = printerId,
                    line.quantity, Now = now }, tx, cancellationToken: ct));
            }
            if (!printPaper) continue;
            info ??= await conn.QuerySingleAsync<CheckPrintInfoRow>(new CommandDefinition("""
SELECT c.check_no, c.check_type, t.name AS table_name, u.full_name AS cashier_name, tm.name AS terminal_name
  FROM restaurant_checks c
  LEFT JOIN restaurant_tables t ON t.id=c.table_id
  JOIN users u ON u.id=@UserId
  JOIN terminals tm ON tm.id=c.terminal_id
 WHERE c.id=@CheckId
""", new { CheckId = checkId, scope.UserId }, tx, cancellationToken: ct));
            platform ??= await OnlinePlatformForCheckAsync(conn, tx, checkId, ct, dialect);
            // The check number fills both number slots, and a printer with no known station name
            // is labelled by its id. InfoItems is null rather than empty when there are no info
            // lines.
            var ticket = new PreparationTicketData(info.check_no, info.check_no, printerId,
                projections.infoStationNames.GetValueOrDefault(printerId) ?? printerId, now, info.cashier_name,
                info.terminal_name, info.check_type, info.table_name, check.customer_name_snapshot, check.note,
                group.Select(projections.ToTicketItem).ToList(), false,
                Locale: labels.Locale,
                InfoItems: infoLines.Count == 0 ? null : infoLines.Select(projections.ToInfoItem).ToList(),
                PlatformCode: platform?.Code, PlatformOrderCode: platform?.OrderCode, RoundNote: preMessages);
            var jobId = await InsertPreparationPrintJobAsync(conn, tx, scope, printerId, checkId, ticketId, ticket, false, now, ct);
            // Only non-null job ids are returned to the caller.
            if (jobId is not null) jobIds.Add(jobId);
        }

        // The check's row version is bumped once per batch, whatever the number of printers.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE restaurant_checks SET row_version=row_version+1, last_modified_by_user_id=@UserId WHERE id=@Id
""", new { Id = checkId, scope.UserId }, tx, cancellationToken: ct));
        // Only lines still Pending move to Sent; each gets sent_revision and row_version raised by
        // one and the send time set.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE restaurant_check_lines
   SET kitchen_status='Sent', sent_revision=sent_revision+1, sent_to_kitchen_at=@Now, row_version=row_version+1
 WHERE id IN @Ids AND kitchen_status='Pending'
""", new { Ids = lines.Select(l => l.id).ToArray(), Now = now }, tx, cancellationToken: ct));
        await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "SentToKitchen", now, ct);
        return new KitchenDispatchCoreResult(jobIds, false, false, batchId);
    }
}
