/*
 * Builds a per-terminal heartbeat summary of fiscal, scale, usage and compliance state from the
 * local database, configuration, an optional scale settings store and an optional compliance
 * service. CollectAsync opens one connection and passes it to ReadFiscalAsync, GetUsageAsync and
 * ReadScaleAsync in that order, then copies the 30-day usage counts into the fiscal summary. Usage
 * counts are cached on the instance for UsageTtl behind a one-slot semaphore, and InvalidateUsage
 * forces a recount on the next call. Any failure other than cancellation produces null instead of
 * a heartbeat.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.DeviceSdk.Scale;
using Drabeno.LocalCore.Fiscal.Compliance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

public sealed class DeviceCapabilitiesCollector
{
    /// <summary>
    /// Usage counts older than this are recounted; fiscal and scale data are read fresh on every
    /// call.
    /// </summary>
    public static readonly TimeSpan UsageTtl = TimeSpan.FromHours(6);

    /// <summary>
    /// SQL IN-list text spliced straight into the last-health query; only profiles whose last
    /// status is one of these feed the last-OK timestamp.
    /// </summary>
    private const string HealthyStatuses = "('Paired','Healthy','CloudActivated')";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IConfiguration _config;
    private readonly IScaleSettingsStore? _scaleSettings;
    private readonly FiscalComplianceService? _compliance;
    private readonly TimeProvider _clock;
    private readonly ILogger<DeviceCapabilitiesCollector> _log;

    /// <summary>
    /// Last usage counts and the clock time they were taken; null means nothing cached. Written
    /// only while holding _gate, but read without it on the fast path.
    /// </summary>
    private (UsageCounts Counts, DateTimeOffset At)? _usageCache;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceCapabilitiesCollector(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration config,
        TimeProvider clock,
        ILogger<DeviceCapabilitiesCollector> log,
        IScaleSettingsStore? scaleSettings = null,
        FiscalComplianceService? compliance = null)
    {
        _compliance = compliance;
        _factory = factory;
        _dialect = dialect;
        _config = config;
        _clock = clock;
        _log = log;
        _scaleSettings = scaleSettings;
    }

    /// <summary>
    /// Clears the cache without taking _gate, so the next GetUsageAsync call queries the database
    /// regardless of the TTL.
    /// </summary>
    public void InvalidateUsage() => _usageCache = null;

    public async Task<DeviceCapabilitiesHeartbeat?> CollectAsync(CancellationToken ct)
    {
        var tenantId = _config["Terminal:TenantId"];
        var terminalId = _config["Terminal:Id"];
        // A missing, blank or "UNKNOWN" tenant skips the heartbeat for this round before any query
        // runs.
        if (string.IsNullOrWhiteSpace(tenantId) || tenantId == "UNKNOWN")
        {
            return null; 
        }

        try
        {
            using var conn = _factory.Create();
            conn.Open();

            // All reads share the open connection; usage must be read before scale because the
            // scale summary carries the weighed-line count from usage.
            var fiscal = await ReadFiscalAsync(conn, tenantId, terminalId, ct);
            var usage = await GetUsageAsync(conn, tenantId, terminalId, ct);

            var scale = await ReadScaleAsync(conn, tenantId, usage.WeighedLines, ct);

            var terminalKind = string.IsNullOrWhiteSpace(terminalId)
                ? null
                : await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT terminal_kind FROM terminals WHERE id=@TerminalId",
                    new { TerminalId = terminalId }, cancellationToken: ct));
            // ReadFiscalAsync leaves the usage fields as zeros and null; this copy replaces them
            // with the cached or freshly counted 30-day values.
            var fiscalWithUsage = fiscal with
            {
                Receipts30d = usage.Receipts,
                NonFiscalSales30d = usage.NonFiscal,
                MockSales30d = usage.Mock,
                FailedSales30d = usage.Failed,
                LastReceiptAtUtc = usage.LastReceiptAt,
            };

            var health = scale;
            var heartbeat = string.IsNullOrWhiteSpace(terminalKind) ? null : terminalKind.Trim();
            // Compliance is read outside the connection work and catches its own errors, so a
            // compliance failure only drops that part of the heartbeat.
            var compliance = await ReadComplianceAsync(tenantId, terminalId, ct);

            return new DeviceCapabilitiesHeartbeat(fiscalWithUsage, health, heartbeat, compliance);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other error is logged at debug level and
            // nothing is sent this round.
            _log.LogDebug(ex, "Heartbeat yazarkasa/terazi özeti okunamadı; bu tur gönderilmiyor.");
            return null;
        }
    }

    private async Task<FiscalComplianceSummaryHeartbeat?> ReadComplianceAsync(string tenantId, string? terminalId, CancellationToken ct)
    {
        // Without a compliance service or a terminal id the summary is simply omitted.
        if (_compliance is null || string.IsNullOrWhiteSpace(terminalId)) return null;
        try
        {
            var stateRow = await _compliance.BuildHeartbeatSummaryAsync(tenantId, terminalId, ct);
            return stateRow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Heartbeat mali uyumluluk özeti okunamadı; bu tur gönderilmiyor.");
            return null;
        }
    }

    internal async Task<FiscalCapabilityHeartbeat> ReadFiscalAsync(IDbConnection conn, string tenantId, string? terminalId, CancellationToken ct)
    {
        // A tenant row in fiscal_integration_settings wins over configuration; with no row the
        // query yields null and Fiscal:IntegrationEnabled is used, defaulting to true. A stored 0
        // disables integration even if configuration says true.
        var integrationFlag = await conn.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("enabled_override")} FROM fiscal_integration_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        var integrationEnabled = integrationFlag.HasValue
            ? integrationFlag.Value != 0
            : _config.GetValue("Fiscal:IntegrationEnabled", true);

        // Distinct providers of enabled, non-deleted, non-mock profiles, sorted ordinally so the
        // array order is stable between heartbeats.
        var providers = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT provider FROM fiscal_device_profiles
             WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL AND provider<>'mock-fiscal'
            """, new { TenantId = tenantId }, cancellationToken: ct)))
            .Order(StringComparer.Ordinal)
            .ToArray();

        // True when at least one real profile is tenant-wide (null terminal_id) or bound to this
        // terminal; a null terminal id is sent as an empty string, which in practice leaves only
        // tenant-wide profiles matching.
        var profileForTerminal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM fiscal_device_profiles
             WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL AND provider<>'mock-fiscal'
               AND (terminal_id IS NULL OR terminal_id=@TerminalId)
            """, new { TenantId = tenantId, TerminalId = terminalId ?? "" }, cancellationToken: ct)) > 0;

        // Latest health-check time among healthy real profiles, read as text through the dialect
        // and parsed; no matching profile gives null.
        var fiscalLastOkRaw = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            $"""
            SELECT {_dialect.TimestampAsText("MAX(last_health_check_at)")} FROM fiscal_device_profiles
             WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL AND provider<>'mock-fiscal'
               AND last_health_status IN {HealthyStatuses}
            """, new { TenantId = tenantId }, cancellationToken: ct));

        // The four zero counters and the null last-receipt time are filled in later by
        // CollectAsync from the usage counts.
        return new FiscalCapabilityHeartbeat(
            integrationEnabled, providers, profileForTerminal,
            0, 0, 0, 0, null,
            ParseTimestamp(fiscalLastOkRaw));
    }

    private async Task<UsageCounts> GetUsageAsync(IDbConnection conn, string tenantId, string? terminalId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var cached = _usageCache;
        if (cached is not null && now - cached.Value.At < UsageTtl)
        {
            return cached.Value.Counts;
        }

        await _gate.WaitAsync(ct);
        try
        {
            cached = _usageCache;
            // Rechecked after the wait so callers queued behind the first one reuse its counts
            // instead of querying again; `now` was taken before waiting.
            if (cached is not null && now - cached.Value.At < UsageTtl)
            {
                return cached.Value.Counts;
            }

            // Without a terminal id all counts are zero, and these zeros are still cached for the
            // full TTL.
            var counts = string.IsNullOrWhiteSpace(terminalId)
                ? new UsageCounts(0, 0, 0, 0, null, 0)
                : await CountUsageAsync(conn, tenantId, terminalId, now.AddDays(-30), ct);
            _usageCache = (counts, now);
            return counts;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task<UsageCounts> CountUsageAsync(IDbConnection conn, string tenantId, string terminalId, DateTimeOffset since, CancellationToken ct)
    {
        // A FiscalCompleted sale counts as Receipts if it has a completed fiscal transaction whose
        // device model is non-null and does not contain "mock" in any case, otherwise as Mock;
        // EXISTS and NOT EXISTS keep the two disjoint. NonFiscal needs NotRequired status with a
        // positive total. COALESCE turns the null SUM of an empty window into 0.
        var row = await conn.QuerySingleAsync<UsageRow>(new CommandDefinition(
            $"""
SELECT {_dialect.AsLong(@"COALESCE(SUM(CASE WHEN s.fiscal_status='FiscalCompleted' AND EXISTS (SELECT 1 FROM fiscal_transactions ft
         WHERE ft.sale_id=s.id AND ft.status='FiscalCompleted'
           AND ft.device_model IS NOT NULL AND LOWER(ft.device_model) NOT LIKE '%mock%') THEN 1 ELSE 0 END),0)")} AS Receipts,
       {_dialect.AsLong("COALESCE(SUM(CASE WHEN s.fiscal_status='NotRequired' AND s.grand_total>0 THEN 1 ELSE 0 END),0)")} AS NonFiscal,
       {_dialect.AsLong(@"COALESCE(SUM(CASE WHEN s.fiscal_status='FiscalCompleted' AND NOT EXISTS (SELECT 1 FROM fiscal_transactions ft
         WHERE ft.sale_id=s.id AND ft.status='FiscalCompleted'
           AND ft.device_model IS NOT NULL AND LOWER(ft.device_model) NOT LIKE '%mock%') THEN 1 ELSE 0 END),0)")} AS Mock,
       {_dialect.AsLong("COALESCE(SUM(CASE WHEN s.fiscal_status IN ('FiscalFailed','FiscalRecoveryRequired') THEN 1 ELSE 0 END),0)")} AS Failed
  FROM sales s
 WHERE s.tenant_id=@TenantId AND s.terminal_id=@TerminalId AND s.status='Completed'
   AND s.completed_at >= {_dialect.TimestampFromText("@Since")}
""", new { TenantId = tenantId, TerminalId = terminalId, Since = since }, cancellationToken: ct));

        // Latest real receipt time within the window, taken from fiscal_transactions by their own
        // tenant and terminal columns rather than through sales.
        var lastReceipt = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            $"""
SELECT {_dialect.TimestampAsText("MAX(ft.finished_at)")} FROM fiscal_transactions ft
 WHERE ft.tenant_id=@TenantId AND ft.terminal_id=@TerminalId AND ft.status='FiscalCompleted'
   AND ft.device_model IS NOT NULL AND LOWER(ft.device_model) NOT LIKE '%mock%'
   AND ft.finished_at >= {_dialect.TimestampFromText("@Since")}
""", new { TenantId = tenantId, TerminalId = terminalId, Since = since }, cancellationToken: ct));

        // Weighed lines are lines with unit exactly 'KG' on completed sales in the window.
        var weighedLines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
SELECT COUNT(*) FROM sale_lines sl JOIN sales s ON s.id=sl.sale_id
 WHERE s.tenant_id=@TenantId AND s.terminal_id=@TerminalId AND s.status='Completed' AND sl.unit='KG'
   AND s.completed_at >= {_dialect.TimestampFromText("@Since")}
""", new { TenantId = tenantId, TerminalId = terminalId, Since = since }, cancellationToken: ct));

        return new UsageCounts(
            Clamp(row.Receipts), Clamp(row.NonFiscal), Clamp(row.Mock), Clamp(row.Failed),
            ParseTimestamp(lastReceipt),
            Clamp(weighedLines));
    }

    internal async Task<ScaleCapabilityHeartbeat> ReadScaleAsync(IDbConnection conn, string tenantId, int weighedLines, CancellationToken ct)
    {
        var vendors = (await conn.QueryAsync<VendorRow>(new CommandDefinition(
            """
            SELECT vendor AS Vendor, COUNT(*) AS Cnt FROM scale_devices
             WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL
             GROUP BY vendor
            """, new { TenantId = tenantId }, cancellationToken: ct))).ToList();

        // True if any non-deleted weighted product has a non-empty scale PLU.
        var weightedBarcode = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM products
             WHERE tenant_id=@TenantId AND is_weighted=1 AND deleted_at IS NULL AND scale_plu IS NOT NULL AND scale_plu<>''
            """, new { TenantId = tenantId }, cancellationToken: ct)) > 0;

        // Stays false without a settings store; otherwise true only for a non-blank driver key
        // other than "mock-scale", compared ignoring case.
        var gmp = false;
        if (_scaleSettings is not null)
        {
            var s = await _scaleSettings.GetAsync(ct);
            gmp = !string.IsNullOrWhiteSpace(s.DriverKey)
                && !s.DriverKey.Equals("mock-scale", StringComparison.OrdinalIgnoreCase);
        }

        // Device count is the per-vendor counts summed and clamped; the vendor list is null rather
        // than empty when there are no devices.
        return new ScaleCapabilityHeartbeat(
            Clamp(vendors.Sum(v => v.Cnt)),
            vendors.Count == 0 ? null : vendors.Select(v => v.Vendor).Order(StringComparer.Ordinal).ToArray(),
            weightedBarcode, gmp, weighedLines);
    }

    /// <summary>
    /// Saturates into int range: -5 becomes 0 and 3000000000 becomes 2147483647.
    /// </summary>
    private static int Clamp(long v) => v <= int.MaxValue ? (int)Math.Max(0, v) : int.MaxValue;

    /// <summary>
    /// Text without an offset is read as UTC and the result is normalised to UTC; null or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUniversalTime()
            : null;

    /// <summary>
    /// Dapper maps the query aliases Receipts, NonFiscal, Mock and Failed onto these properties by
    /// name.
    /// </summary>
    private sealed class UsageRow { public long Receipts { get; set; } public long NonFiscal { get; set; } public long Mock { get; set; } public long Failed { get; set; } }

    /// <summary>
    /// WeighedLines is cached with the other counts so ReadScaleAsync reuses it without its own
    /// query.
    /// </summary>
    internal sealed record UsageCounts(int Receipts, int NonFiscal, int Mock, int Failed, DateTimeOffset? LastReceiptAt, int WeighedLines);

    /// <summary>
    /// Vendor and Cnt match the column aliases in the ReadScaleAsync vendor query.
    /// </summary>
    private sealed class VendorRow { public string Vendor { get; set; } = ""; public long Cnt { get; set; } }
}
