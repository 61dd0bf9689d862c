using Dapper;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// SQL'de list/get query icin dogrudan SELECT edilen kolonlari tutan INTERNAL
/// POCO.
/// </summary>
internal sealed class KasaTransferRow
{
    public string Id { get; set; } = string.Empty;
    public string KaynakHesapId { get; set; } = string.Empty;
    public string HedefHesapId { get; set; } = string.Empty;
    /// <summary>
    /// Whole minor units, on the same scale as KasaHesapRow.BakiyeKurus.
    /// </summary>
    public long TutarKurus { get; set; }
    public string Tarih { get; set; } = string.Empty; // YYYY-MM-DD
    public string? Aciklama { get; set; }
    public string Durum { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text, like Tarih; nothing parses it into a date here.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
}
