using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// PlusPay durum kelimeleri ve sürücünün kalıcı hata kodlarının karşılıkları.
/// </summary>
public static class PlusPayCodeMap
{
    /// <summary>
    /// Durum kelimesi verilen köke eşit ya da onunla başlıyorsa doğrudur: "CANCELLED" → CANCEL,
    /// "failed" → FAIL. Boş durum hiçbir köke uymaz.
    /// </summary>
    public static bool Is(string? status, string word)
    {
        var normalized = (status ?? string.Empty).Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
        return normalized.Length > 0 && normalized.StartsWith(word, StringComparison.Ordinal);
    }

    /// <summary>Kayıtlı PLUSPAY_* kodunun sürücü durumu; kodu üreten yerdeki durumla aynıdır.</summary>
    public static FiscalCondition Classify(string code) => code switch
    {
        "PLUSPAY_AUTH" or "PLUSPAY_DEVICE_UNKNOWN" => FiscalCondition.AuthFailure,
        "PLUSPAY_UNREACHABLE" or "PLUSPAY_DEVICE_OFFLINE" => FiscalCondition.ConnectionFailed,
        "PLUSPAY_ORDER_IN_FLIGHT" or "PLUSPAY_PAYMENT_IN_PROGRESS" or "PLUSPAY_RATE_LIMITED" => FiscalCondition.OperationInProgress,
        "PLUSPAY_CARD_DECLINED" => FiscalCondition.NoFunds,
        "PLUSPAY_CANCELLED_ON_DEVICE" or "PLUSPAY_CANCELLED_BY_CASHIER" => FiscalCondition.Cancelled,
        "PLUSPAY_ALREADY_PAID" => FiscalCondition.AlreadyCompleted,
        "PLUSPAY_VAT_UNSUPPORTED" => FiscalCondition.VatRateDisabled,
        "PLUSPAY_TOTAL_MISMATCH" => FiscalCondition.TotalMismatch,
        "PLUSPAY_REQUEST_INVALID" or "PLUSPAY_CANCEL_REJECTED" or "PLUSPAY_NOT_CONFIGURED" or "PLUSPAY_SANDBOX"
            or "PLUSPAY_JOURNAL" or "PLUSPAY_UNSUPPORTED" or "PLUSPAY_PAYMENT_UNSUPPORTED" => FiscalCondition.InvalidRequest,
        _ => FiscalCondition.Unknown,
    };
}
