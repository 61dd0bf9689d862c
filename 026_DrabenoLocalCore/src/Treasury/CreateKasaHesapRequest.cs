namespace Drabeno.LocalCore.Treasury;

/// <param name="Kod">Hesap kodu; boş geçilirse otomatik atanır</param>
/// <param name="Ad">Hesap adı (zorunlu)</param>
/// <param name="Tip">Nakit = kasa, Banka = banka hesabı</param>
/// <param name="Iban">İsteğe bağlı IBAN</param>
public sealed record CreateKasaHesapRequest(
    string? Kod,
    string Ad,
    string Tip,
    string? BranchId = null,
    string? ParaBirimi = "TRY",
    string? BankaAdi = null,
    string? HesapNo = null,
    string? Iban = null);
