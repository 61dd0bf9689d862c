/*
 * Translates a PAVO device error (numeric code, optional message, endpoint and raw response body)
 * into a FiscalError for the host. MapKind runs a switch over known codes to pick the error kind,
 * a stable code string, a Turkish user message and the retry/recovery flags. Busy and Rejected
 * cover the two most common shapes. Map then stamps a Condition onto that result by classifying
 * the chosen code string. Codes not in the switch, and a null code, fall through to an unmapped
 * definite rejection.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// PAVO numeric error codes -> the host's category/suggested action. Messages are
/// surfaced in Turkish per operator convention.
/// </summary>
public static class PavoErrorMap
{
    /// <summary>
    /// The Condition is classified from the string code MapKind produced, not the raw int. For
    /// example, 79 reaches Classify as "PAVO_LOGIN_79", and a null code reaches it as
    /// "PAVO_UNKNOWN". The with-expression copies the record and changes only Condition.
    /// </summary>
    public static FiscalError Map(int? code, string? message, string endpoint, string? rawBody)
    {
        var kind = MapKind(code, message, endpoint, rawBody);
        // The fiscal condition is a policy axis orthogonal to the human/automation kind: it
        // is derived once from the code, not assigned per-case.
        return kind with { Condition = PavoCodeMap.Classify(kind.Code) };
    }

    private static FiscalError MapKind(int? code, string? message, string endpoint, string? rawBody)
    {
        // Only the unmapped fallback uses this text. A null, empty or whitespace-only message is
        // replaced by the fixed Turkish default.
        var baseMessage = string.IsNullOrWhiteSpace(message) ? "Mali cihaz isteği reddetti." : message;
        // Every returned error carries this diagnostic string. A null code interpolates as empty,
        // so endpoint "X" with a null code and null body gives "endpoint=X code= body=".
        var detail = $"endpoint={endpoint} code={code} body={Truncate(rawBody)}";

        // A null code skips the switch and goes straight to the PAVO_UNKNOWN fallback.
        if (code is not null)
        {
            // Every case returns immediately. A value matching no case leaves the switch and
            // reaches the fallback return.
            switch (code.Value)
            {
                // ---- busy / device-side, retryable as-is ----
                case 20: return Busy("PAVO_20_DEVICE_BUSY", "Mali cihaz şu anda başka bir işlemle meşgul. Birkaç saniye sonra tekrar deneyin.", detail);
                // Busy marks these as AmbiguousSettlement and retryable, not as rejections, so the
                // same request may be sent again.
                case 30: return Busy("PAVO_30_ALREADY_PROCESSING_SALE", "Cihazda devam eden bir satış var. Cihazdaki işlemi tamamlayın veya iptal edin.", detail);
                case 90: return Busy("PAVO_90_RECEIPT_PRINTING", "Cihaz fiş yazdırıyor. Yazdırma bitince tekrar deneyin.", detail);
                case 194: return Busy("PAVO_194_DEVICE_NOT_READY", "Mali cihaz hazır değil. Cihazın açık ve giriş yapılmış olduğunu kontrol edin.", detail);
                case 138: return Busy("PAVO_138_TECHPOS_BUSY", "Banka terminali meşgul. Birkaç saniye sonra tekrar deneyin.", detail);

                // ---- device printer ----
                case 14: return new FiscalError(FiscalErrorKind.DevicePrinterIssue, "PAVO_14_OUT_OF_PAPER", "Mali cihazda kağıt bitti. Kağıt takıp işlemi tamamlayın.", detail, IsRetryable: true);
                // Printer-busy and overheating reuse Busy. Out-of-paper instead has its own
                // DevicePrinterIssue kind.
                case 12: return Busy("PAVO_12_PRINTER_BUSY", "Yazıcı meşgul. Birkaç saniye sonra tekrar deneyin.", detail);
                case 15: return Busy("PAVO_15_PRINTER_TOO_HOT", "Yazıcı aşırı ısındı. Kısa bir süre bekleyip tekrar deneyin.", detail);
                // A missing or failed printer is a non-retryable definite rejection.
                case 13: return Rejected("PAVO_13_PRINTER_NOT_CONNECTED", "Cihazın yazıcısı bağlı değil.", detail);
                case 16: return Rejected("PAVO_16_PRINTER_FAILED", "Cihazın yazıcısında hata oluştu.", detail);

                // ---- terminal bound to another device / not paired ----
                case 71: return new FiscalError(FiscalErrorKind.Binding, "PAVO_71_SERIAL_MISMATCH", "Cihazın seri numarası, ayarlarda kayıtlı seri numarasıyla uyuşmuyor.", detail);
                // Pairing and serial-binding errors set no retry or recovery flag.
                case 74: return new FiscalError(FiscalErrorKind.PairingRequired, "PAVO_74_FINGERPRINT_MISMATCH", "Bu bilgisayar cihazla eşleşmemiş. Ayarlar > Mali Cihaz ekranından yeniden eşleştirin.", detail);

                // ---- device-side login ----
                case 83: return Rejected("PAVO_83_UNAUTHORIZED", "Mali cihazda kullanıcı girişi yapılmamış. Cihazdan PavoPay'e giriş yapın.", detail);
                // All login failures share one message. The numeric code is embedded in the code
                // string, so 131 becomes "PAVO_LOGIN_131".
                case 79 or 80 or 81 or 131 or 132 or 133 or 134: return Rejected($"PAVO_LOGIN_{code}", "Mali cihaz girişi başarısız (kullanıcı adı/şifre/PIN).", detail);

                // ---- fresh intent / clock ----
                case 73: return new FiscalError(FiscalErrorKind.AuthBackOff, "PAVO_73_SEQUENCE", "İşlem sıra numarası cihaz tarafından reddedildi. İşlem tekrar denenecek.", detail, IsRetryable: true);
                // Clock mismatches use the same AuthBackOff kind as 73 but are not flagged
                // retryable, unlike the sequence rejection.
                case 72 or 202: return new FiscalError(FiscalErrorKind.AuthBackOff, $"PAVO_CLOCK_{code}", "Bilgisayar saati ile mali cihazın saati arasında 5 dakikadan fazla fark var. Saat ayarını düzeltin.", detail);

                // ---- malformed intent ----
                case 9 or 11 or 175 or 196: return Rejected($"PAVO_REQUEST_{code}", "Mali cihaz isteği anlamadı (veri biçimi).", detail);

                // ---- advisory: outcome unknown, idempotent replay semantics ----
                case 130: return new FiscalError(FiscalErrorKind.AmbiguousSettlement, "PAVO_130_ONGOING_SALE", "Mali cihazda devam eden bir satış var. Cihaz ekranındaki işlemi tamamlayın veya iptal edin; sonuç sonra otomatik kontrol edilecek.", detail, IsRetryable: true, RequiresRecovery: true);
                // 129 requests recovery without retry, because the sale was already sent. 130 sets
                // both flags.
                case 129: return new FiscalError(FiscalErrorKind.AmbiguousSettlement, "PAVO_129_REPEATED_ORDER_NO", "Bu satış cihaza daha önce gönderilmiş. Sonucu kontrol ediliyor.", detail, RequiresRecovery: true);

                // ---- input rejections ----
                case 21 or 22 or 23 or 24 or 25 or 26 or 27 or 28
                or 35 or 36 or 37 or 38 or 39 or 40 or 41 or 42 or 43 or 44 or 45
                or 112 or 135 or 136 or 137 or 190 or 191 or 192
                or 209 or 213 or 219 or 220:
                    return Rejected($"PAVO_VALIDATION_{code}", "Mali cihaz satış verisini reddetti (tutar/KDV/kalem doğrulaması).", detail);
                // Amount-limit rejections that need customer data, grouped under PAVO_CUSTOMER_
                // plus the numeric code.
                case 46 or 47 or 48 or 49 or 50 or 51 or 52 or 53 or 54 or 55 or 56 or 57 or 58
                or 110 or 198:
                    return Rejected($"PAVO_CUSTOMER_{code}", "Mali cihaz müşteri bilgisi olmadan bu satışı kabul etmiyor (tutar limiti).", detail);
                // Payment-data rejections, grouped under PAVO_PAYMENT_ plus the numeric code.
                case 59 or 60 or 61 or 62 or 63 or 64 or 65 or 66 or 67 or 68 or 69
                or 119 or 120 or 167 or 186 or 210:
                    return Rejected($"PAVO_PAYMENT_{code}", "Mali cihaz ödeme bilgisini reddetti.", detail);
                // 17 and 18 mean the selected payment mediator is not defined on the terminal.
                case 17 or 18:
                    return Rejected($"PAVO_MEDIATOR_{code}", "Seçilen ödeme aracı bu terminalde tanımlı değil.", detail);
                // Unsent offline sales on the device block new sales for these codes.
                case 188 or 206 or 207 or 208:
                    return Rejected($"PAVO_OFFLINE_LIMIT_{code}", "Cihazda gönderilmemiş çevrimdışı satışlar var; yeni satış açılamıyor. Cihazı internete bağlayın.", detail);
                case 189: return Rejected("PAVO_189_LOW_BATTERY", "Mali cihazın şarjı satış için yetersiz. Cihazı şarja takın.", detail);
                case 218: return Rejected("PAVO_218_NO_NETWORK", "Mali cihazın ağ bağlantısı yok.", detail);
                case 199: return Rejected("PAVO_199_EOD_REQUIRED", "Cihazda gün sonu (Z raporu) alınması gerekiyor.", detail);
                case 216 or 217: return Rejected($"PAVO_NO_CARD_MEDIATOR_{code}", "Cihazda kullanılabilir kredi kartı ödeme aracı yok.", detail);

                // ---- cancel/refund ----
                case 1: return Rejected("PAVO_1_SALE_NOT_FOUND", "Satış cihazda bulunamadı.", detail);
                case 2: return Rejected("PAVO_2_NOT_INTEGRATION_SALE", "Bu satış POS entegrasyonu üzerinden yapılmamış; cihazdan iptal edilmelidir.", detail);
                case 3: return Rejected("PAVO_3_NOT_CANCELLABLE", "Bu satış cihaz tarafından iptal edilemez.", detail);
                case 6: return Rejected("PAVO_6_SALE_NOT_COMPLETED", "Satış tamamlanmadığı için iptal/iade yapılamaz.", detail);
                case 228: return Rejected("PAVO_228_NO_PENDING_SALES", "Cihazda askıda bekleyen satış yok.", detail);
                case 100: return Rejected("PAVO_100_OFFLINE_QUEUE_EMPTY", "Cihazda gönderilmemiş çevrimdışı satış yok.", detail);
                // 145 is the only cancel/refund code routed through Busy, so it is ambiguous and
                // retryable rather than rejected.
                case 145: return Busy("PAVO_145_ONGOING_CANCELLATION", "Cihazda devam eden bir iptal işlemi var.", detail);
                case 111 or 172 or 200: return Rejected($"PAVO_REFUND_{code}", "Mali cihaz iade tutarını kabul etmedi.", detail);
                case 161: return Rejected("PAVO_161_RETURN_APP_MISSING", "Bu mali cihazda iade belgesi (İade Bilgi Fişi) tanımlı değil; iade cihaz üzerinden yapılamıyor. Pavo yetkilinizden terminale iade uygulamasını tanımlamasını isteyin.", detail);

                // ---- app config ----
                case 32 or 178:
                    return Rejected($"PAVO_DOCTYPE_{code}", "Gönderilen belge tipi bu terminalde tanımlı satış uygulamalarıyla eşleşmiyor.", detail);

                // ---- user aborted at device ----
                case 19 or 101:
                    // A user abort at the device maps to Abandoned with no retry flag.
                    return new FiscalError(FiscalErrorKind.Abandoned, $"PAVO_ABANDONED_{code}", "İşlemden cihaz üzerinden vazgeçildi.", detail);
            }
        }

        // For an unlisted code such as 999 the result is "PAVO_999" with the caller's message or
        // the default. Unmapped marks that the code was not in the table.
        return new FiscalError(FiscalErrorKind.DefiniteRejection, code is null ? "PAVO_UNKNOWN" : $"PAVO_{code}", baseMessage, detail, Unmapped: true);
    }

    /// <summary>
    /// Shared shape for transient device conditions: AmbiguousSettlement with IsRetryable set.
    /// </summary>
    private static FiscalError Busy(string code, string userMessage, string detail)
        => new(FiscalErrorKind.AmbiguousSettlement, code, userMessage, detail, IsRetryable: true);

    /// <summary>
    /// Sets neither the retry nor the recovery flag, so the request is treated as definitively
    /// refused.
    /// </summary>
    private static FiscalError Rejected(string code, string userMessage, string detail)
        => new(FiscalErrorKind.DefiniteRejection, code, userMessage, detail);

    /// <summary>
    /// Null yields an empty string. Bodies over 400 characters keep the first 400 plus an ellipsis,
    /// so a 1000-character body becomes 401 characters.
    /// </summary>
    private static string Truncate(string? value)
        => value is null ? "" : value.Length > 400 ? value[..400] + "…" : value;
}
