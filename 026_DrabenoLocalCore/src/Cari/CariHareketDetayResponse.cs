namespace Drabeno.LocalCore.Cari;

/// <summary>
/// Tek bir cari hareketin detayı: hangi kaynaktan (Satis / TahsilatOdeme /
/// GiderKasa) geldiği, üst satır ve detay satırları.
/// </summary>
public sealed record CariHareketDetayResponse(
    string HareketId,
    string Kaynak,         // Satis | TahsilatOdeme | GiderKasa
    string KaynakId,
    CariHareketDetayHeader Header,
    IReadOnlyList<CariHareketDetayLine> Lines);

public sealed class CariHareketDetayHeader
{
    public string? BelgeNo { get; set; }
    public string? Tarih { get; set; }
    /// <summary>
    /// Total is held as whole kuruş in a long, never fractional. Null means unknown, which is
    /// distinct from zero.
    /// </summary>
    public long? ToplamKurus { get; set; }
    public string? Durum { get; set; }
    public string? Ek { get; set; }
}

/// <summary>
/// Only TutarKurus is required. Quantity, unit, unit price and tax may each be null.
/// </summary>
public sealed record CariHareketDetayLine(
    string Ad,
    long? MiktarMilli,
    string? Birim,
    long? BirimFiyatKurus,
    long? KdvKurus,
    long TutarKurus);
