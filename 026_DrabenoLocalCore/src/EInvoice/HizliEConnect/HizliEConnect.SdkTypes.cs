/*
 * Defines the result wrapper, the credential record and the client interface for an e-invoice
 * service. Every API method returns EConnectCall<T>, which carries an outcome together with either
 * a value or a message and detail. Callers branch on Ok or on DefinitelyNotProcessed, and
 * As<TOther> passes a failure on to a different result type. The two inbox methods have default
 * bodies that return NotConfigured, so an implementation that does not override them reports the
 * inbox as absent.
 */
using System.Globalization;

namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

/// Servis çağrısının sonucu: başarıda değer, aksi hâlde sonuç türü, mesaj ve ayrıntı.
public sealed record EConnectCall<T>(EConnectCallOutcome Outcome, T? Value, string? Message, string? Detail)
{
    public bool Ok => Outcome == EConnectCallOutcome.Ok;

    /// Servisin isteği kesinlikle işlemediği sonuçlar.
    public bool DefinitelyNotProcessed =>
        Outcome is EConnectCallOutcome.Unauthorized
            or EConnectCallOutcome.Rejected
            or EConnectCallOutcome.NotReached
            or EConnectCallOutcome.NotConfigured;

    /// <summary>
    /// A success has a null message and detail, so Describe returns just "Ok".
    /// </summary>
    public static EConnectCall<T> Success(T value) =>
        new(EConnectCallOutcome.Ok, value, null, null);

    /// Sonucu değeri olmadan başka bir tipe taşır.
    public EConnectCall<TOther> As<TOther>() =>
        new(Outcome, default, Message, Detail);

    /// <summary>
    /// Null parts format as empty strings, so Rejected with only the message "x" gives "Rejected x"
    /// after Trim.
    /// </summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture, $"{Outcome} {Message} {Detail}").Trim();

    /// <summary>
    /// Only the outcome is shown, so Value, Message and Detail stay out of the text when the record
    /// is logged or interpolated.
    /// </summary>
    public override string ToString() => $"EConnectCall {{ Outcome = {Outcome} }}";
}

/// ToString yalnız adresi gösterir; anahtar ve şifreli kimlik bilgileri loga düşmez.
public sealed record EConnectCredentials(string BaseUrl, string ApiKey, string UsernameEnc, string PasswordEnc)
{
    /// <summary>
    /// This replaces the record's generated ToString, which would print every property.
    /// </summary>
    public override string ToString() => "EConnectCredentials { BaseUrl = " + BaseUrl + " }";
}

public interface IHizliEConnectApi
{
    Task<EConnectCall<LoginOutput>> LoginAsync(EConnectCredentials credentials, CancellationToken ct);

    Task<EConnectCall<LoginOutput>> LoginAsync(string tenantId, CancellationToken ct);

    void InvalidateToken(string tenantId);

    Task<EConnectCall<GibUserList>> GetGibUserListAsync(
        string tenantId, int appType, string type, string identifier, CancellationToken ct);

    Task<EConnectCall<IReadOnlyList<OutputInvoiceModel>>> SendInvoiceModelAsync(
        string tenantId, IReadOnlyList<InputInvoiceModel> invoices, CancellationToken ct);

    Task<EConnectCall<DocumentList>> GetDocumentListGuidAsync(
        string tenantId, int appType, IReadOnlyList<string> guids, CancellationToken ct);

    Task<EConnectCall<DocumentContent>> GetDocumentFileAsync(
        string tenantId, int appType, string uuid, string tur, CancellationToken ct);

    Task<EConnectCall<InvoiceIdAndDateModel>> GetLastInvoiceIdAndDateAsync(
        string tenantId, int appType, string seri, CancellationToken ct);

    Task<EConnectCall<ResponseMessage>> CancelDocumentAsync(
        string tenantId, CancelDocumentInput input, CancellationToken ct);

    Task<EConnectCall<CreditInfo>> GetCustomerCreditCountAsync(
        string tenantId, string vknTckn, CancellationToken ct);

    /// Gelen kutusunu desteklemeyen istemcilerde varsayılan olarak "yapılandırılmadı" döner.
    public Task<EConnectCall<DocumentList>> GetDocumentListAsync(
        string tenantId, GetDocumentListQuery query, CancellationToken ct) =>
        Task.FromResult(new EConnectCall<DocumentList>(
            EConnectCallOutcome.NotConfigured, null, "Gelen kutusu bu istemcide yok.", null));

    /// <summary>
    /// A default interface member like this is reachable only through a reference typed as
    /// IHizliEConnectApi, not through the implementing class.
    /// </summary>
    public Task<EConnectCall<ResponseMessage>> SendApplicationResponseAsync(
        string tenantId, SendApplicationResponseInput input, CancellationToken ct) =>
        Task.FromResult(new EConnectCall<ResponseMessage>(
            EConnectCallOutcome.NotConfigured, null, "Gelen kutusu bu istemcide yok.", null));
}
