namespace Drabeno.LocalCore.Courier;

/// <summary>Yöneticinin haritada gördüğü tek bir kurye konumu.</summary>
/// <param name="AgeSeconds">Son konum üzerinden geçen saniye.</param>
/// <param name="OutCount">O an teslim bekleyen sipariş sayısı.</param>
public sealed record CourierLocationView(
    string CourierId,
    string CourierName,
    double Latitude,
    double Longitude,
    long? AccuracyM,
    string RecordedAt,
    long AgeSeconds,
    long OutCount);
