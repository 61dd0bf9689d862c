// Stand-in for a serial customer pole display (VFD): it shows nothing and records every byte it
// receives, in order, so the commands and text the driver sent can be read back.
namespace Drabeno.Stubs.SerialDevices;

public sealed class PoleDisplayDevice : SerialDevice
{
    private readonly List<byte> _received = new();

    public byte[] Received
    {
        get { lock (_received) return _received.ToArray(); }
    }

    /// <summary>Waits until at least <paramref name="count"/> bytes have arrived and returns them all.</summary>
    public byte[] WaitForBytes(int count, int timeoutMs = 3000)
    {
        lock (_received)
        {
            var deadline = Environment.TickCount64 + timeoutMs;
            while (_received.Count < count && Environment.TickCount64 < deadline)
                Monitor.Wait(_received, 20);
            return _received.ToArray();
        }
    }

    public void ClearReceived()
    {
        lock (_received) _received.Clear();
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        lock (_received)
        {
            _received.AddRange(data);
            Monitor.PulseAll(_received);
        }
    }
}
