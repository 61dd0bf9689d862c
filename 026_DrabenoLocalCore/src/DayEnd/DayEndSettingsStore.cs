using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Security.Claims;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.DayEnd;

/// <summary>
/// Gün Bitişi ayarının tek erişim noktası: <c>CLOCK</c>/<c>DAY_END</c> seçimi, güvenlik saati
/// ve kör sayım. Okuma şube başına bir ayar satırından yapılır; mod ya da güvenlik saati
/// değişirse şubenin master-data olayları yeniden yayınlanır.
/// </summary>
public static class DayEndSettingsStore
{
    /// <summary>Otomatik kapanışın gün başlangıcından en erken bu kadar sonra yapılabilmesi.</summary>
    internal static readonly TimeSpan AutoCloseMinOpen = TimeSpan.FromHours(12);

    /// <summary>
    /// Güvenlik saatinden sonra bu pencere içinde gelen bir gün sonu, aynı güne katlanır.
    /// </summary>
    internal static readonly TimeSpan AutoMergeWindow = TimeSpan.FromHours(6);

    /// <summary>
    /// Entries younger than this are returned whatever now is passed, so a window can lag a passed
    /// safety boundary or a new closing by up to 30 s.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Keyed by connection string and branch id; Stamp is a Stopwatch timestamp. Only Window is
    /// read back from an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Stamp, DayEndSettings Settings, DayEndWindow? Window)> s_cache
        = new(StringComparer.Ordinal);

    private sealed class Row
    {
        public string Mode { get; set; } = null!;
        public long SafetyHour { get; set; }
        public long BlindCount { get; set; }
    }

