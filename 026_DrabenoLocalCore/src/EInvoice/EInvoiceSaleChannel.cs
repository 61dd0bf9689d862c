using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Drabeno.DeviceSdk;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Fiscal;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>e-Belge kanalı kesimi: cihaz (yazarkasa eConnect) öncelikli, eConnect_API'ye devir fallback'i. OzelEntegrator v17.3 fatura
/// kesim şekil paritesi (`/v1/invoices` hizası, istemci eConnect_API'ye). Dahili arayüz — Api'de iki `EInvoiceController` adlı tip çakışmasın diye.</summary>
internal sealed class EInvoiceSaleChannel
{
    /// <summary>kart + e-belge + ÖKC: hiçbir kol yürütülmeden reddedilen satış için ödeme geri alma zorunlu.</summary>
    public const string CardViaOkcMessage = "e-Belge (e-Arşiv / e-Fatura) satışında kart ödemesi yazarkasanın (ÖKC) kart terminalinden alınamaz. Kart ödemesini harici POS cihazından alın ya da ödeme türünü değiştirin.";

    private readonly EInvoiceSettingsStore _settings;
    private readonly FiscalCoordinator _fiscal;

    public EInvoiceSaleChannel(EInvoiceSettingsStore settings, FiscalCoordinator fiscal)
    {
        _settings = settings;
        _fiscal = fiscal;
    }

    /// <summary>Kanal kararı: önce cihaz müşteri faturası destekliyor mu (ÖKC), değilse eConnect etkin ve kimlik bilgileri var mı; ikisi de yoksa Unavailable.</summary>
    public async Task<EInvoiceSaleChannelDecision> ResolveAsync(AuthenticatedScope scope, string? fiscalDeviceProfileId, CancellationToken ct)
    {
        // A blank or whitespace profile id is passed as null rather than as an empty id.
        var device = await _fiscal.DescribeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId,
            string.IsNullOrWhiteSpace(fiscalDeviceProfileId) ? null : fiscalDeviceProfileId, ct);
        // A device that supports customer invoices wins even if eConnect is configured; settings
        // are not read then, so the decision carries null Settings.
        if (device.SupportsCustomerInvoice)
            return new EInvoiceSaleChannelDecision(EInvoiceSaleRoute.Device, device, null);
        var settings = await _settings.GetAsync(scope.TenantId, ct);
        // When eConnect is disabled or has no credentials, the settings are still returned with
        // Unavailable.
        return settings is { IsEnabled: true, HasCredentials: true }
            ? new EInvoiceSaleChannelDecision(EInvoiceSaleRoute.EConnect, device, settings)
            : new EInvoiceSaleChannelDecision(EInvoiceSaleRoute.Unavailable, device, settings);
    }

    /// <summary>İnce indirgeme: cihaz gerçekten kart terminaline sahip mi (entegratörlü sağlayıcı, mock değil). Mock, e-belge fikstürlerinde karta dokunmayan kontrol turudur.</summary>
    public static bool DeviceTakesCards(FiscalDeviceDescription device) =>
        device.IntegrationEnabled && !string.IsNullOrWhiteSpace(device.Provider) && !string.Equals(device.Provider, "mock-fiscal", StringComparison.Ordinal);

    /// <summary>Kart bacağı bu satış yolunda ÖKC terminalinden alınır mı: sistem-alma ve harici-POS dışı bir kart bacağı kesimde ÖKC'ye sorulacaktır.</summary>
    public static bool IsOkcCardLeg(string method, bool externallyCollected, bool okcDisi) =>
        string.Equals(method, "CARD", StringComparison.Ordinal) && !externallyCollected && !okcDisi;

    /// <summary>Hedef fatura türü çözümü (`SalesService::CreateEInvoiceSaleDispatchAsync` hizası): <c>kind</c> zorunlu; gönderim şekli açık değer ya da e-posta/ayar kuralı.</summary>
    public static (SaleEInvoicePlan? Plan, EInvoiceSaleError? Error) BuildPlan(EInvoiceSaleRequest request, FiscalInvoiceCustomer customer, EInvoiceSettingsRow settings)
    {
        // Trimming and invariant upper-casing let " efatura " match EFATURA.
        var requestedKind = request?.Kind?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(requestedKind))
            return (null, new EInvoiceSaleError(400, "EINVOICE_KIND_REQUIRED", "e-Belge türü (e-Fatura / e-Arşiv) seçilmeli; önce mükellef sorgusunu yapın."));
        // Both failures reuse one code and differ only in the message.
        if (requestedKind != "EFATURA" && requestedKind != "EARSIV")
            return (null, new EInvoiceSaleError(400, "EINVOICE_KIND_REQUIRED", "e-Belge türü EFATURA ya da EARSIV olmalı."));
        // The message ties this tax number to the final consumer; e-Arşiv is still allowed for it.
        if (requestedKind == "EFATURA" && customer.TaxNumber == "11111111111")
            return (null, new EInvoiceSaleError(400, "EINVOICE_KIND_REQUIRED", "Nihai tüketici için e-Fatura kesilemez; e-Arşiv seçin."));
        // The null-forgiving operator holds because a null request leaves the kind empty and has
        // already returned above.
        var destinationAlias = string.IsNullOrWhiteSpace(request!.Alias) ? null : request.Alias.Trim();
        if (requestedKind == "EFATURA" && destinationAlias == null)
            return (null, new EInvoiceSaleError(400, "EINVOICE_ALIAS_REQUIRED", "e-Fatura için alıcının posta kutusu etiketi (alias) seçilmeli."));
        string? requestedSendType = null;
        if (!string.IsNullOrWhiteSpace(request.SendType))
        {
            requestedSendType = request.SendType.Trim().ToUpperInvariant();
            // This check runs for both kinds, so an invalid send type rejects an e-Fatura even
            // though its send type is then fixed.
            if (requestedSendType is not ("KAGIT" or "ELEKTRONIK"))
                return (null, new EInvoiceSaleError(400, "EINVOICE_SEND_TYPE_INVALID", "Gönderim şekli KAGIT ya da ELEKTRONIK olmalı."));
        }
        var hasEmail = !string.IsNullOrWhiteSpace(customer.Email);
        if (requestedKind == "EARSIV" && requestedSendType == "ELEKTRONIK" && !hasEmail)
            return (null, new EInvoiceSaleError(400, "EINVOICE_SEND_TYPE_INVALID", "Elektronik gönderim için alıcının e-posta adresi zorunludur."));
        // e-Fatura is always ELEKTRONIK and ignores any requested send type. For e-Arşiv an
        // explicit value wins; otherwise a KAGIT setting forces paper even when an email exists,
        // while an ELEKTRONIK, blank or unknown setting yields ELEKTRONIK only if the recipient
        // has an email and KAGIT otherwise. Only this defaulted path downgrades to paper silently,
        // because an explicit ELEKTRONIK without email has already been rejected.
        var selectedSendType = requestedKind == "EFATURA"
            ? "ELEKTRONIK"
            : (requestedSendType
               ?? settings.DefaultSendType?.Trim().ToUpperInvariant() switch
               {
                   "KAGIT" => "KAGIT",
                   "ELEKTRONIK" => hasEmail ? "ELEKTRONIK" : "KAGIT",
                   _ => hasEmail ? "ELEKTRONIK" : "KAGIT",
               });
        // NumberStyles.None accepts digits only, so "012" gives 12, while " 12", "-1", "+5", a
        // null string or a value above int.MaxValue all give a null branch code instead of failing
        // the plan.
        int? branchCode = int.TryParse(settings.FirmBranchCode, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedBranch) ? parsedBranch : null;
        return (new SaleEInvoicePlan(
            Kind: requestedKind,
            AppType: requestedKind == "EFATURA" ? 1 : 3,
            ProfileId: requestedKind == "EFATURA" ? "TEMELFATURA" : "EARSIVFATURA",
            DestinationAlias: requestedKind == "EFATURA" ? destinationAlias : null,
            SendType: selectedSendType,
            SourceUrn: string.IsNullOrWhiteSpace(settings.FirmGbAlias) ? null : settings.FirmGbAlias.Trim(),
            BranchCode: branchCode,
            CredentialFingerprint: settings.CredentialFingerprint), null);
    }
}

