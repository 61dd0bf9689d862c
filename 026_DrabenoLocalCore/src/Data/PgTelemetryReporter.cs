/*
 * Hosted background service that, when query telemetry is enabled, logs its summary once per
 * interval (30 minutes unless options are given) and once more on shutdown.
 */
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Drabeno.LocalCore.Data;

public sealed record PgTelemetryReporterOptions(TimeSpan Interval)
{
    public const int DefaultSummaryMinutes = 30;

    public static PgTelemetryReporterOptions Default { get; } = new(TimeSpan.FromMinutes(DefaultSummaryMinutes));
}

public sealed class PgTelemetryReporter : BackgroundService
{
    private readonly PgQueryTelemetry _telemetry;
    private readonly TimeSpan _interval;

    public PgTelemetryReporter(PgQueryTelemetry telemetry, PgTelemetryReporterOptions? options = null)
    {
        _telemetry = telemetry;
        _interval = (options ?? PgTelemetryReporterOptions.Default).Interval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disabled telemetry ends the service at once, with no final summary either.
        if (!_telemetry.Enabled) return;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Shutdown cancels this delay, and the exception exits the loop into the final
                // summary below.
                await Task.Delay(_interval, stoppingToken);
                _telemetry.LogSummary();
            }
        }
        catch (OperationCanceledException) { }

        _telemetry.LogSummary();
    }
}
