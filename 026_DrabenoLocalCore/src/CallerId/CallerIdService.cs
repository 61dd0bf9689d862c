using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Gelen çağrıda müşteri kimlik çözümleme + plaka yayın (publish) motoru.
/// <para>
/// Pipeline (<c>CallerId.CallReceived</c>):
/// <list type="bullet">
///   <item>Master açık/kapalı kontrolü. Kapalıysa event bus'a basılmaz (plaka hiç görünmez).</item>
///   <item>Eski event atlanır: <c>occurredAt</c> &gt;2 dk. önceyse ekrana basılmaz.</item>
///   <item><see cref="CallerIdEventBus.IsDuplicate"/> — aynı olay plakayı iki kez basmaz.</item>
///   <item>Gizli/anonim numara → sabit gizli numara metni, kayıt sorgulanmaz.</item>
///   <item>Aksi halde <see cref="CallerIdCustomerResolver"/> ile müşteri çözülür.</item>
///   <item>Olay event bus'a yayınlanır. Eşleşme yoksa <c>customer:null</c> ile basılır
///   (sessiz drop YOK). Yayın sırasında hata atılırsa bus rezervasyonu serbest bırakılır.</item>
/// </list>
/// </para>
/// <para>
/// PII: telefon numarası loglara yalnız maskelenmiş olarak yazılır.
/// </para>
/// </summary>
public sealed class CallerIdService
{
    /// <summary>Bu eşikten eski <c>occurredAt</c> ile gelen event atlanır.</summary>
    private static readonly TimeSpan StaleThreshold = TimeSpan.FromMinutes(2);

    private readonly CallerIdEventBus _bus;
    private readonly CallerIdCustomerResolver _resolver;
    private readonly CallerIdDeviceRepository _devices;
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    private readonly ILogger<CallerIdService> _logger;

    /// <summary>
    /// Endüstri yetenek deposu. Boş kalırsa doğrudan okuyan <see cref="TenantCapabilities"/> yedeği çalışır.
    /// </summary>
    private readonly TenantCapabilityCache? _capabilities;

