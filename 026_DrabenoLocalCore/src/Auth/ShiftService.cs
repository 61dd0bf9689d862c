using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Cloud terminal-shift mirror. The local "shifts" table is the operation owner; every open and
/// close writes one Outbox envelope (entity "Shift", operation "ShiftUpserted") carrying the full
/// row. Ids: Ulid.NewUlid(now). The event_id is derived from status+row_version so each snapshot of
/// a shift gets its own event.
/// </summary>
public static class ShiftService
{
    /// <summary>Return the terminal's open shift id, opening one if none exists (idempotent).</summary>
    public static async Task<string> GetOrOpenShiftAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        DateTimeOffset now, CancellationToken ct)
    {
        // An existing open shift is returned as is, and nothing is written to the Outbox on this
        // path.
        var existing = await FindOpenShiftIdAsync(conn, tx, tenantId, terminalId, ct);
        if (existing is not null)
        {
            return existing;
        }

        // The id is a ULID generated for the current time.
        var id = Ulid.NewUlid(now);
        // Idempotent open — at most ONE open shift per (tenant, terminal). The unique index
        // idx_shifts_one_open_per_terminal would raise a 23505, which PostgreSQL turns into an
        // aborted transaction even inside a failed INSERT...SELECT; ON CONFLICT DO NOTHING avoids
        // that and lets a concurrent sale re-read the winner instead of 500-ing.
        var inserted = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO shifts
             (id, tenant_id, branch_id, terminal_id, user_id, opening_cash, opened_at, status, row_version)
            SELECT @Id, @TenantId, @BranchId, @TerminalId, @UserId, 0, @Now, 'Open', 1
             WHERE NOT EXISTS (SELECT 1 FROM shifts WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open')
            ON CONFLICT DO NOTHING
            """,
            new { Id = id, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, UserId = userId, Now = now },
            tx, cancellationToken: ct));
        if (inserted == 0)
        {
            // Lost the open race → re-read the winner inside this same transaction. If none is
            // visible either, the partial unique index rejected the insert though no open shift for
            // this terminal is visible — refuse to invent a shift (invariant: at most one open).
            var winner = await FindOpenShiftIdAsync(conn, tx, tenantId, terminalId, ct);
            return winner ?? throw new InvalidOperationException(
                $"Açık vardiya eklenemedi ve mevcut açık vardiya bulunamadı (terminal={terminalId}).");
        }
        // Only the caller whose insert succeeded emits the event, so the first snapshot of the
        // shift is queued once.
        await EmitShiftUpsertedAsync(conn, tx, dialect, tenantId, id, now, ct);
        return id;
    }

    /// <summary>
    /// Returns the newest open shift for the terminal, or null if there is none. With the
    /// one-open-per-terminal index, there should be at most one match.
    /// </summary>
    internal static Task<string?> FindOpenShiftIdAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string tenantId, string terminalId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT id FROM shifts
             WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open'
             ORDER BY opened_at DESC LIMIT 1
            """,
            new { TenantId = tenantId, TerminalId = terminalId }, tx, cancellationToken: ct));

    /// <summary>
    /// Close the terminal's open shift for the Z-report summary.
    /// Returns null when no open shift exists. Also re-emits the closed snapshot to the Outbox.
    /// </summary>
    public static async Task<ShiftCloseSummary?> CloseOpenShiftAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string terminalId, DateTimeOffset now, CancellationToken ct)
    {
        // opened_at is read back as text and returned in the summary exactly as stored. It is not
        // normalized to UTC.
        var shift = await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(
            """
            SELECT id, user_id, branch_id, opening_cash, CAST(opened_at AS TEXT) AS opened_at FROM shifts
             WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open'
             ORDER BY opened_at DESC LIMIT 1
            """,
            new { TenantId = tenantId, TerminalId = terminalId }, tx, cancellationToken: ct));
        // If no shift is open, nothing is updated and nothing is emitted, and the caller gets
        // null.
        if (shift is null)
        {
            return null;
        }

        // Anchored to the per-shift cash math; counted == expected (no drawer count is taken
        // here) → difference 0.
        var cash = await Drabeno.LocalCore.Features.Reports.ShiftCashMath.ComputeAsync(
            conn, tx, dialect, shift.id, shift.opening_cash, ct);

        // The card total is net of change. For example, a card payment of 120 with 20 change given
        // counts as 100. It includes refunded and partially refunded sales. SaleCount counts only
        // 'Completed' sales, so refunded sales add to the card total but not to the count.
        var payments = await conn.QuerySingleAsync<PaymentTotals>(new CommandDefinition(
            $"""
            SELECT
              (SELECT {dialect.AsLong("COALESCE(SUM(sp.amount - sp.change_given), 0)")}
                 FROM sale_payments sp
                 JOIN sales s ON s.id = sp.sale_id
                 JOIN shifts sh ON sh.id = @ShiftId
                WHERE {Drabeno.LocalCore.Features.Reports.ShiftCashMath.SaleInShift("s", "sh")} AND sp.method='CARD'
                  -- GERÇEKLEŞMEMİŞ satışın ödemesi sayılmaz (iptal / mali fiş bekleyen 'Draft').
                  AND s.status IN ('Completed','Refunded','PartiallyRefunded')) AS CardTotal,
              (SELECT COUNT(*)
                 FROM sales s
                 JOIN shifts sh ON sh.id = @ShiftId
                WHERE {Drabeno.LocalCore.Features.Reports.ShiftCashMath.SaleInShift("s", "sh")} AND s.status='Completed') AS SaleCount
            """,
            new { ShiftId = shift.id }, tx, cancellationToken: ct));

        // The cash total comes from ShiftCashMath, not from the payments query above.
        long cashTotal = cash.CashSales;
        long cardTotal = payments.CardTotal;
        long saleCount = payments.SaleCount;
        long expectedCash = cash.Expected;
        // No drawer count is taken here, so counted_cash is set to expected_cash and the
        // difference is 0. The row_version bump gives the closed snapshot its own event id. For
        // example, an open row at r1 becomes r2, so "SHIFT-Open-r1" is followed by
        // "SHIFT-Closed-r2".
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE shifts
               SET closed_at=@Now, status='Closed', expected_cash=@ExpectedCash,
                   counted_cash=@ExpectedCash, difference=0, row_version=row_version+1
             WHERE id=@Id
            """,
            new { Id = shift.id, Now = now, ExpectedCash = expectedCash }, tx, cancellationToken: ct));

        // This must run after the UPDATE in the same transaction, so that the payload reads the
        // closed row and its new row_version.
        await EmitShiftUpsertedAsync(conn, tx, dialect, tenantId, shift.id, now, ct);
        // closed_at is formatted with the round-trip "O" pattern, while opened_at is the stored
        // text.
        return new ShiftCloseSummary(shift.id, shift.user_id, shift.opened_at, now.ToString("O"),
            cashTotal, cardTotal, saleCount, expectedCash);
    }

    /// <summary>
    /// Re-emit the shift's CURRENT row (any status) as a versioned Outbox envelope. Does nothing
    /// when the shift does not exist.
    /// </summary>
    public static async Task EmitShiftUpsertedAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string shiftId, DateTimeOffset now, CancellationToken ct)
    {
        // The row is matched on both id and tenant, so a shift id from another tenant emits
        // nothing. Re-emitting an unchanged row produces the same status and row_version, and so
        // the same event id.
        var row = await conn.QuerySingleOrDefaultAsync<ShiftEventRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId, user_id AS UserId,
                   status AS Status, opening_cash AS OpeningCash, expected_cash AS ExpectedCash,
                   counted_cash AS CountedCash, difference AS Difference, kasa_hesap_id AS KasaHesapId,
                   {dialect.TimestampAsText("opened_at")} AS OpenedAt, {dialect.TimestampAsText("closed_at")} AS ClosedAt,
                   row_version AS RowVersion
              FROM shifts WHERE id=@Id AND tenant_id=@TenantId
            """,
            new { Id = shiftId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null)
        {
            return;
        }

        // event_id derived from the row status and VERSION; source_version stays NULL. A shift
        // opened at sign-in is committed before this write, so the bootstrap may already have
        // written the same snapshot under this id; the duplicate is then ignored.
        await Drabeno.LocalCore.CloudSync.Outbox.OutboxWriter.WriteAsync(conn, tx, dialect, new Drabeno.LocalCore.CloudSync.Outbox.OutboxEnvelope(
            EventId: EventIdFor(row.Status, row.RowVersion, row.Id),
            TenantId: row.TenantId, BranchId: row.BranchId, TerminalId: row.TerminalId,
            AggregateType: "Shift", AggregateId: row.Id,
            EventType: "ShiftUpserted", SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: PayloadJson(row, false), OccurredAt: now, IgnoreDuplicate: true), ct);
    }

    /// <summary>Event id of a shift snapshot — distinct by status AND row_version.</summary>
    public static string EventIdFor(string status, long rowVersion, string shiftId) =>
        Ulid.Derive($"SHIFT-{status}-r{rowVersion}", shiftId);

    /// <summary>
    /// An ExpectedCash of null (an open shift) is sent as 0, while CountedCash and Difference stay
    /// null. Bootstrap is sent as null rather than false. Timestamps that carry an offset are
    /// shifted to UTC, and those without one are read as UTC.
    /// </summary>
    internal static string PayloadJson(ShiftEventRow row, bool bootstrap) => OutboxWriter.Serialize(new ShiftV1
    {
        ShiftId = row.Id,
        TerminalId = row.TerminalId,
        UserId = row.UserId,
        Status = row.Status,
        OpeningCash = row.OpeningCash,
        ExpectedCash = row.ExpectedCash ?? 0,
        CountedCash = row.CountedCash,
        Difference = row.Difference,
        KasaHesapId = row.KasaHesapId,
        OpenedAt = NormalizeUtc(row.OpenedAt),
        ClosedAt = NormalizeUtc(row.ClosedAt),
        Bootstrap = bootstrap ? true : null,
    });

    /// <summary>Normalize timestamps to strict UTC ISO; blank becomes null, unparsable text is kept.</summary>
    private static string? NormalizeUtc(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                ? text
                : parsed.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The property names match the raw column names so that Dapper maps them without aliases.
    /// </summary>
    private sealed record ShiftRow(string id, string user_id, string branch_id, long opening_cash, string? opened_at);
    private sealed record PaymentTotals(long CardTotal, long SaleCount);

    /// <summary>
    /// The SELECT in EmitShiftUpsertedAsync aliases each column to these property names.
    /// </summary>
    internal sealed class ShiftEventRow
    {
        public string Id { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string TerminalId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Status { get; set; } = "Open";
        public long OpeningCash { get; set; }
        /// <summary>
        /// Null until the shift is closed.
        /// </summary>
        public long? ExpectedCash { get; set; }
        public long? CountedCash { get; set; }
        public long? Difference { get; set; }
        public string? KasaHesapId { get; set; }
        public string? OpenedAt { get; set; }
        public string? ClosedAt { get; set; }
        public long RowVersion { get; set; }
    }
}
