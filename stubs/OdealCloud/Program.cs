// Stand-in for the Ödeal D2D cloud API: `dotnet run --project stubs/OdealCloud` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5391), Odeal:MerchantKey,
// Odeal:SecretKey, Odeal:DeviceKey, Odeal:Terminal (Pay | CancelOnDevice | None: what the customer does
// with a basket on the device). Point Fiscal:Odeal:BaseUrl at the printed address.
using Drabeno.Stubs.OdealCloud;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var options = new OdealCloudOptions
{
    MerchantKey = config["Odeal:MerchantKey"] ?? "merchant-key",
    SecretKey = config["Odeal:SecretKey"] ?? "secret-key",
    DeviceKey = config["Odeal:DeviceKey"] ?? "DEVICE-1",
    Terminal = Enum.Parse<TerminalAction>(config["Odeal:Terminal"] ?? nameof(TerminalAction.Pay), ignoreCase: true),
};
await using var server = await OdealCloudServer.StartAsync(options, config["Urls"] ?? "http://127.0.0.1:5391");
Console.WriteLine($"Ödeal stand-in listening on {server.BaseUrl} (device {options.DeviceKey})");
await server.WaitForShutdownAsync();
