/*
 * Checks a hub store key by sending a GET to the hub's store status endpoint with the key in a
 * header, then maps the response to Verified, Rejected or Unreachable. VerifyAsync is exposed
 * through IOnlineHubKeyVerifier.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Online;

public sealed partial class OnlineHubKeyVerifier : IOnlineHubKeyVerifier
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    private readonly IHttpClientFactory _http;
    private readonly ILogger<OnlineHubKeyVerifier> _log;

    public OnlineHubKeyVerifier(IHttpClientFactory http, ILogger<OnlineHubKeyVerifier> log)
    {
        _http = http;
        _log = log;
    }

    public async Task<OnlineHubKeyCheck> VerifyAsync(string baseUrl, string? storeKey, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The eight-second limit is linked to the caller's token, so whichever fires first
            // cancels the request.
            cts.CancelAfter(Timeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/api/store/status");
            req.Headers.Add("X-Store-Key", storeKey);
            using var res = await _http.CreateClient("OnlineGateway").SendAsync(req, cts.Token);
            // Only 401 and 403 mean the key was refused; any other non-success status, such as 404
            // or 500, is reported as Unreachable.
            if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return OnlineHubKeyCheck.Rejected;
            return res.IsSuccessStatusCode ? OnlineHubKeyCheck.Verified : OnlineHubKeyCheck.Unreachable;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A timeout surfaces as OperationCanceledException while ct is still uncancelled, so
            // it lands here, but cancellation through the caller's own token propagates.
            _log.LogWarning(ex, "Online Hub key check could not reach {BaseUrl}", baseUrl);
            return OnlineHubKeyCheck.Unreachable;
        }
    }
}

public interface IOnlineHubKeyVerifier
{
    Task<OnlineHubKeyCheck> VerifyAsync(string baseUrl, string? storeKey, CancellationToken ct);
}

public enum OnlineHubKeyCheck { Verified, Rejected, Unreachable }
