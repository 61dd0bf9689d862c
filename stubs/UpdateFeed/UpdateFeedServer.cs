// Stand-in for the LocalCore update feed (the HTTP prefix HttpUpdateFeedClient reads, Security:Update:FeedUrl),
// written from its calls: GET latest/update-manifest.json, GET latest/update-manifest.json.sig and
// GET releases/DRABENO-POS-Setup-{version}-x64.exe (with Range resume). It keeps whatever is published to it
// with PUT on the same paths and serves exactly those bytes back; it signs nothing itself.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.UpdateFeed;

public sealed class UpdateFeedServer : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly List<string> _requests = [];
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    /// <summary>Paths requested with GET, in order.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_gate) return _requests.ToList(); }
    }

    public static async Task<UpdateFeedServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var server = new UpdateFeedServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    /// <summary>Publishes a file under a feed path (e.g. "latest/update-manifest.json").</summary>
    public void Publish(string path, byte[] content)
    {
        lock (_gate) _files[path.TrimStart('/')] = content;
    }

    private void Map(WebApplication app)
    {
        app.MapPut("/{**path}", async (string path, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            Publish(path, body.ToArray());
            return Results.NoContent();
        });

        app.MapGet("/{**path}", (string path) =>
        {
            byte[]? content;
            lock (_gate)
            {
                _requests.Add(path);
                _files.TryGetValue(path, out content);
            }
            if (content is null)
            {
                return Results.NotFound();
            }
            var type = path.EndsWith(".json", StringComparison.Ordinal) ? "application/json"
                : path.EndsWith(".sig", StringComparison.Ordinal) ? "text/plain"
                : "application/octet-stream";
            return Results.File(content, type, enableRangeProcessing: true);
        });
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
