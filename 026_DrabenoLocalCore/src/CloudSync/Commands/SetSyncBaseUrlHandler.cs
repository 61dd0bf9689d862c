/*
 * Lets a cloud command change the sync base URL saved in CloudSyncSettingsStore. Only https URLs
 * whose host is the configured suffix, or a subdomain of it, are accepted. Checks run in order:
 * suffix configured, baseUrl present, URL allowed. Only after all three pass are settings read and
 * saved, which turns sync on and keeps the stored device secret.
 */
namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// `SetSyncBaseUrl` komutu:
/// <list type="bullet">
///   <item>URL yalnız <c>CloudSync:AllowedBaseUrlSuffix</c> allow-list doğrulamasından
///         (https + izinli domain) sonra kaydedilir.</item>
///   <item>Suffix tanımlanmamışsa komut reddedilir.</item>
/// </list>
/// </summary>
public sealed class SetSyncBaseUrlHandler : ICommandHandler
{
    public const string SuffixNotConfigured = "BASE_URL_SUFFIX_NOT_CONFIGURED";
    public const string BaseUrlNotAllowed = "BASE_URL_NOT_ALLOWED";

    private readonly CloudSyncSettingsStore _settings;
    private readonly string _allowedBaseUrlSuffix;
    private readonly ILogger<SetSyncBaseUrlHandler> _log;

    public SetSyncBaseUrlHandler(
        CloudSyncSettingsStore settings,
        string allowedBaseUrlSuffix,
        ILogger<SetSyncBaseUrlHandler> log,
        string commandType = "SetSyncBaseUrl")
    {
        _settings = settings;
        // Leading dots are dropped, so the suffixes .S and S behave alike. A null suffix becomes
        // empty, which makes every command fail with SuffixNotConfigured.
        _allowedBaseUrlSuffix = allowedBaseUrlSuffix?.Trim().TrimStart('.') ?? string.Empty;
        _log = log;
        CommandType = commandType;
    }

    public string CommandType { get; }

    public bool RequiresExpectedVersion => false;

    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_allowedBaseUrlSuffix))
            return CommandOutcome.Failed(SuffixNotConfigured,
                "CloudSync:AllowedBaseUrlSuffix yapılandırılmamış; URL değişikliği reddedildi.");

        var baseUrl = CommandPayload.Str(ctx.Payload, "baseUrl")?.Trim();
        if (string.IsNullOrWhiteSpace(baseUrl))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "baseUrl zorunlu.");

        if (!IsAllowed(baseUrl))
            return CommandOutcome.Failed(BaseUrlNotAllowed,
                "İzin verilmeyen URL (https + izinli domain gerekli).");

        // Current settings are read only so the device secret survives the save. With no saved
        // settings, the secret is stored as an empty string.
        var current = await _settings.GetAsync(ct);
        await _settings.SaveAsync(
            enabled: true,
            baseUrl: baseUrl.TrimEnd('/'),
            deviceSecret: current?.DeviceSecret ?? string.Empty,
            ct: ct);

        _log.LogInformation("CloudSync BaseUrl komutla güncellendi: {Url} (hot-reload ile devreye girer).", baseUrl);
        return CommandOutcome.Applied(new { baseUrl = baseUrl.TrimEnd('/') });
    }

    private bool IsAllowed(string url)
    {
        // Relative or unparsable URLs fail here, and any scheme other than https is rejected on
        // the next line.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        // Host S or any host ending in .S passes. A host that merely ends in S without the dot,
        // such as xS, is rejected; port and path are not checked.
        return u.Host.Equals(_allowedBaseUrlSuffix, StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith("." + _allowedBaseUrlSuffix, StringComparison.OrdinalIgnoreCase);
    }
}
