/*
 * Records and reads a per-courier money ledger kept in the courier_account_entries table, using
 * Dapper on a connection and transaction supplied by the caller. CourierEntryTypes and
 * CourierEntryDirections hold the allowed type and direction strings. TryInsertEntryAsync checks
 * the amount and direction and skips any id that already exists. It then stamps the branch
 * business date, inserts the row and emits an event, all inside the caller's transaction. The read
 * methods turn debit and credit totals into a balance, sum one dispatch's amounts while leaving
 * out reversed entries, and list or load single rows through one shared column list.
 */
using Drabeno.LocalCore.Auth; using Drabeno.LocalCore.Courier; using Drabeno.LocalCore.Data; using Drabeno.LocalCore.Domain; using Dapper;

namespace Drabeno.LocalCore.Courier;

/// <summary>Defter kayıt tipleri + varsayılan yönleri. Yanlış kayıt REVERSAL satırı ile düzeltilir.</summary>
public static class CourierEntryTypes
{
    public const string CashCollected = "CASH_COLLECTED";
    public const string CashSettled = "CASH_SETTLED";
    public const string CashAdvance = "CASH_ADVANCE";
    public const string AdvanceReturned = "ADVANCE_RETURNED";
    public const string Shortage = "SHORTAGE";
    public const string Overage = "OVERAGE";
    public const string ShortageWriteOff = "SHORTAGE_WRITEOFF";
    public const string ManualAdjustment = "MANUAL_ADJUSTMENT";
    public const string Reversal = "REVERSAL";

    /// <summary>
    /// Maps each type to its usual side: CashCollected, CashAdvance and Shortage go to DEBIT, and
    /// the settlement, return, overage and write-off types go to CREDIT. ManualAdjustment, Reversal
    /// and unknown strings give null, so the caller must choose the direction for those.
    /// </summary>
    public static string? DefaultDirection(string entryType) => entryType switch
    {
        CashCollected or CashAdvance or Shortage => CourierEntryDirections.Debit,
        CashSettled or AdvanceReturned or Overage or ShortageWriteOff => CourierEntryDirections.Credit,
        _ => null,
    };
}

public static class CourierEntryDirections
{
    public const string Debit = "DEBIT";
    public const string Credit = "CREDIT";

    /// <summary>
    /// The match is exact and case-sensitive. Null, "debit" and any other string are invalid.
    /// </summary>
    public static bool IsValid(string? v) => v is Debit or Credit;
    /// <summary>
    /// Anything that is not exactly "DEBIT" comes back as "DEBIT". For example, "CREDIT" gives
    /// "DEBIT", and an invalid "credit" also gives "DEBIT".
    /// </summary>
    public static string Opposite(string d) => d == Debit ? Credit : Debit;
}

