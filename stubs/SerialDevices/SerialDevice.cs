// Base of the stand-in serial devices: one end of a pseudo-terminal pair, a loop that hands the
// driver's bytes to the device and, for devices with continuous output, sends a frame every interval.
namespace Drabeno.Stubs.SerialDevices;

public abstract class SerialDevice : IDisposable
{
    private readonly Thread _loop;
    private volatile bool _stopped;

    protected SerialDevice(int continuousIntervalMs = 0)
    {
        Pty = new PseudoTerminal();
        ContinuousIntervalMs = continuousIntervalMs;
        _loop = new Thread(Run) { IsBackground = true, Name = GetType().Name };
        _loop.Start();
    }

    /// <summary>Port name for the driver (the pseudo-terminal's slave path).</summary>
    public string PortName => Pty.SlavePath;

    protected PseudoTerminal Pty { get; }

    /// <summary>0 = answers only; otherwise the period of the continuous output.</summary>
    protected int ContinuousIntervalMs { get; }

    /// <summary>Bytes the driver sent.</summary>
    protected abstract void OnReceived(ReadOnlySpan<byte> data);

    /// <summary>The next frame of the continuous output, or null for none.</summary>
    protected virtual byte[]? NextContinuousFrame() => null;

    private void Run()
    {
        var buffer = new byte[512];
        var next = Environment.TickCount64;
        while (!_stopped)
        {
            var read = Pty.Read(buffer, 10);
            if (read > 0)
                OnReceived(buffer.AsSpan(0, read));

            if (ContinuousIntervalMs > 0 && Environment.TickCount64 >= next)
            {
                next = Environment.TickCount64 + ContinuousIntervalMs;
                var frame = NextContinuousFrame();
                // While no driver reads, at most about one frame waits in the line, as on a real cable
                // where the bytes would simply be lost.
                if (frame is not null && Pty.PendingForDriver < frame.Length)
                    Pty.Write(frame);
            }
        }
    }

    public void Dispose()
    {
        _stopped = true;
        _loop.Join();
        Pty.Dispose();
    }
}
