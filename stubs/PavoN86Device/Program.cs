// Stand-in for a Pavo N86 fiscal terminal on the shop LAN: `dotnet run -- [port] [serial]`.
using PavoN86Device;

var port = args.Length > 0 ? int.Parse(args[0]) : 4567;
var serial = args.Length > 1 ? args[1] : "PAV0000000001";
await using var server = await PavoDeviceServer.StartAsync(port, serial);
Console.WriteLine($"Pavo N86 stand-in: https://127.0.0.1:{server.Port}/ serial={serial}");
Console.WriteLine($"Sertifika parmak izi (SHA-256): {server.CertificateFingerprint}");
await server.WaitForShutdownAsync();
