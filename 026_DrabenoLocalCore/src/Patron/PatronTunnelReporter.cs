/*
 * Builds a tunnel heartbeat from four sources: the trimmed hostname in installation metadata, the
 * live connector probe, QR settings read from the database, and the waiter and field-sales remote
 * flags in configuration. CollectAsync passes the hostname to ReadQrAsync, which may fall back to
 * a database lookup. The factory, dialect, configuration and logger are optional. Without a
 * factory or dialect both QR flags are false, and without configuration both remote flags are
 * false.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.Patron.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Kurulum metadata'sındaki hostname'i, canlı <c>cloudflared</c> yoklamasını ve QR ayarlarının tünel durumunu birleştirip
/// <see cref="TunnelHeartbeat"/> üretir. QR bilgisi okunamazsa hata loglanır ve QR bayrakları false gönderilir.
/// </summary>
public sealed class PatronTunnelReporter
{
    private readonly IPatronInstallationMetadataStore _metadata;
    private readonly ITunnelConnectorProbe _probe;
    private readonly IDbConnectionFactory? _factory;
    private readonly SqlDialect? _dialect;
    private readonly IConfiguration? _config;
    private readonly ILogger<PatronTunnelReporter>? _log;

    public PatronTunnelReporter(
        IPatronInstallationMetadataStore metadata,
        ITunnelConnectorProbe probe,
        IDbConnectionFactory? factory = null,
        SqlDialect? dialect = null,
        IConfiguration? config = null,
        ILogger<PatronTunnelReporter>? log = null)
    {
        _metadata = metadata;
        _probe = probe;
        _factory = factory;
        _dialect = dialect;
        _config = config;
        _log = log;
    }

    public async Task<TunnelHeartbeat> CollectAsync(CancellationToken ct)
    {
        var meta = await _metadata.TryReadAsync(ct);
        // A blank or whitespace hostname becomes null, which lets ReadQrAsync fall back to the
        // installation settings table.
        var hostname = string.IsNullOrWhiteSpace(meta?.Hostname) ? null : meta!.Hostname!.Trim();
        var (onTunnel, qrCurrent) = await ReadQrAsync(hostname, ct);
        // The probe is queried only after the QR read has finished. Each remote flag
        // short-circuits to false when no configuration was injected.
        return new TunnelHeartbeat(hostname, _probe.IsRunning(), QrBaseUrlOnTunnel: onTunnel, QrTokensIssuedOnTunnel: qrCurrent, WaiterRemoteEnabled: _config is not null && WaiterSurface.IsRemoteEnabled(_config), FieldSalesRemoteEnabled: _config is not null && Drabeno.LocalCore.FieldSales.FieldSalesSurface.IsRemoteEnabled(_config));
    }

    /// <summary>
    /// Tünel host'unu (metadata'da yoksa <c>patron_installation_settings</c>'ten) belirler; herhangi bir <c>restaurant_qr_settings</c>
    /// taban URL'si bu host'u gösteriyorsa <c>OnTunnel</c> true olur. <c>QrConfigCurrent</c>, silinmemiş en eski
    /// <c>restaurant_qr_configs.created_at</c> varsa ve tünel üzerindeyse ya da bir ayar bu tarihten sonra güncellenmişse true olur.
    /// </summary>
    private async Task<(bool OnTunnel, bool QrConfigCurrent)> ReadQrAsync(string? hostname, CancellationToken ct)
    {
        if (_factory is null || _dialect is null)
        {
            return (false, false);
        }

        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // The tenant id comes only from the Terminal:TenantId key. Without it, the fallback
            // hostname lookup is skipped.
            var tenantId = _config?["Terminal:TenantId"];
            var tunnelHost = hostname;
            if (tunnelHost is null && !string.IsNullOrWhiteSpace(tenantId))
            {
                tunnelHost = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT hostname FROM patron_installation_settings WHERE tenant_id=@T", new { T = tenantId }, cancellationToken: ct));
            }
            if (string.IsNullOrWhiteSpace(tunnelHost))
            {
                return (false, false);
            }
            tunnelHost = tunnelHost.Trim();
            // Every QR settings row is read, with no tenant filter.
            var settings = (await conn.QueryAsync<(string BaseUrl, string UpdatedAt)>(new CommandDefinition("SELECT base_url, " + _dialect.TimestampAsText("updated_at") + " AS updated_at FROM restaurant_qr_settings", cancellationToken: ct))).ToList();
            var onTunnel = settings.Any(s => HostOf(s.BaseUrl) is { } host && host.Equals(tunnelHost, StringComparison.OrdinalIgnoreCase));

            var minCreatedInvariant = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT " + _dialect.TimestampAsText("MIN(created_at)") + " FROM restaurant_qr_configs WHERE deleted_at IS NULL", cancellationToken: ct));
            var oldestToken = ParseUtc(minCreatedInvariant);
            if (oldestToken is null)
            {
                return (onTunnel, false);
            }
            // Example: if the oldest config was created at 09:00 and a settings row was updated at
            // 10:00, the flag is true even when no base URL is on the tunnel.
            var qrCurrent = onTunnel || settings.Any(s => ParseUtc(s.UpdatedAt) is { } u && u >= oldestToken.Value);
            return (onTunnel, qrCurrent);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other failure is logged only at debug
            // level.
            _log?.LogDebug(ex, "Heartbeat tünel raporu: QR bilgisi okunamadı; QR bayrakları false.");
            return (false, false);
        }
    }

    /// <summary>
    /// Mutlak bir URL'nin host kısmı; ayrıştırılamazsa null. Port karşılaştırmaya girmez.
    /// </summary>
    private static string? HostOf(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) ? u.Host : null;

    /// <summary>
    /// Text without an offset is read as UTC, and the result is normalised to UTC. Blank or
    /// unparsable text returns null rather than throwing.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? text)
        => string.IsNullOrWhiteSpace(text)
           || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? null
            : parsed;
}
