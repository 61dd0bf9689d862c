/*
 * Registers three anonymous health endpoints on the web application and returns it for chaining.
 * Liveness always answers 200 with the startup phase and uptime, and the version endpoint reads
 * assembly attributes. Readiness runs in a fixed order: a startup gate, then degraded mode, each
 * returning 503 early, then a database probe and a fiscal check that fill one dictionary whose
 * non-fiscal entries decide between 200 and 503. AddDatabaseLink attaches connectivity details
 * when the database is reported unreachable or startup is waiting for it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Security.Update;
using System.Reflection;
using System.Data;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Diagnostics;

public static class HealthEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Maps the liveness probe (<c>/health/live</c>), the version endpoint (<c>/health/version</c>)
    /// and the readiness probe (<c>/health/ready</c>, checks database, terminal, fiscal).
    /// </summary>
    public static WebApplication MapHealthEndpoints(this WebApplication app, string provider)
    {
        app.MapGet("/health/live", (StartupState startup) =>
            Results.Ok(new { status = "ok", phase = startup.PhaseCode, uptimeSeconds = startup.UptimeSeconds, coreRunId = CoreRunIdentity.Id }))
            .AllowAnonymous();

        app.MapGet("/health/version", () =>
        {
            var asm = typeof(Program).Assembly;
            var infoVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // A version such as "1.4.0+a1b2c3" splits at the first '+', giving gitCommit "a1b2c3";
            // with no '+' or no attribute, plus is -1 and the commit reads "unknown".
            var plus = infoVer?.IndexOf('+') ?? -1;
            var gitHash = plus >= 0 ? infoVer![(plus + 1)..] : "unknown";
            // The commit timestamp comes from assembly metadata keyed GitCommitTimestamp, falling
            // back to "unknown".
            var gitDate = asm.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "GitCommitTimestamp")?.Value ?? "unknown";
            return Results.Ok(new
            {
                version = asm.GetName().Version?.ToString() ?? "unknown",
                gitCommit = gitHash,
                gitDate,
            });
        }).AllowAnonymous();

        app.MapGet("/health/ready", async (IDbConnectionFactory factory, TerminalIdentity terminalIdentity, IFiscalDevice fiscal,
            FiscalCoordinator coordinator, DegradedModeState degraded, StartupState startup, SqlDialect dialect,
            DatabaseLinkMonitor linkMonitor, SchemaAheadRecoveryState recovery, IUpdateService updates, CancellationToken ct) =>
        {
            // The dictionary itself is serialized as the JSON body, so its key names are the
            // response contract.
            var checks = new Dictionary<string, object>();

            // 1. Startup gate — not ready until startup has finished.
            if (!startup.IsReady && !degraded.IsDegraded)
            {
                // Degraded state bypasses this gate so the degraded block below reports its reason
                // even while startup is unfinished.
                checks["status"] = "not_ready";
                checks["phase"] = startup.PhaseCode;
                if (startup.Detail is not null) checks["reason"] = startup.Detail;
                // The link report is gathered here only while startup waits for the database,
                // giving the caller a network diagnosis during that phase.
                if (startup.Phase == StartupPhase.WaitingForDatabase)
                    AddDatabaseLink(checks, await linkMonitor.CheckAsync(ct));
                checks["provider"] = provider.ToLowerInvariant();
                checks["uptimeSeconds"] = startup.UptimeSeconds;
                return Results.Json(checks, statusCode: 503);
            }

            // 2. Degraded mode — report the reason and any schema-ahead recovery state.
            if (degraded.IsDegraded)
            {
                checks["status"] = "not_ready";
                // Degraded mode reports phase "fatal" whatever the startup phase is.
                checks["phase"] = "fatal";
                checks["migration"] = "degraded: " + degraded.Reason;
                // Schema-ahead details appear only when the kind is SchemaAhead and a snapshot is
                // present; other degraded kinds report just the reason.
                if (degraded.Kind == DegradedKind.SchemaAhead && degraded.SchemaAhead is { } ahead)
                {
                    checks["degradedKind"] = "schema_ahead";
                    checks["schemaAhead"] = new Dictionary<string, object>
                    {
                        ["databaseMaxVersion"] = ahead.DatabaseMaxVersion,
                        ["bundledMaxVersion"] = ahead.BundledMaxVersion,
                    };
                    var recoverySnap = recovery.Current;
                    var recoveryBlock = new Dictionary<string, object>
                    {
                        ["status"] = recoverySnap.Status,
                        ["attempts"] = recoverySnap.Attempts,
                    };
                    if (recoverySnap.Code is not null) recoveryBlock["code"] = recoverySnap.Code;
                    if (recoverySnap.TargetVersion is not null) recoveryBlock["targetVersion"] = recoverySnap.TargetVersion;
                    // Update progress is merged into the recovery block so one response shows both
                    // recovery attempts and download state.
                    var updateSnap = updates.Current;
                    recoveryBlock["phase"] = updateSnap.Phase;
                    recoveryBlock["downloadedBytes"] = updateSnap.DownloadedBytes;
                    recoveryBlock["totalBytes"] = updateSnap.TotalBytes;
                    recoveryBlock["currentVersion"] = updateSnap.CurrentVersion;
                    checks["schemaAheadRecovery"] = recoveryBlock;
                }
                checks["provider"] = provider.ToLowerInvariant();
                checks["uptimeSeconds"] = startup.UptimeSeconds;
                return Results.Json(checks, statusCode: 503);
            }

            // 3. Database liveness + schema/terminal configuration.
            FiscalDeviceProfileRow? defaultFiscalProfile = null;
            string? terminalKind = null;
            // Reachability check against a remote database endpoint ahead of
            // the query; local or unresolved endpoints skip it.
            DatabaseLinkReport? link = null;
            var linkEndpoint = linkMonitor.Endpoint;
            // Only a remote endpoint is probed up front; a failed verdict skips the query and
            // marks the database unreachable without opening a connection.
            if (linkEndpoint is { IsRemote: true })
                link = await linkMonitor.CheckAsync(ct);
            if (link is { Verdict: not DatabaseLinkVerdict.Ok })
            {
                checks["database"] = "unreachable";
            }
            else
            try
            {
                // Runs only when no link check happened or it returned Ok, because this try
                // statement is the else branch above.
                using var conn = factory.Create();
                conn.Open();
                // One round trip returns two result sets: one row of three scalar subqueries, then
                // the default fiscal profile limited to one row. TerminalConfigured needs an
                // active terminal of this tenant plus a non-deleted default warehouse in its
                // branch; two such warehouses give a count of 2, which the == 1 test below reports
                // as "missing".
                using var batch = await conn.QueryMultipleAsync($@"SELECT
  (SELECT COUNT(*) FROM schema_migrations WHERE version='0001_initial') AS SchemaApplied,
  (SELECT COUNT(*)
     FROM terminals t
     JOIN warehouses w
       ON w.tenant_id=t.tenant_id
      AND w.branch_id=t.branch_id
      AND w.is_default
      AND w.deleted_at IS NULL
    WHERE t.id=@TerminalId
      AND t.tenant_id=@TenantId
      AND t.is_active
      AND t.deleted_at IS NULL) AS TerminalConfigured,
  (SELECT terminal_kind FROM terminals
    WHERE id=@TerminalId AND tenant_id=@TenantId AND deleted_at IS NULL) AS TerminalKind;
{FiscalDeviceProfileSql.SelectSql(dialect)} WHERE tenant_id=@TenantId AND is_default=1 AND enabled=1 AND deleted_at IS NULL LIMIT 1",
                    new { terminalIdentity.TerminalId, terminalIdentity.TenantId });
                // The scalar select yields exactly one row, and it has to be read before the
                // profile result set.
                var row = await batch.ReadSingleAsync<HealthProbeRow>();
                checks["database"] = "ok";
                checks["schema"] = row.SchemaApplied == 1
                    ? "ok"
                    : "missing: 0001_initial";
                checks["terminal"] = row.TerminalConfigured == 1
                    ? "ok"
                    : "missing";
                terminalKind = row.TerminalKind;
                // Null when the tenant has no enabled, non-deleted default profile.
                defaultFiscalProfile = await batch.ReadSingleOrDefaultAsync<FiscalDeviceProfileRow>();
            }
            catch (Exception ex) when (DatabaseConnectivityErrors.IsTransient(ex))
            {
                // A transient error is treated as an outage; a link check runs here only if none
                // ran earlier, so the outage can still be classified.
                checks["database"] = "unreachable";
                // Classify the outage.
                link ??= await linkMonitor.CheckAsync(ct);
            }
            catch (Exception ex)
            {
                // Other failures report only the exception type name, not its message.
                checks["database"] = "error: " + ex.GetType().Name;
            }

            // 4. Fiscal: terminal fiscal mode, default device profile status or live device health.
            var fiscalMock = defaultFiscalProfile is not null
                && !MockFiscalReceipt.IsMockDriverKey(defaultFiscalProfile.Provider)
                && !string.Equals(defaultFiscalProfile.ConnectionType, "Cloud", StringComparison.OrdinalIgnoreCase);
            // fiscalMock is true only for a default profile with a non-mock provider and a
            // non-Cloud connection; in that case, or when the database check is not ok, the
            // terminal fiscal mode lookup is skipped and fiscalMode stays null.
            string? fiscalMode = null;
            // Missing tenant or terminal ids are passed as empty strings.
            if (!fiscalMock && checks.GetValueOrDefault("database") is "ok")
                fiscalMode = await coordinator.GetTerminalFiscalModeCachedAsync(terminalIdentity.TenantId ?? string.Empty, terminalIdentity.TerminalId ?? string.Empty, ct);
            // Precedence: a terminal mode of none or disabled wins, then the stored health of a
            // non-mock default profile (Healthy maps to ok, null to pending), and only otherwise
            // is the device queried live, reporting its error code on failure.
            if (fiscalMode == "none") checks["fiscal"] = "not_configured";
            else if (fiscalMode == "disabled") checks["fiscal"] = "disabled";
            else if (defaultFiscalProfile is not null && !MockFiscalReceipt.IsMockDriverKey(defaultFiscalProfile.Provider))
                checks["fiscal"] = defaultFiscalProfile.LastHealthStatus == "Healthy" ? "ok" : defaultFiscalProfile.LastHealthStatus ?? "pending";
            else
            {
                var fr = await fiscal.HealthCheckAsync(ct);
                checks["fiscal"] = fr.IsSuccess ? "ok" : fr.Error.Code;
            }

            // Fiscal is left out of readiness, so a failing device alone never produces 503. allOk
            // is computed before terminalKind, status and phase are added, since those values are
            // not "ok" and would force not_ready; for example database ok, schema ok, terminal
            // missing gives not_ready.
            var core = checks.Where(kv => kv.Key != "fiscal");
            var allOk = core.All(kv => kv.Value.ToString() == "ok");
            var dbUnreachable = checks.GetValueOrDefault("database") is "unreachable";
            // Defaults to POS when the query did not run or the column was null.
            checks["terminalKind"] = terminalKind ?? "POS";
            checks["status"] = allOk ? "ready" : "not_ready";
            // Not ready with a reachable database falls back to the startup phase code.
            checks["phase"] = allOk ? "ready" : dbUnreachable ? "database_unreachable" : startup.PhaseCode;
            // Connectivity fields are attached only when the database is reported unreachable.
            if (dbUnreachable) AddDatabaseLink(checks, link);
            checks["provider"] = provider.ToLowerInvariant();
            checks["uptimeSeconds"] = startup.UptimeSeconds;
            // The same dictionary goes out with 200 when ready and with 503 otherwise.
            return allOk ? Results.Ok(checks) : Results.Json(checks, statusCode: 503);
        }).AllowAnonymous();
        return app;
    }

    /// <summary>
    /// Stamp the stable diagnosis code and connectivity context so the POS /
    /// installer can classify "database_unreachable" without reading logs.
    /// Carries host:port only — never credentials or URLs.
    /// </summary>
    private static void AddDatabaseLink(Dictionary<string, object> checks, DatabaseLinkReport? link)
    {
        // Without a report no connectivity fields are written.
        if (link is null)
            return;
        // An Ok verdict here means the host answered yet the database still failed, so it is
        // reported as DatabaseServiceDown; any other verdict passes through to its own code.
        checks["network"] = DatabaseLinkVerdictCodes.ToCode(link.Verdict == DatabaseLinkVerdict.Ok
            ? DatabaseLinkVerdict.DatabaseServiceDown
            : link.Verdict);
        checks["databaseHost"] = link.Host;
        checks["databasePort"] = link.Port;
        checks["databaseRemote"] = link.IsRemote;
        if (link.Gateway is not null)
            checks["gateway"] = link.Gateway;
    }
}
