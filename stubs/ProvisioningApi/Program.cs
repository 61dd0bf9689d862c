// Stand-in for the central Patron Provisioning API: `dotnet run --project stubs/ProvisioningApi` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5396), ProvisioningApi:ClientSecret
// (default stub-client-secret; LocalCore's Patron:Provisioning:ClientSecret), ProvisioningApi:BaseDomain (default
// patron.example). Point LocalCore's Patron:Provisioning:ApiBaseUrl at the printed address.
using Drabeno.Stubs.ProvisioningApi;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await ProvisioningApiServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5396",
    config["ProvisioningApi:ClientSecret"] ?? "stub-client-secret", config["ProvisioningApi:BaseDomain"] ?? "patron.example");
Console.WriteLine($"Provisioning API stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
