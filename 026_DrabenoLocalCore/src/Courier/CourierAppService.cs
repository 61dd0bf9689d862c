/*
 * Backs the courier phone app and its management screens on one branch database. Staff create an
 * eight-digit pairing code that lives for ten minutes. PairAsync turns the code into a device row
 * holding the code hash, a secret hash and an Argon2 PIN hash, and returns the secret only once.
 * UnlockAsync checks code, secret and PIN and stores a new session token hash; AuthenticateAsync
 * then requires all three parts to produce the CourierAppIdentity that the listing, transition and
 * location calls take. Live location is kept as one row per courier while the courier has an Out
 * dispatch, and the purge methods drop expired locations and tracking links.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.ClientMode;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Argon2 = Isopoh.Cryptography.Argon2.Argon2;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye uygulaması: telefon eşleşmesi (kod + cihaz secret'ı + kuryenin seçtiği PIN), PIN ile oturum,
/// kuryenin kendi zimmetleri ve geçişleri, canlı konum ve takip bağlantısı. Kurye boştayken canlı konum
/// silinir, süresi dolan konumlar ve takip bağlantıları temizlenir.
/// </summary>
public sealed class CourierAppService
{
    /// <summary>Konum kayıtlarının saklanma süresi.</summary>
    public static readonly TimeSpan LocationRetention = TimeSpan.FromHours(24);

    /// <summary>Eşleşme kodunun kullanılabileceği süre.</summary>
    public static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>PIN ile açılan oturumun süresi.</summary>
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Each instance method opens its own connection from _factory. Only the static
    /// ClearLocationIfIdleAsync works on a connection and transaction passed in by the caller.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    private readonly SqlDialect _dialect;
    private readonly CourierDispatchService _dispatch;

    public CourierAppService(IDbConnectionFactory factory, TimeProvider clock, SqlDialect dialect, CourierDispatchService dispatch)
    {
        _factory = factory;
        _clock = clock;
        _dialect = dialect;
        _dispatch = dispatch;
    }

    // ----- Yönetim -----

    public async Task<CourierDispatchResult> CreatePairingCodeAsync(string courierId, AuthenticatedScope scope, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Only an active, undeleted INTERNAL courier gets a code, and the courier must either have
        // no branch or belong to the caller's branch. Any other id returns 404.
        var courierName = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT name FROM couriers WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) " +
            "AND is_active=1 AND deleted_at IS NULL AND kind='INTERNAL'",
            new { Id = courierId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        if (courierName is null) return new CourierDispatchResult(404, new { message = "Kurye bulunamadı.", code = "NOT_FOUND" });

        // GetInt32 excludes its upper bound, so the value runs from 0 to 99,999,999 and is
        // zero-padded to eight digits. For example, 42 becomes 00000042, which matches the
        // eight-digit check in PairAsync.
        var code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8", CultureInfo.InvariantCulture);
        var expires = now.Add(PairingCodeLifetime);
        // Only the SHA-256 hex of the code is stored. The plain code exists only in this response,
        // so it cannot be shown again later.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO courier_app_pairing_codes (id, tenant_id, branch_id, courier_id, code_hash, created_by_user_id, expires_at, created_at) " +
            "VALUES (@Id, @TenantId, @BranchId, @CourierId, @CodeHash, @UserId, @Expires, @Now)",
            new { Id = Ulid.NewUlid(), scope.TenantId, scope.BranchId, CourierId = courierId, CodeHash = ClientDeviceService.Sha256Hex(code),
                scope.UserId, Expires = expires, Now = now }, cancellationToken: ct));
        return new CourierDispatchResult(200, new CourierAppPairingCode(code, Iso(expires), courierName));
    }

    public async Task<IReadOnlyList<CourierAppDeviceView>> ListDevicesAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Lists every device of the branch, revoked ones included. Sorting on the status text puts
        // ACTIVE rows ahead of REVOKED rows, then orders by creation time.
        var rows = await conn.QueryAsync<CourierAppDeviceView>(new CommandDefinition(
            $"SELECT d.id AS Id, d.courier_id AS CourierId, c.name AS CourierName, d.name AS Name, d.status AS Status, " +
            $"{_dialect.TimestampAsText("d.last_seen_at")} AS LastSeenAt, {_dialect.TimestampAsText("d.created_at")} AS CreatedAt " +
            "FROM courier_app_devices d JOIN couriers c ON c.id=d.courier_id " +
            "WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId ORDER BY d.status, d.created_at",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<bool> RevokeDeviceAsync(string id, AuthenticatedScope scope, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Only an ACTIVE device is updated, so a second revoke or an unknown id returns false.
        // Clearing session_hash makes AuthenticateAsync reject the current session at once, and
        // the REVOKED status stops LoadDeviceAsync from finding the device.
        return await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_app_devices SET status='REVOKED', session_hash=NULL, revoked_at=@Now, updated_at=@Now " +
            "WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='ACTIVE'",
            new { Id = id, scope.TenantId, scope.BranchId, Now = now }, cancellationToken: ct)) > 0;
    }

    public async Task<IReadOnlyList<CourierLocationView>> ListLocationsAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Dapper fills the value tuple by column position, so the select list must keep the
        // tuple's order. OutCount counts only the courier's Out dispatches in the caller's branch.
        var rows = await conn.QueryAsync<(string CourierId, string CourierName, double Latitude, double Longitude, long? AccuracyM, string RecordedAt, long OutCount)>(
            new CommandDefinition(
                $"SELECT l.courier_id, c.name, l.latitude, l.longitude, l.accuracy_m, {_dialect.TimestampAsText("l.recorded_at")}, " +
                "(SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=l.courier_id AND d.branch_id=@BranchId AND d.delivery_status='Out') " +
                "FROM courier_locations l JOIN couriers c ON c.id=l.courier_id " +
                "WHERE l.tenant_id=@TenantId AND (c.branch_id IS NULL OR c.branch_id=@BranchId) ORDER BY c.name",
                new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Every row is aged against the same now value. RecordedAt is emitted again as UTC
        // round-trip text.
        return rows.Select(r => new CourierLocationView(r.CourierId, r.CourierName, r.Latitude, r.Longitude, r.AccuracyM,
            Iso(Parse(r.RecordedAt)), AgeSeconds(now, r.RecordedAt), r.OutCount)).ToList();
    }

    public async Task<CourierDispatchResult> CreateTrackingLinkAsync(string dispatchId, AuthenticatedScope scope, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        var status = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT delivery_status FROM courier_dispatches WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = dispatchId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        if (status is null) return new CourierDispatchResult(404, new { message = "Zimmet bulunamadı.", code = "NOT_FOUND" });
        // Only Assigned and Out dispatches get a link. An existing dispatch in any other status
        // returns 409, not 404.
        if (status is not ("Assigned" or "Out"))
            return new CourierDispatchResult(409, new { message = "Teslimatı biten zimmet için takip bağlantısı üretilmez.", code = "DISPATCH_CLOSED" });

        // 24 random bytes encode to exactly 32 URL-safe characters with no padding, well under the
        // 64-character limit in TrackAsync.
        var token = Base64Url(RandomNumberGenerator.GetBytes(24));
        // The link expires after LocationRetention, which is 24 hours. After that, TrackAsync no
        // longer matches it and PurgeExpiredTrackingLinksAsync removes it.
        var expires = now.Add(LocationRetention);
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO courier_tracking_links (token, tenant_id, dispatch_id, expires_at) VALUES (@Token, @TenantId, @DispatchId, @Expires)",
            new { Token = token, scope.TenantId, DispatchId = dispatchId, Expires = expires }, cancellationToken: ct));
        return new CourierDispatchResult(200, new CourierTrackingLink(token, Iso(expires)));
    }

    /// <summary>Müşterinin takip sayfası: geçerli bağlantı için durum ve (yoldaysa) kuryenin son konumu.</summary>
    public async Task<CourierTrackingView?> TrackAsync(string? token, CancellationToken ct)
    {
        // An empty, blank or overlong token returns null before any query runs. The token is
        // trimmed only after this length check.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 64) return null;
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // A match needs the link, its dispatch in the same tenant, the courier and the branch to
        // all exist. An expired link matches nothing.
        var row = await conn.QuerySingleOrDefaultAsync<(string Status, string BusinessName, string CourierName, string? PromisedAt, string CourierId)>(
            new CommandDefinition(
                $"SELECT d.delivery_status, b.name, c.name, {_dialect.TimestampAsText("d.promised_at")}, d.courier_id " +
                "FROM courier_tracking_links t JOIN courier_dispatches d ON d.id=t.dispatch_id AND d.tenant_id=t.tenant_id " +
                "JOIN couriers c ON c.id=d.courier_id JOIN branches b ON b.id=d.branch_id " +
                "WHERE t.token=@Token AND t.expires_at>@Now",
                new { Token = token.Trim(), Now = now }, cancellationToken: ct));
        // With no matching row, Dapper returns the default tuple, so a null Status means the link
        // is unknown or expired.
        if (row.Status is null) return null;
        CourierTrackingLocation? location = null;
        // Coordinates are returned only while the dispatch is Out. An Assigned or finished
        // dispatch shows its status without a location.
        if (row.Status == "Out")
        {
            var l = await conn.QuerySingleOrDefaultAsync<(double Latitude, double Longitude, string RecordedAt)>(new CommandDefinition(
                $"SELECT latitude, longitude, {_dialect.TimestampAsText("recorded_at")} FROM courier_locations WHERE courier_id=@CourierId",
                new { row.CourierId }, cancellationToken: ct));
            // When the courier has no location row, RecordedAt stays null and location stays null,
            // while the status is still returned.
            if (l.RecordedAt is not null) location = new CourierTrackingLocation(l.Latitude, l.Longitude, AgeSeconds(now, l.RecordedAt));
        }
        var promised = row.PromisedAt is null ? null : Iso(Parse(row.PromisedAt));
        return new CourierTrackingView(row.Status, row.BusinessName, row.CourierName, promised, location, 15);
    }

    // ----- Kurye telefonu -----

    /// <summary>
    /// Kod kullanılmamış ve süresi geçmemişse telefonu kuryeye bağlar; kuryenin seçtiği 4-6 haneli PIN cihaza
    /// yazılır. Cihaz secret'ı yalnız bu cevapta bir kez döner; kod bundan sonra cihazın kimliği olarak kalır.
    /// </summary>
    public async Task<CourierDispatchResult> PairAsync(CourierAppPairRequest request, CancellationToken ct)
    {
        var code = request.Code?.Trim() ?? string.Empty;
        var pin = request.Pin?.Trim() ?? string.Empty;
        // The PIN is checked first, so a bad PIN returns PIN_INVALID even when the code is also
        // bad. char.IsAsciiDigit accepts only 0-9, so the PIN must be 4 to 6 such characters.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
            return new CourierDispatchResult(400, new { message = "PIN 4-6 haneli rakam olmalı.", code = "PIN_INVALID" });
        var invalid = new CourierDispatchResult(400, new { message = "Eşleşme kodu geçersiz ya da süresi dolmuş.", code = "PAIRING_CODE_INVALID" });
        // A code that is not exactly eight ASCII digits fails at once, with the same response as
        // an unknown or expired code.
        if (code.Length != 8 || !code.All(char.IsAsciiDigit)) return invalid;

        var now = _clock.GetUtcNow();
        var codeHash = ClientDeviceService.Sha256Hex(code);
        using var conn = _factory.Create();
        conn.Open();
        // Under Serializable isolation, two concurrent attempts with the same code cannot both
        // commit after each reads used_at as null.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // Picks the newest unused, unexpired code with this hash whose courier is still active and
        // not deleted.
        var pairing = await conn.QuerySingleOrDefaultAsync<(string Id, string TenantId, string BranchId, string CourierId, string CourierName)>(
            new CommandDefinition(
                "SELECT p.id, p.tenant_id, p.branch_id, p.courier_id, c.name FROM courier_app_pairing_codes p " +
                "JOIN couriers c ON c.id=p.courier_id AND c.is_active=1 AND c.deleted_at IS NULL " +
                "WHERE p.code_hash=@CodeHash AND p.used_at IS NULL AND p.expires_at>@Now ORDER BY p.created_at DESC LIMIT 1",
                new { CodeHash = codeHash, Now = now }, tx, cancellationToken: ct));
        if (pairing.Id is null)
        {
            tx.Rollback();
            return invalid;
        }

        // 32 random bytes give a 43-character URL-safe secret, and only its SHA-256 hex is stored.
        // If this response is lost, the phone has to pair again with a new code.
        var secret = Base64Url(RandomNumberGenerator.GetBytes(32));
        var deviceId = Ulid.NewUlid();
        // The device keeps the code hash, and LoadDeviceAsync later finds the device by it. The
        // device name is trimmed and cut to 60 characters; a blank or missing name is stored as
        // null.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO courier_app_devices (id, tenant_id, branch_id, courier_id, code_hash, name, secret_hash, pin_hash, status, created_at, updated_at) " +
            "VALUES (@Id, @TenantId, @BranchId, @CourierId, @CodeHash, @Name, @SecretHash, @PinHash, 'ACTIVE', @Now, @Now)",
            new { Id = deviceId, pairing.TenantId, pairing.BranchId, pairing.CourierId, CodeHash = codeHash,
                Name = request.DeviceName?.Trim() is { Length: > 0 } n ? n[..Math.Min(n.Length, 60)] : null,
                SecretHash = ClientDeviceService.Sha256Hex(secret), PinHash = Argon2.Hash(pin), Now = now }, tx, cancellationToken: ct));
        // Marking the code used in the same transaction stops it from pairing a second device and
        // records which device consumed it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_app_pairing_codes SET used_at=@Now, device_id=@DeviceId WHERE id=@Id",
            new { pairing.Id, DeviceId = deviceId, Now = now }, tx, cancellationToken: ct));
        tx.Commit();
        return new CourierDispatchResult(200, new { deviceId, deviceSecret = secret, courierName = pairing.CourierName });
    }

    /// <summary>Kod + secret + PIN doğruysa yeni oturum anahtarı verir (öncekinin yerine geçer).</summary>
    public async Task<CourierDispatchResult> UnlockAsync(string? code, string? secret, string? pin, CancellationToken ct)
    {
        var denied = new CourierDispatchResult(401, new { message = "PIN ya da cihaz eşleşmesi geçersiz.", code = "UNLOCK_DENIED" });
        var device = await LoadDeviceAsync(code, secret, ct);
        // The length cap of 6 runs before Argon2.Verify, so an oversized PIN never reaches the
        // hash check. A wrong code, secret or PIN all return the same 401.
        if (device is null || string.IsNullOrEmpty(pin) || pin.Length > 6 || !Argon2.Verify(device.PinHash, pin)) return denied;

        var now = _clock.GetUtcNow();
        // The 32-byte token goes to the phone once, under the name jwt, and only its hash is
        // saved. Overwriting session_hash ends any earlier session of this device.
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        var expires = now.Add(SessionLifetime);
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_app_devices SET session_hash=@Hash, session_expires_at=@Expires, last_seen_at=@Now, updated_at=@Now WHERE id=@Id",
            new { Hash = ClientDeviceService.Sha256Hex(token), Expires = expires, Now = now, device.Id }, cancellationToken: ct));
        return new CourierDispatchResult(200, new { jwt = token, expiresAt = Iso(expires), courierName = device.CourierName });
    }

    /// <summary>Üç parçalı kimlik (kod, secret, oturum anahtarı) geçerliyse kuryenin kimliği; değilse null.</summary>
    public async Task<CourierAppIdentity?> AuthenticateAsync(string code, string secret, string jwt, CancellationToken ct)
    {
        var device = await LoadDeviceAsync(code, secret, ct);
        var now = _clock.GetUtcNow();
        // Fails when there is no device, no session, an expiry at or before now, or a hash
        // mismatch. The session hash comparison runs in fixed time.
        if (device?.SessionHash is null || device.SessionExpiresAt is null || Parse(device.SessionExpiresAt) <= now
            || !HashEquals(device.SessionHash, ClientDeviceService.Sha256Hex(jwt)))
            return null;
        // When the courier has no user_id, the device id is used as the scope's user id.
        // CourierUserId itself stays null in the returned identity.
        var userId = device.CourierUserId ?? device.Id;
        return new CourierAppIdentity(device.Id, device.CourierId, device.CourierName, device.CourierUserId,
            new AuthenticatedScope(device.TenantId, device.BranchId, string.Empty, string.Empty, userId));
    }

    public async Task<IReadOnlyList<CourierAppDispatchRow>> ListMyDispatchesAsync(CourierAppIdentity identity, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Binds the dialect's timestamp-to-text helper once for the many timestamp columns below.
        var t = _dialect.TimestampAsText;
        // Lists only this courier's Assigned and Out dispatches in the session's branch, oldest
        // dispatch first. The LEFT JOIN fills the order fields only for RestaurantCheck sources;
        // other sources leave them null.
        var rows = await conn.QueryAsync<DispatchAppRow>(new CommandDefinition(
            "SELECT d.id AS Id, d.source_type AS SourceType, d.delivery_status AS DeliveryStatus, d.amount_due AS AmountDue, " +
            "d.collection_owner AS CollectionOwner, rc.collection_method AS PaymentMethod, " +
            "rc.check_no AS OrderNo, rc.customer_name_snapshot AS CustomerName, rc.customer_phone_snapshot AS CustomerPhone, " +
            "rc.delivery_address_snapshot AS Address, rc.delivery_region_snapshot AS Region, rc.note AS Note, " +
            $"{t("d.dispatched_at")} AS DispatchedAt, {t("d.departed_at")} AS DepartedAt, {t("d.delivered_at")} AS DeliveredAt, " +
            $"{t("d.failed_at")} AS FailedAt, {t("d.promised_at")} AS PromisedAt, d.failure_reason AS FailureReason " +
            "FROM courier_dispatches d LEFT JOIN restaurant_checks rc ON d.source_type='RestaurantCheck' AND rc.id=d.source_id " +
            "WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.courier_id=@CourierId AND d.delivery_status IN ('Assigned','Out') " +
            "ORDER BY d.dispatched_at",
            new { identity.Scope.TenantId, identity.Scope.BranchId, identity.CourierId }, cancellationToken: ct));
        // Kurye yalnız tahsilat kendisindeyse tutarı kapıda alır.
        return rows.Select(r => new CourierAppDispatchRow(r.Id, r.SourceType, r.DeliveryStatus, r.AmountDue,
            r.CollectionOwner == CollectionOwners.Courier ? r.AmountDue : 0, r.PaymentMethod, r.OrderNo, r.CustomerName, r.CustomerPhone,
            r.Address, r.Region, r.Note, r.DispatchedAt, r.DepartedAt, r.DeliveredAt, r.FailedAt, r.PromisedAt, r.FailureReason)).ToList();
    }

    /// <summary>Yola çıkış / teslim / başarısız: zimmet servisinin geçişi, uygulama kimliğiyle (yalnız kendi zimmeti).</summary>
    public Task<CourierDispatchResult> TransitionAsync(CourierAppIdentity identity, string dispatchId, string targetStatus,
        CourierDispatchTransitionRequest request, CancellationToken ct)
        => _dispatch.TransitionAsync(dispatchId, targetStatus, request, identity.Scope, ct,
            new CourierAppActor(identity.DeviceId, identity.CourierId, identity.CourierUserId));

    /// <summary>Canlı konum: yalnız kurye yoldayken (Out zimmeti varken) saklanır, kurye başına tek satır.</summary>
    public async Task<CourierDispatchResult> RecordLocationAsync(CourierAppIdentity identity, CourierAppLocationRequest request, CancellationToken ct)
    {
        // Latitude must lie in -90 to 90 and longitude in -180 to 180. NaN fails both comparisons,
        // so it is rejected too.
        if (request.Latitude is not (>= -90 and <= 90) || request.Longitude is not (>= -180 and <= 180))
            return new CourierDispatchResult(400, new { message = "Konum geçersiz.", code = "LOCATION_INVALID" });
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The count of Out dispatches decides whether the fix is stored. With none, the call still
        // returns 200, with recorded set to false.
        var outCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM courier_dispatches WHERE courier_id=@CourierId AND delivery_status='Out'",
            new { identity.CourierId }, tx, cancellationToken: ct));
        if (outCount > 0)
        {
            // Accuracy is rounded to whole metres using Math.Round's default round-half-to-even
            // rule. For example, 12.6 becomes 13 and 12.5 becomes 12.
            var args = new { identity.CourierId, identity.Scope.TenantId, Lat = request.Latitude, Lon = request.Longitude,
                Acc = request.AccuracyM is { } a ? (long?)Math.Round(a) : null, Now = now };
            // Deleting and then inserting inside one transaction keeps exactly one row per
            // courier: the latest fix.
            await conn.ExecuteAsync(new CommandDefinition("DELETE FROM courier_locations WHERE courier_id=@CourierId", args, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO courier_locations (courier_id, tenant_id, latitude, longitude, accuracy_m, recorded_at) " +
                "VALUES (@CourierId, @TenantId, @Lat, @Lon, @Acc, @Now)", args, tx, cancellationToken: ct));
        }
        tx.Commit();
        return new CourierDispatchResult(200, new { recorded = outCount > 0 });
    }

    private async Task<DeviceRow?> LoadDeviceAsync(string? code, string? secret, CancellationToken ct)
    {
        // A missing code or secret, or one longer than 16 or 128 characters, returns null before
        // any hashing or query.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(secret) || code.Length > 16 || secret.Length > 128) return null;
        using var conn = _factory.Create();
        conn.Open();
        // Finds only ACTIVE devices of active, undeleted couriers by code hash. The secret is
        // compared afterwards, in memory.
        var row = await conn.QuerySingleOrDefaultAsync<DeviceRow>(new CommandDefinition(
            $"SELECT d.id AS Id, d.tenant_id AS TenantId, d.branch_id AS BranchId, d.courier_id AS CourierId, c.name AS CourierName, " +
            "c.user_id AS CourierUserId, d.secret_hash AS SecretHash, d.pin_hash AS PinHash, d.session_hash AS SessionHash, " +
            $"{_dialect.TimestampAsText("d.session_expires_at")} AS SessionExpiresAt " +
            "FROM courier_app_devices d JOIN couriers c ON c.id=d.courier_id AND c.is_active=1 AND c.deleted_at IS NULL " +
            "WHERE d.code_hash=@CodeHash AND d.status='ACTIVE'",
            new { CodeHash = ClientDeviceService.Sha256Hex(code) }, cancellationToken: ct));
        return row is not null && HashEquals(row.SecretHash, ClientDeviceService.Sha256Hex(secret)) ? row : null;
    }

    /// <summary>
    /// FixedTimeEquals takes time that does not depend on where the bytes differ, and returns false
    /// when the lengths differ.
    /// </summary>
    private static bool HashEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    /// <summary>
    /// Produces standard Base64 made URL-safe: the padding is dropped, + becomes - and / becomes _.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Timestamp text that carries no offset is read as UTC.
    /// </summary>
    private static DateTimeOffset Parse(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Converts to UTC before applying the round-trip format, so every emitted time carries a
    /// +00:00 offset.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamps the result to zero, so a recorded time slightly ahead of now reads as 0. The cast
    /// truncates, so 90.7 elapsed seconds reads as 90.
    /// </summary>
    private static long AgeSeconds(DateTimeOffset now, string recordedAt) =>
        Math.Max(0, (long)(now - Parse(recordedAt)).TotalSeconds);

    /// <summary>
    /// Dapper maps these properties by the AS aliases in ListMyDispatchesAsync, so the names here
    /// must match those aliases.
    /// </summary>
    private sealed class DispatchAppRow
    {
        public string Id { get; set; } = "";
        public string SourceType { get; set; } = "";
        public string DeliveryStatus { get; set; } = "";
        public long AmountDue { get; set; }
        public string? CollectionOwner { get; set; }
        public string? PaymentMethod { get; set; }
        public string? OrderNo { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? Address { get; set; }
        public string? Region { get; set; }
        public string? Note { get; set; }
        public string? DispatchedAt { get; set; }
        public string? DepartedAt { get; set; }
        public string? DeliveredAt { get; set; }
        public string? FailedAt { get; set; }
        public string? PromisedAt { get; set; }
        public string? FailureReason { get; set; }
    }

    /// <summary>
    /// Filled by LoadDeviceAsync. SessionHash and SessionExpiresAt stay null until the first
    /// successful unlock, because pairing does not set them.
    /// </summary>
    private sealed record DeviceRow(string Id, string TenantId, string BranchId, string CourierId, string CourierName,
        string? CourierUserId, string SecretHash, string PinHash, string? SessionHash, string? SessionExpiresAt);

    /// <summary>Kuryenin yolda (Out) zimmeti kalmadıysa canlı konumunu siler.</summary>
    public static Task ClearLocationIfIdleAsync(IDbConnection conn, IDbTransaction? tx, string? courierId, CancellationToken ct)
    {
        // Takes the caller's connection and transaction, so the delete can run inside the caller's
        // own transaction. A null or empty courier id does nothing.
        if (string.IsNullOrEmpty(courierId)) return Task.CompletedTask;
        // The NOT EXISTS check runs in the same statement, so the location row survives while any
        // Out dispatch of the courier remains.
        return conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_locations WHERE courier_id=@CourierId AND NOT EXISTS " +
            "(SELECT 1 FROM courier_dispatches WHERE courier_id=@CourierId AND delivery_status='Out')",
            new { CourierId = courierId }, tx, cancellationToken: ct));
    }

    public async Task<int> PurgeExpiredLocationsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Deletes rows recorded more than 24 hours ago and returns how many were removed.
        var cutoff = _clock.GetUtcNow() - LocationRetention;
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_locations WHERE recorded_at < @Cutoff", new { Cutoff = cutoff }, cancellationToken: ct));
    }

    public async Task<int> PurgeExpiredTrackingLinksAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Deletes links whose expiry has passed, which TrackAsync already refuses to match.
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM courier_tracking_links WHERE expires_at < @Now",
            new { Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }
}
