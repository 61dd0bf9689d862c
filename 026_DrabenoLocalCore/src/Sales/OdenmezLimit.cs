/*
 * Checks a per-person monthly cap on IKRAM payments and reports, formats and audits an excess.
 * CheckAsync reads the person's limit row from odenmez_kisiler. Only when a limit is set and the
 * new amount is positive does it work out the branch-local month start with MonthStartUtcAsync and
 * sum this month's usage with GetMonthUsageAsync. It then returns a Result that ExceededMessage
 * and WriteExceededAuditAsync take as input. Every query uses the caller's connection and optional
 * transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports.Queries;

namespace Drabeno.LocalCore.Sales;

public static class OdenmezLimit
{
    public const string Engel = "ENGEL";
    public const string Uyari = "UYARI";
    public const string ExceededCode = "ODENMEZ_LIMIT_EXCEEDED";

    /// <summary>
    /// Comparison is ordinal, so only the exact upper-case spellings match; NormalizeDavranis
    /// produces that form.
    /// </summary>
    public static readonly IReadOnlySet<string> Davranislar = new HashSet<string>(StringComparer.Ordinal)
        { Engel, Uyari };

    public sealed record Result(
        bool Exceeded, string Davranis, long Limit, long UsedBefore, long NewAmount)
    {
        /// <summary>
        /// Only an exact Engel behaviour blocks; Uyari or any other string only reports the excess.
        /// </summary>
        public bool Blocks => Exceeded && Davranis == Engel;
        /// <summary>
        /// For example, 45000 used plus 10000 new gives 55000 minor units.
        /// </summary>
        public long UsedAfter => UsedBefore + NewAmount;
    }

    /// <summary>
    /// Gives Tl its Turkish digit grouping and decimal comma.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Null or blank input defaults to Engel; anything else is trimmed and upper-cased invariantly,
    /// so " uyari " becomes "UYARI", and unknown values pass through.
    /// </summary>
    public static string NormalizeDavranis(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Engel : value.Trim().ToUpperInvariant();

    public static async Task<DateTimeOffset> MonthStartUtcAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Yields null when the branch is not found for this tenant, and ResolveTimeZone then uses
        // its fallback.
        var tz = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT timezone FROM branches WHERE id=@BranchId AND tenant_id=@TenantId",
            new { BranchId = branchId, TenantId = tenantId }, transaction: tx,
            flags: CommandFlags.Buffered, cancellationToken: ct));
        return MonthStartUtc(ResolveTimeZone(tz), nowUtc);
    }

    internal static DateTimeOffset MonthStartUtc(TimeZoneInfo zone, DateTimeOffset nowUtc)
    {
        // Converts to zone time first so the month is the branch's local month, not the UTC month.
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, zone);
        // Unspecified kind lets GetUtcOffset read this as a time in the zone itself.
        var localMonthStart = new DateTime(localNow.Year, localNow.Month, 1, 0, 0, 0,
            DateTimeKind.Unspecified);
        // For a zone at UTC+3, local midnight on the 1st becomes 21:00 UTC on the last day of the
        // previous month.
        return new DateTimeOffset(localMonthStart, zone.GetUtcOffset(localMonthStart)).ToUniversalTime();
    }

    private static TimeZoneInfo ResolveTimeZone(string? timezoneId)
    {
        if (!string.IsNullOrWhiteSpace(timezoneId))
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(timezoneId); }
            // Bulunamayan ya da geçersiz kimlikte İstanbul'a düş.
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // A null or blank id skips the lookup and comes straight here.
        return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
    }

    /// <summary>
    /// A null AylikLimit means the person has no monthly limit.
    /// </summary>
    private sealed record LimitRow(string Ad, long? AylikLimit, string LimitDavranisi);
    private sealed record UsageRow(string KisiId, long AmountMinor);

    /// <summary>
    /// Returns the minor-unit total per person id; a null kisiId returns totals for every person in
    /// the tenant.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, long>> GetMonthUsageAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId,
        DateTimeOffset monthStartUtc, string? kisiId, CancellationToken ct)
    {
        const string payMethodFilter = "sp.method = 'IKRAM'";
        const string wpMethodFilter = "p.method = 'IKRAM'";

        // The first branch nets each sale payment of change given and refunds, so 20000 paid, 500
        // change and 4000 refunded counts 15500. It only takes sales with the listed statuses
        // created since the month start. The second branch adds posted payments on still-open
        // restaurant checks with no date filter. UNION ALL keeps equal rows from both sides.
        var sql = $@"SELECT u.KisiId, {dialect.AsLong("COALESCE(SUM(u.AmountMinor),0)")} AS AmountMinor
  FROM (
      SELECT sp.odenmez_kisi_id AS KisiId, (sp.amount - sp.change_given - COALESCE(odr.RefundedMinor, 0)) AS AmountMinor
        FROM sale_payments sp
        JOIN sales s ON s.id = sp.sale_id
        {EndOfDayQuery.OdenmezRefundJoin(dialect)}
       WHERE sp.odenmez_kisi_id IS NOT NULL
         AND (@KisiId IS NULL OR sp.odenmez_kisi_id = @KisiId)
         AND {payMethodFilter}
         AND s.tenant_id = @TenantId
         AND s.status IN ('Completed','Refunded','PartiallyRefunded','Draft')
         AND s.created_at >= @MonthStartUtc
      UNION ALL
      SELECT p.odenmez_kisi_id AS KisiId, p.applied_amount AS AmountMinor
        FROM restaurant_check_payments p
        JOIN restaurant_checks c ON c.id = p.check_id
       WHERE p.odenmez_kisi_id IS NOT NULL
         AND (@KisiId IS NULL OR p.odenmez_kisi_id = @KisiId)
         AND c.tenant_id = @TenantId AND c.lifecycle_status = 'Open'
         AND p.status = 'Posted' AND p.payment_kind = 'Payment' AND {wpMethodFilter}
  ) u
 GROUP BY u.KisiId";

        var rows = await SafeListQuery.QueryListSafeAsync<UsageRow>(conn, new CommandDefinition(sql,
            new { TenantId = tenantId, MonthStartUtc = monthStartUtc, KisiId = kisiId },
            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // GROUP BY gives one row per KisiId, so ToDictionary meets no duplicate keys.
        return rows.ToDictionary(r => r.KisiId, r => r.AmountMinor, StringComparer.Ordinal);
    }

    public static async Task<Result> CheckAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string kisiId, long newAmount,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<LimitRow>(new CommandDefinition(
            "SELECT ad AS Ad, aylik_limit AS AylikLimit, limit_davranisi AS LimitDavranisi " +
            "FROM odenmez_kisiler WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = kisiId, TenantId = tenantId }, transaction: tx,
            flags: CommandFlags.Buffered, cancellationToken: ct));

        // If there is no person row, no limit or a non-positive amount, the usage queries are
        // skipped and the result is never exceeded. Usage is then 0, the limit is 0 when absent,
        // and the behaviour is the raw stored value or Engel.
        if (!(row?.AylikLimit).HasValue || newAmount <= 0)
            return new Result(false, row?.LimitDavranisi ?? Engel, row?.AylikLimit ?? 0, 0, newAmount);

        var monthStart = await MonthStartUtcAsync(conn, tx, tenantId, branchId, nowUtc, ct);
        var usage = await GetMonthUsageAsync(conn, tx, dialect, tenantId, monthStart, kisiId, ct);
        // A person with no payments this month has no key and counts as 0.
        var used = usage.TryGetValue(kisiId, out var u) ? u : 0L;
        // Both values are non-null here because the early return handled the missing cases.
        var limit = row!.AylikLimit!.Value;
        // The test is strictly greater: with limit 50000 and 40000 used, 10000 more is allowed,
        // while 10001 is exceeded.
        return new Result(used + newAmount > limit, NormalizeDavranis(row.LimitDavranisi), limit, used, newAmount);
    }

    public static string ExceededMessage(string kisiAd, Result r) =>
        $"Ödenmez limiti aşılıyor: {kisiAd} bu ay {Tl(r.UsedBefore)} kullandı, aylık limit {Tl(r.Limit)}. " +
        $"Bu {Tl(r.NewAmount)} ile {Tl(r.UsedAfter)} olur. Limit, Ayarlar › Ödeme Yöntemleri › Ödenmez Kişiler'den değiştirilebilir.";

    /// <summary>
    /// Divides in decimal, so 123456 minor units shows as "1.234,56 TL".
    /// </summary>
    private static string Tl(long minor) => (minor / 100m).ToString("N2", Turkish) + " TL";

    /// <summary>
    /// Inserts one audit_logs row with action odenmez.limit.asim whose new_value is a JSON snapshot
    /// of the Result, and returns the uncompleted task.
    /// </summary>
    public static Task WriteExceededAuditAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        string entityType, string entityId, string kisiId, string kisiAd,
        Result r, DateTimeOffset now, CancellationToken ct)
    {
        // JSONB payload'lar Postgres'te tip koruyarak kaydedilir; SQLite JSON
        // metnini TEXT olarak tutar.
        var newValue = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The JSON keys are taken from the anonymous property names as written.
        var payload = JsonSerializer.Serialize(new
        {
            kisiId, kisiAd,
            aylikLimit = r.Limit, kullanilan = r.UsedBefore,
            denenenTutar = r.NewAmount, toplamOlacak = r.UsedAfter
        });

        return conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)" +
            "\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'odenmez.limit.asim', @EntityType, @EntityId, " + newValue + ", @Now)",
            new
            {
                Id = Ulid.NewUlid(now), TenantId = tenantId, BranchId = branchId,
                TerminalId = terminalId, UserId = userId, EntityType = entityType,
                EntityId = entityId, NewValue = payload, Now = now
            }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }
}