/// <summary>Kurye hesap defteri (`courier_account_entries`). Para `decimal` değil `bigint` (Int64).</summary>
public static class CourierLedger
{
    /// <summary>Defter satırı yazar; aynı `entryId` zaten varsa hiçbir şey yazmaz ve false döner.</summary>
    public static async Task<bool> TryInsertEntryAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string entryId, string courierId, string? dispatchId, string? settlementId,
        string entryType, string direction, long amount, string referenceType, string referenceId,
        string? description, string clientRequestId, string? originDeviceId, DateTimeOffset now, CancellationToken ct,
        string? reversalOfEntryId = null)
    {
        // The sign lives in the direction, so the amount is always a positive whole number in the
        // ledger's integer unit.
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Defter tutarı pozitif olmalı.");
        if (!CourierEntryDirections.IsValid(direction)) throw new ArgumentException("Geçersiz yön.", nameof(direction));

        // The lookup is by id alone and runs inside tx. A repeated id returns false before any
        // insert or event happens.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM courier_account_entries WHERE id=@Id", new { Id = entryId }, tx, cancellationToken: ct));
        if (exists != 0) return false;

        // The business date depends on the branch in scope and on now. It is then converted
        // through dialect.DateFromText for the column.
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        // Tenant, branch and actor come from scope, not from the arguments. The currency is always
        // written as 'TRY'.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
INSERT INTO courier_account_entries
 (id, tenant_id, branch_id, courier_id, dispatch_id, settlement_id, entry_type, direction, amount, currency,
  reference_type, reference_id, description, actor_user_id, origin_device_id, client_request_id,
  reversal_of_entry_id, business_date, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @CourierId, @DispatchId, @SettlementId, @EntryType, @Direction, @Amount, 'TRY',
  @ReferenceType, @ReferenceId, @Description, @ActorUserId, @OriginDeviceId, @ClientRequestId,
  @ReversalOfEntryId, {dialect.DateFromText("@BusinessDate")}, @Now)
""",
            new
            {
                Id = entryId, scope.TenantId, scope.BranchId, CourierId = courierId, DispatchId = dispatchId,
                SettlementId = settlementId, EntryType = entryType, Direction = direction, Amount = amount,
                ReferenceType = referenceType, ReferenceId = referenceId, Description = description,
                ActorUserId = scope.UserId, OriginDeviceId = originDeviceId, ClientRequestId = clientRequestId,
                ReversalOfEntryId = reversalOfEntryId, BusinessDate = businessDate, Now = now,
            }, tx, cancellationToken: ct));

        // The event call gets the same connection and transaction as the insert, and it runs only
        // after the row is written.
        await CourierEvents.EmitEntryAsync(conn, tx, dialect, scope, entryId, now, ct);
        return true;
    }

    /// <summary>Bakiye (para, DEBİT = kuryenin bize borcu): DEBIT toplamı − CREDIT toplamı. Negatif = biz kuryeye borçluyuz.</summary>
    public static async Task<Balance> GetBalanceAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        SqlDialect dialect, string tenantId, string courierId, CancellationToken ct)
    {
        // COALESCE makes each total 0 when the courier has no rows. The filter is by tenant and
        // courier only, with no branch check, and it includes reversed rows and reversal rows
        // alike.
        return await conn.QuerySingleAsync<Balance>(new CommandDefinition(
            $"""
SELECT {dialect.AsLong("COALESCE(SUM(CASE WHEN direction='DEBIT' THEN amount ELSE 0 END), 0)")} AS Debit,
       {dialect.AsLong("COALESCE(SUM(CASE WHEN direction='CREDIT' THEN amount ELSE 0 END), 0)")} AS Credit
  FROM courier_account_entries WHERE tenant_id=@TenantId AND courier_id=@CourierId
""", new { TenantId = tenantId, CourierId = courierId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Totals one dispatch's amounts for a single type and direction, skipping any entry that
    /// another row points to through reversal_of_entry_id. For example, CASH_COLLECTED DEBIT rows
    /// of 1000 and 400, where the 400 has been reversed, give 1000. No rows gives 0.
    /// </summary>
    public static Task<long> SumForDispatchAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        SqlDialect dialect, string dispatchId, string entryType, string direction, CancellationToken ct) =>
        conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
SELECT {dialect.AsLong("COALESCE(SUM(e.amount), 0)")}
  FROM courier_account_entries e
 WHERE e.dispatch_id=@DispatchId AND e.entry_type=@EntryType AND e.direction=@Direction
   AND NOT EXISTS (SELECT 1 FROM courier_account_entries r WHERE r.reversal_of_entry_id=e.id)
""",
            new { DispatchId = dispatchId, EntryType = entryType, Direction = direction }, tx, cancellationToken: ct));

    /// <summary>Tek defter satırı; bulunamazsa null.</summary>
    public static async Task<EntryRow?> LoadEntryAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        SqlDialect dialect, string tenantId, string entryId, CancellationToken ct)
    {
        // The result is null both when the id does not exist and when it belongs to another
        // tenant.
        return await conn.QuerySingleOrDefaultAsync<EntryRow>(new CommandDefinition(
            $"SELECT {SelectColumns(dialect)} FROM courier_account_entries e WHERE e.id=@Id AND e.tenant_id=@TenantId",
            new { Id = entryId, TenantId = tenantId }, tx, cancellationToken: ct));
    }

    /// <summary>Bir kuryenin defter satırları, en yenisi önce.</summary>
    public static async Task<IReadOnlyList<EntryRow>> ListEntriesAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        SqlDialect dialect, string tenantId, string courierId, int limit, CancellationToken ct)
    {
        // Rows are sorted newest first, and id DESC breaks ties between rows with equal
        // created_at. Limit caps how many rows come back.
        var rows = await conn.QueryAsync<EntryRow>(new CommandDefinition(
            $"SELECT {SelectColumns(dialect)} FROM courier_account_entries e WHERE e.tenant_id=@TenantId AND e.courier_id=@CourierId ORDER BY e.created_at DESC, e.id DESC LIMIT @Limit",
            new { TenantId = tenantId, CourierId = courierId, Limit = limit }, tx, cancellationToken: ct));
        // The rows are copied into a list so the caller gets a fixed IReadOnlyList.
        return rows.ToList();
    }

    /// <summary>`SELECT` ifade listesi (WHERE/ORDER BY yok).</summary>
    private static string SelectColumns(SqlDialect dialect) =>
        $"""
e.id AS Id, e.courier_id AS CourierId, e.dispatch_id AS DispatchId, e.settlement_id AS SettlementId, e.entry_type AS EntryType,
e.direction AS Direction, e.amount AS Amount, e.reference_type AS ReferenceType, e.reference_id AS ReferenceId,
e.description AS Description, e.actor_user_id AS ActorUserId, e.reversal_of_entry_id AS ReversalOfEntryId,
{dialect.TimestampAsText("e.business_date")} AS BusinessDate, {dialect.TimestampAsText("e.created_at")} AS CreatedAt
""";

    /// <summary>Amaç ve `clientRequestId`'den türetilen deterministik defter satırı kimliği.</summary>
    public static string EntryIdFor(string purpose, string clientRequestId) =>
        Ulid.Derive("CourierEntry:" + purpose, clientRequestId);

    /// <summary>
    /// Dapper fills this record through the column aliases in SelectColumns, which match these
    /// parameter names. BusinessDate and CreatedAt arrive as text through dialect.TimestampAsText.
    /// </summary>
    public sealed record EntryRow(string Id, string CourierId, string? DispatchId, string? SettlementId, string EntryType,
        string Direction, long Amount, string? ReferenceType, string? ReferenceId, string? Description,
        string ActorUserId, string? ReversalOfEntryId, string BusinessDate, string CreatedAt);

    public sealed record Balance(long Debit, long Credit)
    {
        /// <summary>
        /// A positive value means the courier owes money, and a negative one means money is owed to
        /// the courier. For example, Debit 500 and Credit 700 give -200.
        /// </summary>
        public long Net => Debit - Credit;
    }
}
