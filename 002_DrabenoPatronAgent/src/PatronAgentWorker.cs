/*
 * Runs a periodic loop that keeps a cloudflared tunnel installed with the current token and
 * running, then reports status. Each round compares a fingerprint of the stored token with the
 * fingerprint recorded as installed, reinstalls only when they differ, and starts the service if
 * it is stopped. It then sends a heartbeat to the provisioning API and a signed heartbeat to
 * LocalCore. Right after a fresh install it first posts the hostname, split into a store slug and
 * a base domain. LocalCore requests are signed with a shared service secret, a timestamp and a
 * random nonce, and are skipped when no secret is stored.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Drabeno.Patron.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.PatronAgent;

/// <summary>
/// Ajan döngüsü (<c>Agent:IntervalSeconds</c>, varsayılan 60 sn): tunnel token'ı değiştiyse cloudflared'e kurar ve
/// damgayı yazar, hizmet durmuşsa başlatır; Provisioning API'ye ve LocalCore'a (imzalı
/// <c>/internal/patron/installation/heartbeat</c>, yeni kurulumda <c>/hostname</c>) heartbeat yollar.
/// </summary>
public sealed class PatronAgentWorker(
    IPatronTunnelTokenStore tokens,
    IInstalledTunnelTokenMarker marker,
    ICloudflaredService cloudflared,
    ProvisioningApiClient provisioning,
    IPatronInstallationMetadataStore metadataStore,
    IPatronSharedSecretStore secrets,
    IHttpClientFactory httpFactory,
    IConfiguration config,
    ILogger<PatronAgentWorker> log) : BackgroundService
{
    /// <summary>
    /// The request paths below are relative, so the client registered under this name must carry
    /// LocalCore's base address.
    /// </summary>
    public const string LocalCoreClientName = "LocalCore";

    /// <summary>
    /// Falls back to "0.1.0" when the assembly carries no version.
    /// </summary>
    private static readonly string AgentVersion =
        typeof(PatronAgentWorker).Assembly.GetName().Version?.ToString() ?? "0.1.0";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is read once when the service starts and defaults to 60 seconds; later
        // configuration changes do not alter a running timer.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(config.GetValue("Agent:IntervalSeconds", 60)));
        // A do-while runs the first round immediately and only then waits for the first tick.
        do
        {
            try
            {
                await RunOnceAsync(stoppingToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any failure other than cancellation is logged and the loop continues, so one bad
                // round never stops the agent; cancellation propagates and ends the service.
                log.LogWarning(e, "Patron ajan turu tamamlanamadı.");
            }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        string? lastError = null;
        var token = await tokens.TryReadAsync(ct);
        // This is true only when a changed token was installed and its marker written in this
        // round, and it gates the one-time hostname report.
        var installed = false;
        if (token is not null)
        {
            var fingerprint = InstalledTunnelTokenMarker.Fingerprint(token);
            // An unchanged token skips reinstalling. The marker is written only after a successful
            // install, so a failed install is retried on the next round.
            if (fingerprint != await marker.TryReadAsync(ct))
            {
                try
                {
                    await cloudflared.InstallAsync(token, ct);
                    await marker.WriteAsync(fingerprint, ct);
                    installed = true;
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
                {
                    // Only these three exception types are caught. Their message travels in both
                    // heartbeats as lastError, while any other exception escapes to ExecuteAsync
                    // and skips this round's heartbeats.
                    lastError = e.Message;
                    log.LogWarning(e, "Tunnel token cloudflared'e kurulamadı.");
                }
            }
            // Start is attempted even after a failed install. With no token stored, neither
            // install nor start is attempted.
            if (cloudflared.GetState() == CloudflaredState.Stopped)
                cloudflared.Start();
        }

        // The state is read again so that a start just issued above is reflected in the reported
        // status.
        var tunnelStatus = cloudflared.GetState() switch
        {
            CloudflaredState.Running => "connected",
            CloudflaredState.Stopped => "stopped",
            CloudflaredState.NotInstalled => "not_installed",
            _ => "unknown",
        };
        // The provisioning heartbeat goes out every round, even when no token exists.
        await provisioning.SendHeartbeatAsync(null, AgentVersion, null, null, "running", tunnelStatus, lastError, ct);

        var metadata = await metadataStore.TryReadAsync(ct);
        // The hostname is sent only in the round of a new install, so if LocalCore rejects it, it
        // is not resent until the token changes. For example, "a.b.c" gives storeSlug "a" and
        // baseDomain "b.c".
        if (installed && metadata is not null)
        {
            var hostname = metadata.Hostname;
            await SendToLocalCoreAsync("/internal/patron/installation/hostname", new
            {
                hostname,
                storeSlug = hostname.Split('.')[0],
                baseDomain = string.Join('.', hostname.Split('.').Skip(1)),
                tunnelId = TunnelId(token!),
            }, ct);
        }
        await SendToLocalCoreAsync("/internal/patron/installation/heartbeat", new
        {
            gatewayStatus = (string?)null, agentStatus = "running", tunnelStatus,
            gatewayVersion = (string?)null, agentVersion = AgentVersion, cloudflaredVersion = (string?)null, lastError,
        }, ct);
    }

    /// <summary>LocalCore'a Gateway'in imzaladığı gibi (PatronHmac) imzalı POST.</summary>
    private async Task SendToLocalCoreAsync(string path, object body, CancellationToken ct)
    {
        // Without a service secret, the call is silently skipped.
        var secret = await secrets.TryReadServiceSecretAsync(ct);
        if (secret is null) return;
        // The signature covers method, path, Unix-seconds timestamp and a 24-hex-character nonce
        // from 12 random bytes; the body is not among the values passed to Sign.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Patron-Timestamp", ts);
        request.Headers.Add("X-Patron-Nonce", nonce);
        request.Headers.Add("X-Patron-Signature", PatronHmac.Sign(secret, "POST", path, ts, nonce));
        try
        {
            // A non-success status and an HttpRequestException are only logged; other exceptions
            // propagate to the caller.
            using var response = await httpFactory.CreateClient(LocalCoreClientName).SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                log.LogWarning("LocalCore {Path} {Status} döndürdü.", path, (int)response.StatusCode);
        }
        catch (HttpRequestException e)
        {
            log.LogWarning(e, "LocalCore'a ulaşılamadı ({Path}).", path);
        }
    }

    /// <summary>cloudflared token'ı base64 JSON'dur; tünel kimliği "t" alanındadır.</summary>
    private static string TunnelId(string token)
    {
        try
        {
            // Any base64 or JSON failure, or a missing or null "t" property, yields an empty
            // tunnel id instead of an exception.
            using var doc = JsonDocument.Parse(Convert.FromBase64String(token));
            return doc.RootElement.TryGetProperty("t", out var t) ? t.GetString() ?? "" : "";
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return "";
        }
    }
}
