namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>endpoint/frontend/servis modül erişim sınırı için ortak karar sonucu.</summary>
public sealed record ModuleAccessResult(bool IsAllowed, string ModuleKey, string ReasonCode, string UserMessage)
{
    /// <summary>
    /// Allowed results carry an empty message, since the filter only returns UserMessage to the
    /// client on denial.
    /// </summary>
    public static ModuleAccessResult Allow(string moduleKey) =>
        new(true, moduleKey, "MODULE_LICENSED", string.Empty);

    /// <summary>
    /// NonOperational reuses this reason code, so clients can tell the two denials apart only by
    /// the message.
    /// </summary>
    public static ModuleAccessResult NotLicensed(string moduleKey) =>
        new(false, moduleKey, "MODULE_NOT_LICENSED", "Bu özellik mevcut lisansınızda bulunmuyor.");

    /// <summary>Lisans/tenant durumu operasyonel değilken verilen mesajla red sonucu döner.</summary>
    public static ModuleAccessResult NonOperational(string moduleKey, string userMessage) =>
        new(false, moduleKey, "MODULE_NOT_LICENSED", userMessage);
}
