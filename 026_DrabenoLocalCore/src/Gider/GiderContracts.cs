/*
 * Defines the request records that callers pass in to create or update a Gider entry, and the
 * internal mutable row classes that database reads are mapped into. Money is carried as whole
 * kuruş in long fields and the KDV rate as an int in basis points, so every amount stays an exact
 * integer. The update request has no amount, rate or supplier field, so those values cannot be
 * changed through it.
 */
namespace Drabeno.LocalCore.Gider;

/// <summary>Gider kaydı oluşturma isteği.</summary>
public sealed record CreateGiderRequest(
    string KategoriId,
    string Tarih,
    long   TutarKurus,
    int    KdvOraniBp,     // Basis points: %20 = 2000
    string OdemeYontemi,
    string? TedarikciCariId,
    string? BelgeNo,
    string? Aciklama);

/// <summary>Gider kaydı güncelleme isteği.</summary>
public sealed record UpdateGiderRequest(
    string KategoriId,
    string Tarih,
    string OdemeYontemi,
    string? BelgeNo,
    string? Aciklama,
    bool IsActive,
    long RowVersion);

/// <summary>Ham DB okuma modeli.</summary>
internal sealed class GiderKategoriRow
{
    /// <summary>
    /// Non-nullable string properties start as empty strings, so a row that is never filled holds
    /// empty text rather than null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Ad { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public long GiderSayisi { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>Ham gider okuma modeli.</summary>
internal sealed class GiderRow
{
    public string Id { get; set; } = string.Empty;
    public string KategoriId { get; set; } = string.Empty;
    public string KategoriAd { get; set; } = string.Empty;
    public string Tarih { get; set; } = string.Empty;
    public long TutarKurus { get; set; }
    public int KdvOraniBp { get; set; }
    /// <summary>
    /// The KDV amount and the base are read as separate columns next to TutarKurus; nothing in this
    /// class computes them.
    /// </summary>
    public long KdvTutariKurus { get; set; }
    public long MatrahKurus { get; set; }
    public string OdemeYontemi { get; set; } = string.Empty;
    public string? TedarikciCariId { get; set; }
    public string? TedarikciUnvan { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public bool IsActive { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// Unlike GiderRow, it has no KDV fields and no joined names; it holds only the editable columns
/// plus Id, TutarKurus and RowVersion.
/// </summary>
internal sealed class GiderUpdateRow
{
    public string Id { get; set; } = string.Empty;
    public string KategoriId { get; set; } = string.Empty;
    public string Tarih { get; set; } = string.Empty;
    public long TutarKurus { get; set; }
    public string OdemeYontemi { get; set; } = string.Empty;
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public bool IsActive { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class GiderActiveSyncRow
{
    public bool IsActive { get; set; }
    public long TutarKurus { get; set; }
    public string BelgeNo { get; set; }
    public string TedarikciCariId { get; set; }
    public string OdemeYontemi { get; set; } = string.Empty;
    public string Tarih { get; set; } = string.Empty;
}

internal sealed class GiderKategoriReportRow
{
    public string KategoriId { get; set; } = string.Empty;
    public string KategoriAd { get; set; } = string.Empty;
    /// <summary>
    /// Category totals are long kuruş sums, so large totals stay exact integers with no rounding.
    /// </summary>
    public long ToplamTutarKurus { get; set; }
    public long ToplamKdvKurus { get; set; }
    public long ToplamMatrahKurus { get; set; }
    public long GiderSayisi { get; set; }
}
