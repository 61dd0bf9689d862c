/*
 * Wraps the sidecar's loopback HTTP endpoints in typed calls for state, QR, linking, logout, event
 * reads with acknowledgement, and message sends. State, event and ack calls throw on failure
 * statuses through ReadAsync or EnsureSuccessStatusCode, while SendAsync turns most failures into
 * a WhatsAppSendResult. Every request and response body uses one shared set of web JSON options,
 * and WhatsAppSidecarException carries short error codes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Typed loopback client for the sidecar's control + cursor + send + state
/// contract. All requests share a 45s request timeout and the caller's
/// cancellation token.
/// </summary>
public sealed class WhatsAppSidecarHttpClient : IWhatsAppSidecarClient, IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// <c>UseProxy = false</c> so a Windows per-user HTTP proxy can never
    /// intercept these loopback calls, and pooled connections are recycled
    /// every 5 min.
    /// </summary>
    public WhatsAppSidecarHttpClient(int port, string token)
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // The trailing slash lets relative paths such as "events/ack" resolve under the root
            // of the loopback port.
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromSeconds(45)
        };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<WhatsAppSidecarRemoteState> GetStateAsync(CancellationToken ct)
    {
        using var res = await _http.GetAsync("state", ct);
        return await ReadAsync<WhatsAppSidecarRemoteState>(res, ct);
    }

    public async Task<string?> GetQrAsync(CancellationToken ct)
    {
        using var res = await _http.GetAsync("qr", ct);
        // A 404 means no QR code is on offer and yields null; other failure statuses throw, and a
        // body without a "qr" property also yields null.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct);
        return body.TryGetProperty("qr", out var qr) ? qr.GetString() : null;
    }

    public async Task<WhatsAppSidecarRemoteState> LinkAsync(
        string method, string? phone, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("link", new { method, phone }, Json, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // An unknown/invalid method must never fall through to a QR attempt.
            var code = await ErrorCodeAsync(res, ct);
            throw new WhatsAppSidecarException(code ?? "LINK_INVALID");
        }
        // The using declaration above already owns the response, so ReadAsync is told not to
        // dispose it; any other failure status besides 400 throws from ReadAsync.
        return await ReadAsync<WhatsAppSidecarRemoteState>(res, ct, dispose: false);
    }

    public async Task<WhatsAppSidecarRemoteState> LogoutAsync(CancellationToken ct)
    {
        using var res = await _http.PostAsync("logout", content: null, ct);
        return await ReadAsync<WhatsAppSidecarRemoteState>(res, ct);
    }

    public async Task<IReadOnlyList<WhatsAppSidecarEvent>> GetEventsAsync(
        long after, int waitSeconds, CancellationToken ct)
    {
        // There is no using here because ReadAsync's default dispose releases the response in its
        // finally block.
        var body = await _http.GetAsync(
            $"events?after={after}&wait={waitSeconds}", ct);
        var resp = await ReadAsync<EventsResponse>(body, ct);
        // A missing or null events array becomes an empty list, so callers never receive null.
        return resp.Events ?? new List<WhatsAppSidecarEvent>();
    }

    public async Task AckAsync(long upTo, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync("events/ack", new { upTo }, Json, ct);
        res.EnsureSuccessStatusCode();
    }

    public async Task<WhatsAppSendResult> SendAsync(
        string clientMessageId, string chatKey, string text, CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            res = await _http.PostAsJsonAsync(
                "messages", new { clientMessageId, chatKey, text }, Json, ct);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Only reached when the caller did not cancel: a connection error or the 45s timeout,
            // which surfaces as TaskCanceledException, becomes Failed with SIDECAR_UNREACHABLE,
            // while a caller's own cancellation propagates.
            return new WhatsAppSendResult(WhatsAppSendOutcome.Failed, null, "SIDECAR_UNREACHABLE");
        }

        using (res)
        {
            if (res.IsSuccessStatusCode)
            {
                // A success body without a waMessageId property still counts as Sent, with a null
                // id.
                var body = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct);
                return new WhatsAppSendResult(WhatsAppSendOutcome.Sent,
                    body.TryGetProperty("waMessageId", out var wa) ? wa.GetString() : null, null);
            }
            var code = await ErrorCodeAsync(res, ct);
            // For example, a 409 with body {"code":"X"} gives NotConnected with X, and a 503 with
            // no code gives Failed with HTTP_503.
            return res.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest =>
                    new WhatsAppSendResult(WhatsAppSendOutcome.Rejected, null, code ?? "REJECTED"),
                System.Net.HttpStatusCode.Conflict =>
                    new WhatsAppSendResult(WhatsAppSendOutcome.NotConnected, null, code ?? "NOT_CONNECTED"),
                _ => new WhatsAppSendResult(WhatsAppSendOutcome.Failed, null, code ?? $"HTTP_{(int)res.StatusCode}")
            };
        }
    }

    private static async Task<string?> ErrorCodeAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            // Returns null when the body is not valid JSON, so callers fall back to their default
            // codes.
            var body = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct);
            return body.TryGetProperty("code", out var c) ? c.GetString() : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct, bool dispose = true)
    {
        try
        {
            // Failure statuses throw HttpRequestException; a JSON null body throws EMPTY_RESPONSE.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<T>(Json, ct)
                ?? throw new WhatsAppSidecarException("EMPTY_RESPONSE");
        }
        finally
        {
            // Runs on both success and throw, so callers using the default need no using of their
            // own.
            if (dispose) res.Dispose();
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; nulls are omitted on write, so
    /// a null phone is left out of the link body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record EventsResponse(List<WhatsAppSidecarEvent>? Events, string State);
}

/// <summary>
/// Carries a short code such as LINK_INVALID or EMPTY_RESPONSE as both Code and Message.
/// </summary>
public sealed class WhatsAppSidecarException : Exception
{
    public WhatsAppSidecarException(string code) : base(code) => Code = code;
    public string Code { get; }
}
