/*
 * Builds HizliEConnect timeout and transport settings from configuration, clamping each timeout
 * into a fixed range and permitting insecure HTTP only in Development.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

/// <summary>
/// HizliEConnect seçenekleri.
/// Config: EInvoice:HizliEConnect — TimeoutSeconds, SendTimeoutSeconds, AllowInsecureHttp.
/// </summary>
public sealed record HizliEConnectOptions(
    int TimeoutSeconds = 30,
    int SendTimeoutSeconds = 90,
    bool AllowInsecureHttp = false)
{
    public const string Section = "EInvoice:HizliEConnect";

    public static HizliEConnectOptions FromConfiguration(IConfiguration config, IHostEnvironment env)
    {
        // A missing key yields 30; a configured 500 becomes 120, and 0 becomes 3.
        var timeout = Math.Clamp(config.GetValue<int>($"{Section}:TimeoutSeconds", 30), 3, 120);
        var sendTimeout = Math.Clamp(config.GetValue<int>($"{Section}:SendTimeoutSeconds", 90), 10, 300);
        // Outside Development the configured flag is ignored, so this stays false.
        var insecure = env.IsDevelopment() && config.GetValue<bool>($"{Section}:AllowInsecureHttp");
        return new HizliEConnectOptions(timeout, sendTimeout, insecure);
    }
}