/// <summary>Kanal kararı — <c>Route</c> hangi gönderim yolu uygulanacağını, <c>Device</c> satıştaki yazarkasa terminali bilgisini, <c>Settings</c> (varsa) eConnect ayar satırını taşır.</summary>
internal sealed record EInvoiceSaleChannelDecision(EInvoiceSaleRoute Route, FiscalDeviceDescription Device, EInvoiceSettingsRow? Settings);

/// <summary>satış-yolu e-belge gönderim isteği. <c>Kind</c> boş verilirse 400 ile reddedilir; <c>SendType</c> verilmezse
/// e-posta/ayar kuralı tayin edilir.</summary>
public sealed record EInvoiceSaleRequest(string? Kind = null, string? Alias = null, string? SendType = null);

/// <summary>devir hatası: HTTP karşılığı <c>{ code, message }</c> hizalı; <c>Code</c> ile çağıranı (ör. satışı iptal eden)
/// ayırt edebilir, <c>Message</c> gösterilebilir. Yapılandırılmış 502 zarfı: ham yönlendirici gövdesi YOK.</summary>
public sealed record EInvoiceSaleError(int StatusCode, string Code, string Message)
{
    public IResult ToResult() => Results.Json(new { code = Code, message = Message }, statusCode: StatusCode);
}

/// <summary>Hedef fatura türünün tüm girdilerle çözümü — <c>eConnect_API</c> sendinvoice gövdesine doğrudan beslenebilir. <c>AppType</c> 1=e-Fatura, 3=e-Arşiv.</summary>
public sealed record SaleEInvoicePlan(string Kind, int AppType, string ProfileId, string? DestinationAlias, string SendType, string? SourceUrn, int? BranchCode, string? CredentialFingerprint = null)
{
    /// <summary>e-Arşiv ise true; AppType'tan türetilir.</summary>
    public bool IsEArsiv => AppType == 3;
}
