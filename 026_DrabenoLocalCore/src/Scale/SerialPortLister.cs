namespace Drabeno.LocalCore.Scale;

using System.IO.Ports;
using System.Runtime.InteropServices;
using Drabeno.DeviceSdk.Scale;

/// <summary>
/// Bilgisayardaki seri portları listeler (COM3, /dev/ttyUSB0 vb.).
/// Onboarding sihirbazı bundan besleniyor; string'le yazmayı önler.
/// </summary>
public sealed class SerialPortLister : ISerialPortLister
{
    public IReadOnlyList<string> ListPorts()
    {
        // The distinct step is ordinal, so names that differ only in case are both kept.
        var ports = SerialPort.GetPortNames()
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // macOS'ta /dev/tty.* ile /dev/cu.* aynı donanımı paylaşır; cu.* portları
        // varsa yalnız onlar listelenir.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var calling = ports.Where(p => p.Contains("/cu.", StringComparison.Ordinal)).ToList();
            // When no cu.* ports exist, the unfiltered list is returned.
            if (calling.Count > 0)
            {
                ports = calling;
            }
        }

        // Ordinal sort puts "COM10" before "COM2".
        ports.Sort(StringComparer.Ordinal);
        return ports;
    }
}
