/*
 * Turns a hub courier-status payload into an ExternalStatusEvent and applies it to local dispatch
 * records. TryParse is static and touches no state. It checks the schema and event type, requires
 * a job id, a status and an integer revision, and picks up optional courier, failure, collected
 * and ETA fields. Malformed JSON yields false rather than an exception. ApplyAsync then finds or
 * creates a system user for the tenant and passes the parsed event to CourierDispatchService under
 * a scope built from configuration.
 */
using System.Globalization;
using System.Text.Json;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Patron;

namespace Drabeno.LocalCore.Courier;

// 원격 배달: hub → 로컬 인입(courier.job.updated). 요청 본문을 해석해 배달 상태를 로컬 배차 기록에 반영한다.
public sealed record ExternalStatusEvent(
    string EventId, string HubJobId, string PosDispatchRef, string Status, long Revision,
    string? CourierName, string? CourierPhone, string? CourierExternalId,
    DateTimeOffset? EstimatedDeliveryAt, string? FailureCode, string? FailureNote,
    string? ReasonCode, string? CollectedMethod, long? CollectedAmount);

public sealed record CourierExternalOptions(int PollSeconds, int MaxAttempts, string TerminalId = "");

public sealed class CourierExternalInbound
{
    private readonly CourierDispatchService _dispatches;
    private readonly IDbConnectionFactory _factory;
    private readonly IPatronInstallationService _installations;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public CourierExternalInbound(
        CourierDispatchService dispatches, IDbConnectionFactory factory,
        IPatronInstallationService installations, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _dispatches = dispatches; _factory = factory; _installations = installations; _config = config;
    }

    public static bool TryParse(string payloadJson, out ExternalStatusEvent? ev)
    {
        ev = null;
        // Null, empty or whitespace-only payloads are rejected before JsonDocument.Parse is
        // called.
        if (string.IsNullOrWhiteSpace(payloadJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;
            // Str returns null for a missing or non-string field, so an absent schema or eventType
            // fails these exact comparisons.
            if (Str(root, "schema") != "drabeno.hub.courier.v1"
                || Str(root, "eventType") != "courier.job.updated") return false;
            if (!root.TryGetProperty("job", out var job) || job.ValueKind != JsonValueKind.Object)
                return false;
            var hubJobId = Str(job, "id");
            var status = Str(job, "status");
            // The revision must be a JSON number that fits in Int64; for example, 5.5 makes the
            // whole event rejected.
            if (hubJobId is null || status is null
                || !job.TryGetProperty("revision", out var rev) || !rev.TryGetInt64(out var revVal)) return false;

            JsonElement courier = default, failure = default, collected = default;
            // These sub-objects are optional and are used only when they are JSON objects; any
            // other value kind counts as absent.
            var hasCourier = job.TryGetProperty("courier", out courier) && courier.ValueKind == JsonValueKind.Object;
            var hasFailure = job.TryGetProperty("failureReason", out failure) && failure.ValueKind == JsonValueKind.Object;
            var hasCollected = job.TryGetProperty("collected", out collected) && collected.ValueKind == JsonValueKind.Object;
            long? collectedAmount = null;
            // The amount is read from collected.amount.amountMinor. If any level is missing,
            // collectedAmount stays null while the collected method can still be set.
            if (hasCollected && collected.TryGetProperty("amount", out var amt)
                && amt.ValueKind == JsonValueKind.Object && amt.TryGetProperty("amountMinor", out var am)
                && am.TryGetInt64(out var amv)) collectedAmount = amv;
            DateTimeOffset? eta = null;
            var etaStr = Str(job, "estimatedDeliveryAt");
            // An ETA without an offset is assumed to be UTC, and every parsed ETA is converted to
            // UTC. An unparseable ETA becomes null and does not reject the event.
            if (etaStr is not null && DateTimeOffset.TryParse(etaStr, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var e)) eta = e;

            // A missing eventId becomes an empty string, posDispatchRef may be null, and the
            // status is uppercased, so "delivered" becomes "DELIVERED".
            ev = new ExternalStatusEvent(
                Str(root, "eventId") ?? "", hubJobId, Str(job, "posDispatchRef"), status.ToUpperInvariant(),
                revVal,
                hasCourier ? Str(courier, "name") : null,
                hasCourier ? Str(courier, "phone") : null,
                hasCourier ? Str(courier, "externalId") : null,
                eta,
                hasFailure ? Str(failure, "code") : null,
                hasFailure ? Str(failure, "note") : null,
                Str(job, "reasonCode"),
                hasCollected ? Str(collected, "method") : null,
                collectedAmount);
            return true;
        }
        catch (JsonException) { return false; }
    }

    // system_user.id를 찾고 없으면 만든 뒤, 터미널 스코프로 CourierDispatchService에 넘긴다.
    public async Task<ExternalApplyOutcome> ApplyAsync(
        string tenantId, string branchId, ExternalStatusEvent ev, CancellationToken ct)
    {
        // Looks up an existing system user first and calls the installation service only when none
        // is found.
        var systemUserId =
            await CommandScopeResolver.FindSystemUserIdAsync(_factory, tenantId, ct)
            ?? await _installations.GetOrCreateSystemUserIdAsync(tenantId, ct);
        // A null branchId and a missing Terminal:Id setting both become empty strings in the
        // scope.
        var scope = new AuthenticatedScope(tenantId, branchId ?? string.Empty, _config["Terminal:Id"] ?? string.Empty, string.Empty, systemUserId);
        return await _dispatches.ApplyExternalStatusAsync(scope, ev, ct);
    }

    /// <summary>
    /// Non-string values are read as null, so a numeric "id" of 42 counts as missing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
