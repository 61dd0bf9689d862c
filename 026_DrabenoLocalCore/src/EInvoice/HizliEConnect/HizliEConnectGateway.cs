namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

public enum EConnectCallOutcome
{
    Ok,
    /// <summary>Bağlanılamadı/DNS/handshake — istek gittiğine dair hiç kanıt yok,
    /// yeniden denemek güvenli.</summary>
    NotReached,
    Unauthorized,
    /// <summary>Sunucu isteği reddetti — yenisi aynı sonucu verir.</summary>
    Rejected,
    /// <summary>
    /// The resend note on NotReached does not cover this outcome, so it is not marked as safe to
    /// retry.
    /// </summary>
    Indeterminate,
    NotConfigured,
    /// <summary>Sağlayıcı yanıt verdi ama gövdesi okunamadı.</summary>
    Failed,
}

public interface IEInvoiceCredentialSource
{
    Task<EConnectCredentials> LoadAsync(string tenantId, CancellationToken ct);
}
