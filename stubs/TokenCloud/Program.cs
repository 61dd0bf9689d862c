// Stand-in for the Token cloud API (see TokenCloudStub.cs). Starts on http://127.0.0.1:8741 unless
// --urls is given; --client-id, --client-secret, --terminal-id and --fiscal-id set its state.
using Drabeno.Stubs.TokenCloud;

var config = new ConfigurationBuilder().AddCommandLine(args, new Dictionary<string, string>
{
    ["--client-id"] = "ClientId", ["--client-secret"] = "ClientSecret", ["--terminal-id"] = "TerminalId", ["--fiscal-id"] = "FiscalId",
}).Build();
var options = new TokenCloudStubOptions();
config.Bind(options);
var app = TokenCloudStub.Create(options, config["urls"] ?? "http://127.0.0.1:8741", args);
await app.StartAsync();
Console.WriteLine($"Token cloud stand-in on {app.Address()} (terminal {options.TerminalId}, client {options.ClientId})");
await app.WaitForShutdownAsync();
