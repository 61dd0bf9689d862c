namespace Drabeno.ClientAgent;

/// <summary>
/// Forwards a request the agent does not serve itself to the paired LocalCore server, adding the
/// device credentials the server's client listener checks.
/// </summary>
public sealed class UpstreamForwarder(AgentConfigStore store, UpstreamConnection upstream, ILogger<UpstreamForwarder> logger)
{
    // The server's client listener reads these (LocalCore ClientSurface.DeviceIdHeader and the two beside it).
    public const string DeviceIdHeader = "X-Drabeno-Client-Device";
    public const string DeviceSecretHeader = "X-Drabeno-Client-Secret";
    public const string AgentVersionHeader = "X-Drabeno-Client-Agent";

    public static string AgentVersion { get; } =
        typeof(UpstreamForwarder).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Hop-by-hop headers, and the device headers a caller must not set itself.</summary>
    private static readonly HashSet<string> NotForwarded = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Connection", "Transfer-Encoding", "TE", "Trailer", "Upgrade", "Host",
        DeviceIdHeader, DeviceSecretHeader, AgentVersionHeader,
    };

    /// <summary>A request to the server carrying this agent's device credentials.</summary>
    public static HttpRequestMessage CreateRequest(AgentPairing pairing, HttpMethod method, string pathAndQuery)
    {
        var request = new HttpRequestMessage(method, new Uri(pairing.BaseAddress, pathAndQuery));
        request.Headers.TryAddWithoutValidation(DeviceIdHeader, pairing.DeviceId);
        request.Headers.TryAddWithoutValidation(DeviceSecretHeader, pairing.DeviceSecret);
        request.Headers.TryAddWithoutValidation(AgentVersionHeader, AgentVersion);
        return request;
    }

    public async Task ForwardAsync(HttpContext context)
    {
        var pairing = store.Current;
        if (pairing is null)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(new
            {
                code = "CLIENT_AGENT_NOT_PAIRED",
                message = "Bu kasa henüz ana kasaya eşlenmedi.",
            });
            return;
        }

        var incoming = context.Request;
        using var request = CreateRequest(pairing, new HttpMethod(incoming.Method),
            incoming.Path.Value + incoming.QueryString.Value);
        if (incoming.ContentLength > 0 || incoming.Headers.TransferEncoding.Count > 0)
        {
            request.Content = new StreamContent(incoming.Body);
        }

        foreach (var header in incoming.Headers)
        {
            if (NotForwarded.Contains(header.Key)) continue;
            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        HttpResponseMessage response;
        try
        {
            response = await upstream.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "Upstream {Host}:{Port} unreachable", pairing.ServerHost, pairing.ServerPort);
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            await context.Response.WriteAsJsonAsync(new
            {
                code = "CLIENT_AGENT_UPSTREAM_UNREACHABLE",
                message = "Ana kasaya ulaşılamıyor.",
            });
            return;
        }

        using (response)
        {
            context.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                if (NotForwarded.Contains(header.Key)) continue;
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }

            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        }
    }
}
