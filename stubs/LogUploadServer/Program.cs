// Stand-in for the device log upload server: `dotnet run --project stubs/LogUploadServer` serves it on
// loopback. Settings (command line or environment): Urls (default http://127.0.0.1:5394),
// LogUpload:QuotaBytes (raw bytes a device may send; 0 = no limit). Point Licensing:HttpProvider:BaseUrl
// at the printed address (the uploader posts under that base; plain http only in Development).
using Drabeno.Stubs.LogUploadServer;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var options = new LogUploadServerOptions { QuotaBytes = long.Parse(config["LogUpload:QuotaBytes"] ?? "0") };
await using var server = await LogUploadServer.StartAsync(options, config["Urls"] ?? "http://127.0.0.1:5394");
Console.WriteLine($"Log upload stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
