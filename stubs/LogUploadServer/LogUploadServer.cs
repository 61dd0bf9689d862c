// Stand-in for the device log upload server, written from DeviceLogUploader's calls:
// POST /api/v1/device/logs/segments (gzip body of whole log lines, "Device" token, X-Log-* headers
// naming source, file, date, raw offset and raw length) and POST /api/v1/device/logs/requests/{id}/complete.
// It keeps every file's text per device and answers from that state: the end offset it holds, 409 with the
// offset it expects, 429 past the quota, 410 for a closed request.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.LogUploadServer;

public sealed class LogUploadServerOptions
{
    /// <summary>Raw bytes one device may send in total; 0 = no limit.</summary>
    public long QuotaBytes { get; set; }
}

/// <summary>One received log file as the server keeps it.</summary>
public sealed class ReceivedLogFile
{
    public required string DeviceToken { get; init; }
    public required string Source { get; init; }
    public required string FileName { get; init; }
    public required string LogDate { get; init; }
    public Guid? RequestId { get; init; }
    public long EndOffset { get; set; }
    public int Segments { get; set; }
    public StringBuilder Text { get; } = new();
}

public sealed record RequestCompletion(Guid RequestId, string DeviceToken, int FilesFound, int FilesSent, string? Note);

public sealed class LogUploadServer : IAsyncDisposable
{
    private readonly LogUploadServerOptions _options;
    private readonly object _gate = new();
    private readonly Dictionary<string, ReceivedLogFile> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _bytesByDevice = new(StringComparer.Ordinal);
    private readonly HashSet<Guid> _closedRequests = [];
    private readonly List<RequestCompletion> _completions = [];
    private WebApplication _app = null!;

    private LogUploadServer(LogUploadServerOptions options) => _options = options;

    public string BaseUrl { get; private set; } = "";

    public IReadOnlyList<ReceivedLogFile> Files
    {
        get { lock (_gate) return _files.Values.ToList(); }
    }

    public IReadOnlyList<RequestCompletion> Completions
    {
        get { lock (_gate) return _completions.ToList(); }
    }

    /// <summary>Closes a full-log request: further segments for it get 410.</summary>
    public void CloseRequest(Guid requestId)
    {
        lock (_gate) _closedRequests.Add(requestId);
    }

    public static async Task<LogUploadServer> StartAsync(LogUploadServerOptions options, string url = "http://127.0.0.1:0")
    {
        var server = new LogUploadServer(options);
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

    private static string? DeviceToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // Any text after "Device " is taken as the token and is checked against nothing; it only
        // keys the kept files and the quota count.
        return header.StartsWith("Device ", StringComparison.Ordinal) && header.Length > 7 ? header[7..] : null;
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/api/v1/device/logs/segments", async (HttpRequest request) =>
        {
            var token = DeviceToken(request);
            if (token is null)
            {
                return Results.Json(new { code = "DEVICE_TOKEN_REQUIRED" }, statusCode: 401);
            }
            var h = request.Headers;
            if (!long.TryParse(h["X-Log-Offset"], out var offset) || !long.TryParse(h["X-Log-Raw-Length"], out var rawLength)
                || string.IsNullOrEmpty(h["X-Log-Source"]) || string.IsNullOrEmpty(h["X-Log-File"]) || rawLength <= 0)
            {
                return Results.Json(new { code = "BAD_SEGMENT" }, statusCode: 400);
            }
            Guid? requestId = Guid.TryParse(h["X-Log-Request-Id"], out var rid) ? rid : null;

            string text;
            try
            {
                await using var gzip = new GZipStream(request.Body, CompressionMode.Decompress);
                using var reader = new StreamReader(gzip, Encoding.UTF8);
                text = await reader.ReadToEndAsync();
            }
            catch (InvalidDataException)
            {
                return Results.Json(new { code = "BAD_SEGMENT" }, statusCode: 400);
            }

            lock (_gate)
            {
                if (requestId is { } closed && _closedRequests.Contains(closed))
                {
                    return Results.Json(new { code = "REQUEST_CLOSED" }, statusCode: 410);
                }
                // The per-device byte count only grows and never resets in this stub, so once
                // QuotaBytes is reached every further segment from that token gets 429, and
                // retryAfterSeconds is always 3600.
                var sent = _bytesByDevice.GetValueOrDefault(token);
                if (_options.QuotaBytes > 0 && sent + rawLength > _options.QuotaBytes)
                {
                    return Results.Json(new { code = "QUOTA_EXCEEDED", retryAfterSeconds = 3600 }, statusCode: 429);
                }

                var key = $"{token}|{requestId}|{h["X-Log-Source"]}|{h["X-Log-File"]}";
                if (!_files.TryGetValue(key, out var file))
                {
                    file = new ReceivedLogFile
                    {
                        DeviceToken = token, Source = h["X-Log-Source"]!, FileName = h["X-Log-File"]!,
                        LogDate = h["X-Log-Date"].ToString(), RequestId = requestId,
                    };
                    _files[key] = file;
                }
                if (h["X-Log-Reset"] == "1")
                {
                    file.Text.Clear();
                    file.EndOffset = offset;
                }
                // A first segment may start anywhere (the device sends only a file's tail); after that
                // the segment must continue where the kept text ends.
                if (file.Segments > 0 && offset != file.EndOffset)
                {
                    if (offset + rawLength <= file.EndOffset)
                    {
                        return Results.Ok(new { endOffset = file.EndOffset, duplicate = true });
                    }
                    return Results.Json(new { code = "OFFSET_MISMATCH", expectedOffset = file.EndOffset }, statusCode: 409);
                }
                file.Text.Append(text);
                file.EndOffset = offset + rawLength;
                file.Segments++;
                _bytesByDevice[token] = sent + rawLength;
                return Results.Ok(new { endOffset = file.EndOffset, duplicate = false });
            }
        });

        app.MapPost("/api/v1/device/logs/requests/{id:guid}/complete", async (Guid id, HttpRequest request) =>
        {
            var token = DeviceToken(request);
            if (token is null)
            {
                return Results.Json(new { code = "DEVICE_TOKEN_REQUIRED" }, statusCode: 401);
            }
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var root = doc.RootElement;
            // A completion is accepted for any request id, known, unknown or closed, and the
            // filesFound and filesSent counts are kept without any check against the segments
            // received.
            var completion = new RequestCompletion(id, token,
                root.GetProperty("filesFound").GetInt32(), root.GetProperty("filesSent").GetInt32(),
                root.TryGetProperty("note", out var note) && note.ValueKind == JsonValueKind.String ? note.GetString() : null);
            lock (_gate) _completions.Add(completion);
            return Results.Ok(new { completed = true });
        });
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
