using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Yazarkasanın Hata 13 ("ERR_INCORRECT_PAYMENT_TYPE") cevabı için operatöre gösterilecek
/// yönlendirmeyi üretir: harici kart tahsilatı varken ilgili ayar kapalıysa ayarı açıp
/// fişi yeniden kesmesini, aksi halde ödeme tipini kontrol etmesini söyler.
/// </summary>
public static class FiscalPaymentTypeGuidance
{
    /// <summary>Yazarkasanın yanlış ödeme tipi hata kodu.</summary>
    public const string IncorrectPaymentTypeCode = "ERR_INCORRECT_PAYMENT_TYPE";

    /// <summary>Teknik Servis'te görünen ayar adı.</summary>
    public const string ExternalCardAsCashSettingName = "Hugin: harici kartı mali fişe NAKİT yaz (geçici)";

    /// <summary>Ayar kapalıyken verilen "ayarı açıp fişi yeniden kes" yönlendirmesi.</summary>
    public const string EnableExternalCardAsCashMessage =
        "Yazarkasa harici kart ödeme tipini kabul etmiyor. "
      + "Teknik Servis › Çalışma Şekli › '" + ExternalCardAsCashSettingName
      + "' ayarını açıp fişi yeniden kesin.";

    /// <summary>Cihaz metninin ardına eklenen genel yönlendirme.</summary>
    public const string CheckPaymentTypeHint = "Ödeme tipini kontrol edin.";

    /// <summary>Hata kodu yanlış ödeme tipi değilse null döner. Aksi halde satışın son mali
    /// işlemindeki cihaz profilinin ayarını ve satıştaki harici kart ödemelerinin sayısını
    /// okuyup <see cref="Compose"/> ile yönlendirmeyi üretir.</summary>
    public static async Task<Guidance?> ResolveAsync(
        IDbConnectionFactory factory, SqlDialect dialect,
        string? saleId, string? errorCode, string? deviceMessage, CancellationToken ct)
    {
        // Ordinal, case-sensitive match; a null code returns null.
        if (!string.Equals(errorCode, IncorrectPaymentTypeCode, StringComparison.Ordinal)) return null;

        var externalCardAsCash = false;
        var hasExternalCard = false;
        try
        {
            using var conn = factory.Create();
            conn.Open();
            // COALESCE turns "no fiscal transaction for this sale" into 0, so the setting counts
            // as off. Only the profile of the most recent transaction by started_at is read. The
            // {0} slot takes the dialect's bool-to-int expression for the flag column; saleId
            // stays a parameter.
            const string Sql = @"SELECT COALESCE((SELECT " + "{0}" + @"
                   FROM fiscal_transactions ft
                   JOIN fiscal_device_profiles fdp ON fdp.id=ft.device_profile_id
                  WHERE ft.sale_id=@SaleId
                  ORDER BY ft.started_at DESC
                  LIMIT 1), 0) AS ""ExternalCardAsCash"",
       (SELECT COUNT(*) FROM sale_payments sp
         WHERE sp.sale_id=@SaleId AND sp.method='CARD' AND sp.externally_collected=1
           AND sp.okc_disi=0) AS ""ExternalCards""";
            // Both subqueries sit in a FROM-less SELECT, so exactly one row always comes back. A
            // null saleId matches nothing and yields 0 and 0.
            var row = await conn.QuerySingleAsync<FlagRow>(new CommandDefinition(
                string.Format(Sql, dialect.BoolAsInt("fdp.external_card_as_cash")), new { SaleId = saleId }, cancellationToken: ct));
            externalCardAsCash = row.ExternalCardAsCash != 0;
            hasExternalCard = row.ExternalCards > 0;
        }
        catch
        {
            // Okunamadı → ayar AÇIK deriz: ayarı açma yönlendirmesi verilmez.
            return Compose(true, false, deviceMessage);
        }
        return Compose(externalCardAsCash, hasExternalCard, deviceMessage);
    }

    /// <summary>Salt karar (I/O yok). `externalCardAsCash` = cihaz ayarı AÇIK;
    /// `hasExternalCard` = satışta harici KART tahsilatı var.
    ///  • KAPALI + harici kart var → ayarı açıp fişi yeniden kesme yönlendirmesi.
    ///  • Diğer her durumda → cihaz metni (boşsa varsayılan metin) + "Ödeme tipini kontrol edin."</summary>
    public static Guidance Compose(bool externalCardAsCash, bool hasExternalCard, string? deviceMessage)
    {
        // The enable-setting advice needs both conditions; with no external card it falls through
        // even when the setting is off.
        if (!externalCardAsCash && hasExternalCard)
            return new Guidance(EnableExternalCardAsCashMessage, "EnableExternalCardAsCash");

        // A trailing period is stripped before ". " is appended, e.g. "Hata 13." gives "Hata 13.
        // Ödeme tipini kontrol edin."
        var message = string.IsNullOrWhiteSpace(deviceMessage)
            ? "Yazarkasa ödeme tipini kabul etmedi"
            : deviceMessage.Trim().TrimEnd('.');
        return new Guidance(message + ". " + CheckPaymentTypeHint, "CheckPaymentType");
    }

    public sealed record Guidance(string Message, string Action);

    private sealed record FlagRow
    {
        public long ExternalCardAsCash { get; init; }
        public long ExternalCards { get; init; }
    }
}
