// Stand-in for the LocalCore update feed: `dotnet run --project stubs/UpdateFeed` serves it on loopback.
// Settings (command line or environment): Urls (default http://127.0.0.1:5393). Publish a signed
// manifest with PUT /latest/update-manifest.json and PUT /latest/update-manifest.json.sig (and the
// package with PUT /releases/{file}); point Security:Update:FeedUrl at the printed address.
using Drabeno.Stubs.UpdateFeed;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await UpdateFeedServer.StartAsync(config["Urls"] ?? "http://127.0.0.1:5393");
Console.WriteLine($"Update feed stand-in listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
