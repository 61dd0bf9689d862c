using System.Diagnostics.CodeAnalysis;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Data;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Dapper;
using Drabeno.Patron.Shared;

namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Resolves a tenant's effective capability set from the tenants row —
/// the single runtime entry point for every surface. When the industry
/// columns hold no valid value it falls back to the mixed industry and the
/// industry_default profile, so nothing is ever hidden.
/// </summary>
public static class TenantCapabilities
{
    /// <summary>
    /// True for the families that own the restaurant sales-check screens
    /// (restaurant, and super which activates everything). Used instead of a
    /// literal `StoreType == "restaurant"` so a tenant whose selected industry
    /// is restaurant but whose StoreType drifted back to retail still gets the
    /// accurate per-page-type checks.
    /// </summary>
    public static bool UsesRestaurantChecks(string industryType, string capabilityProfile)
    {
        // Only industry and profile decide this check, so the other columns are left null.
        var row = new TenantIndustryRow(industryType, capabilityProfile, null, null, null);
        return row.IsRestaurantOrSuper;
    }

    public static async Task<IndustryCapabilities?> LoadAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct,
        TenantCapabilityCache? cache = null)
    {
        // Without a cache, every call goes to the database.
        var row = cache != null
            ? await cache.GetRowAsync(conn, tx, tenantId, ct)
            : await ReadRowAsync(conn, tx, tenantId, ct);
        // Null means the tenant row does not exist, not that it has no capabilities.
        return row is null ? null : Resolve(row);
    }

    /// <summary>Raw tenants-row read — the explicit cache-off path shared
    /// with TenantCapabilityCache on a miss.</summary>
    internal static async Task<TenantIndustryRow?> ReadRowAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            @"SELECT industry_type AS ""IndustryType"", capability_profile AS ""CapabilityProfile"",
       capability_addons AS ""CapabilityAddons"",
       has_barcode_scale AS ""HasBarcodeScale"", has_greengrocer_department AS ""HasGreengrocerDepartment""
  FROM tenants WHERE id = @TenantId",
            new { TenantId = tenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Integer flags map nonzero to true and zero to false. NULL stays null, so an unset
        // setting differs from an explicit false.
        return row is null ? null : new TenantIndustryRow(
            row.IndustryType,
            row.CapabilityProfile,
            row.CapabilityAddons,
            row.HasBarcodeScale is null ? null : row.HasBarcodeScale != 0,
            row.HasGreengrocerDepartment is null ? null : row.HasGreengrocerDepartment != 0);
    }

    public static IndustryCapabilities Resolve(TenantIndustryRow row)
    {
        var industryType = IndustryTypes.IsValid(row.IndustryType) ? row.IndustryType : "mixed";
        var profile = CapabilityProfiles.IsValid(row.CapabilityProfile)
            ? row.CapabilityProfile
            : "industry_default";
        var settings = new BusinessIndustrySettings(row.HasBarcodeScale, row.HasGreengrocerDepartment);
        return IndustryCapabilitiesResolver.Resolve(
            industryType, profile, settings, CapabilityAddons.Parse(row.CapabilityAddons));
    }

    private sealed class Row
    {
        public string IndustryType { get; set; }
        public string CapabilityProfile { get; set; }
        public string? CapabilityAddons { get; set; }
        public long? HasBarcodeScale { get; set; }
        public long? HasGreengrocerDepartment { get; set; }
    }
}

/// <summary>
/// The capability-relevant columns of the tenants row, as read.
/// Cached so the render-surface Require* filters can key off a real
/// capability instead of `StoreType == "restaurant"`.
/// </summary>
public sealed record TenantIndustryRow(
    string IndustryType,
    string CapabilityProfile,
    string? CapabilityAddons,
    bool? HasBarcodeScale,
    bool? HasGreengrocerDepartment)
{
    /// <summary>The restaurant sales-check family: restaurant industry, or the
    /// load-all super profile. The basket/KDS/fiscal/table/station access
    /// guards key off this instead of the now-mutable StoreType.</summary>
    public bool IsRestaurantOrSuper
        => string.Equals(IndustryType, "restaurant", StringComparison.Ordinal)
           || string.Equals(CapabilityProfile, "super", StringComparison.Ordinal);

    /// <summary>The retail surface set (orders/products/labels/scale/till/invoice
    /// card): everything except a plain restaurant tenant. Replaces the old hard
    /// `StoreType == "retail"` route guards, which blocked industry-activated retail.</summary>
    public bool IsRetailOrSuper
        => !string.Equals(IndustryType, "restaurant", StringComparison.Ordinal)
           || string.Equals(CapabilityProfile, "super", StringComparison.Ordinal);
}

