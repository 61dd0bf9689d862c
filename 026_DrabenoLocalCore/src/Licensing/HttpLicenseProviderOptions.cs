using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// 授權服務來源 HTTP 連線設定。
/// </summary>
/// <remarks>
/// <para>請在應用程式啟動時解析（<see cref="FromConfiguration"/> 本身為純資料建構，不做 token 簽發或 HTTP）。</para>
/// </remarks>
public sealed class HttpLicenseProviderOptions
{
    /// <summary>
    /// licensing 服務 base url。
    /// </summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// 單次 HTTP 呼叫逾時秒數。
    /// </summary>
    public int TimeoutSeconds { get; init; } = 10;

    /// <summary>
    /// HTTP 重試次數。
    /// </summary>
    public int MaxRetryAttempts { get; init; } = 3;

    /// <summary>
    /// 從設定檔或環境變數建構選項。
    /// </summary>
    /// <param name="configuration">應用程式設定。</param>
    /// <returns>設定選項。</returns>
    /// <remarks>
    /// <para>設定檔加環境變數平鋪。</para>
    /// </remarks>
    public static HttpLicenseProviderOptions FromConfiguration(IConfiguration configuration)
    {
        // Keys come from the Licensing:HttpProvider section, so an environment variable such as
        // Licensing__HttpProvider__TimeoutSeconds overrides them. A missing key gives null
        // BaseUrl, 10 seconds and 3 retries. A non-numeric value throws, and zero or negative
        // numbers pass unchecked.
        IConfigurationSection section = configuration.GetSection("Licensing:HttpProvider");
        return new HttpLicenseProviderOptions
        {
            BaseUrl = section.GetValue<string?>("BaseUrl"),
            TimeoutSeconds = section.GetValue<int>("TimeoutSeconds", 10),
            MaxRetryAttempts = section.GetValue<int>("MaxRetryAttempts", 3),
        };
    }
}
