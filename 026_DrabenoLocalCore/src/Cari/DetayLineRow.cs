/*
 * Holds one detail line query row; only Ad and TutarKurus are non-nullable.
 */
namespace Drabeno.LocalCore.Cari;

/// <summary>Detay satırı sorgu sonucu.</summary>
internal sealed class DetayLineRow
{
    /// <summary>
    /// Keeps a dash unless a name is assigned.
    /// </summary>
    public string Ad { get; set; } = "—";
    public long? MiktarMilli { get; set; }
    public string? Birim { get; set; }
    public long? BirimFiyatKurus { get; set; }
    public long? KdvKurus { get; set; }
    public long TutarKurus { get; set; }
}
