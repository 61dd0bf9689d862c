/*
 * Applies table reservations received from the loyalty platform to the local
 * restaurant_reservations table, and sends reservation states changed on the POS back to the
 * platform as events. ApplyUpsertAsync reads the reservation JSON and maps its platform state to a
 * local (status, approval) pair with FromPlatformState. It then inserts or updates the row, keyed
 * by tenant and external id, inside one transaction. The platform_state column holds the last
 * state agreed with the platform. A row counts as changed on the POS when ToPlatformState of its
 * current pair differs from that stored value. PushEventsAsync finds such rows, posts one event
 * per row, and then stores the new state so that the same change is not reported twice.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;

using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Super APP masa rezervasyonlarını yerel <c>restaurant_reservations</c> tablosuna uygular
/// ve POS'ta değişen rezervasyon durumlarını platforma olay olarak geri gönderir.
///
/// <para><b>Eşleme.</b> Platform <c>platform_state</c> değeri POS'un
/// <c>(status, approval)</c> çiftine çevrilir; <c>PENDING</c> ⇒ Confirmed/Pending,
/// <c>CONFIRMED</c> ⇒ Confirmed/Approved. Yerel duvar saati <c>localStartsAt</c>
/// verildiyse öncelikli tutulur.</para>
/// </summary>
public sealed class LoyaltyReservationSync
{
    /// <summary>
    /// Written to the source column on insert, and used by PushEventsAsync to select only rows that
    /// came from the platform.
    /// </summary>
    public const string Source = "SUPERAPP";

    /// <summary>
    /// Each public method creates, opens and disposes its own connection from this factory.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly ILoyaltyClient _client;
    /// <summary>
    /// Supplies the UTC instant used for ULIDs and timestamps, and the local time zone that
    /// LocalWallClock falls back to.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger _log;

    public LoyaltyReservationSync(
        IDbConnectionFactory factory,
        ILoyaltyClient client,
        TimeProvider clock,
        ILogger log)
    {
        _factory = factory;
        _client = client;
        _clock = clock;
        _log = log;
    }

    /// <summary>POS <c>(status, approval)</c> çiftini platform <c>platform_state</c>'ine çevirir.</summary>
    internal static string? ToPlatformState(string status, string approval) => status switch
    {
        "Seated" => "SEATED",
        "NoShow" => "NO_SHOW",
        "Cancelled" => approval == "Rejected" ? "REJECTED" : "CANCELLED",
        "Confirmed" => approval == "Pending" ? "PENDING" : "CONFIRMED",
        _ => null,
    };

    /// <summary>Platform <c>platform_state</c>'inden POS <c>(status, approval)</c> çiftine.</summary>
    internal static (string Status, string Approval)? FromPlatformState(string state) => state switch
    {
        "PENDING" => ("Confirmed", "Pending"),
        "CONFIRMED" => ("Confirmed", "Approved"),
        "REJECTED" => ("Cancelled", "Rejected"),
        "CANCELLED" => ("Cancelled", "Approved"),
        // COMPLETED yerelde ayrı bir duruma karşılık gelmez; Seated olarak tutulur.
        "SEATED" or "COMPLETED" => ("Seated", "Approved"),
        "NO_SHOW" => ("NoShow", "Approved"),
        _ => null,
    };

    /// <summary>
    /// Platformdan gelen bir rezervasyonu <c>external_id</c> üzerinden ekler ya da günceller.
    /// Masa <c>tableLabel</c> adıyla şubenin silinmemiş masaları arasında aranır. Mevcut
    /// satırda yerel durum platforma henüz bildirilmemişse POS durumu korunur; yalnız
    /// platform iptal/ret bildirdiğinde ve masa oturulmamışsa durum üzerine yazılır.
    /// </summary>
    public async Task<string> ApplyUpsertAsync(
        AuthenticatedScope scope, JsonElement reservation, CancellationToken ct)
    {
        // A missing, non-string or blank id or status throws ArgumentException before any database
        // work; an unmapped status value also throws.
        string externalId = Str(reservation, "id") ?? throw new ArgumentException("Rezervasyon id yok.");
        string platformState = Str(reservation, "status") ?? throw new ArgumentException("Rezervasyon durumu yok.");
        (string status, string approval) target = FromPlatformState(platformState)
            ?? throw new ArgumentException("Bilinmeyen rezervasyon durumu: " + platformState);

        // startsAt is required; ParseInstant treats a value without an offset as UTC.
        DateTimeOffset startsAt = ParseInstant(Str(reservation, "startsAt"))
            ?? throw new ArgumentException("Rezervasyon başlangıcı yok.");
        DateTimeOffset? endsAt = ParseInstant(Str(reservation, "endsAt"));
        // reserved_at is stored as a local wall-clock string, not as a UTC instant.
        string reservedAt = LocalWallClock(Str(reservation, "localStartsAt"), startsAt);
        // Example: a start of 19:00Z and an end of 20:30Z give 90; an end of 19:44:40Z gives
        // 44.67, which rounds to 45. A missing end, an unparseable end, or an end not after the
        // start falls back to 90.
        int duration = endsAt is DateTimeOffset e && e > startsAt ? (int)Math.Round((e - startsAt).TotalMinutes) : 90;
        // Only a positive JSON number that fits in an int is accepted; the string "4", 0, or 2.5
        // all fall back to 1.
        int partySize = reservation.TryGetProperty("partySize", out var ps) && ps.ValueKind == JsonValueKind.Number && ps.TryGetInt32(out var pn) && pn > 0 ? pn : 1;
        string name = Str(reservation, "contactName") ?? "Super APP müşterisi";
        string? phone = Str(reservation, "contactPhone");
        string? note = Str(reservation, "note");
        string? code = Str(reservation, "code");
        string? tableName = Str(reservation, "tableLabel");

        // Read once, so created_at, updated_at and the ULID timestamp share the same instant.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The table lookup, the existing-row lookup and the write share this transaction; any
        // exception rolls all of it back.
        using var tx = conn.BeginTransaction();
        try
        {
            string? tableId = null;
            // With no label, or a label that matches no live table, tableId stays null: an insert
            // stores a null table, and an update keeps the current one.
            if (tableName != null)
                tableId = await conn.ExecuteScalarAsync<string?>(new(
                    "SELECT id FROM restaurant_tables WHERE tenant_id = @TenantId AND branch_id = @BranchId"
                    + " AND name = @Name AND deleted_at IS NULL",
                    new { scope.TenantId, scope.BranchId, Name = tableName }, tx, cancellationToken: ct));

            // The match is on tenant and external id only, not on branch. If more than one row
            // matches, QuerySingleOrDefaultAsync throws, and the transaction rolls back.
            var existing = await conn.QuerySingleOrDefaultAsync<ExistingRow>(new(
                "SELECT id AS Id, status AS Status, approval AS Approval, platform_state AS PlatformState FROM restaurant_reservations"
                + " WHERE tenant_id = @TenantId AND external_id = @ExternalId",
                new { scope.TenantId, ExternalId = externalId }, tx, cancellationToken: ct));

            string id;
            if (existing is null)
            {
                // The new id is a ULID seeded with the same now instant.
                id = Ulid.NewUlid(now).ToString();
                await conn.ExecuteAsync(new(
                    @"INSERT INTO restaurant_reservations
                        (id, tenant_id, branch_id, table_id, customer_name, customer_phone, party_size, reserved_at,
                         duration_minutes, status, note, created_by_user_id, created_at, updated_at,
                         source, external_id, external_code, approval, platform_state)
                      VALUES
                        (@Id, @TenantId, @BranchId, @TableId, @Name, @Phone, @PartySize, @ReservedAt,
                         @Duration, @Status, @Note, @UserId, @Now, @Now,
                         @Source, @ExternalId, @Code, @Approval, @PlatformState)",
                    new
                    {
                        Id = id,
                        scope.TenantId,
                        scope.BranchId,
                        TableId = tableId,
                        Name = name,
                        Phone = phone,
                        PartySize = partySize,
                        ReservedAt = reservedAt,
                        Duration = duration,
                        Status = target.status,
                        Note = note,
                        scope.UserId,
                        Now = now,
                        Source,
                        ExternalId = externalId,
                        Code = code,
                        Approval = target.approval,
                        PlatformState = platformState,
                    }, tx, cancellationToken: ct));
            }
            else
            {
                id = existing.Id;
                // Yerel durum son bilinen platform durumundan ayrıldıysa POS'un durumu korunur;
                // platform iptal/ret bildirdiğinde oturulmamış rezervasyonun durumu yine güncellenir.
                string? localPlatformState = ToPlatformState(existing.Status, existing.Approval);
                // Example: the stored state is CONFIRMED and the POS has marked the guest Seated,
                // so the local state SEATED differs and the row counts as changed. A status that
                // ToPlatformState cannot map never counts as changed.
                bool platformStateChanged = localPlatformState is not null && localPlatformState != existing.PlatformState;
                bool isSoftTerminal = platformState is "CANCELLED" or "REJECTED";
                // Example: the stored state is CONFIRMED, the POS has recorded NoShow, and the
                // platform now sends CANCELLED; the status is overwritten with Cancelled/Approved.
                // If the POS had recorded Seated instead, the POS status would be kept.
                bool touchStatus = !platformStateChanged || (isSoftTerminal && existing.Status != "Seated");
                // platform_state takes the incoming raw state only when status is updated. A kept
                // POS status keeps the stored platform_state, so it still differs and is picked
                // up by PushEventsAsync. COALESCE keeps the current table when tableLabel is
                // missing or matches no table.
                await conn.ExecuteAsync(new(
                    @"UPDATE restaurant_reservations
                         SET customer_name = @Name, customer_phone = @Phone, party_size = @PartySize, reserved_at = @ReservedAt,
                             duration_minutes = @Duration, note = @Note, external_code = @Code, platform_state = @PlatformState,
                             table_id = COALESCE(@TableId, table_id), updated_at = @Now
                             " + (touchStatus ? ", status = @Status, approval = @Approval" : "") + @"
                       WHERE id = @Id",
                    new
                    {
                        Id = id,
                        TableId = tableId,
                        Name = name,
                        Phone = phone,
                        PartySize = partySize,
                        ReservedAt = reservedAt,
                        Duration = duration,
                        Note = note,
                        Code = code,
                        PlatformState = touchStatus ? platformState : existing.PlatformState,
                        Now = now,
                        Status = target.status,
                        Approval = target.approval,
                    }, tx, cancellationToken: ct));
            }

            // Commits only after the insert or update has succeeded; the caller receives the local
            // id in both cases.
            tx.Commit();
            return id;
        }
        catch
        {
            // The original exception is rethrown after the rollback.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Platform durumu <c>PENDING</c>/<c>CONFIRMED</c> olan Super APP rezervasyonlarından
    /// POS'ta durumu değişmiş olanları platforma olay olarak gönderir; <c>PENDING</c>
    /// gönderilmez. Kabul edilen ya da reddedilen olaydan sonra yerel <c>platform_state</c>
    /// güncellenir. Gönderilen olay sayısını döndürür.
    /// </summary>
    public async Task<int> PushEventsAsync(string tenantId, AuthenticatedScope scope, CancellationToken ct)
    {
        // No transaction is used here, so each platform_state update stands on its own. Events
        // already sent stay recorded even if a later post throws.
        using var conn = _factory.Create();
        conn.Open();
        // Rows are filtered by scope.TenantId, while the tenantId parameter is passed only to the
        // client. All rows are loaded into memory before posting starts. Rows whose stored state
        // is anything other than PENDING or CONFIRMED are never pushed again. The LEFT JOIN keeps
        // rows with no table, leaving TableName null.
        var rows = (await conn.QueryAsync<TrackedRow>(new(
            @"SELECT r.id AS Id, r.external_id AS ExternalId, r.status AS Status, r.approval AS Approval,
                     r.platform_state AS PlatformState, t.name AS TableName
                FROM restaurant_reservations r
                LEFT JOIN restaurant_tables t ON t.id = r.table_id
               WHERE r.tenant_id = @TenantId AND r.source = @Source AND r.external_id IS NOT NULL
                 AND r.platform_state IN ('PENDING','CONFIRMED')",
            new { scope.TenantId, Source }, cancellationToken: ct))).ToList();

        int sent = 0;
        foreach (var r in rows)
        {
            string? state = ToPlatformState(r.Status, r.Approval);
            // Skips rows whose status cannot be mapped, and rows that have not changed since the
            // last agreed state.
            if (state is null || state == r.PlatformState) continue;
            // A local Confirmed/Pending pair is never sent. If the stored state is CONFIRMED and
            // approval has gone back to Pending, the row is skipped on every run without its
            // platform_state changing.
            if (state == "PENDING") continue;

            LoyaltyResult res;
            // The idempotency key is the local id plus the target state, so a retry of the same
            // transition reuses the same key.
            res = await _client.PostReservationEventAsync(
                tenantId, r.ExternalId,
                new
                {
                    IdempotencyKey = r.Id + ":" + state,
                    Status = state,
                    PosReservationId = r.Id,
                    TableLabel = r.TableName,
                    OccurredAt = _clock.GetUtcNow(),
                }, ct);
            // Both an accepted and a rejected event store the new state, so a rejected transition
            // is not retried, and both count toward the result. NotConfigured or Unavailable leave
            // the row unchanged, so the next call tries again.
            if (res.IsOk || res.Status == LoyaltyStatus.Rejected)
            {
                if (res.Status == LoyaltyStatus.Rejected)
                    _log.LogWarning("Super APP rezervasyon olayı reddedildi ({Id} → {State}): {Code} {Message}",
                        r.ExternalId, state, res.ErrorCode, res.ErrorMessage);
                await conn.ExecuteAsync(new(
                    "UPDATE restaurant_reservations SET platform_state = @State WHERE id = @Id",
                    new { State = state, r.Id }, cancellationToken: ct));
                sent++;
            }
        }
        return sent;
    }

    /// <summary>
    /// Filled by Dapper through the column aliases in the existing-row query; Approval and
    /// PlatformState may be null in the table.
    /// </summary>
    private sealed class ExistingRow
    {
        public string Id { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Approval { get; set; }
        public string? PlatformState { get; set; }
    }

    /// <summary>
    /// Filled through the aliases in the PushEventsAsync query; TableName is null when the join
    /// finds no table.
    /// </summary>
    private sealed class TrackedRow
    {
        public string Id { get; set; } = "";
        public string ExternalId { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Approval { get; set; }
        public string? PlatformState { get; set; }
        public string? TableName { get; set; }
    }

    /// <summary>
    /// Rezervasyonun yerel duvar saatini döndürür: <c>localStartsAt</c> okunabiliyorsa
    /// olduğu gibi kullanılır, aksi hâlde UTC <c>startsAt</c> POS'un yerel saat dilimine çevrilir.
    /// </summary>
    private string LocalWallClock(string? localStartsAt, DateTimeOffset startsAtUtc)
    {
        // Only these two offset-free formats are accepted, so a value with a zone or fractional
        // seconds falls through to the UTC conversion. A value like T19:30 is rewritten as
        // T19:30:00.
        if (localStartsAt != null
            && DateTime.TryParseExact(
                localStartsAt,
                new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime localDt))
            return localDt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // Example: 16:30Z in a clock zone of UTC+3 gives 19:30:00.
        return TimeZoneInfo.ConvertTime(startsAtUtc, _clock.LocalTimeZone)
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null or unparseable value gives null. A string without an offset is assumed to be UTC, and
    /// every result is normalized to UTC.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? v) =>
        v != null && DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUniversalTime()
            : null;

    /// <summary>
    /// Returns only non-blank JSON strings, trimmed; numbers, JSON null, whitespace-only text and
    /// absent properties all give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
}
