using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Update feed yapılandırması — "Security:Update" bölümünden okunur.
///
/// Feed yapılandırılmamışsa (FeedUrl null/empty) feed'den update alınmaz.
/// </summary>
public sealed class UpdateFeedOptions
{
    /// <summary>
    /// Manifest, imza ve release paketlerini sunan HTTP(S) prefixi.
    /// Boşsa feed kullanılmaz.
    /// </summary>
    public string? FeedUrl { get; init; }

    /// <summary>
    /// Update daemon'un feed'den kaç saatte bir check yaptığı. Varsayılan 6.
    /// </summary>
    public int CheckIntervalHours { get; init; } = 6;

    /// <summary>Update daemon aktif mi. false = sadece elle update.</summary>
    public bool Enabled { get; init; } = false;

    /// <summary>Configuration'dan options oluştur.</summary>
    public static UpdateFeedOptions FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The same section holds the verifier's keys. When a value is missing, Enabled is false,
        // FeedUrl is null and CheckIntervalHours is 6. The interval is not range-checked here.
        var section = configuration.GetSection("Security:Update");
        return new UpdateFeedOptions
        {
            Enabled = section.GetValue<bool>("Enabled"),
            FeedUrl = section.GetValue<string?>("FeedUrl"),
            CheckIntervalHours = section.GetValue("CheckIntervalHours", 6),
        };
    }
}
