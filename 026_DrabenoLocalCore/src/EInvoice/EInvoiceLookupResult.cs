namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// GIB <c>GetGibUserList</c> (kod 1, PK etiket grubu) sorgusunun sınıflandırılmış sonucu.
/// </summary>
/// <remarks>
/// <see cref="EInvoiceLookupStatus.Unavailable"/>, "mükellef olmadığı kanıtlandı" DEĞİL;
/// "sorgu sonuçlanmadı" anlamındadır.
/// </remarks>
/// <param name="Status">Mükellefiyet durumu.</param>
/// <param name="TaxNumber">Sorgulanan VKN/TCKN.</param>
/// <param name="Aliases">GIB mükellef etiketleri.</param>
/// <param name="CheckedAtUtc">Sonucun GIB'den geldiği an.</param>
/// <param name="Message">Sorgu sonuçlanamadıysa açıklaması.</param>
public sealed record EInvoiceLookupResult(
    EInvoiceLookupStatus Status,
    string TaxNumber,
    IReadOnlyList<EInvoiceAlias> Aliases,
    DateTimeOffset? CheckedAtUtc,
    string? Message)
{
    /// <summary>Mükellefiyet türü: "EFATURA" / "EARSIV"; sorgulanamadıysa null.</summary>
    public string? Kind => Status switch
    {
        EInvoiceLookupStatus.EFatura => "EFATURA",
        EInvoiceLookupStatus.EArsiv => "EARSIV",
        _ => null,
    };
};
