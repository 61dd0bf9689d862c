using System.Globalization;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// ODEAL d2d API'sinin sürücünün kullandığı çağrıları; <see cref="HttpOdealApi"/> HTTP üzerinden uygular.
/// </summary>
public interface IOdealApi
{
    /// <summary>Sepeti cihaza gönderir; değer ODEAL'ın verdiği sepet kimliğidir (<c>result.id</c>).</summary>
    Task<OdealCall<long?>> CreateBasketAsync(OdealBasketRequest request, CancellationToken ct);

    /// <summary>Cihazda ödeme bekleyen sepetler; referans verilirse yalnız o sepet.</summary>
    Task<OdealCall<IReadOnlyList<OdealOpenBasket>>> ListOpenBasketsAsync(string? referenceCode, CancellationToken ct);

    /// <summary>Sepeti siler; değer false ise sepet zaten yoktu.</summary>
    Task<OdealCall<bool>> DeleteBasketAsync(string referenceCode, CancellationToken ct);

    /// <summary>Bir sepetin ödeme raporu satırları (Türkiye yerel günü aralığında).</summary>
    Task<OdealCall<IReadOnlyList<OdealTransactionRow>>> GetTransactionsAsync(string basketReferenceCode, DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>Entegrasyon profili.</summary>
    Task<OdealCall<OdealProfile>> GetProfileAsync(CancellationToken ct);

    /// <summary>Sepetin alınmış ödemesini iptal eder; değer ODEAL'ın iletisidir.</summary>
    Task<OdealCall<string?>> CancelPaymentAsync(string basketReferenceCode, CancellationToken ct);
}

/// <summary>Classified outcome of one ODEAL call.</summary>
public enum OdealCallOutcome
{
    Ok,
    /// <summary>The request was refused (4xx, or an error code in a 2xx reply).</summary>
    Rejected,
    /// <summary>401/403 or a credential error code.</summary>
    CredentialProblem,
    /// <summary>The connection could not be made: the request never reached ODEAL.</summary>
    NetworkError,
    /// <summary>5xx or 408.</summary>
    ProviderError,
    /// <summary>Timed out or no readable reply: ODEAL may have acted on the request.</summary>
    Unknown,
}

/// <summary>An open basket on the device (<c>basket/list</c>).</summary>
public sealed record OdealOpenBasket(string? ReferenceCode);

/// <summary>The integration profile (<c>profile/details</c>).</summary>
public sealed record OdealProfile(string? ProfileType, long? TerminalId, long? OrganisationId);

/// <summary>One row of the device transaction report (<c>report/transactions</c>).</summary>
public sealed record OdealTransactionRow(
    string? BasketReferenceCode,
    string? PaymentId,
    string? CurrentStatus,
    long? AmountMinor,
    string? AmountRaw,
    string? InvoiceNumber,
    string? BasketStatus)
{
    public string Describe() =>
        $"{PaymentId ?? "-"}:{CurrentStatus ?? "-"}:{AmountMinor?.ToString(CultureInfo.InvariantCulture) ?? AmountRaw ?? "-"}:{BasketStatus ?? "-"}";
}

/// <summary>Verdict of <see cref="OdealResultEvaluator.Evaluate"/>.</summary>
public enum OdealVerdictKind
{
    Pending,
    Completed,
    Cancelled,
    Conflict,
}

/// <summary>
/// Günlükteki sepetin durumu. Posting, Posted ve PostUncertain sonuçlanmamıştır; diğerleri sonuçtur.
/// </summary>
public enum OdealBasketState
{
    /// <summary>Kaydedildi, gönderiliyor.</summary>
    Posting,
    /// <summary>ODEAL sepeti aldı; ödeme bekleniyor.</summary>
    Posted,
    /// <summary>Gönderimin sonucu bilinmiyor; sepet oluşmuş olabilir.</summary>
    PostUncertain,
    /// <summary>Kesin red: sepet oluşmadı.</summary>
    NotSent,
    Completed,
    /// <summary>Cihazda iptal edildi ya da ödenmeden kapandı.</summary>
    Cancelled,
    /// <summary>Kasadan iptal edildi (sepet silindi).</summary>
    Abandoned,
    /// <summary>Çelişkili sonuç; elle doğrulama gerekir.</summary>
    Conflict,
}
