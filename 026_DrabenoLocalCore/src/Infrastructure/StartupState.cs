/*
 * Tracks the startup phase and its detail text under one lock, plus uptime measured from
 * construction. Transition overwrites both, except that Fatal holds until Stopping. SetPending
 * maps a phase code onto a waiting phase, and SetBackendDegradation appends link diagnostics to
 * the current detail. Callers poll IsReady or PhaseCode to see whether startup has finished.
 */
using System.Diagnostics;

namespace Drabeno.LocalCore.Infrastructure;

public sealed class StartupState
{
    private readonly object _gate = new();
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private StartupPhase _phase = StartupPhase.Starting;
    private string? _detail;

    public StartupPhase Phase { get { lock (_gate) return _phase; } }
    public string? Detail { get { lock (_gate) return _detail; } }
    public long UptimeSeconds => (long)_uptime.Elapsed.TotalSeconds;

    public void Transition(StartupPhase phase, string? detail = null)
    {
        lock (_gate)
        {
            // Fatal can only be left for Stopping, so later pending or ready transitions cannot
            // replace it.
            if (_phase == StartupPhase.Fatal && phase != StartupPhase.Stopping) return;
            _phase = phase;
            _detail = detail;
        }
    }

    /// <summary>
    /// Başlangıç bir dış koşulu (ör. veritabanı) beklerken çağrılır; "database_unreachable"
    /// kodu <see cref="StartupPhase.WaitingForDatabase"/> fazına karşılık gelir.
    /// </summary>
    public void SetPending(string phaseCode, string? detail)
        => Transition(phaseCode == "database_unreachable" ? StartupPhase.WaitingForDatabase : StartupPhase.DatabaseCheck, detail);

    /// <summary>Bağlantı teşhisini (sebep kodu ve uç nokta) beklemenin ayrıntısına ekler.</summary>
    public void SetBackendDegradation(DatabaseLinkReport report)
    {
        lock (_gate)
        {
            if (_phase == StartupPhase.Fatal) return;
            // Appends to the existing detail, so repeated reports accumulate. Trim removes the
            // leading space when the detail was null; for example, null becomes "[code
            // host:port]".
            _detail = $"{_detail} [{report.Verdict.ToCode()} {report.Host}:{report.Port}]".Trim();
        }
    }

    public bool IsReady { get { lock (_gate) return _phase == StartupPhase.Ready; } }
    /// <summary>
    /// Reads Phase once under the lock. WaitingForDatabase maps back to "database_unreachable", the
    /// same code SetPending accepts.
    /// </summary>
    public string PhaseCode => Phase switch
    {
        StartupPhase.Starting => "starting",
        StartupPhase.DatabaseCheck => "database_check",
        StartupPhase.Migrating => "migrating",
        StartupPhase.Recovering => "recovering",
        StartupPhase.Ready => "ready",
        StartupPhase.Fatal => "fatal",
        StartupPhase.Stopping => "stopping",
        StartupPhase.WaitingForDatabase => "database_unreachable",
        _ => "unknown"
    };
}
