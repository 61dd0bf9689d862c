namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Flag selettivi the chiedono al Pavo+ quale sottoinformazioni restituire. Tutti i flag
/// sono `meta-if-present`: se il flag è `true` ma il blocco è assente nella risposta,
/// `PavoDeviceInfoData.<Block>` resta null (nessuna chiave inventata).
/// </summary>
public sealed record PavoDeviceInfoFlags(
    [property: System.Text.Json.Serialization.JsonPropertyName("serialNumber")] bool SerialNumber = true,
    [property: System.Text.Json.Serialization.JsonPropertyName("fingerPrint")] bool FingerPrint = true,
    [property: System.Text.Json.Serialization.JsonPropertyName("networkStatus")] bool NetworkStatus = true,
    [property: System.Text.Json.Serialization.JsonPropertyName("terminalSettings")] bool TerminalSettings = true,
    // Default `false`: lista terminali è info secondaria, caller vi accede con
    // flag esplicito. Evita payload pesanti per device-pairing self-healing.
    [property: System.Text.Json.Serialization.JsonPropertyName("listTerminals")] bool ListTerminals = false);

/// <summary>
/// Blocco <c>data</c> della risposta GET <c>/electronicPayment/deviceInfo</c>.
/// <para>
/// Tutti i sotto-blocchi sono opzionali — la mutua esclusività è
/// del device.
/// </para>
/// </summary>
public sealed record PavoDeviceInfoData(
    string? SerialNumber,
    string? FingerPrint,
    bool? NetworkStatus,
    PavoTerminalSettings? TerminalSettings,
    string? IPInfo,
    string? CustomerSlipHeader,
    PavoMerchantInfo? MerchantInfo,
    IReadOnlyList<string>? Errors);

/// <summary>
/// Sotto-blocco <c>terminalSettings</c> del DeviceInfo. In N86 vale metadata di diagnostica
/// (`applicationVersion`, `terminalSalesType`); in N4300 vale auth HMAC.
/// </summary>
public sealed record PavoTerminalSettings(
    string? TerminalId,
    string? SerialNumber,
    string? Model,
    string? ApplicationVersion,
    string? IsActive,
    string? TerminalSalesType,
    bool? IsUnattendedMode);

/// <summary>
/// Sotto-blocco <c>merchantInfo</c> del DeviceInfo (esercente effettivo del terminale).
/// </summary>
public sealed record PavoMerchantInfo(
    string? InvoiceTitle,
    string? InvoiceAddressText);

/// <summary>
/// Corpo POST <c>V1/electronicPayment/kioskMode</c> — toggle attended/unattended.
/// </summary>
public sealed record PavoKioskModeData(
    bool? IsAttended);

/// <summary>
/// Blocco <c>data</c> della risposta GET <c>/electronicPayment/paymentMediators</c> —
/// wrapper della lista degli acquirer disponibili sul terminale.
/// </summary>
public sealed record PavoPaymentMediatorsData(
    IReadOnlyList<PavoPaymentMediator>? PaymentMediators);
