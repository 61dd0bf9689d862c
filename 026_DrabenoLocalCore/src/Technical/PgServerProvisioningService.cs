/*
 * Applies SQL scripts to a local PostgreSQL server and reports a status for each script. RunAsync
 * runs one provisioning pass at a time and publishes the result in Current. Each run detects
 * whether this install hosts the server and loads the *.sql files in ordinal name order with their
 * SHA-256 hashes. It then reads the pg_provisioning_state ledger and asks PgProvisioningPlanner
 * for a decision per script; each script to apply runs in one transaction together with its ledger
 * upsert. When the process is running as SYSTEM on Windows, it first writes SSPI rules, reloads
 * the cluster, and connects as the provisioner role.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Ana kasa (yerel PostgreSQL kümesi olan kurulum) için sunucu provizyonu: bundle'daki
/// <c>Migrations/PostgresProvisioning/*.sql</c> betikleri sunucunun <c>pg_provisioning_state</c>
/// defterine göre planlanır (<see cref="PgProvisioningPlanner"/>) ve gerekenler uygulanır.
/// Windows'ta servis SYSTEM hesabıyla çalışıyorsa önce pg_hba/pg_ident SSPI kuralı yazılır ve
/// provizyoner rolüyle bağlanılır. Ek kasa (istemci) ve SQLite kurulumlarında bir şey yapılmaz.
/// </summary>
public sealed class PgServerProvisioningService
{
    private readonly string _provider;
    private readonly string _connectionString;
    private readonly string _rootDirectory;
    private readonly string _scriptsDirectory;
    private readonly IDbConnectionFactory _factory;
    private readonly Version _appVersion;
    private readonly bool _enabled;
    private readonly TimeProvider _clock;
    private readonly ILogger<PgServerProvisioningService> _logger;
    /// <summary>
    /// A default hooks object whose hooks are all null makes every hook fall back to real detection
    /// and the real connection.
    /// </summary>
    private readonly PgServerProvisioningHooks _hooks;
    /// <summary>
    /// A one-slot semaphore makes concurrent RunAsync calls apply scripts one after another, never
    /// in parallel against the same ledger.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The field is volatile so that readers of Current on other threads see the latest finished
    /// status without taking the gate.
    /// </summary>
    private volatile PgProvisioningStatus _current;

    public PgServerProvisioningService(
        string provider,
        string connectionString,
        string rootDirectory,
        string scriptsDirectory,
        IDbConnectionFactory factory,
        Version appVersion,
        bool enabled,
        TimeProvider clock,
        ILogger<PgServerProvisioningService> logger,
        PgServerProvisioningHooks? hooks = null)
    {
        _provider = provider;
        _connectionString = connectionString;
        _rootDirectory = rootDirectory;
        _scriptsDirectory = scriptsDirectory;
        _factory = factory;
        _appVersion = appVersion;
        _enabled = enabled;
        _clock = clock;
        _logger = logger;
        _hooks = hooks ?? new PgServerProvisioningHooks();
        // Until the first run completes, Current reports a not-run status stamped with the
        // construction time.
        _current = PgProvisioningStatus.NotRun(clock.GetUtcNow());
    }

    public PgProvisioningStatus Current => _current;

    public async Task<PgProvisioningStatus> RunAsync(CancellationToken ct)
    {
        // If ct is cancelled while waiting, the gate is not acquired and the try/finally is never
        // entered, so nothing is released.
        await _gate.WaitAsync(ct);
        try
        {
            // _current changes only after a run returns. An exception that escapes RunCoreAsync
            // leaves the previous status in place.
            _current = await RunCoreAsync(ct);
            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PgProvisioningStatus> RunCoreAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // A DetectRole hook takes priority. Otherwise PgServerLocator decides the role and reports
        // the local cluster through its out parameter.
        var (role, cluster) = _hooks.DetectRole?.Invoke()
            ?? (PgServerLocator.DetectRole(_provider, _connectionString, _rootDirectory, out var found), found);
        var roleCode = role switch
        {
            PgServerRole.Server => "server",
            PgServerRole.Client => "client",
            _ => "not_postgres",
        };
        // Client and non-PostgreSQL installs return here, before any script is read or any
        // connection is made.
        if (role != PgServerRole.Server)
        {
            return new PgProvisioningStatus(roleCode, "not_applicable", Array.Empty<PgProvisioningScriptStatus>(), null,
                role == PgServerRole.Client ? "Veritabanı başka kasada; provizyon ana kasada yapılır." : "PostgreSQL kullanılmıyor.", now);
        }

        // Scripts are loaded before the enabled check so that a disabled status can still list
        // each one as pending.
        var scripts = LoadScripts();
        if (!_enabled)
        {
            return new PgProvisioningStatus(roleCode, "disabled",
                scripts.Select(s => new PgProvisioningScriptStatus(s.Script.Script, "pending", s.Script.Sha256, null, null, null)).ToList(),
                null, "Sunucu provizyonu kapalı (Postgres:ServerProvisioning:Enabled=false).", now);
        }

        try
        {
            // SSPI preparation is inside the try block, so its file or access errors are reported
            // as a failed status.
            PrepareLocalSystemAccess(cluster);
            using var conn = OpenProvisioningConnection();
            conn.Open();
            var ledger = (await conn.QueryAsync<PgProvisioningStateRow>(new CommandDefinition(
                    "SELECT script AS Script, sha256 AS Sha256, app_version AS AppVersion, applied_by AS AppliedBy, applied_at AS AppliedAt FROM pg_provisioning_state",
                    cancellationToken: ct)))
                .ToDictionary(r => r.Script, StringComparer.Ordinal);

            var results = new List<PgProvisioningScriptStatus>();
            string? error = null;
            foreach (var (script, sql) in scripts)
            {
                // row stays null for a script that was never applied. The planner decides from the
                // file hash, the ledger row and the app version.
                ledger.TryGetValue(script.Script, out var row);
                var decision = PgProvisioningPlanner.Decide(script, row, _appVersion);
                if (decision == PgProvisioningScriptDecision.UpToDate)
                {
                    // The UpToDate and NewerOnServer decisions are only reached here with an
                    // existing ledger row, hence row!.
                    results.Add(new PgProvisioningScriptStatus(script.Script, "up_to_date", script.Sha256, row!.Sha256, row.AppVersion, row.AppliedAt));
                    continue;
                }
                if (decision == PgProvisioningScriptDecision.NewerOnServer)
                {
                    results.Add(new PgProvisioningScriptStatus(script.Script, "newer_on_server", script.Sha256, row!.Sha256, row.AppVersion, row.AppliedAt));
                    continue;
                }
                // Bir betik başarısız olunca sonrakiler sırayı korumak için bekletilir.
                if (error is not null)
                {
                    // After the first failure, later scripts are not attempted. They are reported
                    // as pending with their previous ledger values.
                    results.Add(new PgProvisioningScriptStatus(script.Script, "pending", script.Sha256, row?.Sha256, row?.AppVersion, row?.AppliedAt));
                    continue;
                }
                try
                {
                    // ApplyAsync returns the ledger row it wrote, so the status shows the new
                    // hash, version and time.
                    var applied = await ApplyAsync(conn, script, sql, ct);
                    results.Add(new PgProvisioningScriptStatus(script.Script, "applied", script.Sha256, applied.Sha256, applied.AppVersion, applied.AppliedAt));
                    // Only the first 12 of the 64 hex characters of the hash are logged.
                    _logger.LogInformation("LC_PGPROV_APPLIED script={Script} sha256={Sha}", script.Script, script.Sha256[..12]);
                }
                catch (NpgsqlException ex)
                {
                    // Only NpgsqlException is caught per script. The error keeps the script name,
                    // and the message passes through RedactSecrets.
                    error = $"{script.Script}: {PostgresBackupService.RedactSecrets(ex.Message)}";
                    results.Add(new PgProvisioningScriptStatus(script.Script, "failed", script.Sha256, row?.Sha256, row?.AppVersion, row?.AppliedAt));
                    _logger.LogError(ex, "LC_PGPROV_FAILED script={Script}", script.Script);
                }
            }

            // failed outranks newer_on_server, which outranks ok. For example, one applied script
            // plus one newer_on_server script with no error gives newer_on_server.
            var state = error is not null ? "failed"
                : results.Any(r => r.Status == "newer_on_server") ? "newer_on_server"
                : "ok";
            // The ok detail counts every script, applied ones included; three scripts give a count
            // of 3.
            var detail = state switch
            {
                "failed" => "Provizyon betiği uygulanamadı.",
                "newer_on_server" => "Sunucudaki provizyon bu sürümden yeni; güncellenmedi.",
                _ => $"{results.Count} betik güncel.",
            };
            return new PgProvisioningStatus(roleCode, state, results, error, detail, now);
        }
        catch (Exception ex) when (ex is NpgsqlException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "LC_PGPROV_ERROR: sunucu provizyonu çalıştırılamadı.");
            // A connection- or ledger-level failure lists every script as pending with no ledger
            // data, because the ledger could not be read.
            return new PgProvisioningStatus(roleCode, "failed",
                scripts.Select(s => new PgProvisioningScriptStatus(s.Script.Script, "pending", s.Script.Sha256, null, null, null)).ToList(),
                PostgresBackupService.RedactSecrets(ex.Message), "Sunucuya provizyon bağlantısı kurulamadı.", now);
        }
    }

    private async Task<PgProvisioningStateRow> ApplyAsync(System.Data.IDbConnection conn, PgProvisioningScript script, string sql, CancellationToken ct)
    {
        // The ledger row is built before the script runs. applied_at is round-trip "O" text and
        // applied_by is the machine name.
        var row = new PgProvisioningStateRow(script.Script, script.Sha256, _appVersion.ToString(),
            Environment.MachineName, _clock.GetUtcNow().ToString("O"));
        // The script and its ledger upsert share one transaction. If Commit is not reached,
        // disposing tx rolls back, so a failing script leaves the ledger unchanged.
        using var tx = conn.BeginTransaction();
        await conn.ExecuteAsync(new CommandDefinition(sql, transaction: tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO pg_provisioning_state (script, sha256, app_version, applied_by, applied_at)
            VALUES (@Script, @Sha256, @AppVersion, @AppliedBy, @AppliedAt)
            ON CONFLICT (script) DO UPDATE SET sha256=EXCLUDED.sha256, app_version=EXCLUDED.app_version,
                                               applied_by=EXCLUDED.applied_by, applied_at=EXCLUDED.applied_at
            """,
            row, transaction: tx, cancellationToken: ct));
        tx.Commit();
        return row;
    }

    /// <summary>
    /// A missing directory yields no scripts, and the run then reports ok with a count of zero.
    /// </summary>
    private List<(PgProvisioningScript Script, string Sql)> LoadScripts()
    {
        if (!Directory.Exists(_scriptsDirectory))
        {
            return new List<(PgProvisioningScript, string)>();
        }
        // Ordinal name order fixes the apply order: "010_a.sql" runs before "020_b.sql", and
        // "B.sql" runs before "a.sql".
        return Directory.EnumerateFiles(_scriptsDirectory, "*.sql")
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .Select(p =>
            {
                var bytes = File.ReadAllBytes(p);
                // The hash is taken over the raw bytes, so any byte change, line endings included,
                // changes it. It is compared with the ledger as lowercase hex.
                return (new PgProvisioningScript(Path.GetFileName(p), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()),
                    Encoding.UTF8.GetString(bytes));
            })
            .ToList();
    }

    /// <summary>
    /// A hook overrides this check. Otherwise it is true only on Windows when the current identity
    /// is SYSTEM.
    /// </summary>
    private bool RunsAsLocalSystem => _hooks.IsLocalSystem?.Invoke()
        ?? (OperatingSystem.IsWindows() && System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem);

    /// <summary>
    /// Bağlantı: kanca verdiyse süper kullanıcı dizesi; SYSTEM hesabında SSPI ile provizyoner rolü;
    /// aksi halde uygulamanın kendi bağlantısı.
    /// </summary>
    private System.Data.IDbConnection OpenProvisioningConnection()
    {
        // A non-empty superuser connection string from the hooks takes priority over every other
        // choice.
        if (_hooks.SuperuserConnectionString is { Length: > 0 } superuser)
        {
            return new NpgsqlConnection(superuser);
        }
        if (RunsAsLocalSystem)
        {
            // The host is forced to loopback and the password is cleared, so login as the
            // provisioner role relies on the SSPI rule written by PrepareLocalSystemAccess.
            var csb = new NpgsqlConnectionStringBuilder(_connectionString)
            {
                Host = "127.0.0.1",
                Username = PgSspiConfig.ProvisionerRole,
                Password = null,
            };
            return new NpgsqlConnection(csb.ConnectionString);
        }
        // Otherwise the application's own connection is used.
        return _factory.Create();
    }

    /// <summary>SYSTEM hesabı için pg_hba/pg_ident SSPI kuralı; değiştiyse küme yapılandırması yeniden yüklenir.</summary>
    private void PrepareLocalSystemAccess(PgLocalCluster? cluster)
    {
        // Acts only for a local cluster, when running as SYSTEM, on Windows.
        if (cluster is null || !RunsAsLocalSystem || !OperatingSystem.IsWindows())
        {
            return;
        }
        // No reload happens when ApplyToDisk returns false. When there is no pg_ctl path, the
        // rules are written but the cluster is not reloaded.
        if (!PgSspiConfig.ApplyToDisk(cluster, PgSspiConfig.LocalSystemPrincipal()) || cluster.PgCtlPath is null)
        {
            return;
        }
        // ArgumentList passes each argument separately, so a data directory containing spaces
        // needs no manual quoting.
        var psi = new ProcessStartInfo(cluster.PgCtlPath) { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("reload");
        psi.ArgumentList.Add("-D");
        psi.ArgumentList.Add(cluster.DataDirectory);
        using var process = Process.Start(psi);
        // Waits at most 15 000 ms for pg_ctl before the provisioning connection is opened.
        process?.WaitForExit(15_000);
        _logger.LogInformation("LC_PGPROV_SSPI: pg_hba/pg_ident SSPI kuralı yazıldı, yapılandırma yeniden yüklendi.");
    }
}
