/*
 * Holds the kiosk's runtime settings as an immutable record, together with an exception that
 * carries a machine-readable error code and a status code. The record also provides the allowed
 * string values for service modes and sold-out display, the fixed lists of presets and languages,
 * and a built-in Default instance marked with Source "default".
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>Kiosk modundaki doğrulama hataları.</summary>
public sealed class KioskValidationException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message. When statusCode is omitted it falls back to 400.
    /// </summary>
    public KioskValidationException(string code, string message, int statusCode = 400)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
}

/// <summary>
/// Kiosk modunun çalışma-zamanı ayarları.
/// <see cref="Presets"/> ve <see cref="Languages"/> desteklenen işletme türlerini ve dilleri listeler.
/// </summary>
public sealed record KioskConfig(
    bool Enabled,
    IReadOnlyList<string> ServiceModes,
    string DefaultLanguage,
    IReadOnlyList<string> AllowedLanguages,
    int IdleTimeoutSeconds,
    int IdlePromptSeconds,
    int SuccessTimeoutSeconds,
    bool AllowSearch,
    bool AllowUpsell,
    bool AllowCombo,
    bool ShowAllergens,
    string SoldOutDisplay,
    long MaxOrderTotalMinor,
    string? ReceiptMessage,
    string? ThemeJson,
    string BusinessPreset,
    bool ForcedOutOfService,
    string Source)
{
    /// <summary>
    /// These are upper-case literal values, and Default turns on both modes.
    /// </summary>
    public const string ServiceModeDineIn = "DINE_IN";
    public const string ServiceModeTakeaway = "TAKEAWAY";
    public const string SoldOutHidden = "HIDDEN";
    public const string SoldOutDisabled = "DISABLED";

    /// <summary>
    /// Default's BusinessPreset "QSR" is the first entry. Default allows only "tr" and "en" of
    /// these three languages.
    /// </summary>
    public static readonly IReadOnlyList<string> Presets = new[] { "QSR", "CAFE", "DESSERT", "BAKERY", "SELF_SERVICE" };
    public static readonly IReadOnlyList<string> Languages = new[] { "tr", "en", "ar" };

    /// <summary>
    /// One shared instance is created at type initialization. MaxOrderTotalMinor is given in minor
    /// units, so in a two-decimal currency 700_000 means 7,000.00.
    /// </summary>
    public static KioskConfig Default { get; } = new(
        Enabled: true,
        ServiceModes: new[] { ServiceModeDineIn, ServiceModeTakeaway },
        DefaultLanguage: "tr",
        AllowedLanguages: new[] { "tr", "en" },
        IdleTimeoutSeconds: 60,
        IdlePromptSeconds: 15,
        SuccessTimeoutSeconds: 15,
        AllowSearch: true,
        AllowUpsell: true,
        AllowCombo: true,
        ShowAllergens: true,
        SoldOutDisplay: SoldOutDisabled,
        MaxOrderTotalMinor: 700_000,
        ReceiptMessage: null,
        ThemeJson: null,
        BusinessPreset: "QSR",
        ForcedOutOfService: false,
        Source: "default");
}
