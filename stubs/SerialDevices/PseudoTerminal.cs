// Stand-in for the RS232 cable: a Linux pseudo-terminal pair opened with libc (posix_openpt).
// The driver opens the slave path (/dev/pts/N) as its serial port; the stand-in device works the master side.
using System.Runtime.InteropServices;

namespace Drabeno.Stubs.SerialDevices;

public sealed class PseudoTerminal : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, FIONREAD = 0x541B;
    private const short POLLIN = 1;

    private readonly int _master;
    private readonly int _slave; // kept open so the master never sees a hang-up between driver opens
    private int _disposed;

    public PseudoTerminal()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("posix_openpt failed: errno " + Marshal.GetLastPInvokeError());
        var name = new byte[128];
        if (ptsname_r(_master, name, name.Length) != 0)
            throw new IOException("ptsname_r failed");
        SlavePath = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        _slave = open(SlavePath, O_RDWR | O_NOCTTY);
        if (_slave < 0)
            throw new IOException("open " + SlavePath + " failed");
        // Raw line discipline: no echo, no CR/LF translation, bytes pass as sent.
        var termios = Marshal.AllocHGlobal(256);
        try
        {
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);
        }
        finally
        {
            Marshal.FreeHGlobal(termios);
        }
    }

    /// <summary>Port name to give the driver.</summary>
    public string SlavePath { get; }

    /// <summary>Bytes written by the device that no reader has taken yet.</summary>
    public int PendingForDriver
    {
        get
        {
            int n = 0;
            ioctl(_slave, FIONREAD, ref n);
            return n;
        }
    }

    /// <summary>Drops what the driver has not read yet (used when the device's state changes).</summary>
    public void DropPendingForDriver() => tcflush(_slave, TCIFLUSH);

    public void Write(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            var n = write(_master, ref MemoryMarshal.GetReference(data), (nint)data.Length);
            if (n <= 0) throw new IOException("pty write failed: errno " + Marshal.GetLastPInvokeError());
            data = data[(int)n..];
        }
    }

    /// <summary>Reads what the driver sent; 0 when nothing arrived within <paramref name="timeoutMs"/>.</summary>
    public int Read(Span<byte> buffer, int timeoutMs)
    {
        var fds = new PollFd { Fd = _master, Events = POLLIN };
        if (poll(ref fds, 1, timeoutMs) <= 0 || (fds.Revents & POLLIN) == 0)
            return 0;
        var n = read(_master, ref MemoryMarshal.GetReference(buffer), (nint)buffer.Length);
        return n > 0 ? (int)n : 0;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        close(_slave);
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nint len);
    [DllImport("libc", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, ref byte buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, ref byte buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, nint termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, nint termios);
    [DllImport("libc")] private static extern void cfmakeraw(nint termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcflush(int fd, int queue);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, nuint request, ref int arg);
}
