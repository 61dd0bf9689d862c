/*
 * Internal row shapes with public setters for a cari record, its update, its movement totals and
 * its movements. Non-nullable strings start as empty, so a row that is never filled holds no null
 * there. Only the nullable properties can be null.
 */
namespace Drabeno.LocalCore.Cari;

internal sealed class CariRow
{
    public string Id { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string Unvan { get; set; } = string.Empty;
    public string Tip { get; set; } = string.Empty;
    public string? VergiNo { get; set; }
    public string? Tckn { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public string? Adres { get; set; }
    /// <summary>
    /// Amounts are whole long values with no fractional part, so sums and comparisons stay exact
    /// integers.
    /// </summary>
    public long AcilisBakiyeKurus { get; set; }
    public long? CreditLimitKurus { get; set; }
    public bool IsActive { get; set; }
    public long BakiyeKurus { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// This mirrors CariRow but has no opening-balance or balance field, so this shape cannot change
/// either value. It keeps RowVersion.
/// </summary>
internal sealed class CariUpdateRow
{
    public string Id { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string Unvan { get; set; } = string.Empty;
    public string Tip { get; set; } = string.Empty;
    public string? VergiNo { get; set; }
    public string? Tckn { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public string? Adres { get; set; }
    public long? CreditLimitKurus { get; set; }
    public bool IsActive { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// Both totals default to zero when a row is created without values.
/// </summary>
internal sealed class CariHareketTotalsRow
{
    public long ToplamBorcKurus { get; set; }
    public long ToplamAlacakKurus { get; set; }
}

internal sealed class CariHareketRow
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The date and CreatedAt are kept as strings rather than date types.
    /// </summary>
    public string Tarih { get; set; } = string.Empty;
    public string Yon { get; set; } = string.Empty;
    public long TutarKurus { get; set; }
    public string Kaynak { get; set; } = string.Empty;
    public string? KaynakId { get; set; }
    public string? Aciklama { get; set; }
    public string? UserName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? StornoId { get; set; }
    public string? TersKayitHedefId { get; set; }
}
