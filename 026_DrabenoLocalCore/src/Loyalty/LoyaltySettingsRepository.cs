using System.Collections.Concurrent;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>Tenant loyalty settings: appsettings defaults combined with <c>loyalty_platform_settings</c> overrides.</summary>
public sealed class LoyaltySettingsRepository
{
    private readonly IDbConnectionFactory _factory;
    private readonly LoyaltyOptions _defaults;
    private readonly TimeProvider _clock;

    // Rows are tiny and consumers hit this on every event: re-resolve every ~60 s.
    internal static readonly TimeSpan ResolvedTtl = TimeSpan.FromSeconds(60);
    // Tenant list TTL: tenants are re-created rarely (registration); a stale id only defers one empty resolve.
    internal static readonly TimeSpan TenantListTtl = TimeSpan.FromMinutes(30);
    // Empty-list TTL is short: the first tenant being created must surface within seconds, not 30 minutes.
    internal static readonly TimeSpan EmptyTenantListTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Keys are compared ordinally, so tenant ids that differ only in case are cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedSettings> _resolved = new(StringComparer.Ordinal);
    private readonly object _listLock = new();
    private CachedIds? _tenantIds;
    // Only `enabled_override <> 0` rows: overrides stay a small set, so with defaults off the loop stays O(enabled).
    private CachedIds? _enabledOverrideTenantIds;
    // Bumped on every Invalidate: an in-flight read whose repository state changed underneath it must
    // not overwrite a freshly-invalidated cache with pre-change data.
    private long _generation;

    public LoyaltySettingsRepository(IDbConnectionFactory factory, LoyaltyOptions defaults, TimeProvider clock)
    { _factory = factory; _defaults = defaults; _clock = clock; }

    /// <summary>Effective settings; override columns that are NULL inherit the appsettings defaults.</summary>
    public async Task<ResolvedLoyaltySettings> ResolveAsync(string tenantId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // A hit serves a read for up to 60 s. IsFresh also treats an entry stamped in the future
        // as stale, so a clock stepping backwards forces a re-read.
        if (_resolved.TryGetValue(tenantId, out var hit) && IsFresh(hit.At, now, ResolvedTtl)) return hit.Settings;

        // The generation is read before the database read. Any Invalidate that lands in between
        // makes the comparison below fail, and the result is returned but not cached.
        var gen = Interlocked.Read(ref _generation);
        var (resolved, ok) = await ReadResolvedAsync(tenantId, ct);
        // A failed read returns a one-off defaults snapshot: never cached (it would mask platform-enable changes
        // for the whole ResolvedTtl window after the driver recovers). Nor written if the repository changed
        // mid-read — the next consumer re-reads and caches the fresh truth.
        if (ok && Interlocked.Read(ref _generation) == gen) _resolved[tenantId] = new CachedSettings(resolved, now);
        return resolved;
    }

