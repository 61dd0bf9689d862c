using System.Net.Http;
using Microsoft.Extensions.Logging;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Online;

public sealed partial class OnlineHubKeyVerifier : IOnlineHubKeyVerifier
{
    /// <summary>
    /// Fixed eight-second limit, shared by all instances as a static value.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    private readonly IHttpClientFactory _http;
    private readonly ILogger<OnlineHubKeyVerifier> _log;

    public OnlineHubKeyVerifier(IHttpClientFactory http, ILogger<OnlineHubKeyVerifier> log)
    {
        _http = http;
        _log = log;
    }
}
