/*
 * Keeps a durable queue of e-invoice jobs in the einvoice_jobs table, one row per tenant, sale and
 * kind, and moves each row through its lifecycle. A job is queued as Pending, and ListDueAsync
 * returns candidates that are either due Pending rows or Sending rows whose lease has lapsed.
 * TryClaimAsync then takes one candidate atomically into Sending under an owner and lease. Only
 * that owner can then close the claim with FinishAsync, return it to Pending with RescheduleAsync,
 * or extend it with RenewLeaseAsync; each of these requires claimed_by to match and status to be
 * Sending. Every instance method opens and disposes its own connection; only the static upsert
 * runs on a caller's connection and transaction.
 */
using System.Data;

using Dapper;

using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>The durable e-Fatura outbox: one row per (sale, kind), released in the sale's transaction.</summary>
public sealed class EInvoiceJobStore
{
    /// <summary>
    /// Each call creates, opens and disposes a fresh connection, so no connection or transaction is
    /// shared between methods.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Used only to render the timestamp columns as text in SelectColumns.
    /// </summary>
    private readonly SqlDialect _dialect;

    public EInvoiceJobStore(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// Aliases each column to its EInvoiceJobRow property name so Dapper can map rows by name;
    /// callers append their own WHERE clause.
    /// </summary>
    private string SelectColumns => $"""
        SELECT id AS Id, tenant_id AS TenantId, sale_id AS SaleId, kind AS Kind, status AS Status, attempts AS Attempts,
               max_attempts AS MaxAttempts, {_dialect.TimestampAsText("next_attempt_at")} AS NextAttemptAt, last_error AS LastError,
               failure_category AS FailureCategory, claimed_by AS ClaimedBy, {_dialect.TimestampAsText("claimed_until")} AS ClaimedUntil,
               {_dialect.TimestampAsText("created_at")} AS CreatedAt
          FROM einvoice_jobs
        """;

    /// <summary>Queues a job on the sale's own connection/transaction (the at-least-once release). A fresh Pending row
    /// is inserted; an existing row for the same key is re-queued.</summary>
    public static Task UpsertAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string saleId, string kind,
        DateTimeOffset nextAttemptAt, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO einvoice_jobs
             (id, tenant_id, sale_id, kind, status, attempts, max_attempts, next_attempt_at, created_at, updated_at)
            VALUES (@Id, @TenantId, @SaleId, @Kind, 'Pending', 0, 8, @Next, @Now, @Now)
            ON CONFLICT (tenant_id, sale_id, kind)
            DO UPDATE SET status='Pending', attempts=0, next_attempt_at=EXCLUDED.next_attempt_at, last_error=NULL,
                          failure_category=NULL, claimed_by=NULL, claimed_until=NULL, updated_at=EXCLUDED.updated_at
            """, new { Id = Ulid.NewUlid(now), TenantId = tenantId, SaleId = saleId, Kind = kind, Next = nextAttemptAt, Now = now },
            tx, cancellationToken: ct));

    /// <summary>Queues a job on its own connection.</summary>
    public async Task UpsertAsync(string tenantId, string saleId, string kind, DateTimeOffset nextAttemptAt, DateTimeOffset now, CancellationToken ct)
    {
        // Passes a null transaction, so the row commits on its own rather than with a sale.
        using var conn = _factory.Create();
        conn.Open();
        await UpsertAsync(conn, null, tenantId, saleId, kind, nextAttemptAt, now, ct);
    }

    /// <summary>
    /// Pending rows are compared against asOf, while lapsed leases are compared against now. The
    /// ids are only candidates, oldest first with id breaking ties; another worker may take any of
    /// them before TryClaimAsync runs.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListDueAsync(DateTimeOffset asOf, DateTimeOffset now, int limit, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var ids = await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT id FROM einvoice_jobs
             WHERE (status='Pending' AND next_attempt_at <= @AsOf)
                OR (status='Sending' AND (claimed_until IS NULL OR claimed_until <= @Now))
             ORDER BY created_at, id
             LIMIT @Limit
            """, new { AsOf = asOf, Now = now, Limit = limit }, cancellationToken: ct));
        return ids.ToList();
    }

    /// <summary>Atomic claim: re-checks state and lease in the UPDATE, so a reconciler and the outbox
    /// dispatcher cannot both take the same job.</summary>
    public async Task<EInvoiceJobRow?> TryClaimAsync(string id, string owner, DateTimeOffset asOf, DateTimeOffset now,
        TimeSpan lease, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Repeats ListDueAsync's predicate inside the UPDATE, so a row that changed after listing
        // is not taken and only one of two racing claimers matches. For example, a 2-minute lease
        // claimed at 10:00 sets claimed_until to 10:02, and the job becomes claimable again from
        // then on.
        int claimed = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs
               SET status='Sending', claimed_by=@Owner, claimed_until=@Until, updated_at=@Now
             WHERE id=@Id
               AND ((status='Pending' AND next_attempt_at <= @AsOf)
                    OR (status='Sending' AND (claimed_until IS NULL OR claimed_until <= @Now)))
            """, new { Id = id, Owner = owner, Until = now + lease, AsOf = asOf, Now = now }, cancellationToken: ct));
        // Zero rows means another owner took the job or it is no longer due. On success the row is
        // read back on the same connection.
        if (claimed != 1) return null;
        return await conn.QuerySingleOrDefaultAsync<EInvoiceJobRow>(new CommandDefinition(
            SelectColumns + " WHERE id=@Id", new { Id = id }, cancellationToken: ct));
    }

    /// <summary>
    /// If the lease lapsed and another owner re-claimed the job, claimed_by no longer matches and
    /// nothing changes. The attempt count grows by 1 only when countAttempt is set, lastError is
    /// cut to 500 characters, and status is stored as given.
    /// </summary>
    public async Task<bool> FinishAsync(string id, string owner, string status, string? lastError, string? category, DateTimeOffset now,
        CancellationToken ct, bool countAttempt = false)
    {
        using var conn = _factory.Create();
        conn.Open();
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs
               SET status=@Status, attempts=attempts+@Delta, last_error=@LastError, failure_category=@Category,
                   claimed_by=NULL, claimed_until=NULL, updated_at=@Now
             WHERE id=@Id AND claimed_by=@Owner AND status='Sending'
            """, new { Id = id, Owner = owner, Status = status, Delta = countAttempt ? 1 : 0, LastError = SaleEInvoiceDocumentStore.Truncate(lastError, 500), Category = category, Now = now },
            cancellationToken: ct));
        // True only when this owner still held the claim and the row was updated.
        return rows == 1;
    }

    /// <summary>Returns a failed exchange to Pending with a future time, always releasing the lease. An attempt is
    /// charged only when the caller asks for it.</summary>
    public async Task<bool> RescheduleAsync(string id, string owner, DateTimeOffset next, bool countAttempt, string? lastError, string? category, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Uses the same owner and Sending guard as FinishAsync, but sets status back to Pending
        // with next as its new due time, so ListDueAsync will offer the job again once next has
        // passed.
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs
               SET status='Pending', attempts=attempts+@Delta, next_attempt_at=@Next, last_error=@LastError, failure_category=@Category,
                   claimed_by=NULL, claimed_until=NULL, updated_at=@Now
             WHERE id=@Id AND claimed_by=@Owner AND status='Sending'
            """, new { Id = id, Owner = owner, Next = next, Delta = countAttempt ? 1 : 0, LastError = SaleEInvoiceDocumentStore.Truncate(lastError, 500), Category = category, Now = now },
            cancellationToken: ct));
        return rows == 1;
    }

    /// <summary>Extends the lease while a step runs — the exchange can legitimately outlast the original lease, and
    /// once another dispatcher may claim the job too, "run under the lease" is the only safe reading.</summary>
    public async Task<bool> RenewLeaseAsync(string id, string owner, DateTimeOffset until, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // until is an absolute time, not an extension added to the old lease. A false result means
        // the row is no longer Sending under this owner.
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs SET claimed_until=@Until, updated_at=@Now
             WHERE id=@Id AND claimed_by=@Owner AND status='Sending'
            """, new { Id = id, Owner = owner, Until = until, Now = now }, cancellationToken: ct));
        return rows == 1;
    }

    /// <summary>
    /// Only Pending rows change, so a job currently claimed as Sending is left untouched. No row
    /// count is returned, so the caller cannot tell whether anything matched.
    /// </summary>
    public async Task RejectPendingAsync(string saleId, string kind, string reason, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs SET status='Rejected', last_error=@Reason, claimed_by=NULL, claimed_until=NULL, updated_at=@Now
             WHERE sale_id=@SaleId AND kind=@Kind AND status='Pending'
            """, new { SaleId = saleId, Kind = kind, Reason = reason, Now = now }, cancellationToken: ct));
    }

    /// <summary>Makes pending ISSUE jobs blocked on series adoption or a series conflict due now, once the series has been
    /// supplied. Wakes only jobs a series decision could have unblocked, so unrelated schedules are left alone.</summary>
    public async Task<int> WakeSeriesBlockedIssuesAsync(string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Returns how many rows were made due. Attempts, error text and failure category are kept,
        // so a woken job that fails again is still charged only when the caller asks for it.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE einvoice_jobs SET next_attempt_at=@Now, updated_at=@Now
             WHERE tenant_id=@TenantId AND kind='ISSUE' AND status='Pending'
               AND (failure_category=@Adoption OR failure_category=@Conflict)
            """, new { TenantId = tenantId, Now = now, Adoption = "SeriesAdoption", Conflict = "SeriesConflict" },
            cancellationToken: ct));
    }

    public async Task<IReadOnlyList<EInvoiceJobRow>> ListForSaleAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Rows come back in creation order, with id breaking ties, matching the order ListDueAsync
        // uses.
        var rows = await conn.QueryAsync<EInvoiceJobRow>(new CommandDefinition(
            SelectColumns + " WHERE sale_id=@SaleId ORDER BY created_at, id", new { SaleId = saleId }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<EInvoiceJobRow?> GetAsync(string saleId, string kind, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Returns null when the sale has no job of this kind.
        return await conn.QuerySingleOrDefaultAsync<EInvoiceJobRow>(new CommandDefinition(
            SelectColumns + " WHERE sale_id=@SaleId AND kind=@Kind", new { SaleId = saleId, Kind = kind }, cancellationToken: ct));
    }
}
