// Stand-in for the PlusPay cloud payment API: `dotnet run --project stubs/PlusPayCloud` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5396), PlusPay:ApiKey,
// PlusPay:SecretKey, PlusPay:SerialNo, PlusPay:Terminal (Pay | Decline | CancelOnDevice | None: what the
// customer does with a payment on the device). Point Fiscal:PlusPay:BaseUrl at the printed address.
using Drabeno.Stubs.PlusPayCloud;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var options = new PlusPayCloudOptions
{
    ApiKey = config["PlusPay:ApiKey"] ?? "api-key",
    SecretKey = config["PlusPay:SecretKey"] ?? "secret-key",
    SerialNo = config["PlusPay:SerialNo"] ?? "PP0000001",
    Terminal = Enum.Parse<TerminalAction>(config["PlusPay:Terminal"] ?? nameof(TerminalAction.Pay), ignoreCase: true),
};
await using var server = await PlusPayCloudServer.StartAsync(options, config["Urls"] ?? "http://127.0.0.1:5396");
Console.WriteLine($"PlusPay stand-in listening on {server.BaseUrl} (device {options.SerialNo})");
await server.WaitForShutdownAsync();
