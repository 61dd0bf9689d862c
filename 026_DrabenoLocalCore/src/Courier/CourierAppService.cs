using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye uygulamasının konum kayıtları: kurye boştayken canlı konum silinir, süresi dolan
/// konumlar ve takip bağlantıları temizlenir.
/// </summary>
public sealed class CourierAppService
{
    /// <summary>Konum kayıtlarının saklanma süresi.</summary>
    public static readonly TimeSpan LocationRetention = TimeSpan.FromHours(24);

    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public CourierAppService(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    /// <summary>Kuryenin yolda (Out) zimmeti kalmadıysa canlı konumunu siler.</summary>
    public static Task ClearLocationIfIdleAsync(IDbConnection conn, IDbTransaction? tx, string? courierId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(courierId)) return Task.CompletedTask;
        return conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_locations WHERE courier_id=@CourierId AND NOT EXISTS " +
            "(SELECT 1 FROM courier_dispatches WHERE courier_id=@CourierId AND delivery_status='Out')",
            new { CourierId = courierId }, tx, cancellationToken: ct));
    }

    public async Task<int> PurgeExpiredLocationsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var cutoff = _clock.GetUtcNow() - LocationRetention;
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_locations WHERE recorded_at < @Cutoff", new { Cutoff = cutoff }, cancellationToken: ct));
    }

    public async Task<int> PurgeExpiredTrackingLinksAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_tracking_links WHERE expires_at < @Now",
            new { Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }
}
