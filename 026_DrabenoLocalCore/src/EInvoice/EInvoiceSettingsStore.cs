/*
 * Reads and writes a tenant's single e-document settings row in einvoice_settings and serves it as
 * credentials, as an API response and as the basis of a connection fingerprint. Writes are upserts
 * keyed on tenant_id that set only their own columns, so preference, credential and login updates
 * do not overwrite each other. When no row exists, ToResponse returns disabled, no credentials and
 * the default prefixes. Fingerprint is a SHA-256 hash of the lower-cased base URL without trailing
 * slashes joined to the trimmed VKN, and FingerprintMatches compares it ordinally with the stored
 * value.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Kiracının e-Belge (eConnect) ayar satırı: <c>einvoice_settings</c>. Satır yoksa entegrasyon kapalıdır.
/// </summary>
public sealed class EInvoiceSettingsStore : IEInvoiceCredentialSource
{
    /// <summary>
    /// No connection is kept: each call creates, opens and disposes its own.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// The dialect is used only to shape the timestamp columns selected in GetAsync.
    /// </summary>
    private readonly SqlDialect _dialect;

    public EInvoiceSettingsStore(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// Returns null when the tenant has no row, which callers treat as the integration being off.
    /// </summary>
    public async Task<EInvoiceSettingsRow?> GetAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Time columns come back as dialect-formatted text and are parsed later by ParseTime.
        // Blank or unparseable text becomes null, and text without an offset is read as UTC.
        return await conn.QuerySingleOrDefaultAsync<EInvoiceSettingsRow>(new CommandDefinition(
            "SELECT tenant_id AS TenantId, enabled AS Enabled, api_key AS ApiKey, username_enc AS UsernameEnc, password_enc AS PasswordEnc,\n" +
            "       credential_fingerprint AS CredentialFingerprint, firm_gb_alias AS FirmGbAlias, firm_branch_code AS FirmBranchCode,\n" +
            "       default_send_type AS DefaultSendType, prefix_earsiv AS PrefixEArsiv, prefix_efatura AS PrefixEFatura,\n" +
            "       base_url AS BaseUrl, provider AS Provider, firm_vkn AS FirmVkn, firm_title AS FirmTitle, firm_tax_office AS FirmTaxOffice,\n" +
            $"       last_error AS LastError, {_dialect.TimestampAsText("last_login_at")} AS LastLoginAt, {_dialect.TimestampAsText("updated_at")} AS UpdatedAt\n" +
            "  FROM einvoice_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Kayıtlı kimlik; eksik alanlar boş metin olarak döner (istemci bunu "yapılandırılmadı" sayar).</summary>
    public async Task<EConnectCredentials> LoadAsync(string tenantId, CancellationToken ct)
    {
        var row = await GetAsync(tenantId, ct).ConfigureAwait(false);
        // Null fields become empty strings, so a missing row and a blank field look the same to
        // the caller.
        return new EConnectCredentials(row?.BaseUrl ?? "", row?.ApiKey ?? "", row?.UsernameEnc ?? "", row?.PasswordEnc ?? "");
    }

    /// <summary>Ayar yanıtı (seri durumları çağıranca eklenir).</summary>
    public async Task<EInvoiceSettingsResponse> GetResponseAsync(string tenantId, CancellationToken ct) =>
        ToResponse(await GetAsync(tenantId, ct).ConfigureAwait(false));

    /// <summary>Satır yoksa varsayılanlar: kapalı, kimliksiz, varsayılan önekler.</summary>
    public static EInvoiceSettingsResponse ToResponse(EInvoiceSettingsRow? row) => new(
        row?.IsEnabled ?? false,
        row?.Provider ?? EInvoiceConstants.ProviderHizli,
        row?.BaseUrl ?? "",
        row?.HasCredentials ?? false,
        string.IsNullOrEmpty(row?.ApiKey) ? "" : new string('*', Math.Max(0, row.ApiKey.Length - 4)) + row.ApiKey[Math.Max(0, row.ApiKey.Length - 4)..],
        new EInvoiceFirm(row?.FirmVkn!, row?.FirmTitle!, row?.FirmTaxOffice!, row?.FirmGbAlias!, row?.FirmBranchCode!),
        row?.PrefixEArsiv ?? EInvoiceConstants.DefaultPrefixEArsiv,
        row?.PrefixEFatura ?? EInvoiceConstants.DefaultPrefixEFatura,
        row?.DefaultSendType ?? EInvoiceConstants.SendTypeAuto,
        ParseTime(row?.LastLoginAt),
        row?.LastError!,
        ParseTime(row?.UpdatedAt),
        [],
        []);

    /// <summary>Önek bu kiracıda diğer belge türünün serisinde numara kesmiş mi.</summary>
    public async Task<bool> IsPrefixUsedByOtherAppTypeAsync(string tenantId, string prefix, int appType, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only series that have issued at least one number count. An untouched row for another
        // document type with last_seq 0 does not mark the prefix as used.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM einvoice_series WHERE tenant_id=@TenantId AND prefix=@Prefix AND app_type<>@AppType AND last_seq>0",
            new { TenantId = tenantId, Prefix = prefix, AppType = appType }, cancellationToken: ct)).ConfigureAwait(false) > 0;
    }

    /// <summary>Açık/kapalı, önekler ve gönderim şekli; null alan saklananı korur.</summary>
    public Task UpdatePreferencesAsync(string tenantId, EInvoiceSettingsUpdateRequest request, string userId, DateTimeOffset now, CancellationToken ct) =>
        ExecuteAsync(
            "INSERT INTO einvoice_settings (tenant_id, enabled, prefix_earsiv, prefix_efatura, default_send_type, updated_at)\n" +
            "VALUES (@TenantId, COALESCE(@Enabled, 0), @PrefixEArsiv, @PrefixEFatura, @SendType, @Now)\n" +
            "ON CONFLICT (tenant_id) DO UPDATE SET enabled=COALESCE(@Enabled, einvoice_settings.enabled),\n" +
            "       prefix_earsiv=COALESCE(@PrefixEArsiv, einvoice_settings.prefix_earsiv), prefix_efatura=COALESCE(@PrefixEFatura, einvoice_settings.prefix_efatura),\n" +
            "       default_send_type=COALESCE(@SendType, einvoice_settings.default_send_type), updated_at=@Now",
            new
            {
                TenantId = tenantId, Enabled = request.Enabled is { } on ? (on ? 1 : 0) : (int?)null, request.PrefixEArsiv,
                request.PrefixEFatura, SendType = request.DefaultSendType, Now = now,
            }, ct);

    /// <summary>Sağlayıcının kabul ettiği kimlik, adres ve firma yazılır; parmak izi adres + VKN'den.</summary>
    public Task SaveCredentialsAsync(string tenantId, EConnectCredentials credentials, EInvoiceFirm firm, string userId, DateTimeOffset now, CancellationToken ct) =>
        ExecuteAsync(
            "INSERT INTO einvoice_settings (tenant_id, enabled, provider, base_url, api_key, username_enc, password_enc, credential_fingerprint,\n" +
            "       firm_vkn, firm_title, firm_tax_office, firm_gb_alias, firm_branch_code, last_login_at, updated_at)\n" +
            "VALUES (@TenantId, 0, @Provider, @BaseUrl, @ApiKey, @UsernameEnc, @PasswordEnc, @Fingerprint, @Vkn, @Title, @TaxOffice, @GbAlias, @BranchCode, @Now, @Now)\n" +
            "ON CONFLICT (tenant_id) DO UPDATE SET provider=@Provider, base_url=@BaseUrl, api_key=@ApiKey, username_enc=@UsernameEnc,\n" +
            "       password_enc=@PasswordEnc, credential_fingerprint=@Fingerprint, firm_vkn=@Vkn, firm_title=@Title, firm_tax_office=@TaxOffice,\n" +
            "       firm_gb_alias=@GbAlias, firm_branch_code=@BranchCode, last_login_at=@Now, last_error=NULL, updated_at=@Now",
            new
            {
                TenantId = tenantId, Provider = EInvoiceConstants.ProviderHizli, credentials.BaseUrl, credentials.ApiKey, credentials.UsernameEnc,
                credentials.PasswordEnc, Fingerprint = Fingerprint(credentials.BaseUrl, firm.Vkn), firm.Vkn, firm.Title, firm.TaxOffice,
                firm.GbAlias, firm.BranchCode, Now = now,
            }, ct);

    /// <summary>Belgelerin imzaladığı bağlantı: adres (sondaki / olmadan, küçük harf) ve firma VKN'si.</summary>
    public static string Fingerprint(string baseUrl, string? vkn) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(baseUrl.Trim().TrimEnd('/').ToLowerInvariant() + "|" + vkn?.Trim())));

    /// <summary>
    /// Firm details, the enabled flag and preferences stay. With the fingerprint set to NULL,
    /// FingerprintMatches returns false for any non-null document fingerprint.
    /// </summary>
    public Task ClearCredentialsAsync(string tenantId, string userId, DateTimeOffset now, CancellationToken ct) =>
        ExecuteAsync(
            "UPDATE einvoice_settings SET api_key=NULL, username_enc=NULL, password_enc=NULL, credential_fingerprint=NULL, updated_at=@Now WHERE tenant_id=@TenantId",
            new { TenantId = tenantId, Now = now }, ct);

    /// <summary>
    /// Removes the tenant's cached entries from einvoice_gib_user_cache.
    /// </summary>
    public Task ClearGibCacheAsync(string tenantId, CancellationToken ct) =>
        ExecuteAsync("DELETE FROM einvoice_gib_user_cache WHERE tenant_id=@TenantId", new { TenantId = tenantId }, ct);

    /// <summary>
    /// Deletes every series counter for the tenant. AllocateAsync then recreates a row at 0 and
    /// starts again from 1, unless a later sync flags the series first.
    /// </summary>
    public Task ClearSeriesAsync(string tenantId, CancellationToken ct) =>
        ExecuteAsync("DELETE FROM einvoice_series WHERE tenant_id=@TenantId", new { TenantId = tenantId }, ct);

    /// <summary>Bağlantı testinin sonucu: başarıda firma bilgisi ve giriş zamanı, başarısızlıkta hata metni.</summary>
    public Task RecordLoginAsync(string tenantId, EInvoiceFirm? firm, string? error, DateTimeOffset now, CancellationToken ct) =>
        ExecuteAsync(firm is null
                ? "UPDATE einvoice_settings SET last_error=@Error WHERE tenant_id=@TenantId"
                : "UPDATE einvoice_settings SET firm_vkn=@Vkn, firm_title=@Title, firm_tax_office=@TaxOffice, firm_gb_alias=@GbAlias,\n" +
                  "       firm_branch_code=@BranchCode, last_login_at=@Now, last_error=NULL WHERE tenant_id=@TenantId",
            new { TenantId = tenantId, Error = error, firm?.Vkn, firm?.Title, firm?.TaxOffice, firm?.GbAlias, firm?.BranchCode, Now = now }, ct);

    /// <summary>
    /// Shared by the write methods: it runs one statement on a fresh connection, and no transaction
    /// spans several calls.
    /// </summary>
    private async Task ExecuteAsync(string sql, object args, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(sql, args, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Belgenin imzalandığı bağlantı parmak izi, ayardaki geçerli parmak iziyle aynı mı.</summary>
    public static bool FingerprintMatches(string fingerprint, EInvoiceSettingsRow settings) =>
        string.Equals(fingerprint, settings.CredentialFingerprint, StringComparison.Ordinal);

    /// <summary>Metin zaman: boş ya da çözülemeyen → null; ofsetsiz metin UTC okunur.</summary>
    public static DateTimeOffset? ParseTime(string? text) =>
        string.IsNullOrWhiteSpace(text) || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? null : value;
}

/// <summary>
/// Dapper fills this from the column aliases in GetAsync, so the property names must match those
/// aliases.
/// </summary>
public sealed class EInvoiceSettingsRow
{
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Stored as an integer flag. UpdatePreferencesAsync writes 1 or 0 and keeps the stored value
    /// when Enabled is null, and a row first created by either upsert starts at 0 unless a value is
    /// given.
    /// </summary>
    public long Enabled { get; set; }
    /// <summary>
    /// ToResponse masks this key: a 10-character key shows six asterisks and then its last four
    /// characters. A key of four or fewer characters is shown in full.
    /// </summary>
    public string? ApiKey { get; set; }
    public string? UsernameEnc { get; set; }
    public string? PasswordEnc { get; set; }
    /// <summary>
    /// FingerprintMatches compares against this value ordinally. ClearCredentialsAsync sets it to
    /// NULL, and SaveCredentialsAsync rewrites it from the base URL and the VKN.
    /// </summary>
    public string? CredentialFingerprint { get; set; }
    public string? FirmGbAlias { get; set; }
    public string? FirmBranchCode { get; set; }
    public string? DefaultSendType { get; set; }
    /// <summary>
    /// Backing fields make a NULL prefix column read back as the default prefix.
    /// </summary>
    private string? _prefixEArsiv;
    private string? _prefixEFatura;
    public string PrefixEArsiv { get => _prefixEArsiv ?? EInvoiceConstants.DefaultPrefixEArsiv; set => _prefixEArsiv = value; }
    public string PrefixEFatura { get => _prefixEFatura ?? EInvoiceConstants.DefaultPrefixEFatura; set => _prefixEFatura = value; }
    public string? BaseUrl { get; set; }
    public string? Provider { get; set; }
    public string? FirmVkn { get; set; }
    public string? FirmTitle { get; set; }
    public string? FirmTaxOffice { get; set; }
    /// <summary>
    /// RecordLoginAsync sets this on a failed login. A successful login or SaveCredentialsAsync
    /// clears it.
    /// </summary>
    public string? LastError { get; set; }
    /// <summary>
    /// Kept as text from the dialect's timestamp formatting and not as a DateTimeOffset.
    /// </summary>
    public string? LastLoginAt { get; set; }
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Any non-zero value counts as enabled.
    /// </summary>
    public bool IsEnabled => Enabled != 0;

    /// <summary>Anahtar, kullanıcı adı ve şifrenin üçü de kayıtlıysa true.</summary>
    public bool HasCredentials =>
        !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(UsernameEnc) && !string.IsNullOrWhiteSpace(PasswordEnc);
}
