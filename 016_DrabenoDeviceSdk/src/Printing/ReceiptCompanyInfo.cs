namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Fiş üzerinde gözükecek işletme bilgileri.
/// </summary>
/// <param name="Name">İşletme adı</param>
/// <param name="LegalTitle">Hukuki ünvan</param>
/// <param name="Address">Adres</param>
/// <param name="Phone">İletişim</param>
/// <param name="TaxOffice">Vergi dairesi</param>
/// <param name="TaxNumber">Vergi numarası</param>
/// <param name="Website">İnternet sitesi</param>
/// <param name="SocialMedia">Sosyal medya kanal isimleri</param>
public sealed record ReceiptCompanyInfo(
    string Name,
    string LegalTitle,
    string Address,
    string Phone,
    string TaxOffice,
    string TaxNumber,
    string Website,
    string SocialMedia);
