// Stand-in for a Hugin S1 fiscal printer's PC-Link HTTPS interface: `dotnet run -- [port] [serial]`.
using HuginS1Device;

var port = args.Length > 0 ? int.Parse(args[0]) : 4443;
var serial = args.Length > 1 ? args[1] : "HGN00000001";
await using var server = await HuginDeviceServer.StartAsync(port, serial);
Console.WriteLine($"Hugin S1 stand-in: https://127.0.0.1:{server.Port}/ serial={serial}");
Console.WriteLine($"Sertifika parmak izi (SHA-256): {server.CertificateFingerprint}");
await server.WaitForShutdownAsync();
