// Stand-in for the online marketplace hub: `dotnet run --project stubs/OnlineHub` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5400), OnlineHub:StoreKey (a store key it
// knows, with OnlineHub:Providers, comma-separated, default "yemeksepeti"). Point LocalCore's
// OnlineMarketplace:Gateway:* (Enabled, BaseUrl, StoreKey, TenantId, BranchId) at it; queue an order event with
// POST /stub/events?storeKey=… (the hub envelope plus providerCode) and read what the till sent with GET /stub/received.
// With OnlineHub:HttpsHost (e.g. hub.storelink.example) it serves HTTPS on the Urls port with a self-signed certificate
// for that name, written as PEM to OnlineHub:CertificatePath (for the till's trust store, e.g. SSL_CERT_FILE).
using Drabeno.Stubs.OnlineHub;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await OnlineHubServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5400", config["OnlineHub:HttpsHost"]);
if (server.Certificate is not null && !string.IsNullOrEmpty(config["OnlineHub:CertificatePath"]))
    File.WriteAllText(config["OnlineHub:CertificatePath"]!, server.Certificate.ExportCertificatePem() + "\n");
if (!string.IsNullOrEmpty(config["OnlineHub:StoreKey"]))
    server.AddStore(config["OnlineHub:StoreKey"]!, (config["OnlineHub:Providers"] ?? "yemeksepeti").Split(','));
Console.WriteLine($"Online hub stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
