/*
 * Stores, reloads, lists and print-counts frozen unified reports in the report_snapshots table.
 * Each report is stored under a generated reference number. SaveAsync writes the serialized report
 * together with its filter key and content hash. FindPriorPrintedWithDifferentContentAsync
 * compares against that filter key and content hash. LoadAsync and ListRecentAsync read snapshots
 * back within the caller's tenant and branch, and MarkPrintedAsync bumps the counter that the
 * prior-printed lookup checks.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>Birleşik rapor (<c>UnifiedReport</c>) anlık görüntülerini saklar. Üretilen rapor bir referans
/// numarasıyla dondurulur; daha sonra aynı payload ile yüklenir, listelenir ve baskı sayısı işaretlenir.</summary>
public static class UnifiedReportSnapshotStore
{
    /// <summary>Anlık görüntülerin saklanma süresi (35 gün).</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(35);

    /// <summary>
    /// Builds the equality key by joining round-trip ("O") UTC timestamps, the terminal id or
    /// "all", and the cashier id or "-" with '|'. With no terminal or cashier the key ends in
    /// "|all|-", so equal filters always give equal keys.
    /// </summary>
    public static string FilterKey(ReportFilterRange filter) => string.Join('|',
        filter.FromUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
        filter.ToUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
        filter.TerminalId ?? "all", filter.CashierId ?? "-");

    /// <summary>Raporu yeni bir referans numarasıyla kaydeder ve saklama süresini aşan eski kayıtları siler.
    /// Referans çakışmasında (benzersizlik ihlali) yeni bir kimlikle en fazla üç kez yeniden dener.</summary>
    public static async Task<UnifiedReport> SaveAsync(IDbConnectionFactory factory, SqlDialect dialect,
        AuthenticatedScope scope, ReportFilterRange filter, UnifiedReport report, TimeProvider clock, CancellationToken ct)
    {
        // Read once so every retry, the reference date, created_at and the retention cutoff share
        // the same instant.
        var now = clock.GetUtcNow();
        // The reference date is taken in the report's own timezone, so near midnight it can differ
        // from the UTC date.
        var zone = ReportTime.Resolve(report.Header.Timezone);

        using var conn = factory.Create();
        // Opened explicitly because BeginTransaction needs an open connection.
        conn.Open();

        // There is no loop condition, so the loop ends by returning or by an exception escaping.
        // Attempts 0, 1 and 2 may be retried; a conflict on attempt 3 is rethrown, giving at most
        // four inserts.
        for (var attempt = 0;; attempt++)
        {
            var id = Ulid.NewUlid(now);
            // Format is "R" + six-digit local date + "-" + the id's last five characters, 13
            // characters in all. Because only five id characters are kept, collisions within a day
            // are possible, which is what the retry handles.
            var reference = "R" + TimeZoneInfo.ConvertTime(now, zone).ToString("yyMMdd", CultureInfo.InvariantCulture)
                            + "-" + id[^5..];
            // The copy carries the reference inside the serialized payload, so LoadAsync gets it
            // back with the report.
            var withRef = report with { ReferenceNo = reference };
            var payloadJson = JsonSerializer.Serialize(withRef, UnifiedReportJson.Options);

            // Insert and cleanup share one transaction, so a failed insert also cancels the
            // delete.
            using var tx = conn.BeginTransaction();
            try
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO report_snapshots
                        (id, tenant_id, branch_id, terminal_id, user_id, reference_no, report_kind, schema_version,
                         from_utc, to_utc, scope_terminal_id, cashier_id, filter_key, content_hash, payload_json,
                         print_count, last_printed_at, created_at)
                    VALUES
                        (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Reference, 'UNIFIED', @SchemaVersion,
                         @FromUtc, @ToUtc, @ScopeTerminalId, @CashierId, @FilterKey, @ContentHash, @Payload,
                         0, NULL, @Now)
                    """,
                    new
                    {
                        Id = id, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, Reference = reference,
                        report.SchemaVersion, FromUtc = filter.FromUtc, ToUtc = filter.ToUtc,
                        ScopeTerminalId = filter.TerminalId, CashierId = filter.CashierId,
                        FilterKey = FilterKey(filter), report.ContentHash, Payload = payloadJson, Now = now,
                    }, tx, cancellationToken: ct));

                // Saklama süresini aşan, bu tenant'a ait anlık görüntüler silinir.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM report_snapshots WHERE tenant_id=@TenantId AND created_at < @Cutoff",
                    new { scope.TenantId, Cutoff = now - Retention }, tx, cancellationToken: ct));

                tx.Commit();
                // Returns the copy with ReferenceNo set, not the caller's original report.
                return withRef;
            }
            catch (Exception ex) when (attempt < 3 && IsUniqueViolation(ex))
            {
                // Rolled back before the next iteration; the using declaration disposes this
                // transaction when the iteration ends.
                tx.Rollback();
                // Referans başka bir kayıtla çakıştı — yeni kimlikle yeniden dene.
            }
        }
    }

    /// <summary>Aynı filtreyle daha önce basılmış ancak içeriği farklı olan en son raporun referansını döndürür;
    /// yoksa null. Payload okunmaz.</summary>
    public static async Task<UnifiedPriorPrintedReport?> FindPriorPrintedWithDifferentContentAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, ReportFilterRange filter,
        string contentHash, CancellationToken ct)
    {
        // Not opened here; Dapper opens and closes a closed connection around the query itself.
        using var conn = factory.Create();
        // Matches the same tenant, branch and filter key, printed at least once, with a different
        // hash. Newest first, and only the first row is used.
        var row = await conn.QueryFirstOrDefaultAsync<PriorRow>(new CommandDefinition($"""
            SELECT reference_no AS ReferenceNo, {dialect.TimestampAsText("created_at")} AS CreatedAt, print_count AS PrintCount
              FROM report_snapshots
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND filter_key=@FilterKey
               AND print_count > 0 AND content_hash <> @ContentHash
             ORDER BY created_at DESC
            """, new { scope.TenantId, scope.BranchId, FilterKey = FilterKey(filter), ContentHash = contentHash },
            cancellationToken: ct));
        // Timestamps come back as text and are parsed to UTC here; no match gives null.
        return row is null ? null : new UnifiedPriorPrintedReport(
            row.ReferenceNo, ReportTimeHelper.ParseUtc(row.CreatedAt), row.PrintCount);
    }

    /// <summary>
    /// Column aliases in the query match these property names for Dapper's mapping.
    /// </summary>
    private sealed record PriorRow(string ReferenceNo, string CreatedAt, long PrintCount);

    /// <summary>Referans numarasına göre anlık görüntünün bilgilerini ve dondurulmuş raporu yükler;
    /// bulunamazsa null döner.</summary>
    public static async Task<(UnifiedSnapshotInfo Info, UnifiedReport Report)?> LoadAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, string referenceNo, CancellationToken ct)
    {
        using var conn = factory.Create();
        // QuerySingleOrDefault throws if more than one row shares the reference within the tenant
        // and branch.
        var row = await conn.QuerySingleOrDefaultAsync<SnapshotRow>(new CommandDefinition($"""
            SELECT id AS Id, reference_no AS ReferenceNo, user_id AS UserId, content_hash AS ContentHash, print_count AS PrintCount,
                   {dialect.TimestampAsText("last_printed_at")} AS LastPrintedAt, {dialect.TimestampAsText("created_at")} AS CreatedAt,
                   {dialect.TimestampAsText("from_utc")} AS FromUtc, {dialect.TimestampAsText("to_utc")} AS ToUtc,
                   scope_terminal_id AS ScopeTerminalId, payload_json AS Payload
              FROM report_snapshots
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND reference_no=@ReferenceNo
            """, new { scope.TenantId, scope.BranchId, ReferenceNo = referenceNo }, cancellationToken: ct));
        if (row is null) return null;

        // Uses the same serializer options as SaveAsync; a null result becomes an
        // InvalidOperationException instead of a null report.
        var report = JsonSerializer.Deserialize<UnifiedReport>(row.Payload, UnifiedReportJson.Options)
                     ?? throw new InvalidOperationException("Rapor anlık görüntüsü okunamadı.");
        return (ToInfo(row), report);
    }

    /// <summary>Şubedeki en son anlık görüntülerin bilgilerini payload olmadan döndürür; limit 1–100 arasına
    /// sıkıştırılır. Raporun kendisi için <c>LoadAsync</c> kullanılır.</summary>
    public static async Task<IReadOnlyList<UnifiedSnapshotInfo>> ListRecentAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, int limit, CancellationToken ct)
    {
        using var conn = factory.Create();
        // Selects '' as Payload so the non-nullable SnapshotRow can be reused without reading the
        // large JSON. The limit is clamped, e.g. 0 becomes 1 and 500 becomes 100.
        var rows = await conn.QueryListSafeAsync<SnapshotRow>(new CommandDefinition($"""
            SELECT id AS Id, reference_no AS ReferenceNo, user_id AS UserId, content_hash AS ContentHash, print_count AS PrintCount,
                   {dialect.TimestampAsText("last_printed_at")} AS LastPrintedAt, {dialect.TimestampAsText("created_at")} AS CreatedAt,
                   {dialect.TimestampAsText("from_utc")} AS FromUtc, {dialect.TimestampAsText("to_utc")} AS ToUtc,
                   scope_terminal_id AS ScopeTerminalId, '' AS Payload
              FROM report_snapshots
             WHERE tenant_id=@TenantId AND branch_id=@BranchId
             ORDER BY created_at DESC
             LIMIT @Limit
            """, new { scope.TenantId, scope.BranchId, Limit = Math.Clamp(limit, 1, 100) }, cancellationToken: ct));
        // ToInfo ignores Payload, so the empty placeholder never reaches callers.
        return rows.Select(ToInfo).ToList();
    }

    /// <summary>Anlık görüntünün baskı sayısını artırır, son baskı zamanını günceller ve yeni baskı sayısını
    /// döndürür.</summary>
    public static async Task<long> MarkPrintedAsync(IDbConnectionFactory factory, AuthenticatedScope scope, string snapshotId, TimeProvider clock, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Not in a using; the finally block disposes it, so an exception leaves the update
        // uncommitted.
        var tx = conn.BeginTransaction();
        try
        {
            // Filters by id and tenant only, not branch; an unknown id updates nothing.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE report_snapshots SET print_count = print_count + 1, last_printed_at=@Now WHERE id=@Id AND tenant_id=@TenantId
                """, new { Id = snapshotId, scope.TenantId, Now = clock.GetUtcNow() }, tx, cancellationToken: ct));
            // Read inside the same transaction, so it sees this call's increment.
            var printCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT print_count FROM report_snapshots WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = snapshotId, scope.TenantId }, tx, cancellationToken: ct));
            tx.Commit();
            return printCount;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>
    /// LastPrintedAt stays null until the first print, since SaveAsync inserts NULL; the other
    /// timestamps are always parsed.
    /// </summary>
    private static UnifiedSnapshotInfo ToInfo(SnapshotRow r) => new(
        r.Id, r.ReferenceNo, r.UserId, r.ContentHash, r.PrintCount,
        r.LastPrintedAt is null ? null : ReportTimeHelper.ParseUtc(r.LastPrintedAt),
            ReportTimeHelper.ParseUtc(r.CreatedAt), ReportTimeHelper.ParseUtc(r.FromUtc),
            ReportTimeHelper.ParseUtc(r.ToUtc), r.ScopeTerminalId);

    /// <summary>
    /// Nullable members correspond to columns that can be NULL: last_printed_at and
    /// scope_terminal_id.
    /// </summary>
    private sealed record SnapshotRow(string Id, string ReferenceNo, string UserId, string ContentHash,
        long PrintCount, string? LastPrintedAt, string CreatedAt, string FromUtc, string ToUtc,
        string? ScopeTerminalId, string Payload);

    /// <summary>
    /// Detects conflicts by message text: any message containing "unique" or "duplicate key" in any
    /// case, or the exact code "23505", counts. Other exceptions are not retried.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex) =>
        ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) // SQLite
        || ex.Message.Contains("23505", StringComparison.Ordinal)         // PostgreSQL SQLSTATE
        || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase);
}
