/*
 * Builds the health-report status for the one terminal named by the Terminal:Id setting. A kiosk
 * reports the readiness tracker's description, and any other terminal reports "ok". The terminal
 * kind is cached for five minutes, and any failure falls back to "ok".
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Feeds kiosk readiness into the unified terminal health report. A kiosk terminal's
/// "current screen" is its readiness verdict
/// (`kiosk:ready` / `kiosk:idle` / `kiosk:out_of_service:<reason>`); any other terminal
/// reports "ok".
/// </summary>
public sealed class KioskTerminalHealthReporter : ITerminalHealthReporter
{
    private readonly KioskReadinessTracker _tracker;
    private readonly IDbConnectionFactory _factory;
    private readonly string? _terminalId;
    private string? _kind;
    private DateTimeOffset _kindCheckedAt;

    public KioskTerminalHealthReporter(KioskReadinessTracker tracker, IDbConnectionFactory factory, IConfiguration configuration)
    {
        _tracker = tracker;
        _factory = factory;
        _terminalId = configuration["Terminal:Id"];
    }

    public async Task<string> DescribeAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_terminalId))
        {
            return "ok";
        }

        try
        {
            // Cache the terminal kind briefly.
            if (_kind is null || DateTimeOffset.UtcNow - _kindCheckedAt > TimeSpan.FromMinutes(5))
            {
                using var conn = _factory.Create();
                conn.Open();
                // A missing terminals row yields null and is cached as POS, so that ID reports
                // "ok" until the next refresh.
                _kind = await conn.ExecuteScalarAsync<string?>(
                    new CommandDefinition(
                        "SELECT terminal_kind FROM terminals WHERE id=@Id",
                        new { Id = _terminalId },
                        cancellationToken: ct)) ?? "POS";
                _kindCheckedAt = DateTimeOffset.UtcNow;
            }

            if (_kind != "KIOSK")
            {
                return "ok";
            }

            // A kiosk the tracker has not yet observed reports kiosk:idle.
            return _tracker.Describe(_terminalId) ?? "kiosk:idle";
        }
        catch
        {
            // Database errors and cancellation are swallowed here.
            return "ok";
        }
    }
}
