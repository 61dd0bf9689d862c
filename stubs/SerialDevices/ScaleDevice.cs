// Common state of the stand-in scales: the weight on the pan, whether it has settled, overload and
// a switched-off (silent) device. Frames are built from this state each time they are sent.
namespace Drabeno.Stubs.SerialDevices;

public abstract class ScaleDevice : SerialDevice
{
    private readonly object _gate = new();
    private decimal _weightKg;
    private bool _stable = true, _overload, _silent;

    protected ScaleDevice(int continuousIntervalMs) : base(continuousIntervalMs)
    {
    }

    public decimal WeightKg { get { lock (_gate) return _weightKg; } set => Change(() => _weightKg = value); }
    public bool Stable { get { lock (_gate) return _stable; } set => Change(() => _stable = value); }
    public bool Overload { get { lock (_gate) return _overload; } set => Change(() => _overload = value); }
    public bool Silent { get { lock (_gate) return _silent; } set => Change(() => _silent = value); }

    protected static string Format(decimal weightKg) =>
        Math.Abs(weightKg).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    private void Change(Action set)
    {
        lock (_gate) set();
        // Frames of the old state that the driver has not read yet are dropped.
        Pty.DropPendingForDriver();
    }
}

/// <summary>Aclas OS2X, continuous output of 16-byte frames.</summary>
public sealed class AclasOs2xDevice(int intervalMs = 50) : ScaleDevice(intervalMs)
{
    protected override void OnReceived(ReadOnlySpan<byte> data) { }

    protected override byte[]? NextContinuousFrame()
    {
        if (Silent) return null;
        var weight = WeightKg;
        var frame = new byte[16];
        frame[0] = 0x01;
        frame[1] = 0x02;
        frame[2] = (byte)(Overload ? 'F' : Stable ? 'S' : 'U');
        frame[3] = (byte)(weight < 0 ? '-' : '+');
        var digits = Overload ? "------" : Format(weight).PadLeft(6);
        System.Text.Encoding.ASCII.GetBytes(digits.AsSpan(0, 6), frame.AsSpan(4, 6));
        frame[10] = (byte)'k';
        frame[11] = (byte)'g';
        for (var i = 2; i <= 11; i++) frame[12] ^= frame[i];
        frame[13] = 0x03;
        frame[14] = 0x04;
        frame[15] = (byte)(weight == 0 && !Overload ? 0x10 : 0x00);
        return frame;
    }
}

/// <summary>CAS ER/JR, continuous output of "ST,GS,+  1.250kg" lines.</summary>
public sealed class CasErJrDevice(int intervalMs = 50) : ScaleDevice(intervalMs)
{
    protected override void OnReceived(ReadOnlySpan<byte> data) { }

    protected override byte[]? NextContinuousFrame()
    {
        if (Silent) return null;
        var line = Overload
            ? "OL,GS,  ------kg\r\n"
            : $"{(Stable ? "ST" : "US")},GS,{(WeightKg < 0 ? '-' : '+')}{Format(WeightKg),8}kg\r\n";
        return System.Text.Encoding.ASCII.GetBytes(line);
    }
}

/// <summary>
/// Seles WTP. Handshake mode: ENQ is answered with ACK; after DC1 "ST,GS:    1.250kg" lines follow, one per
/// interval as the driver reads them, until one is stable (or overloaded) or the next ENQ.
/// Continuous mode: the same line every interval, nothing answered.
/// </summary>
public sealed class SelesWtpDevice(bool continuous, int intervalMs = 50) : ScaleDevice(intervalMs)
{
    private const byte Enq = 0x05, Ack = 0x06, Dc1 = 0x11;
    private volatile bool _answering;

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        if (Silent || continuous) return;
        foreach (var b in data)
        {
            if (b == Enq)
            {
                _answering = false;
                Pty.DropPendingForDriver();
                Pty.Write([Ack]);
            }
            else if (b == Dc1) _answering = true;
        }
    }

    protected override byte[]? NextContinuousFrame()
    {
        if (Silent || !(continuous || _answering)) return null;
        var line = Line();
        if (!continuous) _answering = line[0] == (byte)'U';
        return line;
    }

    private byte[] Line()
    {
        var line = Overload
            ? "OL,GS:   ------kg\r\n"
            : $"{(Stable ? "ST" : "US")},GS:{(WeightKg < 0 ? "-" : " ")}{Format(WeightKg),8}kg\r\n";
        return System.Text.Encoding.ASCII.GetBytes(line);
    }
}
