namespace Drabeno.LocalCore.Cari;

/// <summary>Insan diline yakin ozet kaynak satiri (Satis / TahsilatOdeme / GiderKasa).</summary>
internal sealed class HareketKaynakRow
{
    /// <summary>
    /// Defaults to empty, never null, unless set otherwise.
    /// </summary>
    public string Kaynak { get; set; } = string.Empty;
    public string? KaynakId { get; set; }
}
