/*
 * Holds one kasa hareket row read by a list query, with settable properties for Dapper to fill by
 * column name; non-nullable strings start empty rather than null.
 */
using Dapper;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// SQL'de list query icin dogrudan SELECT edilen kolonlari tutan INTERNAL POCO.
/// </summary>
internal sealed class KasaHareketRow
{
    public string Id { get; set; } = string.Empty;
    public string BusinessDate { get; set; } = string.Empty;
    public string Yon { get; set; } = string.Empty;
    public string HareketTipi { get; set; } = string.Empty;
    public string HareketRolu { get; set; } = string.Empty;
    /// <summary>
    /// The amount is a whole-number long, so it carries no fractional part.
    /// </summary>
    public long TutarKurus { get; set; }
    public string? ReferenceType { get; set; }
    public string? ReferenceId { get; set; }
    public string? Aciklama { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? UserName { get; set; }
}
