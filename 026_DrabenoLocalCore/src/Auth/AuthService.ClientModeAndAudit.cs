namespace Drabeno.LocalCore.Auth;

/// <summary>Bir kasa yerel sunucuda artık Client moddur; eski istemci session'ı düşmeli.</summary>
public sealed class TerminalConvertedToClientException : InvalidOperationException
{
    /// <summary>Sabit makine kodu — kasiyer UI eşleyebilsin.</summary>
    public const string Code = "TERMINAL_CONVERTED_TO_CLIENT";
    /// <summary>
    /// The switch endpoint returns this verbatim with Code in its 409 body. Keep both stable for
    /// the cashier UI.
    /// </summary>
    public const string UserMessage = "Bu kasa Client moda çevrilmiş; satış ana kasaya bağlı ekrandan yapılır. Bu bilgisayardaki eski kurulum kullanılamaz.";

    public TerminalConvertedToClientException(string terminalId)
        : base($"Kasa {terminalId} Client moda çevrilmiş.")
    {
    }
}

/// <summary>Denetim (Audit) tracing için bağlam verisi.</summary>
public sealed record LoginAuditContext(string? IpAddress, string CorrelationId, string? Username);