    /// <summary>
    /// BackOffice'in gün bitişi ayarını değiştirdiği uç; <c>tenant.manage</c> politikası gerekir.
    /// </summary>
    public static IEndpointRouteBuilder MapDayEndSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPut("/backoffice/tenant/day-end-settings", UpdateAsync)
            .RequireAuthorization("tenant.manage");
        return app;
    }

    /// <summary>
    /// Şubenin gün bitişi ayarını okur. Satır yoksa varsayılan döner; bilinmeyen mod
    /// <c>CLOCK</c>, 0–23 dışındaki güvenlik saati varsayılan saat olarak yorumlanır.
    /// </summary>
    public static async Task<DayEndSettings> LoadAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        var sql = $@"SELECT business_day_mode AS Mode, {dialect.AsLong("day_end_safety_hour")} AS SafetyHour,
       {dialect.BoolAsInt("day_end_blind_count")} AS BlindCount
  FROM branch_restaurant_settings WHERE branch_id=@BranchId";
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { BranchId = branchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (row is null)
        {
            return DayEndSettings.Default;
        }

        // Exact, case-sensitive match; any other stored text, including a lower-case value, reads
        // as CLOCK.
        var mode = row.Mode == "DAY_END" ? "DAY_END" : "CLOCK";
        var h = row.SafetyHour;
        var safety = h is >= 0 and <= 23 ? (int)h : DayEndSettings.Default.SafetyHour;
        // Only a stored 1 counts as on.
        return new DayEndSettings(mode, safety, row.BlindCount == 1L);
    }

    /// <summary>
    /// Ayarı ve (mod <c>DAY_END</c> iken) geçerli gün penceresini birlikte döner; pencere
    /// başlangıçları ISO 8601 metni olarak verilir.
    /// </summary>
    public static async Task<DayEndRuntime> LoadRuntimeAsync(IDbConnection conn, SqlDialect dialect, string branchId, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await LoadAsync(conn, null, dialect, branchId, ct);
        var window = await ResolveWindowAsync(conn, null, dialect, branchId, now, ct);

        return new DayEndRuntime(settings.Mode, settings.SafetyHour, settings.BlindCount,
            window?.CurrentStartUtc.ToString("O", CultureInfo.InvariantCulture),
            window?.PreviousStartUtc?.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Geçerli gün penceresini çözer; yalnız mod <c>DAY_END</c> iken pencere vardır. Sonuç bağlantı
    /// ve şube başına 30 sn önbellekte tutulur; bir işlemin içindeyken (<paramref name="tx" /> dolu)
    /// önbellek ne okunur ne yazılır.
    /// </summary>
    public static async Task<DayEndWindow?> ResolveWindowAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, DateTimeOffset now, CancellationToken ct)
    {
        var cacheKey = CacheKey(conn, branchId);
        // Inside a transaction the cache is skipped so the caller sees its own uncommitted writes.
        if (tx is null && s_cache.TryGetValue(cacheKey, out var cached) && Stopwatch.GetElapsedTime(cached.Stamp) < CacheTtl)
        {
            return cached.Window;
        }

        var settings = await LoadAsync(conn, tx, dialect, branchId, ct);
        DayEndWindow? window = settings.Mode == "DAY_END" ? await ResolveDayEndWindowAsync(conn, tx, dialect, branchId, now, settings, ct) : null;

        if (tx is null)
        {
            // Written only outside a transaction, so values from a transaction that may still roll
            // back are never cached.
            s_cache[cacheKey] = (Stopwatch.GetTimestamp(), settings, window);
        }

        return window;
    }

    private static async Task<DayEndWindow?> ResolveDayEndWindowAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, DateTimeOffset now, DayEndSettings settings, CancellationToken ct)
    {
        // Only the latest 10 closings are read; older ones cannot change the window.
        var sql = "SELECT " + dialect.TimestampAsText("ended_at") + @" FROM business_day_closings
 WHERE branch_id=@BranchId
 ORDER BY ended_at DESC LIMIT 10";
        var rows = await conn.QueryAsync<string>(new CommandDefinition(sql, new { BranchId = branchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Unparseable rows and closings later than now are dropped, and the rest is sorted
        // ascending because Compute walks forward.
        var ends = rows.Select(ParseUtc).Where(e => e is not null).Select(e => (DateTimeOffset)e!).Where(e => e <= now).OrderBy(e => e).ToList();
        if (ends.Count == 0)
        {
            return null; // Şube henüz hiç gün sonu yapmamış; pencere yok.
        }

        var timeZone = await BusinessDay.BranchTimeZoneAsync(conn, tx, branchId, ct);
        return Compute(ends, now, timeZone, settings.SafetyHour);
    }

    // ------------------------------------------------------------------
    // Saf zaman aritmetiği (DB/saat okuması yok). Gün sonları sırayla yürünür: bir sonraki
    // güvenlik sınırından önce gelen ya da sınırdan sonra 6 sa içinde gelen gün sonu yeni
    // gün başlangıcı olur; gün sonu gelmeden geçen her güvenlik sınırı otomatik kapanış sayılır.
    // Son iki başlangıç geçerli ve önceki pencereyi verir.
    // ------------------------------------------------------------------
    internal static DayEndWindow? Compute(IReadOnlyList<DateTimeOffset> closingEndsAsc, DateTimeOffset now, TimeZoneInfo timeZone, int safetyHour)
    {
        // Requires at least one closing; the earliest becomes the first day start. clusterMax is
        // always the latest start so far.
        var weakEnds = new List<DateTimeOffset> { closingEndsAsc[0] };
        var clusterMax = closingEndsAsc[0];
        var j = 1;

        // Each auto boundary lies at least 12 h after the previous start, so the cap only cuts
        // very long gaps; the start reached by then is returned.
        for (var guard = 0; guard < 1000; guard++) // sonsuz döngü emniyeti
        {
            var safetyUtc = NextAutoBoundary(clusterMax, timeZone, safetyHour);
            var nextClosing = j < closingEndsAsc.Count ? closingEndsAsc[j] : (DateTimeOffset?)null;

            // A closing at or before the boundary starts a new day. One equal to or earlier than
            // clusterMax, such as a duplicate, is consumed without adding a start.
            if (nextClosing is { } ne && ne <= safetyUtc)
            {
                if (ne > clusterMax)
                {
                    clusterMax = ne;
                    weakEnds.Add(ne);
                }
                j++;
                continue;
            }

            // A closing less than 6 h after the boundary takes the auto-close's place: the
            // boundary is not added and the closing becomes the start.
            if (nextClosing is { } ne2 && ne2 - safetyUtc < AutoMergeWindow)
            {
                if (ne2 > clusterMax)
                {
                    clusterMax = ne2;
                    weakEnds.Add(ne2);
                }
                j++;
                continue;
            }

            if (safetyUtc > now)
            {
                break; // sonraki güvenlik saati henüz gelmedi; son başlangıç geçerli.
            }

            // No closing near enough: the passed boundary itself becomes the next start.
            clusterMax = safetyUtc;
            weakEnds.Add(safetyUtc);
        }

        // previousStartUtc is null when only one start exists.
        var currentStartUtc = weakEnds[^1];
        DateTimeOffset? previousStartUtc = weakEnds.Count < 2 ? null : weakEnds[^2];
        return new DayEndWindow(currentStartUtc, previousStartUtc);
    }

    /// <summary>
    /// First safety-hour boundary in the branch's zone at least 12 h after dayStart, so between 12
    /// h and about 36 h later. Example, safety hour 5: a start at 23:00 makes 11:00 the next day
    /// the earliest point; that day's 05:00 is earlier, so 05:00 the day after is returned.
    /// </summary>
    internal static DateTimeOffset NextAutoBoundary(DateTimeOffset dayStart, TimeZoneInfo timeZone, int safetyHour)
    {
        var minOpen = dayStart + AutoCloseMinOpen;
        var minOpenLocal = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(minOpen, timeZone).DateTime);
        var candidate = BusinessDay.DayStartUtc(minOpenLocal, timeZone, new TimeOnly(safetyHour, 0));
        return candidate >= minOpen ? candidate : BusinessDay.DayStartUtc(minOpenLocal.AddDays(1), timeZone, new TimeOnly(safetyHour, 0));
    }

    /// <summary>
    /// BackOffice'ten gelen ayarı tek işlem içinde yazar. Mod ya da güvenlik saati değiştiyse
    /// şubenin master-data olaylarını yeniden yayınlar; commit sonrası önbelleği temizler.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        UpdateDayEndSettingsRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (request.Mode is not ("CLOCK" or "DAY_END"))
        {
            return Results.BadRequest(new { message = "Gün bitişi CLOCK ya da DAY_END olmalıdır.", errorCode = "DAY_END_MODE_INVALID" });
        }

        if (request.SafetyHour is < 0 or > 23)
        {
            return Results.BadRequest(new { message = "Güvenlik saati 0–23 arasında olmalıdır.", errorCode = "DAY_END_SAFETY_HOUR_INVALID" });
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Read through LoadAsync before and after, inside the transaction, so both sides are
        // compared in the same normalised form.
        var before = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO branch_restaurant_settings (branch_id, business_day_mode, day_end_safety_hour, day_end_blind_count, updated_at)
VALUES (@BranchId, @Mode, @SafetyHour, @BlindCount, @Now)
ON CONFLICT (branch_id) DO UPDATE SET
    business_day_mode = @Mode,
    day_end_safety_hour = @SafetyHour,
    day_end_blind_count = @BlindCount,
    updated_at = @Now",
            new { scope.BranchId, request.Mode, request.SafetyHour, BlindCount = request.BlindCount ? 1 : 0, Now = clock.GetUtcNow() },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        var saved = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
        // A change to blind counting alone does not republish.
        if (saved.Mode != before.Mode || saved.SafetyHour != before.SafetyHour)
        {
            // Republished in the same transaction, so a rollback drops both the setting and the
            // events.
            await MasterDataEvents.RepublishBranchAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, clock.GetUtcNow(), ct);
        }

        tx.Commit();
        // Cleared only after commit; clearing earlier would let a concurrent reader cache the old
        // row again. Only this process's cache is cleared.
        Invalidate(scope.BranchId);
        return Results.Ok(saved);
    }

    public static void Invalidate(string branchId)
    {
        // Removes the branch's entries for every connection string.
        foreach (var key in s_cache.Keys)
        {
            if (key.EndsWith("|" + branchId, StringComparison.Ordinal))
            {
                s_cache.TryRemove(key, out _);
            }
        }
    }

    private static string CacheKey(IDbConnection conn, string branchId) => $"{conn.ConnectionString}|{branchId}";

    private static DateTimeOffset? ParseUtc(string text)
    {
        // Text without an offset is taken as UTC; blank or unparseable text gives null.
        if (string.IsNullOrWhiteSpace(text)
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return null;
        }

        return parsed;
    }
}
