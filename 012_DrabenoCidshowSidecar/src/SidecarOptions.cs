using System;
using System.Collections.Generic;

namespace Drabeno.CidshowSidecar;

/// <summary>Sidecar environment configuration.</summary>
public sealed record SidecarOptions(Uri BaseUrl, string DeviceId, string Token, bool Simulate, string? LogDir)
{
    /// <summary>
    /// Reads the environment. Process arguments are not accepted: anything on the command
    /// line would leak (shell history, screenshots). Returns null with a message on a missing
    /// variable; no values are ever written out, only variable names.
    /// </summary>
    public static SidecarOptions? FromEnvironment(Func<string, string?> env, out string? error)
    {
        error = null;
        var baseUrl = env("DRABENO_CID_BASE_URL")?.Trim();
        var deviceId = env("DRABENO_CID_DEVICE_ID")?.Trim();
        var token = env("DRABENO_CID_TOKEN")?.Trim();

        // All three names are collected before failing, so one run reports every missing variable
        // instead of one at a time.
        var missing = new List<string>();
        if (string.IsNullOrEmpty(baseUrl)) missing.Add("DRABENO_CID_BASE_URL");
        if (string.IsNullOrEmpty(deviceId)) missing.Add("DRABENO_CID_DEVICE_ID");
        if (string.IsNullOrEmpty(token)) missing.Add("DRABENO_CID_TOKEN");
        if (missing.Count > 0)
        {
            error = "Eksik ortam değişkeni: " + string.Join(", ", missing);
            return null;
        }

        // Appending the slash first matters: Uri resolution of a relative path against a base
        // without a trailing slash drops the last segment.
        if (!baseUrl!.EndsWith('/')) baseUrl += "/";
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "DRABENO_CID_BASE_URL geçersiz: " + baseUrl;
            return null;
        }

        // Only the exact value "1" turns simulation on; "true", "yes" or "0" all leave it off.
        var simulate = env("DRABENO_CID_SIMULATE")?.Trim() == "1";
        var logDir = env("DRABENO_CID_LOG_DIR")?.Trim();

        // An empty or whitespace log directory becomes null, which ToString reports as stdout.
        return new SidecarOptions(uri, deviceId!, token!, simulate,
            string.IsNullOrEmpty(logDir) ? null : logDir);
    }

    /// <summary>The token is deliberately left out so it never reaches a log.</summary>
    public override string ToString() =>
        $"baseUrl={BaseUrl} deviceId={DeviceId} simulate={Simulate} logDir={LogDir ?? "(stdout)"}";
}
