/*
 * Keeps a cache of live readings from a continuously transmitting serial scale while the host
 * runs. The main loop re-reads the settings store on each pass. When the settings name a
 * continuous driver and a port, it opens the port and runs that driver's read session; otherwise
 * it clears the cache and idles. Each session re-reads the settings on every iteration and returns
 * when they differ, so the next pass reopens the port with the new values. Every reading or
 * failure goes through PublishTraced, which feeds the cache and logs only when the reading state
 * changes.
 */
using System.IO.Ports;
using Drabeno.DeviceSdk.Scale;
using Drabeno.Drivers.Scale.AclasOs2x;
using Drabeno.Drivers.Scale.CasErJr;
using Drabeno.Drivers.Scale.SelesWtp;

namespace Drabeno.LocalCore.Scale;

public sealed class ContinuousScaleBackgroundReader(
    ContinuousScaleCache cache,
    IScaleSettingsStore store,
    ILogger<ContinuousScaleBackgroundReader> logger) : BackgroundService
{
    private const int IdlePollDelayMs = 250;
    private const int ReconnectDelayMs = 500;
    private const int SelesReadBufferBytes = 256;
    private const int AclasReadBufferBytes = 128;

    /// <summary>
    /// "none" means nothing has been traced yet, so the first good reading is not logged as a
    /// recovery; this field persists across sessions.
    /// </summary>
    private const string NoTraceState = "none";
    private const string OkTraceState = "ok";
    private string _lastTracedState = NoTraceState;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Makes the rest of ExecuteAsync run asynchronously, so the host's startup is not held up
        // by any synchronous part of the loop.
        await Task.Yield();

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var settings = await store.GetAsync(stoppingToken).ConfigureAwait(false);
                var fingerprint = ScaleSettingsFingerprint.From(settings);

                // Clearing here stops the cache from serving readings from a previous
                // configuration while no continuous session can run; the settings are checked
                // again after 250 ms.
                if (!fingerprint.IsContinuous || string.IsNullOrWhiteSpace(settings.PortName))
                {
                    cache.Clear();
                    await Task.Delay(IdlePollDelayMs, stoppingToken).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    if (fingerprint.IsCasContinuous)
                    {
                        await RunCasSessionAsync(settings, fingerprint, stoppingToken).ConfigureAwait(false);
                    }
                    else if (fingerprint.IsAclasContinuous)
                    {
                        await RunAclasSessionAsync(settings, fingerprint, stoppingToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Reached only for the Seles Regex case, because IsContinuous is true here
                        // and the CAS and Aclas checks have both failed.
                        await RunSelesSessionAsync(settings, fingerprint, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "[TANI] Surekli terazi okuyucusu beklenmeyen hata, yeniden denenecek");
                    cache.Clear();
                    await Task.Delay(ReconnectDelayMs, stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunCasSessionAsync(ScaleSettings settings, ScaleSettingsFingerprint fingerprint, CancellationToken ct)
    {
        var config = settings.ToConfig();
        // The cache is marked open only after the port has opened. The finally block marks it
        // closed and releases the port however the session ends.
        var port = await Task.Run(() => SerialPortTransport.OpenPort(settings), ct).ConfigureAwait(false);
        cache.MarkPortOpen(fingerprint);
        try
        {
            await Task.Run(
                () => ReadCasFramesBlocking(port, settings, fingerprint, config.ReadTimeoutMs, ct),
                ct).ConfigureAwait(false);
        }
        finally
        {
            cache.MarkPortClosed();
            if (port.IsOpen) port.Close();
            port.Dispose();
        }
    }

    private void ReadCasFramesBlocking(
        SerialPort port,
        ScaleSettings active,
        ScaleSettingsFingerprint fingerprint,
        int readTimeoutMs,
        CancellationToken ct)
    {
        // Is given the read timeout, the session start time and the driver's NoData and BadLines
        // members; its Check returns a failure, or null while the line is not yet considered
        // silent.
        var silence = new CasSessionSilenceTracker(
            readTimeoutMs,
            DateTimeOffset.UtcNow,
            CasErJrScaleDevice.NoData,
            CasErJrScaleDevice.BadLines);

        while (!ct.IsCancellationRequested)
        {
            // A change in settings ends the session, and the outer loop then reopens the port with
            // the new values.
            if (SettingsChangedBlocking(active, ct)) return;

            string? line = null;
            try
            {
                // A read timeout leaves line null, and the loop still reaches the silence check
                // below, so a quiet scale can still be reported.
                line = port.ReadLine();
            }
            catch (TimeoutException)
            {
            }

            if (line is not null)
            {
                var result = CasErJrScaleDevice.EvaluateLine(line);
                if (result is not null)
                {
                    silence.OnFrame();
                    PublishTraced(fingerprint, result);
                }
                else
                {
                    silence.OnRejectedLine();
                }
            }

            var silenceVerdict = silence.Check(DateTimeOffset.UtcNow);
            if (silenceVerdict is not null)
            {
                PublishTraced(fingerprint, ScaleResult<ScaleReading>.Fail(silenceVerdict));
            }
        }
    }

    private bool SettingsChangedBlocking(ScaleSettings active, CancellationToken ct)
    {
        var task = store.GetAsync(ct);
        // Uses the result directly when the store has already completed; otherwise it blocks. This
        // is acceptable because the blocking readers run on thread-pool threads started by
        // Task.Run.
        var current = task.IsCompletedSuccessfully ? task.Result : task.GetAwaiter().GetResult();
        // Compares the whole settings value with Equals, so a change to any setting ends the
        // session, not only a change to a fingerprint field.
        return !current.Equals(active);
    }

    private async Task RunSelesSessionAsync(ScaleSettings settings, ScaleSettingsFingerprint fingerprint, CancellationToken ct)
    {
        var config = settings.ToConfig();
        var port = await Task.Run(() => SerialPortTransport.OpenPort(settings), ct).ConfigureAwait(false);
        cache.MarkPortOpen(fingerprint);
        try
        {
            using var session = new SelesContinuousReadSession();
            var buffer = new byte[SelesReadBufferBytes];

            while (!ct.IsCancellationRequested)
            {
                if (await SettingsChangedAsync(settings, ct).ConfigureAwait(false)) return;

                var read = await SerialPortTransport
                    .ReadAsync(port, buffer, config.ReadTimeoutMs, ct)
                    .ConfigureAwait(false);

                // A read of zero or fewer bytes is treated as a timeout. The session may still
                // return frames in response, and those are published like any others.
                var frames = read <= 0
                    ? session.NotifyTimeout()
                    : session.Feed(buffer.AsSpan(0, read));

                foreach (var frame in frames)
                {
                    PublishTraced(fingerprint, SelesContinuousReadSession.Evaluate(frame));
                }
            }
        }
        finally
        {
            cache.MarkPortClosed();
            if (port.IsOpen) port.Close();
            port.Dispose();
        }
    }

    private async Task RunAclasSessionAsync(ScaleSettings settings, ScaleSettingsFingerprint fingerprint, CancellationToken ct)
    {
        var config = settings.ToConfig();
        var port = await Task.Run(() => SerialPortTransport.OpenPort(settings), ct).ConfigureAwait(false);
        cache.MarkPortOpen(fingerprint);
        try
        {
            await Task.Run(
                () => ReadAclasFramesBlocking(port, settings, fingerprint, config.ReadTimeoutMs, ct),
                ct).ConfigureAwait(false);
        }
        finally
        {
            cache.MarkPortClosed();
            if (port.IsOpen) port.Close();
            port.Dispose();
        }
    }

    private void ReadAclasFramesBlocking(
        SerialPort port,
        ScaleSettings active,
        ScaleSettingsFingerprint fingerprint,
        int readTimeoutMs,
        CancellationToken ct)
    {
        var reader = new AclasFrameReader();
        var buffer = new byte[AclasReadBufferBytes];
        // Starting from the session start means a port that never sends anything reports a failure
        // after readTimeoutMs.
        var lastFrameTime = DateTimeOffset.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            if (SettingsChangedBlocking(active, ct)) return;

            var read = AclasOs2xScaleDevice.ReadChunk(port, buffer);
            var now = DateTimeOffset.UtcNow;

            if (read > 0)
            {
                foreach (var frame in reader.Feed(buffer.AsSpan(0, read)))
                {
                    // Counts as activity for every frame the reader yields, even when Evaluate
                    // returns null and nothing is published.
                    lastFrameTime = now;
                    var result = AclasFrameReader.Evaluate(frame, now);
                    if (result is not null)
                    {
                        PublishTraced(fingerprint, result);
                    }
                }
            }

            // With readTimeoutMs 1000 and no frame for 1001 ms, a failure is published: BadFrames
            // if the reader has rejected frames, otherwise Timeout.
            if ((now - lastFrameTime).TotalMilliseconds > readTimeoutMs)
            {
                PublishTraced(
                    fingerprint,
                    ScaleResult<ScaleReading>.Fail(
                        reader.RejectedFrames > 0
                            ? AclasOs2xScaleDevice.BadFrames(reader.RejectedFrames)
                            : AclasOs2xScaleDevice.Timeout()));
                // Resetting the clock means the failure repeats once per timeout window rather
                // than on every pass of the loop.
                lastFrameTime = now;
            }
        }
    }

    /// <summary>
    /// Always publishes to the cache, but logs only on state changes. The state is "ok" for a
    /// success or an Unstable error, and the error code otherwise. For example, ok→E1 logs a
    /// warning, a repeated E1 logs nothing, and E1→ok logs a recovery that names E1.
    /// </summary>
    private void PublishTraced(ScaleSettingsFingerprint fingerprint, ScaleResult<ScaleReading> result)
    {
        cache.Publish(fingerprint, result);

        var state = result.IsSuccess || result.Error.Kind == ScaleErrorKind.Unstable
            ? OkTraceState
            : result.Error.Code;

        if (state == _lastTracedState) return;

        var previous = _lastTracedState;
        _lastTracedState = state;

        if (state == OkTraceState)
        {
            // Suppresses a recovery message for the very first good reading.
            if (previous != NoTraceState)
            {
                logger.LogInformation(
                    "[TANI] Terazi okumasi duzeldi: port={Port} onceki={Previous}",
                    fingerprint.PortName,
                    previous);
            }
            return;
        }

        logger.LogWarning(
            "[TANI] Terazi okuma hatasi: port={Port} code={Code} detay={Detail}",
            fingerprint.PortName,
            result.Error.Code,
            result.Error.TechnicalDetail);
    }

    /// <summary>
    /// Non-blocking version used by the Seles session, which reads the port asynchronously instead
    /// of on a dedicated blocking thread.
    /// </summary>
    private async Task<bool> SettingsChangedAsync(ScaleSettings active, CancellationToken ct)
    {
        var current = await store.GetAsync(ct).ConfigureAwait(false);
        return !current.Equals(active);
    }
}

/// <summary>
/// Holds the driver and serial parameters that identify a session. It is passed to the cache with
/// each reading and port state, and its flags choose which reader runs.
/// </summary>
public readonly record struct ScaleSettingsFingerprint(
    string DriverKey,
    ScaleProtocol Protocol,
    string PortName,
    int BaudRate,
    ScaleParity Parity,
    int DataBits,
    int StopBits)
{
    public static ScaleSettingsFingerprint From(ScaleSettings settings) => new(
        settings.DriverKey,
        settings.Protocol,
        settings.PortName,
        settings.BaudRate,
        settings.Parity,
        settings.DataBits,
        settings.StopBits);

    /// <summary>
    /// CAS counts as continuous for any non-polled protocol, Seles only with Regex, and Aclas with
    /// any protocol.
    /// </summary>
    public bool IsCasContinuous =>
        DriverKey == "cas-erjr" && !Protocol.IsPolled();

    public bool IsSelesRegexContinuous =>
        DriverKey == "seles-wtp" && Protocol == ScaleProtocol.Regex;

    public bool IsAclasContinuous =>
        DriverKey == "aclas-os2x";

    public bool IsContinuous =>
        IsCasContinuous || IsSelesRegexContinuous || IsAclasContinuous;

    /// <summary>
    /// Falls back to "cas-erjr" for every other driver key, including settings that are not
    /// continuous.
    /// </summary>
    public string DriverLabel => IsAclasContinuous
        ? "aclas-os2x"
        : IsSelesRegexContinuous
            ? "seles-wtp"
            : "cas-erjr";
}
