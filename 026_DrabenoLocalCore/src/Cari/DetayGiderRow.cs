/*
 * Holds one GiderKasa detail query row; amounts are whole kuruş as long, and the text fields may
 * be null.
 */
namespace Drabeno.LocalCore.Cari;

/// <summary>GiderKasa detay satır sorgu sonucu.</summary>
internal sealed class DetayGiderRow
{
    public string? Tarih { get; set; }
    public long TutarKurus { get; set; }
    public long KdvKurus { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public string? Kategori { get; set; }
}
