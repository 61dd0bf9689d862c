// Stand-in for the e-Connect e-invoice provider: `dotnet run --project stubs/EConnect` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5396). Register a firm with
// POST /stub/firms ({apiKey, username, password, vkn, title, taxOffice, alias, credits}), e-invoice taxpayers with
// POST /stub/taxpayers ({vkn, alias, title}), numbers issued elsewhere with POST /stub/documents ({vkn, appType, invoiceId});
// GET /stub/documents lists what it keeps.
using Drabeno.Stubs.EConnect;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await EConnectServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5396");
Console.WriteLine($"e-Connect stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
