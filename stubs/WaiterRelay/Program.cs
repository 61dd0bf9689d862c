// Stand-in for the waiter cloud relay: `dotnet run --project stubs/WaiterRelay` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5399). Point LocalCore's firm
// address (site-address.json BaseUrl) at the printed address with CloudSync:Enabled/BaseUrl/DeviceSecret set;
// the core's bridge connects to /api/v1/bridge/connect, and /relay/garson/restaurant/... is answered by the core.
using Drabeno.Stubs.WaiterRelay;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await WaiterRelayServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5399");
Console.WriteLine($"Waiter relay stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
