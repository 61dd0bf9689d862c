using Dapper;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// SQL'de list/get query icin dogrudan SELECT edilen kolonlari tutan INTERNAL
/// POCO.
/// </summary>
internal sealed class KasaEslesmeRow
{
    public string Id { get; set; } = string.Empty;
    public string OdemeYontemi { get; set; } = string.Empty;
    public string KasaHesapId { get; set; } = string.Empty;
    public string? KasaHesapAd { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here even though CreateKasaEslesmeRequest requires both, so readers must handle
    /// null.
    /// </summary>
    public string? TerminalId { get; set; }
    public string? BranchId { get; set; }
}
