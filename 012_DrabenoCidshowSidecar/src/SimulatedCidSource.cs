using System.Threading.Channels;

namespace Drabeno.CidshowSidecar;

/// <summary>
/// Generates fake signals and calls at regular intervals (dev mode). Lets you verify the whole
/// chain without the hardware or the T3000 program.
/// </summary>
public sealed class SimulatedCidSource(
    TimeProvider? clock = null, TimeSpan? callInterval = null,
    TimeSpan? firstCallDelay = null, TimeSpan? signalInterval = null) : ICidSource
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly TimeSpan _callInterval = callInterval ?? TimeSpan.FromSeconds(20);
    private readonly TimeSpan _firstCallDelay = firstCallDelay ?? TimeSpan.FromSeconds(3);
    private readonly TimeSpan _signalInterval = signalInterval ?? TimeSpan.FromMilliseconds(250);
    private ITimer? _signalTimer;
    private ITimer? _callTimer;
    private CidChannels? _channels;
    private int _callCounter;

    public string DllVersion => "simulated";

    public void Start(CidChannels channels)
    {   // everything inside the timer callbacks is behind try/catch:
        // an exception that escapes them terminates the whole process
        _channels = channels;
        // Signals start at once, so the tracker sees a connected device well before the first
        // call.
        _signalTimer = _clock.CreateTimer(_ => EmitSignal(), null,
            TimeSpan.Zero, _signalInterval);
        _callTimer = _clock.CreateTimer(_ => EmitCall(), null,
            _firstCallDelay, _callInterval);
    }

    /// <summary>The phone number the simulator attaches to a given call number —
    /// deterministic, so an integration test can predict what the adapter receives.</summary>
    public static string PhoneFor(int callNumber) => "0532" + (1000000 + (callNumber % 9000000)).ToString("D7");

    private void EmitSignal()
    {
        try
        {
            // TryWrite drops the message when a bounded channel is full or completed instead of
            // blocking the timer thread.
            _channels?.Signals.Writer.TryWrite(
                new SignalMessage("C814A-SIM", "SIM00000001", 1, 1, 0, 0, _clock.GetUtcNow()));
        }
        catch { }
    }

    private void EmitCall()
    {
        try
        {
            // Interlocked keeps numbering unique if timer callbacks overlap.
            var n = Interlocked.Increment(ref _callCounter);
            var now = _clock.GetUtcNow();
            // Line numbers cycle 1 to 4: call 5 uses line 1 again.
            _channels?.Calls.Writer.TryWrite(new CallMessage("SIM00000001",
                ((n - 1) % 4 + 1).ToString(), PhoneFor(n),
                now.ToLocalTime().ToString("MM-dd HH:mm"), "-", now));
        }
        catch { }
    }

    /// <summary>
    /// Safe to call repeatedly; disposed timers are nulled so a second call does nothing.
    /// </summary>
    public void Stop()
    {
        _signalTimer?.Dispose();
        _callTimer?.Dispose();
        _signalTimer = null;
        _callTimer = null;
    }

    public void Dispose() => Stop();
}
