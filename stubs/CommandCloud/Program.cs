// Stand-in for the cloud command channel: `dotnet run --project stubs/CommandCloud` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5395), CommandCloud:DeviceSecret
// (when set, pull/ack need "Bearer <secret>"). Point LocalCore's CloudSync:BaseUrl at the printed address
// (with CloudSync:Enabled=true), queue a command with POST /stub/commands and read its ACK with GET /stub/commands/{id};
// issue a one-time activation code with POST /stub/activation-codes ({branchName, businessName}) for /technical/patron-premium/activate.
using Drabeno.Stubs.CommandCloud;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await CommandCloudServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5395", config["CommandCloud:DeviceSecret"]);
Console.WriteLine($"Command cloud stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
