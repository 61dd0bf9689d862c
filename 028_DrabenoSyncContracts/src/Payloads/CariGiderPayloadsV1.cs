/*
 * Mutable data classes carry account movements, cash account movements and expense records for
 * System.Text.Json serialization, with no logic of their own. They do not reference each other;
 * ids such as CariId on CariHareketV1 and ExpenseV1 are plain strings that nothing here checks.
 * Every property is nullable, so a field missing from the JSON stays null and each reader decides
 * what absence means.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class CariHareketV1
{
    public string? HareketId { get; set; }
    public string? CariId { get; set; }
    public string? Yon { get; set; }
    /// <summary>
    /// A whole long amount with no fractional part; nothing here ties its sign to Yon, and Tarih
    /// below is plain text with no date format checked on read.
    /// </summary>
    public long? TutarKurus { get; set; }
    public string? Kaynak { get; set; }
    public string? KaynakId { get; set; }
    public string? TersKayitHedefId { get; set; }
    public string? Tarih { get; set; }
    public string? TerminalId { get; set; }
    public string? UserId { get; set; }
    public bool? Bootstrap { get; set; }
}

public sealed class KasaHareketV1
{
    public string? HareketId { get; set; }
    public string? KasaHesapId { get; set; }
    public string? Yon { get; set; }
    public long? TutarKurus { get; set; }
    public string? HareketTipi { get; set; }
    public string? HareketRolu { get; set; }
    public string? ReferenceType { get; set; }
    public string? ReferenceId { get; set; }
    public string? ShiftId { get; set; }
    public string? BusinessDate { get; set; }
    public string? ActorUserId { get; set; }
    public string? TerminalId { get; set; }
    public bool? Bootstrap { get; set; }
}

public sealed class ExpenseV1
{
    public string? GiderId { get; set; }
    public string? BranchId { get; set; }
    public string? KategoriId { get; set; }
    public string? KategoriAd { get; set; }
    public long? TutarKurus { get; set; }
    public long? KdvOraniBp { get; set; }
    public long? KdvTutariKurus { get; set; }
    public long? MatrahKurus { get; set; }
    public string? Tarih { get; set; }
    public string? CariId { get; set; }
    public string? OdemeYontemi { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public bool? IsActive { get; set; }
    public string? UserId { get; set; }
    public long? RowVersion { get; set; }
}
