/*
 * Internal row shapes: one holds a movement's owner, direction, amount and source links, the other
 * a cash row with its account, direction and amount.
 */
namespace Drabeno.LocalCore.Cari;

internal sealed class StornoSourceRow
{
    public string Id { get; set; } = string.Empty;
    public string CariId { get; set; } = string.Empty;
    public string Yon { get; set; } = string.Empty;
    public long TutarKurus { get; set; }
    public string Kaynak { get; set; } = string.Empty;
    public string? KaynakId { get; set; }
    public string? TersKayitHedefId { get; set; }
}

internal sealed class StornoKasaRow
{
    public string Id { get; set; } = string.Empty;
    public string KasaHesapId { get; set; } = string.Empty;
    public string Yon { get; set; } = string.Empty;
    public long TutarKurus { get; set; }
    /// <summary>
    /// The business date is nullable, unlike the other strings, which default to empty.
    /// </summary>
    public string? BusinessDate { get; set; }
}
