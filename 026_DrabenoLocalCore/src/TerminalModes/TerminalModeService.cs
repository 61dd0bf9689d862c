/*
 * Works out a terminal's effective mode from its terminals row and the joined tenant's industry
 * columns. Each result is cached per terminal id for ten seconds, counted from the moment of the
 * database read. Missing, deleted, unknown-kind or sector-incompatible terminals all resolve to
 * Pos, and those fallback results are cached too. Invalidate drops one entry so the next GetAsync
 * queries again.
 */
using System.Collections.Concurrent;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Kiosk;

namespace Drabeno.LocalCore.TerminalModes;

/// <summary>Tek terminalin etkin modu. Her okuma kısa ömürlü önbellekten geçer (TTL 10 sn);
/// değişim yayınlanmaz, sonraki okumada görülür.</summary>
public sealed class TerminalModeService
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The cache keeps the resolved mode together with the time it was read, and terminal ids are
    /// compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, (TerminalMode Mode, DateTimeOffset At)> _cache =
        new(StringComparer.Ordinal);

    public TerminalModeService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>Boş kimlik ya da bilinmeyen/silinmiş terminal için Pos döner.</summary>
    public async Task<TerminalMode> GetAsync(string terminalId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(terminalId)) return TerminalMode.Pos;
        var now = _clock.GetUtcNow();
        // An entry is fresh only while it is strictly younger than the TTL. One read at t+9.9 s is
        // served from cache, but at t+10 s the database is queried again.
        if (_cache.TryGetValue(terminalId, out var hit) && now - hit.At < CacheTtl) return hit.Mode;

        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT t.terminal_kind AS \"TerminalKind\", "
            + _dialect.BoolAsInt("t.waiter_close_enabled") + " AS \"WaiterCloseEnabled\",\r\n"
            + "       " + _dialect.BoolAsInt("t.online_delivery_enabled") + " AS \"OnlineDeliveryEnabled\", "
            + "t.online_close_mode AS \"OnlineCloseMode\",\r\n"
            + "       " + _dialect.BoolAsInt("t.online_tab_hidden") + " AS \"OnlineTabHidden\",\r\n"
            + "       tn.industry_type AS \"IndustryType\", tn.capability_profile AS \"CapabilityProfile\"\r\n"
            + "  FROM terminals t\r\n"
            + "  LEFT JOIN tenants tn ON tn.id = t.tenant_id\r\n"
            + " WHERE t.id=@Id AND t.deleted_at IS NULL",
            new { Id = terminalId }, cancellationToken: ct));
        // Because a missing terminal is cached as Pos, a newly created terminal can read as Pos
        // for up to ten seconds unless Invalidate is called.
        var mode = row is null ? TerminalMode.Pos : Resolve(row);
        // Concurrent readers may each query the database, and the last write into the cache wins.
        _cache[terminalId] = (mode, now);
        return mode;
    }

    /// <summary>Bilinmeyen tür ya da sektörle uyumsuz tür → Pos; bu durumda yalnız OnlineTabHidden
    /// bayrağı korunur.</summary>
    private static TerminalMode Resolve(Row row)
    {
        var hidden = row.OnlineTabHidden != 0;
        if (!TerminalKinds.IsValid(row.TerminalKind))
            return TerminalMode.Pos with { OnlineTabHidden = hidden };
        // The LEFT JOIN means the tenant columns can be null. Only the industry type and
        // capability profile are passed in, for the sector check.
        var industry = new TenantIndustryRow(row.IndustryType, row.CapabilityProfile, null, null, null);
        if (!TerminalKinds.IsAllowedInSector(row.TerminalKind, industry.IsRestaurantOrSuper, industry.IsRetailOrSuper))
            return TerminalMode.Pos with { OnlineTabHidden = hidden };
        // Nonzero integer flags become true, and the online close mode goes through
        // OnlineCloseModes.Normalize.
        return new TerminalMode(row.TerminalKind, row.WaiterCloseEnabled != 0, row.OnlineDeliveryEnabled != 0,
            OnlineCloseModes.Normalize(row.OnlineCloseMode), hidden);
    }

    /// <summary>Önbellekteki kaydı düşürür; sonraki okuma TTL beklemeden veritabanından yapılır.</summary>
    public void Invalidate(string terminalId) => _cache.TryRemove(terminalId, out _);

    /// <summary>
    /// The quoted column aliases in the query match these property names for mapping. The flag
    /// columns are longs because BoolAsInt yields integers.
    /// </summary>
    private sealed class Row
    {
        public string? TerminalKind { get; set; }
        public long WaiterCloseEnabled { get; set; }
        public long OnlineDeliveryEnabled { get; set; }
        public string? OnlineCloseMode { get; set; }
        public long OnlineTabHidden { get; set; }
        public string? IndustryType { get; set; }
        public string? CapabilityProfile { get; set; }
    }
}
