using Dapper;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// SQL'de list query icin dogrudan SELECT edilen kolonlari tutan INTERNAL POCO.
/// </summary>
internal sealed class KasaHesapRow
{
    public string Id { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string Ad { get; set; } = string.Empty;
    public string Tip { get; set; } = string.Empty;
    public string? BranchId { get; set; }
    public string ParaBirimi { get; set; } = string.Empty;
    public string? BankaAdi { get; set; }
    public string? HesapNo { get; set; }
    public string? Iban { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Balance in whole minor units held in a long, so sums stay exact; for example, 150050 stands
    /// for 1500.50.
    /// </summary>
    public long BakiyeKurus { get; set; }
    /// <summary>
    /// Sent back as UpdateKasaHesapRequest.RowVersion; a differing value means the row changed
    /// after it was read.
    /// </summary>
    public long RowVersion { get; set; }
}

/// <summary>
/// Kasa hesabi guncellemesi icin INTERNAL POCO.
/// KasaHesapRow'dan fark: BakiyeKurus yok; RowVersion optimistic lock icin.
/// </summary>
internal sealed class KasaHesapUpdateRow
{
    public string Id { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string Ad { get; set; } = string.Empty;
    public string Tip { get; set; } = string.Empty;
    public string? BranchId { get; set; }
    public string ParaBirimi { get; set; } = string.Empty;
    public string? BankaAdi { get; set; }
    public string? HesapNo { get; set; }
    public string? Iban { get; set; }
    public bool IsActive { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// Aktif Ana Kasa duplicate guard icin INTERNAL POCO.
/// </summary>
internal sealed class KasaHesapActiveRow
{
    public string Id { get; set; } = string.Empty;
    public string Tip { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here, unlike the other row shapes, so the guard has to cope with a missing
    /// currency.
    /// </summary>
    public string? ParaBirimi { get; set; }
    public bool IsActive { get; set; }
}
