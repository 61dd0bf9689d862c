/*
 * Reads the current state of four kinds of courier records (couriers, dispatches, account entries
 * and settlements) through the caller's connection and transaction, maps each onto a versioned
 * contract payload, and hands it to MasterDataEvents.EmitAsync with an entity type, event name and
 * version. Each public method looks up its main row by id and returns without emitting anything
 * when that row is not found. Child rows (payment expectations, dispatch events, settlement
 * allocations) are then queried by the parent id. Every query passes the caller's transaction, so
 * the payload reflects writes made earlier in that same transaction.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Payloads;
using System.Data;

namespace Drabeno.LocalCore.Courier;

// Sender-side courier-event emission: the CURRENT state of a courier entity, read back at emit time (so an idempotent replay
// re-reads the same state). The `outbox` row is written by MasterDataEvents.EmitAsync.
public static class CourierEvents
{
    /// <summary>
    /// Filters on both the courier id and the scope's tenant, so an id belonging to another tenant
    /// finds no row and emits nothing. IsDeleted comes from deleted_at being set, so a soft-deleted
    /// courier is still emitted as CourierUpserted, with IsDeleted true.
    /// </summary>
    public static async Task EmitCourierAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string courierId, DateTimeOffset now, CancellationToken ct)
    {
        // The dialect helper renders is_active as an integer so it fits the long field of
        // CourierRow. Likewise, the CASE expression yields 0 or 1 for deletion.
        string sql = $"""
            SELECT id AS Id, name AS Name, user_id AS UserId, employee_id AS EmployeeId, branch_id AS BranchId,
                   {dialect.BoolAsInt("is_active")} AS IsActive, CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted, row_version AS RowVersion
              FROM couriers WHERE id=@Id AND tenant_id=@TenantId
            """;
        // Dapper fills the private record by matching the column aliases to constructor
        // parameters. QuerySingleOrDefaultAsync gives null for no row and throws if more than one
        // row matches.
        CourierRow? row = await conn.QuerySingleOrDefaultAsync<CourierRow>(new CommandDefinition(sql,
            new { Id = courierId, scope.TenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (row is null) return;
        // The integer flags are compared with 1, so 0, and any other value, maps to false.
        var payload = new CourierV1
        {
            CourierId = row.Id, Name = row.Name, UserId = row.UserId, EmployeeId = row.EmployeeId, BranchId = row.BranchId,
            IsActive = row.IsActive == 1, IsDeleted = row.IsDeleted == 1, RowVersion = row.RowVersion,
        };
        // A courier with a null branch_id is filed under the scope's branch. Its row_version is
        // passed as the version argument.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, row.BranchId ?? scope.BranchId, Terminal(scope),
            "Courier", row.Id, "CourierUpserted", row.RowVersion, payload, now, ct);
    }

    /// <summary>
    /// The inner join with couriers means a dispatch whose courier row is missing produces no row,
    /// and so no event. Only the dispatch's own tenant_id is checked.
    /// </summary>
    public static async Task EmitDispatchAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string dispatchId, DateTimeOffset now, CancellationToken ct)
    {
        string sql = $"""
            SELECT d.id AS Id, d.branch_id AS BranchId, d.courier_id AS CourierId, c.name AS CourierName, c.user_id AS CourierUserId,
                   d.source_type AS SourceType, d.source_id AS SourceId, d.delivery_owner AS DeliveryOwner, d.collection_owner AS CollectionOwner,
                   d.delivery_status AS DeliveryStatus, d.settlement_status AS SettlementStatus, d.amount_due AS AmountDue,
                   {dialect.TimestampAsText("d.business_date")} AS BusinessDate, {dialect.TimestampAsText("d.dispatched_at")} AS DispatchedAt,
                   d.dispatched_by_user_id AS DispatchedByUserId,
                   {dialect.TimestampAsText("d.departed_at")} AS DepartedAt, {dialect.TimestampAsText("d.delivered_at")} AS DeliveredAt,
                   {dialect.TimestampAsText("d.failed_at")} AS FailedAt, {dialect.TimestampAsText("d.returned_at")} AS ReturnedAt,
                   {dialect.TimestampAsText("d.cancelled_at")} AS CancelledAt, {dialect.TimestampAsText("d.promised_at")} AS PromisedAt,
                   d.failure_reason AS FailureReason, {dialect.BoolAsInt("d.financial_tracking")} AS FinancialTracking,
                   {dialect.BoolAsInt("d.legacy_import")} AS LegacyImport, d.version AS Version
              FROM courier_dispatches d JOIN couriers c ON c.id=d.courier_id
             WHERE d.id=@Id AND d.tenant_id=@TenantId
            """;
        DispatchRow? d = await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(sql,
            new { Id = dispatchId, scope.TenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (d is null) return;
        // Filtered by dispatch id alone. It runs only after the tenant-checked dispatch lookup has
        // found the row.
        const string expectationSql = "SELECT payment_method AS PaymentMethod, expected_amount AS ExpectedAmount FROM courier_dispatch_payment_expectations WHERE dispatch_id=@Id";
        var expectations = (await conn.QueryAsync<ExpectationRow>(new CommandDefinition(expectationSql,
            new { Id = dispatchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // Sums the expected amounts for one exact method string. A method with no rows gives 0.
        // For example, rows CASH 500, CASH 250 and CARD 300 give cash 750, card 300 and prepaid 0.
        // Methods other than these three strings, or different casing, are not counted anywhere in
        // the payload.
        long SumExpected(string method) => expectations.Where(e => e.PaymentMethod == method).Sum(e => e.ExpectedAmount);
        // Events in seq order.
        string eventsSql = $"""
            SELECT seq AS Seq, event_type AS EventType, courier_id AS CourierId, previous_courier_id AS PreviousCourierId,
                   actor_user_id AS ActorUserId, reason AS Reason, {dialect.TimestampAsText("occurred_at")} AS OccurredAt
              FROM courier_dispatch_events WHERE dispatch_id=@Id ORDER BY seq
            """;
        // Ordering by seq keeps the payload's Events list in the same sequence as the stored
        // events.
        List<EventRow> events = (await conn.QueryAsync<EventRow>(new CommandDefinition(eventsSql,
            new { Id = dispatchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // BusinessDate is cut to its first 10 characters when it has at least that many, for
        // example a 19-character timestamp text. A shorter value is kept unchanged. A null makes
        // the length comparison false, so it stays null.
        var payload = new CourierDispatchV1
        {
            DispatchId = d.Id, CourierId = d.CourierId, CourierName = d.CourierName, CourierUserId = d.CourierUserId,
            SourceType = d.SourceType, SourceId = d.SourceId, DeliveryOwner = d.DeliveryOwner, CollectionOwner = d.CollectionOwner,
            DeliveryStatus = d.DeliveryStatus, SettlementStatus = d.SettlementStatus, AmountDueMinor = d.AmountDue,
            ExpectedCashMinor = SumExpected("CASH"), ExpectedCardMinor = SumExpected("CARD"), ExpectedPrepaidMinor = SumExpected("PREPAID"),
            BusinessDate = d.BusinessDate?.Length >= 10 ? d.BusinessDate[..10] : d.BusinessDate,
            DispatchedAt = d.DispatchedAt, DispatchedByUserId = d.DispatchedByUserId,
            DepartedAt = d.DepartedAt, DeliveredAt = d.DeliveredAt, FailedAt = d.FailedAt, ReturnedAt = d.ReturnedAt,
            CancelledAt = d.CancelledAt, PromisedAt = d.PromisedAt, FailureReason = d.FailureReason,
            FinancialTracking = d.FinancialTracking == 1, LegacyImport = d.LegacyImport == 1, Version = d.Version,
            Events = events.Select(e => new CourierDispatchEventV1
            {
                Seq = e.Seq, EventType = e.EventType, CourierId = e.CourierId, PreviousCourierId = e.PreviousCourierId,
                ActorUserId = e.ActorUserId, Reason = e.Reason, OccurredAt = e.OccurredAt,
            }).ToList(),
        };
        // Unlike the courier method, there is no branch fallback here: DispatchRow.BranchId is
        // non-nullable and is used as read. The dispatch's version column becomes the event
        // version.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, d.BranchId, Terminal(scope),
            "CourierDispatch", d.Id, "CourierDispatchUpserted", d.Version, payload, now, ct);
    }

    // Account entries are write-once: each emits under a stable entity_version of 1.
    public static async Task EmitEntryAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string entryId, DateTimeOffset now, CancellationToken ct)
    {
        // A null result from the ledger loader means no entry was found, and the method then emits
        // nothing.
        CourierLedger.EntryRow? e = await CourierLedger.LoadEntryAsync(conn, tx, dialect, scope.TenantId, entryId, ct);
        if (e is null) return;
        // The branch is read in a second query keyed only by entry id, because the loaded entry
        // row does not carry it.
        const string entrySql = "SELECT branch_id FROM courier_account_entries WHERE id=@Id";
        string? entryBranch = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(entrySql,
            new { Id = entryId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // An entry with no stored branch, or a missing row, falls back to the scope's branch.
        string storedBranch = entryBranch ?? scope.BranchId;
        var payload = new CourierAccountEntryV1
        {
            EntryId = e.Id, CourierId = e.CourierId, DispatchId = e.DispatchId, SettlementId = e.SettlementId,
            EntryType = e.EntryType, Direction = e.Direction, AmountMinor = e.Amount, ReferenceType = e.ReferenceType,
            ReferenceId = e.ReferenceId, Description = e.Description, ActorUserId = e.ActorUserId,
            BusinessDate = e.BusinessDate?.Length >= 10 ? e.BusinessDate[..10] : e.BusinessDate,
            CreatedAt = e.CreatedAt, ReversalOfEntryId = e.ReversalOfEntryId,
        };
        // The version argument is the constant 1 rather than a column. Every emission of the same
        // entry therefore carries the same version.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, storedBranch, Terminal(scope),
            "CourierAccountEntry", e.Id, "CourierAccountEntryCreated", 1, payload, now, ct);
    }

    /// <summary>
    /// Follows the same pattern as the dispatch method: a tenant-checked main row, then child
    /// allocations by parent id, and the stored branch_id and version passed through unchanged.
    /// </summary>
    public static async Task EmitSettlementAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string settlementId, DateTimeOffset now, CancellationToken ct)
    {
        string sql = $"""
            SELECT id AS Id, branch_id AS BranchId, courier_id AS CourierId, status AS Status, {dialect.TimestampAsText("business_date")} AS BusinessDate,
                   expected_cash AS ExpectedCash, received_cash AS ReceivedCash, difference AS Difference,
                   receiving_terminal_id AS ReceivingTerminalId, received_by_user_id AS ReceivedByUserId, opened_by_user_id AS OpenedByUserId,
                   {dialect.TimestampAsText("opened_at")} AS OpenedAt, {dialect.TimestampAsText("closed_at")} AS ClosedAt,
                   {dialect.TimestampAsText("cancelled_at")} AS CancelledAt, version AS Version
              FROM courier_settlements WHERE id=@Id AND tenant_id=@TenantId
            """;
        SettlementRow? s = await conn.QuerySingleOrDefaultAsync<SettlementRow>(new CommandDefinition(sql,
            new { Id = settlementId, scope.TenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (s is null) return;
        // The allocations list is emitted in whatever order the database returns, since this query
        // has no ORDER BY.
        const string allocSql = "SELECT dispatch_id AS DispatchId, expected_cash AS ExpectedCash, settled_cash AS SettledCash FROM courier_settlement_allocations WHERE settlement_id=@Id";
        var allocs = (await conn.QueryAsync<AllocationRow>(new CommandDefinition(allocSql,
            new { Id = settlementId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // BusinessDate is trimmed to 10 characters exactly as in the dispatch and entry payloads.
        // The cash amounts are copied as stored, so Difference is not recomputed from expected and
        // received cash.
        var payload = new CourierSettlementV1
        {
            SettlementId = s.Id, CourierId = s.CourierId, Status = s.Status,
            BusinessDate = s.BusinessDate?.Length >= 10 ? s.BusinessDate[..10] : s.BusinessDate,
            ExpectedCashMinor = s.ExpectedCash, ReceivedCashMinor = s.ReceivedCash, DifferenceMinor = s.Difference,
            ReceivingTerminalId = s.ReceivingTerminalId, ReceivedByUserId = s.ReceivedByUserId, OpenedByUserId = s.OpenedByUserId,
            OpenedAt = s.OpenedAt, ClosedAt = s.ClosedAt, CancelledAt = s.CancelledAt, Version = s.Version,
            Allocations = allocs.Select(a => new CourierSettlementAllocationV1
            { DispatchId = a.DispatchId, ExpectedCashMinor = a.ExpectedCash, SettledCashMinor = a.SettledCash }).ToList(),
        };
        // The settlement's own branch_id, not the scope's, decides the branch the event is filed
        // under.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, s.BranchId, Terminal(scope),
            "CourierSettlement", s.Id, "CourierSettlementUpserted", s.Version, payload, now, ct);
    }

    /// <summary>
    /// Turns both null and empty terminal ids into null, so EmitAsync never receives an empty
    /// string for the terminal.
    /// </summary>
    private static string? Terminal(AuthenticatedScope scope) => string.IsNullOrEmpty(scope.TerminalId) ? null : scope.TerminalId;

    /// <summary>
    /// Integer and boolean columns are typed long on these records, matching the integer output of
    /// BoolAsInt. Nullable string fields mark columns that may be NULL.
    /// </summary>
    private sealed record CourierRow(string Id, string Name, string? UserId, string? EmployeeId, string? BranchId, long IsActive, long IsDeleted, long RowVersion);
    /// <summary>
    /// Timestamps arrive as text from TimestampAsText and are forwarded unchanged, except
    /// BusinessDate, which is trimmed. DispatchedAt is non-nullable, unlike the other timestamps.
    /// </summary>
    private sealed record DispatchRow(string Id, string BranchId, string CourierId, string CourierName, string? CourierUserId,
        string SourceType, string SourceId, string DeliveryOwner, string CollectionOwner, string DeliveryStatus, string SettlementStatus,
        long AmountDue, string? BusinessDate, string DispatchedAt, string? DispatchedByUserId,
        string? DepartedAt, string? DeliveredAt, string? FailedAt, string? ReturnedAt, string? CancelledAt, string? PromisedAt,
        string? FailureReason, long FinancialTracking, long LegacyImport, long Version);
    private sealed record ExpectationRow(string PaymentMethod, long ExpectedAmount);
    private sealed record EventRow(long Seq, string EventType, string? CourierId, string? PreviousCourierId, string? ActorUserId, string? Reason, string OccurredAt);
    /// <summary>
    /// OpenedAt is non-nullable, while ClosedAt and CancelledAt are nullable, matching how the
    /// fields are declared here.
    /// </summary>
    private sealed record SettlementRow(string Id, string BranchId, string CourierId, string Status, string? BusinessDate,
        long ExpectedCash, long ReceivedCash, long Difference, string? ReceivingTerminalId, string? ReceivedByUserId, string? OpenedByUserId,
        string OpenedAt, string? ClosedAt, string? CancelledAt, long Version);
    /// <summary>
    /// ExpectedCash and SettledCash per dispatch map to the minor-unit fields of each
    /// CourierSettlementAllocationV1.
    /// </summary>
    private sealed record AllocationRow(string DispatchId, long ExpectedCash, long SettledCash);
}
