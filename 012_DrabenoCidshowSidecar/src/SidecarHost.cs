/*
 * Runs the sidecar by starting the caller-ID source into shared channels, then running a call loop
 * and a heartbeat loop under one linked cancellation source until either loop ends, shutdown is
 * requested or a 401 is seen. The call loop turns each incoming call into an event and sends it in
 * the background. Each pending send is kept in a concurrent set so shutdown can wait up to five
 * seconds for it. The heartbeat loop drains device signals, sends heartbeats when the tracker asks
 * or a failed send is due for retry, and stores the master switch that the call loop checks.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Drabeno.CidshowSidecar;

public sealed class SidecarHost
{
    /// <summary>
    /// After a failed heartbeat, the next attempt waits this long whatever the tracker's schedule
    /// says.
    /// </summary>
    private static readonly TimeSpan HeartbeatFailureRetry = TimeSpan.FromSeconds(5);

    private readonly ICidSource _source;
    private readonly LocalCoreClient _client;
    private readonly ISidecarLog _log;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _tick;

    /// <summary>
    /// Set by either loop on a 401 and read after both loops finish to choose exit code 3.
    /// </summary>
    private volatile bool _unauthorized;
    /// <summary>
    /// Stays null until a heartbeat reports the switch; only a reported false stops call events, so
    /// calls are still sent while it is unknown.
    /// </summary>
    private volatile object? _masterEnabled; // null | bool
    /// <summary>
    /// Keys are the pending send tasks; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _inflight = new(); // gönderimde olan CallEvent görevleri

    public SidecarHost(ICidSource source, LocalCoreClient client, ISidecarLog log,
        TimeProvider? clock = null, TimeSpan? tickInterval = null)
    {
        _source = source;
        _client = client;
        _log = log;
        _clock = clock ?? TimeProvider.System;
        // The tick paces the heartbeat loop, 500 ms by default.
        _tick = tickInterval ?? TimeSpan.FromMilliseconds(500);
    }

    /// <summary>Çıkış kodu: 0 temiz kapanış, 2 modül/DLL henüz hazır değil, 3 token geçersiz (yeni token ile yeniden başlat).</summary>
    public async Task<int> RunAsync(CancellationToken shutdown)
    {
        var channels = new CidChannels();
        try
        {
            // If loading fails, the source is still stopped, no loops start and the method returns
            // 2.
            _source.Start(channels);
        }
        catch (CidLoadException e)
        {
            _log.Error($"cid.dll yüklenemedi: {e.Message}");
            _source.Stop();
            return 2;
        }
        _log.Info($"Kaynak başladı dllVersion={_source.DllVersion ?? "?"}");

        // Linked so that external shutdown and an internal 401 cancel both loops through one
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        var tracker = new SignalTracker(_clock.GetUtcNow());
        try
        {
            var callTask = CallLoopAsync(channels, linked);
            var heartbeatTask = HeartbeatLoopAsync(channels, tracker, linked);
            // When one loop ends the other is cancelled and both are awaited, so neither outlives
            // this method.
            await Task.WhenAny(callTask, heartbeatTask);
            linked.Cancel();
            await Task.WhenAll(callTask, heartbeatTask);
        }
        finally
        {
            // Runs even if a loop threw. It waits up to five seconds on the sends pending at this
            // moment and ignores a timeout or send errors.
            _source.Stop();
            linked.Cancel();
            try
            {
                await Task.WhenAll(_inflight.Keys).WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }
        }

        if (_unauthorized)
        {
            _log.Error("Token geçersiz (401) — çıkış kodu 3 (supervisor yeni token ile yeniden başlatır).");
            return 3;
        }
        _log.Info("Sidecar temiz kapandı.");
        return 0;
    }

    private async Task CallLoopAsync(CidChannels channels, CancellationTokenSource linked)
    {
        try
        {
            // The loop ends when the channel completes; cancellation throws and is caught below.
            await foreach (var call in channels.Calls.Reader.ReadAllAsync(linked.Token))
            {
                // Each call gets a fresh 32-hex-digit id with no dashes.
                var eventId = Guid.NewGuid().ToString("N");
                _log.Info($"Arama alındı eventId={eventId} line={call.Line ?? "-"} phone={PhoneMask.Mask(call.PhoneNumber)} serial={call.DeviceSerial ?? "-"}");
                _log.Debug($"Arama ayrıntı eventId={eventId} cihazSaati={call.DeviceDateTime ?? "-"} other=[{PhoneMask.Mask(call.Other)}] alındı={call.ReceivedAtUtc:O}");

                // The pattern matches only a stored false, so null (not yet reported) still sends.
                if (_masterEnabled is false)
                {
                    _log.Info($"Arayan kimliği ana anahtarı kapalı — olay gönderilmedi eventId={eventId}");
                    continue;
                }
                var body = _client.BuildEvent(eventId, call);
                // Not awaited, so a slow send does not hold up later calls; the continuation
                // removes the task from the set whatever its outcome.
                var sendTask = SendEventAsync(body, linked);
                _inflight.TryAdd(sendTask, 0);
                _ = sendTask.ContinueWith(t => _inflight.TryRemove(t, out _), TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SendEventAsync(DeviceEventBody body, CancellationTokenSource linked)
    {
        try
        {
            var result = await _client.SendEventAsync(body, linked.Token);
            // A 401 on an event cancels the linked source, which also stops the heartbeat loop and
            // makes RunAsync return 3.
            if (result == EventOutcome.Unauthorized)
            {
                _unauthorized = true;
                linked.Cancel();
            }
        }
        catch (Exception e)
        {
            // Only the exception type name is logged.
            _log.Error($"Olay gönderiminde beklenmeyen hata eventId={body.EventId}: {e.GetType().Name}");
        }
    }

    private async Task HeartbeatLoopAsync(CidChannels channels, SignalTracker tracker, CancellationTokenSource linked)
    {
        using var timer = new PeriodicTimer(_tick, _clock);
        // Non-null while waiting out a failed heartbeat; cleared on the next success.
        DateTimeOffset? retryAfter = null;
        try
        {
            while (true)
            {
                // Sinyalleri tüket → yalnız durum geçişinde satır.
                while (channels.Signals.Reader.TryRead(out var signal))
                {
                    // Observe returns true only on a state change, so only transitions are logged.
                    if (tracker.Observe(signal))
                    {
                        var snap = tracker.Snapshot(signal.ReceivedAtUtc);
                        _log.Info($"Cihaz durumu değişti bağlı={snap.Connected} model={snap.Model ?? "-"} seri={snap.Serial ?? "-"}");
                    }
                }

                var now = _clock.GetUtcNow();
                if (retryAfter is null || now >= retryAfter.Value)
                {
                    // Once a retry is due it is sent even if the tracker would not ask for one.
                    if (retryAfter is not null || tracker.ShouldSend(now))
                    {
                        var snapshot = tracker.Snapshot(now);
                        var result = await _client.SendHeartbeatAsync(_client.BuildHeartbeat(snapshot, _source.DllVersion), linked.Token);
                        switch (result.Outcome)
                        {
                            case HeartbeatOutcome.Ok:
                                retryAfter = null;
                                tracker.MarkSent(now);
                                // Logs only when the reported value differs from the last known
                                // bool; for example null to true logs, but true to true does not.
                                if (result.MasterEnabled is { } enabled && !(_masterEnabled is bool previous && previous == enabled))
                                    _log.Info($"Ana anahtar masterEnabled={enabled}");
                                // A heartbeat that omits the field resets the switch to unknown,
                                // which re-enables sending.
                                _masterEnabled = result.MasterEnabled;
                                _log.Debug($"Heartbeat gönderildi bağlı={snapshot.Connected?.ToString() ?? "?"} model={snapshot.Model ?? "-"}");
                                break;
                            case HeartbeatOutcome.Unauthorized:
                                _unauthorized = true;
                                linked.Cancel();
                                return;
                            case HeartbeatOutcome.Failed:
                                // A failure at time t is retried at the first tick at or after t
                                // plus 5 s.
                                retryAfter = now + HeartbeatFailureRetry;
                                break;
                            // A cancelled send ends the loop without marking the token
                            // unauthorized.
                            case HeartbeatOutcome.Cancelled:
                                return;
                        }
                    }
                }

                // Returns false once the timer is disposed; cancellation throws and is caught
                // below.
                if (!await timer.WaitForNextTickAsync(linked.Token))
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
