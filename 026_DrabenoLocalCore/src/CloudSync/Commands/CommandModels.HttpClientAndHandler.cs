/*
 * Pulls pending commands from the cloud sync service, posts acknowledgements back, and declares
 * the contract that command handlers implement. Both requests first resolve the installation
 * identity, build the URL from the runtime's current base URL, attach identity and bearer headers,
 * and send through a named HttpClient with the configured timeout. A pull failure becomes an empty
 * command list, with a status classification only when the server replied with an error status. An
 * ack failure becomes a failed result carrying the status code or the exception message. The first
 * non-fallback identity is cached and reused by later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Licensing;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Tüm komutlar aynı davranışı paylaşsın diye çekilen tek client. Geliştirme, üretim ve test ortamlarında
/// uç noktalar <see cref="ICloudSyncRuntime"/> üzerinden ortam değiştirmeden seçilir; 401 gibi hatalar
/// özet metin yerine bilinçli bir kategori olarak raporlanır ki operasyon kullanıcıya fiziksel bir aksiyon
/// dayatmadan bağlantı servisini tekrar dener.
/// </summary>
public sealed class HttpCommandCloudClient : ICommandCloudClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudSyncOptions _options;
    private readonly ICloudSyncRuntime _runtime;
    private readonly IInstallationIdentityService _identity;
    private readonly ILogger<HttpCommandCloudClient> _log;
    /// <summary>
    /// Stays null while the identity service returns only fallback records, so every call resolves
    /// the identity again until a real record arrives.
    /// </summary>
    private InstallationRecord? _installation;

    public HttpCommandCloudClient(
        IHttpClientFactory httpFactory,
        CloudSyncOptions options,
        ICloudSyncRuntime runtime,
        IInstallationIdentityService identity,
        ILogger<HttpCommandCloudClient> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _runtime = runtime;
        _identity = identity;
        _log = log;
    }

    /// <summary>
    /// Discards the poll hint and any failure classification; callers get only the commands, which
    /// is an empty list on any failure.
    /// </summary>
    public async Task<IReadOnlyList<CommandEnvelope>> PullAsync(int max, CancellationToken ct)
    {
        var result = await PullWithHintAsync(max, ct);
        return result.Commands;
    }

    public async Task<CommandPullResult> PullWithHintAsync(int max, CancellationToken ct)
    {
        try
        {
            var installation = await IdentityAsync(ct);
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/commands/pull"));
            req.Content = JsonContent.Create(new { installationId = installation.InstallationId, max }, options: CommandJson.Options);
            AddHeaders(req, installation);

            using var resp = await Client().SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogDebug("CommandPull: HTTP {Code}", (int)resp.StatusCode);
                // The body is read only for 401, so the classifier can inspect it there; every
                // other error status passes null.
                var body = resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? await resp.Content.ReadAsStringAsync(ct)
                    : null;
                return new CommandPullResult(Array.Empty<CommandEnvelope>(), null, HttpCloudSyncClient.ClassifyStatus((int)resp.StatusCode, body));
            }

            var dto = await resp.Content.ReadFromJsonAsync<PullResponse>(CommandJson.Options, ct);
            // A response whose commands array is absent or null still returns the server's poll
            // hint; an empty body (null dto) gives no hint.
            if (dto?.Commands is null)
            {
                return new CommandPullResult(Array.Empty<CommandEnvelope>(), dto?.NextPollAfterSeconds);
            }

            // Entries with a blank id or type are dropped without logging. For example, three
            // pulled commands, one with an empty CommandType, yield two envelopes.
            var envelopes = dto.Commands
                .Where(c => !string.IsNullOrWhiteSpace(c.CommandId) && !string.IsNullOrWhiteSpace(c.CommandType))
                .Select(ToEnvelope)
                .ToList();
            return new CommandPullResult(envelopes, dto.NextPollAfterSeconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates. An HttpClient timeout also
            // surfaces as an OperationCanceledException, but ct is not cancelled then, so it falls
            // to the general catch and yields an empty result.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "CommandPull pull hatası.");
            // No classification is passed, so network or JSON errors look like an empty queue to
            // the caller except through this debug log.
            return new CommandPullResult(Array.Empty<CommandEnvelope>(), null);
        }
    }

    public async Task<CommandAckResult> AckAsync(string commandId, CommandAck ack, CancellationToken ct)
    {
        try
        {
            var installation = await IdentityAsync(ct);
            JsonElement? resultElement = null;
            // ResultJson is parsed so it is embedded as a JSON value rather than as an escaped
            // string. Invalid JSON throws here, before any request is sent, and ends in the
            // generic catch.
            if (!string.IsNullOrWhiteSpace(ack.ResultJson))
            {
                using var doc = JsonDocument.Parse(ack.ResultJson!);
                // Clone is needed because doc is disposed at the end of this block, and an element
                // still tied to it could not be serialized later.
                resultElement = doc.RootElement.Clone();
            }

            // Escaping keeps the id a single path segment; for example "a/b" is sent as "a%2Fb".
            using var req = new HttpRequestMessage(HttpMethod.Post, Url($"/api/v1/commands/{Uri.EscapeDataString(commandId)}/ack"));
            req.Content = JsonContent.Create(new
            {
                status = ack.Status,
                retryable = ack.Retryable,
                aggregateVersion = ack.AggregateVersion,
                result = resultElement,
                errorCode = ack.ErrorCode,
                errorMessage = ack.ErrorMessage,
                appliedAt = ack.AppliedAt
            }, options: CommandJson.Options);
            AddHeaders(req, installation);

            using var resp = await Client().SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                return CommandAckResult.Ok((int)resp.StatusCode);
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The status code is kept as a number, and the error body is cut to 200 characters in
            // the message.
            return CommandAckResult.Fail((int)resp.StatusCode, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A null status code means no HTTP response was received, as with identity, parse or
            // timeout failures.
            return CommandAckResult.Fail(null, ex.Message);
        }
    }

    private async Task<InstallationRecord> IdentityAsync(CancellationToken ct)
    {
        var cached = _installation;
        if (cached is not null)
        {
            return cached;
        }

        var resolved = await _identity.EnsureInstallationAsync(ct);
        // Fallback identities are still used for this request but are not cached, so a later call
        // can pick up the real installation.
        if (!resolved.IsFallback)
        {
            _installation = resolved;
        }
        return resolved;
    }

    private HttpClient Client()
    {
        var client = _httpFactory.CreateClient("CloudSync");
        // Timeout is a per-instance property, so it is set on every client the factory creates.
        client.Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds);
        return client;
    }

    /// <summary>
    /// The base URL is read per request, so a runtime environment switch applies on the next call;
    /// trimming prevents a double slash when the base ends in '/'.
    /// </summary>
    private string Url(string path) => _runtime.Current().BaseUrl.TrimEnd('/') + path;

    private void AddHeaders(HttpRequestMessage req, InstallationRecord identity)
    {
        req.Headers.TryAddWithoutValidation("X-Drabeno-Installation", identity.InstallationId);
        req.Headers.TryAddWithoutValidation("X-Drabeno-Fingerprint", identity.DeviceFingerprintHash);
        req.Headers.TryAddWithoutValidation("X-Drabeno-Sync-Protocol", _options.ProtocolVersion.ToString());
        // A missing LocalCore version is sent as the literal "unknown" rather than omitting the
        // header.
        req.Headers.TryAddWithoutValidation("X-Drabeno-LocalCore-Version", identity.LocalCoreVersion ?? "unknown");
        // Ortam değiştiğinde anahtar da aynı anda değiştiği için stale-secret bir diğer ortamın anahtarını yollamaz.
        var secret = _runtime.Current().DeviceSecret;
        // With a blank secret, the request goes out without an Authorization header at all.
        if (!string.IsNullOrWhiteSpace(secret))
        {
            req.Headers.Authorization = new("Bearer", secret);
        }
    }

    private static string Truncate(string s) => s.Length <= 200 ? s : s[..200];

    private static CommandEnvelope ToEnvelope(PulledCommandDto c)
    {
        // A JSON string payload is treated as already-serialized JSON and its content is used
        // as-is. A null or absent payload becomes "{}". Objects, arrays and numbers keep their raw
        // text. So the string "{\"a\":1}" and the object {"a":1} both end up as {"a":1}.
        var payload = c.Payload switch
        {
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? "{}",
            JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } _ => "{}",
            JsonElement element => element.GetRawText(),
            _ => "{}",
        };

        // Fields are copied as received, except that a missing Attempt becomes 0.
        return new CommandEnvelope(
            CommandId: c.CommandId,
            CommandType: c.CommandType,
            PayloadJson: payload,
            ChangesetId: c.ChangesetId,
            AggregateType: c.AggregateType,
            AggregateId: c.AggregateId,
            ExpectedVersion: c.ExpectedVersion,
            EffectiveAt: c.EffectiveAt,
            ExpiresAt: c.ExpiresAt,
            LeaseUntil: c.LeaseUntil,
            Attempt: c.Attempt ?? 0,
            BranchId: c.BranchId,
            StoreId: c.StoreId);
    }

    /// <summary>
    /// Commands can still deserialize to null despite its non-nullable type, which the pull path
    /// checks for.
    /// </summary>
    private sealed record PullResponse(List<PulledCommandDto> Commands, int? NextPollAfterSeconds = null);

    private sealed record PulledCommandDto(
        string CommandId,
        string ChangesetId,
        string CommandType,
        string AggregateType,
        string AggregateId,
        JsonElement? Payload,
        long? ExpectedVersion,
        DateTimeOffset? EffectiveAt,
        DateTimeOffset? ExpiresAt,
        DateTimeOffset? LeaseUntil,
        int? Attempt,
        string? BranchId,
        string? StoreId);
}

/// <summary>
/// Default members let a handler supply only CommandType, RequiresExpectedVersion and HandleAsync,
/// and inherit a serializable transaction and an empty module list.
/// </summary>
public interface ICommandHandler
{
    /// <summary>Bulut tarafındaki snake_case tip adı, örn. product.upsert.</summary>
    string CommandType { get; }

    /// <summary>
    /// Versiyonlu güncellemeler için true döner; uygulandı bildirimine yalnızca sunucunun yayınladığı
    /// <c>version</c> yazılır, yerelde asla aggregate versiyonu üretilmez.
    /// </summary>
    bool RequiresExpectedVersion { get; }

    /// <summary>
    /// Yalnızca alan okuyan, idempotent komutlarda false döndürün.
    /// Varsayılan güvenlidir.
    /// </summary>
    bool RequiresSerializableTransaction => true;

    /// <summary>Handler'ın gerektirdiği modül listesi.</summary>
    IReadOnlyList<string> RequiredModules => Array.Empty<string>();

    Task<CommandOutcome> HandleAsync(CommandContext context, CancellationToken ct);
}