    private async Task<(ResolvedLoyaltySettings Settings, bool ReadOk)> ReadResolvedAsync(string tenantId, CancellationToken ct)
    {
        SettingsRow? row = null;
        var readOk = true;
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
                "SELECT enabled_override AS EnabledOverride, base_url_override AS BaseUrlOverride,\r\n" +
                "       agent_token_override AS AgentTokenOverride, enabled_since AS EnabledSince,\r\n" +
                "       commands_enabled_override AS CommandsEnabledOverride\r\n" +
                "FROM loyalty_platform_settings WHERE tenant_id=@TenantId", new { TenantId = tenantId }, cancellationToken: ct));
        }
        catch
        {
            readOk = false;
            // Settings read failure degrades to defaults (disabled by default) rather than blocking domain operations.
        }
        // Overrides are stored as integers. Any non-zero value means on, 0 means off, and NULL (or
        // no row) falls back to the appsettings default.
        var enabled = row?.EnabledOverride is { } e ? e != 0 : _defaults.Enabled;
        // Blank or whitespace-only overrides count as unset. SaveAsync already stores them as
        // NULL.
        var baseUrl = string.IsNullOrWhiteSpace(row?.BaseUrlOverride) ? _defaults.BaseUrl : row!.BaseUrlOverride!;
        var token = string.IsNullOrWhiteSpace(row?.AgentTokenOverride) ? _defaults.AgentToken : row!.AgentTokenOverride!;
        DateTimeOffset? since = null;
        // An enabled_since value that cannot be parsed resolves to null rather than failing the
        // read. Text without an offset is taken as UTC.
        if (row?.EnabledSince is not null && DateTimeOffset.TryParse(row.EnabledSince.ToString(), null, DateTimeStyles.AssumeUniversal, out var s)) since = s;
        var commands = row?.CommandsEnabledOverride is { } co ? co != 0 : _defaults.CommandsEnabled;
        return (new ResolvedLoyaltySettings(enabled, baseUrl, token, since, commands), readOk);
    }

    /// <summary>Admin write: persists the override columns and invalidates the cached resolution.</summary>
    public async Task SaveAsync(string tenantId, bool? enabledOverride, string? baseUrlOverride, string? agentTokenOverride, string? userId, CancellationToken ct, bool? commandsEnabledOverride = null)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        var existing = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
            "SELECT enabled_override AS EnabledOverride, enabled_since AS EnabledSince FROM loyalty_platform_settings WHERE tenant_id=@TenantId", new { TenantId = tenantId }, cancellationToken: ct));
        // First-time platform enable: stamp enabled_since only when the row is flipping off → on, so the sale
        // backfill can exclude transactions that happened before the platform was turned on for this tenant.
        var wasEnabled = existing?.EnabledOverride is { } prev ? prev != 0 : _defaults.Enabled;
        var willBeEnabled = enabledOverride ?? _defaults.Enabled;
        // A null here leaves the stored enabled_since in place through the COALESCE in the upsert.
        // Disabling never clears it.
        DateTimeOffset? enabledSince = willBeEnabled && !wasEnabled ? now : null;
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO loyalty_platform_settings (id, tenant_id, enabled_override, base_url_override, agent_token_override, enabled_since, updated_at, updated_by_user_id, commands_enabled_override)\r\n" +
            "VALUES (@Id, @TenantId, @Enabled, @BaseUrl, @Token, @Since, @Now, @UserId, @Commands)\r\n" +
            "ON CONFLICT (tenant_id) DO UPDATE SET\r\n" +
            "  enabled_override=EXCLUDED.enabled_override,\r\n" +
            "  commands_enabled_override=EXCLUDED.commands_enabled_override,\r\n" +
            "  base_url_override=EXCLUDED.base_url_override,\r\n" +
            "  agent_token_override=EXCLUDED.agent_token_override,\r\n" +
            "  enabled_since=COALESCE(EXCLUDED.enabled_since, loyalty_platform_settings.enabled_since),\r\n" +
            "  updated_at=EXCLUDED.updated_at,\r\n" +
            "  updated_by_user_id=EXCLUDED.updated_by_user_id",
            new
            {
                Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now).ToString(), TenantId = tenantId,
                Enabled = enabledOverride is null ? (int?)null : (enabledOverride.Value ? 1 : 0),
                BaseUrl = string.IsNullOrWhiteSpace(baseUrlOverride) ? null : baseUrlOverride!.Trim(),
                Token = string.IsNullOrWhiteSpace(agentTokenOverride) ? null : agentTokenOverride!.Trim(),
                Since = enabledSince,
                Commands = commandsEnabledOverride is null ? (int?)null : (commandsEnabledOverride.Value ? 1 : 0),
                Now = now, UserId = userId,
            }, cancellationToken: ct));
        // Runs after the write, so the next ResolveAsync and the next candidate scan both go back
        // to the database.
        Invalidate(tenantId);
    }

    internal void Invalidate(string tenantId)
    {
        // The increment comes before the removal. A reader that captured the older generation
        // therefore cannot put its pre-write result back into the cache.
        Interlocked.Increment(ref _generation);
        _resolved.TryRemove(tenantId, out _);
        lock (_listLock)
        {
            _enabledOverrideTenantIds = null;
            // A fresh override can enable a tenant immediately (or the tenants row can be inserted right after the
            // resolve cached a missing tenant). Enable/update is the safety-critical case: next scheduler tick must
            // rediscover the tenant instead of waiting up to the empty/normal TTL.
            _tenantIds = null;
        }
    }

    /// <summary>
    /// Tenant ids with a usable resolved configuration. Resolution is cheap per tenant (one small settings
    /// read) but there can be many tenants, so consumers use this only to SHORTLIST candidates and confirm
    /// each event tenant with <see cref="ResolveAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<string>> EnabledTenantIdsAsync(CancellationToken ct)
        => (await EnabledTenantSettingsAsync(ct)).Select(t => t.TenantId).ToList();

    /// <summary>
    /// Tenant ids AND their cached-on-first-sight resolved settings in one pass, so a scheduler can
    /// consume the settings instead of re-resolving every tenant per tick; event paths still resolve
    /// the event tenant themselves (freshness + cache invalidation).
    /// </summary>
    public async Task<IReadOnlyList<(string TenantId, ResolvedLoyaltySettings Settings)>> EnabledTenantSettingsAsync(CancellationToken ct)
    {
        var result = new List<(string TenantId, ResolvedLoyaltySettings Settings)>();
        try
        {
            IReadOnlyList<string> candidates;
            if (_defaults.Enabled)
            {
                candidates = await TenantIdsAsync(ct);
            }
            else
            {
                // Defaults OFF: only tenants with enabled_override <> 0 can yield a usable config, so the
                // roster is skipped entirely when nothing is opted in — no idle scans,
                // no per-tenant resolve overhead for tenants that cannot yield a usable config anyway.
                var overrideTenants = await EnabledOverrideTenantIdsAsync(ct);
                // Nothing is opted in, so this returns without querying the tenants table or
                // resolving anyone.
                if (overrideTenants.Count == 0) return result;
                var set = new HashSet<string>(overrideTenants, StringComparer.Ordinal);
                // Keeps roster order and drops override rows whose tenant id is not in the
                // (possibly cached) tenants list.
                candidates = (await TenantIdsAsync(ct)).Where(set.Contains).ToList();
            }
            foreach (var tenantId in candidates)
            {
                // Each candidate is served from the 60 s per-tenant cache when fresh. Only
                // unusable configurations are filtered out.
                var r = await ResolveAsync(tenantId, ct);
                if (r.IsUsable) result.Add((tenantId, r));
            }
        }
        catch
        {
            // Driver state must not break UI/operational calls; callers degrade to "enabled but disconnected".
        }
        // If anything throws part way through, the tenants gathered so far are returned, so the
        // list can be partial. Cancellation is swallowed here as well.
        return result;
    }

    private async Task<IReadOnlyList<string>> TenantIdsAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // An empty roster expires after 60 s and a non-empty one after 30 min.
        lock (_listLock)
            if (_tenantIds is { } c && IsFresh(c.At, now, c.Ids.Count == 0 ? EmptyTenantListTtl : TenantListTtl))
                return c.Ids;
        // The query runs outside the lock, so concurrent misses may each hit the database, and the
        // last one to finish sets the cache.
        using var conn = _factory.Create();
        conn.Open();
        var list = (await conn.QueryAsync<string>(new CommandDefinition("SELECT id FROM tenants", cancellationToken: ct))).ToList();
        // The entry is stamped with the time from before the query, so its TTL counts from when
        // the read started.
        lock (_listLock) _tenantIds = new CachedIds(list, now);
        return list;
    }

    private async Task<IReadOnlyList<string>> EnabledOverrideTenantIdsAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        long gen;
        lock (_listLock)
        {
            // The opt-in list shares the 60 s ResolvedTtl, so a new opt-in or opt-out shows up
            // within a minute even without Invalidate.
            if (_enabledOverrideTenantIds is { } c && IsFresh(c.At, now, ResolvedTtl)) return c.Ids;
            // Read under the same lock Invalidate takes, so a reset that happens after this point
            // is always seen by the check before caching.
            gen = Interlocked.Read(ref _generation);
        }
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // Bool protocol is dialect-difference between hosts: pg BOOLEAN column takes true/false, SQLite INTEGER
            // takes 1/0. <> 0 is true in both. COALESCE never (column is NULLable for inheritance of appsettings).
            var list = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT tenant_id FROM loyalty_platform_settings WHERE enabled_override IS NOT NULL AND enabled_override <> 0",
                cancellationToken: ct))).ToList();
            lock (_listLock)
            {
                // enabled_override can move (platform disabled per tenant); the generation guard drops stale list.
                if (Interlocked.Read(ref _generation) == gen) _enabledOverrideTenantIds = new CachedIds(list, now);
            }
            return list;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // Fail closed: no opt-in list ⇒ no tenant is resolved.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Fresh means age is in [0, ttl). With a 60 s TTL, an entry from 10:00:00 is served until just
    /// before 10:01:00, and a future stamp is never fresh.
    /// </summary>
    private static bool IsFresh(DateTimeOffset at, DateTimeOffset now, TimeSpan ttl)
    { var age = now - at; return age >= TimeSpan.Zero && age < ttl; }

    private sealed record CachedSettings(ResolvedLoyaltySettings Settings, DateTimeOffset At);
    private sealed record CachedIds(IReadOnlyList<string> Ids, DateTimeOffset At);

    private sealed class SettingsRow
    {
        public long? EnabledOverride { get; set; }
        public string? BaseUrlOverride { get; set; }
        public string? AgentTokenOverride { get; set; }
        public long? CommandsEnabledOverride { get; set; }
        // Provider column type differs between hosts (SQLite = DateTimeOffset, Postgres+Npgsql = DateTime Kind=Utc):
        // read as object and normalize via string/TryParse — keeps cross-provider value round-trip stable.
        public object? EnabledSince { get; set; }
    }
}