/// <summary>
/// Short-lived per-process cache over the tenants-row capability bundle, keyed
/// by tenant id. Every path that can change those inputs calls
/// <see cref="Invalidate"/>, so within one instance the change is instant and
/// the TTL only bounds replica convergence. Generation-guarded so a concurrent
/// Invalidate can't repopulate with a read that straddled the change.
/// </summary>
public sealed class TenantCapabilityCache
{
    /// <summary>Configuration key (seconds).</summary>
    public const string ConfigKey = "Tenants:CapabilityCacheSeconds";

    public const int DefaultTtlSeconds = 60;

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;
    private readonly TimeSpan _ttl;
    // Long (not int) purely so Interlocked.Read has the direct 64-bit overload.
    private long _generation;

    /// <summary>
    /// A missing key gives the 60-second default. A negative value becomes 0, which disables
    /// caching.
    /// </summary>
    public TenantCapabilityCache(TimeProvider clock, IConfiguration configuration)
        : this(clock, TimeSpan.FromSeconds(Math.Max(
            0, configuration.GetValue(ConfigKey, DefaultTtlSeconds))))
    {
    }

    /// <summary>Test seam: explicit TTL.</summary>
    internal TenantCapabilityCache(TimeProvider clock, TimeSpan ttl)
    {
        _clock = clock;
        _ttl = ttl < TimeSpan.Zero ? TimeSpan.Zero : ttl;
    }

    /// <summary>Effective TTL (negative config clamps to 0 = read-through
    /// cache off; reads delegate to TenantCapabilities.ReadRowAsync).</summary>
    public TimeSpan Ttl => _ttl;

    public async Task<TenantIndustryRow?> GetRowAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        // A zero TTL turns caching off: every call reads the row and nothing is stored.
        if (_ttl <= TimeSpan.Zero)
        {
            return await TenantCapabilities.ReadRowAsync(conn, tx, tenantId, ct);
        }

        var now = _clock.GetUtcNow();
        // An entry is served while its age is in [0, TTL): with a 60 s TTL it is served at 59 s
        // and re-read at 60 s. A negative age, from a clock going backwards, counts as a miss.
        if (_entries.TryGetValue(tenantId, out var entry)
            && now - entry.At is var age && age >= TimeSpan.Zero && age < _ttl)
        {
            return entry.Row;
        }

        // The generation is taken before the read. Any Invalidate that lands during the read, for
        // any tenant, changes it, so the possibly stale row is returned but not stored.
        var generation = Interlocked.Read(ref _generation);
        var row = await TenantCapabilities.ReadRowAsync(conn, tx, tenantId, ct);
        // Only cache a real row and only if no Invalidate landed while we
        // were reading.
        if (row is not null && Interlocked.Read(ref _generation) == generation)
        {
            // The timestamp is the time before the query, so the entry's age also counts the query
            // time.
            _entries[tenantId] = new Entry(row, now);
        }
        // A null row is returned uncached, so a missing tenant is re-read on every call.
        return row;
    }

    /// <summary>The effective capability bundle (null only if the tenant row is missing).</summary>
    public async Task<IndustryCapabilities?> GetCapabilitiesAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        var row = await GetRowAsync(conn, tx, tenantId, ct);
        return row is null ? null : TenantCapabilities.Resolve(row);
    }

    public void Invalidate(string tenantId)
    {
        // Bump before removing. A reader that checks the generation after this sees the change and
        // skips storing, and an entry stored earlier is removed next.
        Interlocked.Increment(ref _generation);
        _entries.TryRemove(tenantId, out _);
    }

    private sealed record Entry(TenantIndustryRow Row, DateTimeOffset At);
}
