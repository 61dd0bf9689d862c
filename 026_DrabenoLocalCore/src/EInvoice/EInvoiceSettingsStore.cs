using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Kiracının e-Belge (eConnect) ayar satırı: <c>einvoice_settings</c>. Satır yoksa entegrasyon kapalıdır.
/// </summary>
public sealed class EInvoiceSettingsStore
{
    private readonly IDbConnectionFactory _factory;

    public EInvoiceSettingsStore(IDbConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<EInvoiceSettingsRow?> GetAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<EInvoiceSettingsRow>(new CommandDefinition(
            "SELECT tenant_id AS TenantId, enabled AS Enabled, api_key AS ApiKey, username_enc AS UsernameEnc, password_enc AS PasswordEnc,\n" +
            "       credential_fingerprint AS CredentialFingerprint, firm_gb_alias AS FirmGbAlias, firm_branch_code AS FirmBranchCode,\n" +
            "       default_send_type AS DefaultSendType\n" +
            "  FROM einvoice_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Belgenin imzalandığı bağlantı parmak izi, ayardaki geçerli parmak iziyle aynı mı.</summary>
    public static bool FingerprintMatches(string fingerprint, EInvoiceSettingsRow settings) =>
        string.Equals(fingerprint, settings.CredentialFingerprint, StringComparison.Ordinal);

    /// <summary>Metin zaman: boş ya da çözülemeyen → null; ofsetsiz metin UTC okunur.</summary>
    public static DateTimeOffset? ParseTime(string? text) =>
        string.IsNullOrWhiteSpace(text) || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? null : value;
}

public sealed class EInvoiceSettingsRow
{
    public string TenantId { get; set; } = string.Empty;
    public long Enabled { get; set; }
    public string? ApiKey { get; set; }
    public string? UsernameEnc { get; set; }
    public string? PasswordEnc { get; set; }
    public string? CredentialFingerprint { get; set; }
    public string? FirmGbAlias { get; set; }
    public string? FirmBranchCode { get; set; }
    public string? DefaultSendType { get; set; }

    public bool IsEnabled => Enabled != 0;

    /// <summary>Anahtar, kullanıcı adı ve şifrenin üçü de kayıtlıysa true.</summary>
    public bool HasCredentials =>
        !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(UsernameEnc) && !string.IsNullOrWhiteSpace(PasswordEnc);
}
