using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// "Is THIS machine a usable self-service kiosk right now?" — the scope comes
/// from the authenticated device identity, never from a claimed id.
/// </summary>
public sealed record KioskReadinessVerdict(bool Ready, string? Reason = null, string? TechnicalReason = null)
{
    public static readonly KioskReadinessVerdict Ok = new(true);
    public static KioskReadinessVerdict Block(string reason, string? technical = null) =>
        new(false, reason, technical);
}

/// <summary>
/// One independent check — composed rather than one monolithic method so a
/// failing dependency reports WHICH one failed instead of a flat "offline".
/// </summary>
public interface IKioskReadinessProbe
{
    int Order { get; }
    Task<KioskReadinessVerdict> ProbeAsync(AuthenticatedScope scope, KioskConfig config, CancellationToken ct);
}

/// <summary>
/// terminal_kind='KIOSK' — other terminal kinds must not pass as kiosks.
/// Sits first: a mis-bound terminal should be told "terminal_not_kiosk" and
/// stop, not be run through later probes that would then fail with confusing
/// dependency reasons.
/// </summary>
public sealed class KioskTerminalProbe : IKioskReadinessProbe
{
    private readonly IDbConnectionFactory _factory;

    public KioskTerminalProbe(IDbConnectionFactory factory) => _factory = factory;

    public int Order => 0;

    public async Task<KioskReadinessVerdict> ProbeAsync(AuthenticatedScope scope, KioskConfig config, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        string? kind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT terminal_kind FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL",
            new { Id = scope.TerminalId, scope.TenantId },
            cancellationToken: ct));
        // A null kind also fails here: no row matches when the terminal is inactive, soft-deleted
        // or belongs to another tenant.
        if (kind != "KIOSK")
        {
            return KioskReadinessVerdict.Block("terminal_not_kiosk", "terminal_kind=" + (kind ?? "?"));
        }
        // Config flags are checked only after the kind check, so a disabled non-kiosk still
        // reports "terminal_not_kiosk".
        if (!config.Enabled)
        {
            return KioskReadinessVerdict.Block("kiosk_disabled", "kiosk_configs.enabled=0");
        }
        if (config.ForcedOutOfService)
        {
            return KioskReadinessVerdict.Block("forced_out_of_service", "kiosk_configs.forced_out_of_service=1");
        }
        return KioskReadinessVerdict.Ok;
    }
}

public sealed class KioskReadinessService
{
    private readonly IReadOnlyList<IKioskReadinessProbe> _probes;
    private readonly ILogger<KioskReadinessService> _log;

    public KioskReadinessService(IEnumerable<IKioskReadinessProbe> probes, ILogger<KioskReadinessService> log)
    {
        // Lower Order runs first: terminal probe (0) before catalogue probe (10). OrderBy is
        // stable, so equal Orders keep registration order.
        _probes = probes.OrderBy(p => p.Order).ToList();
        _log = log;
    }

    public async Task<KioskReadinessVerdict> EvaluateAsync(AuthenticatedScope scope, KioskConfig config, CancellationToken ct)
    {
        foreach (var probe in _probes)
        {
            KioskReadinessVerdict v;
            // A cancellation exception while ct is not cancelled (e.g. an inner timeout) is not
            // rethrown below; it falls to the general catch and becomes "localcore_unavailable".
            try
            {
                v = await probe.ProbeAsync(scope, config, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // caller disconnected — not a readiness verdict
            }
            catch (Exception ex)
            {
                // No probe is exempt: an UNEXPECTED exception in ANY of them must
                // be logged AND surface as a named reason rather than propagate.
                _log.LogError(ex, "kiosk_readiness_probe_failed probe={Probe} terminal={TerminalId}", probe.GetType().Name, scope.TerminalId);
                // The technical reason carries only the probe and exception type names; the full
                // exception goes to the log above.
                return KioskReadinessVerdict.Block("localcore_unavailable", probe.GetType().Name + ": " + ex.GetType().Name);
            }
            if (!v.Ready)
            {
                return v; // first failing probe names the disqualifier
            }
        }
        // With no probes registered, every terminal is reported ready.
        return KioskReadinessVerdict.Ok;
    }
}

/// <summary>The catalog must actually contain something to sell.</summary>
public sealed class KioskCatalogProbe : IKioskReadinessProbe
{
    private readonly KioskCatalogService _catalog;

    public KioskCatalogProbe(KioskCatalogService catalog) => _catalog = catalog;

    public int Order => 10;

    public async Task<KioskReadinessVerdict> ProbeAsync(AuthenticatedScope scope, KioskConfig config, CancellationToken ct)
    {
        // An exception while loading the catalogue reaches the service's catch and becomes
        // "localcore_unavailable", not "product_unavailable".
        var c = await _catalog.LoadAsync(scope, config, ct);
        return c.Products.Count == 0
            ? KioskReadinessVerdict.Block("product_unavailable", "catalog_empty")
            : KioskReadinessVerdict.Ok;
    }
}