    public CallerIdService(
        CallerIdEventBus bus,
        CallerIdCustomerResolver resolver,
        CallerIdDeviceRepository devices,
        IDbConnectionFactory factory,
        TimeProvider clock,
        ILogger<CallerIdService> logger,
        TenantCapabilityCache? capabilities = null)
    {
        _capabilities = capabilities;
        _bus = bus;
        _resolver = resolver;
        _devices = devices;
        _factory = factory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Effective Caller ID durumu: per-tenant override varsa onu, yoksa sektöre göre varsayılanı kullan.
    /// </summary>
    public async Task<bool> IsMasterEnabledAsync(string tenantId, CancellationToken ct)
    {
        var overrideValue = await _devices.GetMasterOverrideAsync(tenantId, ct);
        // An explicit false override turns Caller ID off even for a restaurant tenant. Only a null
        // override falls back to the industry default.
        return overrideValue ?? await IsRestaurantTenantAsync(tenantId, ct);
    }

    /// <summary>
    /// Tenant <c>industry_type=restaurant</c> mı (Caller ID varsayılanı açık)?
    /// Yetenek deposu verildiyse oradan; yoksa doğrudan okuyan yedek.
    /// </summary>
    public async Task<bool> IsRestaurantTenantAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = _capabilities is not null
            ? await _capabilities.GetRowAsync(conn, tx: null, tenantId, ct)
            : await TenantCapabilities.ReadRowAsync(conn, tx: null, tenantId, ct);
        // A missing row or industry type counts as not a restaurant, so the default is off.
        return string.Equals(row?.IndustryType, "restaurant", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SDK <c>CallerId.CallReceived</c> envelope'unu işler. <paramref name="occurredAtRaw"/> null/yanlış
    /// formatta ise olay "şimdi" sayılır.
    /// </summary>
    public async Task<ProcessResult> ProcessIncomingCallAsync(
        string tenantId,
        string rawPhone,
        string? eventId,
        string? occurredAtRaw,
        string? deviceId,
        string? ip,
        CancellationToken ct,
        string? line = null,
        string? source = null)
    {
        // Checked first, so a disabled tenant never reserves a dedup entry. This costs one
        // database round trip per call.
        if (!await IsMasterEnabledAsync(tenantId, ct))
        {
            _logger.LogInformation("CallerId.CallReceived reddedildi (master kapalı) tenant={TenantId}", tenantId);
            return new ProcessResult(Outcome.MasterOff, null);
        }

        // Read once so the stale check, dedup and generated call id all use the same instant. The
        // check is strict: an event exactly 2 minutes old still passes, and 2:01 old is skipped. A
        // future occurredAt gives a negative gap and is never stale.
        var now = _clock.GetUtcNow();
        var occurredAt = ParseOccurredAt(occurredAtRaw, now);

        // Eski event atla: tarihi olaylar ekrana plaka basmasın.
        if (now - occurredAt > StaleThreshold)
        {
            _logger.LogInformation(
                "CallerId.CallReceived atlandı (eski/historical) tenant={TenantId}",
                tenantId);
            return new ProcessResult(Outcome.Stale, null);
        }

        var digits = new string((rawPhone ?? string.Empty).Where(char.IsDigit).ToArray());
        // A number with no digits at all, including null or empty input, counts as hidden and
        // skips the customer lookup.
        var hidden = digits.Length == 0;
        var normalized = hidden ? null : PhoneNormalization.Normalize(rawPhone);

        // Reserves the event in the bus as a side effect. The reservation must be released if
        // publishing fails, or a retry of the same event is rejected as a duplicate. Hidden
        // numbers pass a null phone, so only the event id can match them.
        if (_bus.IsDuplicate(tenantId, eventId, normalized, now, out var reservation))
        {
            _logger.LogInformation(
                "CallerId.EventDuplicate tenant={TenantId} phone={Phone}",
                tenantId,
                CallerIdCrypto.MaskPhone(normalized ?? digits));
            return new ProcessResult(Outcome.Duplicate, null);
        }

        IncomingCallerDto dto;
        try
        {
            dto = await BuildAndPublishAsync(
                tenantId, rawPhone, eventId, now, occurredAt, hidden, normalized, line, source, ct);
        }
        catch
        {
            // Rezervasyonu serbest bırak ki tekrar denemede olay kaybolmasın; hata yutulmaz.
            _bus.Release(reservation);
            // Only building and publishing are covered. If RecordCallAsync throws below, the event
            // stays reserved because it has already been shown.
            throw;
        }

        // Runs only after a successful publish. A null device id skips recording.
        if (deviceId is not null)
        {
            await _devices.RecordCallAsync(deviceId, normalized, ip, ct);
        }

        return new ProcessResult(Outcome.Published, dto);
    }

    private async Task<IncomingCallerDto> BuildAndPublishAsync(
        string tenantId,
        string rawPhone,
        string? eventId,
        DateTimeOffset now,
        DateTimeOffset occurredAt,
        bool hidden,
        string? normalized,
        string? line,
        string? source,
        CancellationToken ct)
    {
        // Without an event id, each call gets a fresh ULID, so retries of the same call do not
        // share a call id.
        var callId = string.IsNullOrWhiteSpace(eventId)
            ? Ulid.NewUlid(now)
            : eventId!;

        var display = hidden ? "Gizli / Bilinmeyen Numara" : PhoneDisplay.Format(normalized, rawPhone ?? string.Empty);

        IncomingCallerDto dto;
        if (hidden)
        {
            dto = new IncomingCallerDto(
                CallId: callId,
                OccurredAt: occurredAt.ToString("o"),
                Phone: new CallerPhoneDto(rawPhone ?? string.Empty, null, display),
                Hidden: true,
                Customer: null,
                MultipleMatches: false,
                PrimaryAddress: null,
                Addresses: Array.Empty<CallerAddressDto>(),
                AddressesCount: 0,
                RecentOrders: Array.Empty<CallerRecentOrderDto>(),
                Line: line,
                Source: source);
        }
        else
        {
            // The resolver normalizes the raw input itself. The DTO carries its normalized value
            // rather than the one used for dedup.
            var resolution = await _resolver.ResolveAsync(tenantId, rawPhone ?? string.Empty, ct);
            dto = new IncomingCallerDto(
                CallId: callId,
                OccurredAt: occurredAt.ToString("o"),
                Phone: new CallerPhoneDto(rawPhone ?? string.Empty, resolution.Normalized, display),
                Hidden: false,
                Customer: resolution.Customer,
                MultipleMatches: resolution.MultipleMatches,
                PrimaryAddress: resolution.PrimaryAddress,
                Addresses: resolution.Addresses,
                AddressesCount: resolution.Addresses.Count,
                RecentOrders: resolution.RecentOrders,
                Line: line,
                Source: source);

            if (resolution.Customer is not null)
            {
                _logger.LogInformation(
                    "CallerId.CustomerMatched tenant={TenantId} phone={Phone} multiple={Multiple}",
                    tenantId,
                    CallerIdCrypto.MaskPhone(normalized),
                    resolution.MultipleMatches);
            }
            else
            {
                // Eşleşme yoksa plaka müşterisiz basılır — sessiz drop YOK.
                _logger.LogInformation(
                    "CallerId.CustomerNotFound tenant={TenantId} phone={Phone}",
                    tenantId,
                    CallerIdCrypto.MaskPhone(normalized));
            }
        }

        // Publish runs only after the DTO is fully built, so a resolver failure publishes nothing.
        _bus.Publish(dto, tenantId);
        return dto;
    }

    private static DateTimeOffset ParseOccurredAt(string? raw, DateTimeOffset fallback)
    {
        // A missing or unparseable value falls back to now, so such events are never stale. A
        // string without an offset is read with the machine's local offset.
        return DateTimeOffset.TryParse(raw, out var parsed) ? parsed : fallback;
    }

    public enum Outcome
    {
        /// <summary>Event işlendi ve yayınlandı (eşleşme var/yok fark etmez).</summary>
        Published,

        /// <summary>Dedup event yakaladı — ikinci yayın yok.</summary>
        Duplicate,

        /// <summary>Tenant master Caller ID flag'i kapalı — hiçbir şey üretilmedi.</summary>
        MasterOff,

        /// <summary>occurredAt eşiği aştı (tarihi olay) — plaka drop edildi.</summary>
        Stale,
    }

    public sealed record ProcessResult(Outcome Outcome, IncomingCallerDto? Dto);
}
