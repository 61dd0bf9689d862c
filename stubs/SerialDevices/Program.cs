// Runs one stand-in serial device on a pseudo-terminal and prints the port to give the driver:
//   dotnet run --project stubs/SerialDevices -- aclas|cas|seles|seles-continuous|pole [weightKg] [unstable]
// Then type lines to change the device: "<weight>", "stable", "unstable", "overload", "silent", "on"; "quit" ends.
// Drivers that raise DTR/RTS (Aclas, pole display) need LD_PRELOAD=<path>/libptymodem.so on Linux (see README).
using System.Globalization;
using Drabeno.Stubs.SerialDevices;

var kind = args.Length > 0 ? args[0] : "seles";
using SerialDevice device = kind switch
{
    "aclas" => new AclasOs2xDevice(),
    "cas" => new CasErJrDevice(),
    "seles" => new SelesWtpDevice(continuous: false),
    "seles-continuous" => new SelesWtpDevice(continuous: true),
    "pole" => new PoleDisplayDevice(),
    _ => throw new ArgumentException("aclas | cas | seles | seles-continuous | pole"),
};

if (device is ScaleDevice scale)
{
    if (args.Length > 1) scale.WeightKg = decimal.Parse(args[1], CultureInfo.InvariantCulture);
    if (args.Contains("unstable")) scale.Stable = false;
}

Console.WriteLine($"{kind} on {device.PortName}");
string? line;
while ((line = Console.ReadLine()) is not null && line != "quit")
{
    if (device is PoleDisplayDevice pole)
    {
        Console.WriteLine(Convert.ToHexString(pole.Received));
        continue;
    }

    var s = (ScaleDevice)device;
    switch (line.Trim())
    {
        case "stable": s.Stable = true; break;
        case "unstable": s.Stable = false; break;
        case "overload": s.Overload = true; break;
        case "silent": s.Silent = true; break;
        case "on": s.Silent = false; s.Overload = false; break;
        default:
            if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out var w)) s.WeightKg = w;
            break;
    }
    Console.WriteLine($"weight={s.WeightKg} stable={s.Stable} overload={s.Overload} silent={s.Silent}");
}
