using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Last-known readiness per terminal + transition logging. This only remembers the previous
/// verdict so a Ready→OutOfService transition is a single log event rather than
/// one line per poll.
/// </summary>
public sealed class KioskReadinessTracker
{
    private readonly ILogger<KioskReadinessTracker> _log;
    /// <summary>
    /// There is one entry per terminal id, and entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Ready, string Reason, bool HasSession, DateTimeOffset At)> _last = new();

    public KioskReadinessTracker(ILogger<KioskReadinessTracker> log)
    {
        _log = log;
    }

    public void Observe(string terminalId, KioskReadinessVerdict verdict, bool hasActiveSession, DateTimeOffset now)
    {
        // Only a change in Ready or Reason counts as a change. The first observation of a terminal
        // always logs, while changes to HasSession or TechnicalReason alone never do.
        var changed = !_last.TryGetValue(terminalId, out var prev)
                      || prev.Ready != verdict.Ready
                      || prev.Reason != verdict.Reason;
        // The entry is stored even when nothing changed, so At and HasSession stay current. The
        // check and the store are not atomic, so two concurrent calls may both log.
        _last[terminalId] = (verdict.Ready, verdict.Reason, hasActiveSession, now);
        if (!changed)
        {
            return;
        }

        if (verdict.Ready)
        {
            _log.LogInformation("{Event} terminal_id={TerminalId}", "kiosk_ready", terminalId);
        }
        else
        {
            _log.LogWarning(
                "{Event} terminal_id={TerminalId} reason={Reason} technical={Technical}",
                "kiosk_out_of_service", terminalId, verdict.Reason, verdict.TechnicalReason);
        }
    }

    /// <summary>The "current screen" string the unified health report carries for a kiosk.</summary>
    public string? Describe(string terminalId)
    {
        if (!_last.TryGetValue(terminalId, out var s))
        {
            return null;
        }

        if (!s.Ready)
        {
            // A null Reason is reported as "unknown".
            return $"kiosk:out_of_service:{s.Reason ?? "unknown"}";
        }

        // A ready terminal reads "kiosk:ready" when it has a session and "kiosk:idle" when it has
        // none.
        return s.HasSession ? "kiosk:ready" : "kiosk:idle";
    }

    public (bool Ready, string Reason, bool HasSession, DateTimeOffset At)? Last(string terminalId) =>
        _last.TryGetValue(terminalId, out var s) ? s : null;
}
