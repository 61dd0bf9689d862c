using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// Sipariş Ekranı istemcisinin yapılandırmadan okunan zaman aşımı, toplu gönderim ve
/// backoff ayarları.
/// </summary>
public sealed record CallerDisplayOptions(
    int HttpTimeoutSeconds,
    int BatchSize,
    int PollSeconds,
    int BaseBackoffSeconds,
    int MaxBackoffSeconds)
{
    /// <summary>
    /// <c>CallerDisplay:*</c> anahtarlarını okur; eksik olanlar için varsayılan değerler kullanılır.
    /// </summary>
    public static CallerDisplayOptions FromConfiguration(IConfiguration cfg) => new(
        HttpTimeoutSeconds: cfg.GetValue("CallerDisplay:HttpTimeoutSeconds", 8),
        BatchSize: cfg.GetValue("CallerDisplay:BatchSize", 20),
        PollSeconds: cfg.GetValue("CallerDisplay:PollSeconds", 15),
        BaseBackoffSeconds: cfg.GetValue("CallerDisplay:BaseBackoffSeconds", 5),
        MaxBackoffSeconds: cfg.GetValue("CallerDisplay:MaxBackoffSeconds", 300));
}
