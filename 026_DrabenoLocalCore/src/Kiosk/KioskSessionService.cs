/*
 * Runs the lifecycle of kiosk customer sessions in the kiosk_sessions table: starting, touching,
 * changing preferences, cancelling, acknowledging, moving between states and bulk-expiring
 * abandoned sessions. Each public method opens its own connection, except the overloads that take
 * an IDbConnection (and, for TransitionAsync, a transaction). Every state change that goes through
 * TransitionCoreAsync checks the transition table and does a compare-and-set UPDATE on
 * row_version. When a session enters a terminal state, a KioskSessionCompleted event is written
 * through the same connection and transaction, so the state write and the event commit or roll
 * back together. The nested Row class is the in-memory copy of one table row, and callers get it
 * back after every operation.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Sync.Contracts.Payloads;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>Kiosk oturum motoru: durum değişiklikleri transaction içinden geçer; compare-and-set UPDATE
/// ve terminal başına tek aktif oturum kısıtı aynı oturumu eşzamanlı durum değişimine karşı korur.</summary>
public sealed class KioskSessionService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Row uses these options to
    /// deserialize cart_json and sale_ids_json, so those columns must be written with a compatible
    /// shape.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>PAYMENT_PENDING / PAYMENT_DECLINED durumunda son aktiviteden bu yana bu süre (saniye)
    /// geçen oturumlar terk edilmiş sayılıp sonlandırılır.</summary>
    public const int StalePreDevicePaymentSeconds = 300;

    /// <summary>
    /// Per-terminal settings such as enabled flag, languages, service modes and idle timeouts come
    /// from _configs on each call, so configuration changes take effect on the next request.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly KioskConfigRepository _configs;
    private readonly ILogger<KioskSessionService> _log;

    public KioskSessionService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        KioskConfigRepository configs, ILogger<KioskSessionService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _configs = configs;
        _log = log;
    }

    /// <summary>
    /// Each alias matches a Row property name so Dapper can map the columns directly. Timestamps
    /// are read as dialect-formatted text into the *Text properties, and Row parses them into
    /// DateTimeOffset values.
    /// </summary>
    private string SelectColumns => $"""
        SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", terminal_id AS "TerminalId",
               state AS "State", language AS "Language", service_mode AS "ServiceMode", cart_json AS "CartJson",
               cart_total_minor AS "CartTotalMinor", item_count AS "ItemCount", current_sale_id AS "CurrentSaleId",
               sale_ids_json AS "SaleIdsJson", queue_no AS "QueueNo", payment_attempt_count AS "PaymentAttemptCount",
               decline_count AS "DeclineCount", last_error_code AS "LastErrorCode", outcome AS "Outcome",
               {_dialect.TimestampAsText("started_at")} AS "StartedAtText", {_dialect.TimestampAsText("last_activity_at")} AS "LastActivityAtText",
               {_dialect.TimestampAsText("expires_at")} AS "ExpiresAtText", {_dialect.TimestampAsText("checkout_started_at")} AS "CheckoutStartedAtText",
               {_dialect.TimestampAsText("ended_at")} AS "EndedAtText", row_version AS "RowVersion"
          FROM kiosk_sessions
        """;

    /// <summary>
    /// Opens a short-lived connection and delegates to the connection overload.
    /// </summary>
    public async Task<Row?> GetAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await GetAsync(conn, scope, sessionId, ct);
    }

    /// <summary>
    /// The lookup is scoped to the caller's tenant and terminal. An id belonging to another
    /// terminal returns null, which RequireAsync turns into a 404.
    /// </summary>
    public async Task<Row?> GetAsync(IDbConnection conn, AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            $"{SelectColumns} WHERE id=@Id AND tenant_id=@TenantId AND terminal_id=@TerminalId",
            new { Id = sessionId, scope.TenantId, scope.TerminalId }, cancellationToken: ct));
    }

    public async Task<Row?> GetActiveAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await GetActiveAsync(conn, scope, ct);
    }

    /// <summary>
    /// A session counts as active in any state outside COMPLETED, CANCELLED, EXPIRED and
    /// OUT_OF_SERVICE.
    /// </summary>
    public async Task<Row?> GetActiveAsync(IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            $"""
             {SelectColumns}
              WHERE tenant_id=@TenantId AND terminal_id=@TerminalId
                AND state NOT IN ('COMPLETED','CANCELLED','EXPIRED','OUT_OF_SERVICE')
              ORDER BY started_at DESC
             """, new { scope.TenantId, scope.TerminalId }, cancellationToken: ct));
        // If several non-terminal rows exist, the most recently started one is returned.
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Creates a new BROWSING session for the terminal. It first closes any previous non-payment
    /// session, and refuses to start while a payment is still unresolved.
    /// </summary>
    public async Task<Row> StartAsync(AuthenticatedScope scope, KioskStartSessionRequest request, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The config is resolved before the transaction opens. A disabled kiosk is rejected with a
        // 409 before anything is written.
        var config = await _configs.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        if (!config.Enabled) throw new KioskValidationException("KIOSK_DISABLED", "Kiosk bu terminalde kapalı.", 409);
        // A requested language is accepted only if it is in the allowed list, compared
        // case-insensitively, and it is stored lowercased. For example, "TR" becomes "tr" when
        // "tr" is allowed. An empty or unknown language falls back to the configured default as it
        // stands.
        var language = request.Language is { Length: > 0 } rl
            && config.AllowedLanguages.Contains(rl, StringComparer.OrdinalIgnoreCase) ? rl.ToLowerInvariant() : config.DefaultLanguage;
        // May throw a 400 for an unknown service mode before any transaction exists.
        var serviceMode = ResolveServiceMode(request.ServiceMode, config);

        // Disposing the transaction without Commit, as the finally block does on any exception,
        // discards the superseding update and the insert together.
        var tx = conn.BeginTransaction();
        try
        {
            var existing = await GetActiveAsync(conn, scope, ct);
            if (existing is not null)
            {
                // Sessions in a checkout or payment state block a new start with a 409, so an
                // in-flight payment is never abandoned by a fresh tap.
                if (KioskSessionTransitions.ActiveCheckoutStates.Contains(existing.State))
                    throw new KioskValidationException("KIOSK_ACTIVE_CHECKOUT", "Terminalde çözülmemiş bir ödeme var.", 409);
                // Ödeme aşamasında olmayan önceki oturum EXPIRED olarak kapatılır.
                await TransitionCoreAsync(conn, tx, existing, "EXPIRED", "EXPIRED", "SUPERSEDED", ct);
            }
            // The same instant seeds the ULID, the start and activity times, and the expiry. As a
            // result, ids sort in the same order as started_at.
            var now = _clock.GetUtcNow();
            // For example, with IdleTimeoutSeconds 60 and IdlePromptSeconds 30, expires_at is set
            // 90 seconds after start.
            var row = new Row
            {
                Id = Ulid.NewUlid(now), TenantId = scope.TenantId, BranchId = scope.BranchId, TerminalId = scope.TerminalId,
                State = "BROWSING", Language = language, ServiceMode = serviceMode,
                StartedAt = now, LastActivityAt = now,
                ExpiresAt = now.AddSeconds(config.IdleTimeoutSeconds + config.IdlePromptSeconds),
                RowVersion = 1,
            };
            // Counters start at zero, and cart, sale, queue and checkout columns start as NULL.
            // row_version starts at 1, which matches the Row built above.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO kiosk_sessions (id, tenant_id, branch_id, terminal_id, state, language, service_mode,
                    cart_json, cart_total_minor, item_count, current_sale_id, sale_ids_json, queue_no,
                    payment_attempt_count, decline_count, last_error_code, outcome,
                    started_at, last_activity_at, expires_at, checkout_started_at, ended_at, created_at, updated_at, row_version)
                VALUES (@Id, @TenantId, @BranchId, @TerminalId, @State, @Language, @ServiceMode,
                    NULL, 0, 0, NULL, NULL, NULL, 0, 0, NULL, NULL,
                    @Now, @Now, @ExpiresAt, NULL, NULL, @Now, @Now, 1)
                """,
                new
                {
                    row.Id, row.TenantId, row.BranchId, row.TerminalId, row.State, row.Language, row.ServiceMode,
                    Now = now, ExpiresAt = row.ExpiresAt,
                }, transaction: tx, cancellationToken: ct));
            // The log is written only after a successful commit, so a rolled-back start never
            // shows up as kiosk_session_started.
            tx.Commit();
            _log.LogInformation("{Event} kiosk_session_id={SessionId} terminal_id={TerminalId} lang={Language} mode={ServiceMode}",
                "kiosk_session_started", row.Id, scope.TerminalId, language, serviceMode);
            return row;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>
    /// When exactly one mode is configured, that mode is used whatever was requested, even null or
    /// an unknown value. With several modes, a null request stays null and an unlisted value throws
    /// a 400. Matching is case-sensitive.
    /// </summary>
    private static string? ResolveServiceMode(string? requested, KioskConfig config)
    {
        if (config.ServiceModes.Count == 1) return config.ServiceModes[0];
        if (requested is null) return null;
        if (!config.ServiceModes.Contains(requested, StringComparer.Ordinal))
            throw new KioskValidationException("KIOSK_SERVICE_MODE_INVALID", "Servis modu bu kioskta sunulmuyor.", 400);
        return requested;
    }

    /// <summary>
    /// Records customer activity. Only idle-eligible states get a fresh expiry. Other non-terminal
    /// states, such as payment states, keep their expiry but still get a new last_activity_at.
    /// </summary>
    public async Task<Row> TouchAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await RequireAsync(conn, scope, sessionId, ct);
        // Terminal sessions are returned unchanged, with no write.
        if (KioskSessionTransitions.Terminal.Contains(row.State)) return row;
        var now = _clock.GetUtcNow();
        var expires = row.ExpiresAt;
        // Expiry is recalculated from now using the same timeout plus prompt formula as
        // StartAsync.
        if (KioskSessionTransitions.IdleEligible.Contains(row.State))
        {
            var config = await _configs.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
            expires = now.AddSeconds(config.IdleTimeoutSeconds + config.IdlePromptSeconds);
        }
        // This update leaves row_version unchanged, so a touch does not make a concurrent
        // compare-and-set transition fail. Because it moves last_activity_at forward, touching a
        // PAYMENT_PENDING or PAYMENT_DECLINED session delays the stale sweep in ExpireIdleAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE kiosk_sessions SET last_activity_at=@Now, expires_at=@ExpiresAt, updated_at=@Now WHERE id=@Id",
            new { Now = now, ExpiresAt = expires, row.Id }, cancellationToken: ct));
        row.LastActivityAt = now;
        row.ExpiresAt = expires;
        return row;
    }

    public async Task<Row> SetPreferencesAsync(AuthenticatedScope scope, string sessionId,
        string? language, string? serviceMode, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await RequireAsync(conn, scope, sessionId, ct);
        // Preferences can change only in idle-eligible states. Any other state gets a 409.
        if (!KioskSessionTransitions.IdleEligible.Contains(row.State))
            throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", "Bu aşamada tercih değiştirilemez.", 409);
        var config = await _configs.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        // An empty or disallowed language keeps the session's current language rather than the
        // config default.
        var lang = language is { Length: > 0 } l && config.AllowedLanguages.Contains(l, StringComparer.OrdinalIgnoreCase)
            ? l.ToLowerInvariant() : row.Language;
        // A null mode keeps the current one. A given mode goes through ResolveServiceMode, so a
        // single-mode kiosk always stores its only mode.
        var mode = serviceMode is null ? row.ServiceMode : ResolveServiceMode(serviceMode, config);
        var now = _clock.GetUtcNow();
        // row_version is bumped, so a later TransitionAsync that passes the old version gets
        // KIOSK_SESSION_CONFLICT.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE kiosk_sessions SET language=@Lang, service_mode=@Mode, last_activity_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
            new { Lang = lang, Mode = mode, Now = now, row.Id }, cancellationToken: ct));
        row.Language = lang;
        row.ServiceMode = mode;
        return row;
    }

    /// <summary>
    /// Customer-initiated cancel. It moves the session to CANCELLED with outcome CANCELLED and
    /// keeps the existing error code.
    /// </summary>
    public async Task<Row> CancelAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var tx = conn.BeginTransaction();
        try
        {
            var row = await RequireAsync(conn, scope, sessionId, ct);
            // Cancelling a session that has already ended is a no-op that returns the stored row,
            // so repeated cancel taps succeed.
            if (KioskSessionTransitions.Terminal.Contains(row.State)) { tx.Commit(); return row; }
            // Only states in CustomerCancellable may be cancelled. Payment-in-progress states are
            // refused with a 409.
            if (!KioskSessionTransitions.CustomerCancellable.Contains(row.State))
                throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", "Ödeme sürerken iptal edilemez.", 409);
            // Captured before the transition because TransitionCoreAsync overwrites row.State.
            var fromState = row.State;
            row = await TransitionCoreAsync(conn, tx, row, "CANCELLED", "CANCELLED", null, ct);
            tx.Commit();
            _log.LogInformation("{Event} kiosk_session_id={SessionId} terminal_id={TerminalId} state_from={From} sale_id={SaleId}",
                "kiosk_session_abandoned", row.Id, scope.TerminalId, fromState, row.CurrentSaleId);
            return row;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>Müşteri ALINDI onayı: oturumu COMPLETED durumuna geçirir; zaten tamamlanmışsa
    /// olduğu gibi döner.</summary>
    public async Task<Row> AcknowledgeAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var tx = conn.BeginTransaction();
        try
        {
            var row = await RequireAsync(conn, scope, sessionId, ct);
            // A repeated acknowledgement returns the stored row without writing again or emitting
            // a second completion event.
            if (row.State == "COMPLETED") { tx.Commit(); return row; }
            // Any other state must have a legal transition to COMPLETED in
            // KioskSessionTransitions, otherwise TransitionCoreAsync throws a 409.
            row = await TransitionCoreAsync(conn, tx, row, "COMPLETED", "COMPLETED", null, ct);
            tx.Commit();
            _log.LogInformation("{Event} kiosk_session_id={SessionId} terminal_id={TerminalId} queue_no={QueueNo} sale_id={SaleId}",
                "kiosk_session_completed", row.Id, scope.TerminalId, row.QueueNo, row.CurrentSaleId);
            return row;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>State machine sütunlarını transaction içinden günceller:
    /// <paramref name="expectedRowVersion"/> verilirse compare-and-set; eşzamanlı
    /// değişiklik <c>KIOSK_SESSION_CONFLICT</c> olur.</summary>
    public async Task<Row> TransitionAsync(
        AuthenticatedScope scope, string sessionId, string toState,
        Action<Row> mutate, CancellationToken ct, string? outcome = null, string? errorCode = null,
        long? expectedRowVersion = null)
    {
        using var conn = _factory.Create();
        conn.Open();
        var tx = conn.BeginTransaction();
        try
        {
            var row = await RequireAsync(conn, scope, sessionId, ct);
            // Fails fast when the caller's view of the session is stale, before mutate runs.
            EnsureExpectedVersion(row, expectedRowVersion);
            // mutate may be null. Changes it makes to cart, counters, sale ids or queue number are
            // persisted by the UPDATE in TransitionCoreAsync.
            mutate?.Invoke(row);
            // The compare-and-set there uses the version just read, which also catches changes
            // made between this read and the write.
            row = await TransitionCoreAsync(conn, tx, row, toState, outcome, errorCode, ct);
            tx.Commit();
            return row;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>Dışarıdaki transaction'a katılan varyant;
    /// atomik CAS aynen uygulanır, commit çağıran tarafta.</summary>
    public async Task<Row> TransitionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string sessionId,
        string toState, Action<Row> mutate, CancellationToken ct,
        string? outcome = null, string? errorCode = null, long? expectedRowVersion = null)
    {
        // The caller owns the transaction. Nothing is committed or rolled back here, even when a
        // validation exception is thrown.
        var row = await RequireAsync(conn, scope, sessionId, ct);
        EnsureExpectedVersion(row, expectedRowVersion);
        mutate?.Invoke(row);
        return await TransitionCoreAsync(conn, tx, row, toState, outcome, errorCode, ct);
    }

    /// <summary>
    /// A null expected version skips the check. For example, expected 4 against a stored 5 throws
    /// KIOSK_SESSION_CONFLICT.
    /// </summary>
    private static void EnsureExpectedVersion(Row row, long? expected)
    {
        if (expected is not null && row.RowVersion != expected.Value)
            throw new KioskValidationException("KIOSK_SESSION_CONFLICT", "Oturum eşzamanlı değiştirildi; yeniden okuyun.", 409);
    }

    private async Task<Row> TransitionCoreAsync(
        IDbConnection conn, IDbTransaction tx, Row row, string toState,
        string? outcome, string? errorCode, CancellationToken ct)
    {
        // Unknown target states are rejected with a 400 before the transition table is consulted.
        if (!KioskSessionTransitions.IsKnown(toState))
            throw new KioskValidationException("KIOSK_STATE_UNKNOWN", $"Bilinmeyen durum: {toState}", 400);
        // A same-state request skips the transition-table check but still writes, bumps the
        // version and, for terminal states, emits another event.
        if (row.State != toState && !KioskSessionTransitions.CanTransition(row.State, toState))
            throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", $"{row.State} → {toState} geçişi geçersiz.", 409);
        // One timestamp is used for last_activity_at, updated_at, a first checkout_started_at and
        // ended_at, so the database and the in-memory row agree exactly.
        var now = _clock.GetUtcNow();
        var isTerminal = KioskSessionTransitions.Terminal.Contains(toState);
        int affected;
        try
        {
            // The row_version predicate makes this a compare-and-set. If another writer bumped the
            // version after the read, zero rows match. A null outcome or error code keeps the
            // stored value. checkout_started_at is set only on the first entry into CHECKOUT, and
            // ended_at only for terminal targets.
            affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE kiosk_sessions SET
                    state=@State, language=@Language, service_mode=@ServiceMode, cart_json=@CartJson,
                    cart_total_minor=@CartTotalMinor, item_count=@ItemCount, current_sale_id=@CurrentSaleId,
                    sale_ids_json=@SaleIdsJson, queue_no=@QueueNo, payment_attempt_count=@PaymentAttemptCount,
                    decline_count=@DeclineCount, last_error_code=@LastErrorCode, outcome=@Outcome,
                    last_activity_at=@Now, checkout_started_at=@CheckoutStartedAt, ended_at=@EndedAt,
                    updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND row_version=@RowVersion
                """,
                new
                {
                    State = toState, row.Language, row.ServiceMode, row.CartJson, row.CartTotalMinor, row.ItemCount,
                    row.CurrentSaleId, row.SaleIdsJson, row.QueueNo, row.PaymentAttemptCount, row.DeclineCount,
                    LastErrorCode = errorCode ?? row.LastErrorCode, Outcome = outcome ?? row.Outcome,
                    Now = now, CheckoutStartedAt = toState == "CHECKOUT"
                        ? row.CheckoutStartedAt ?? now : row.CheckoutStartedAt,
                    EndedAt = isTerminal ? (DateTimeOffset?)now : row.EndedAt,
                    row.Id, row.RowVersion,
                }, transaction: tx, cancellationToken: ct));
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // A unique-constraint failure here means the terminal already has another session
            // holding the active slot, so it is reported as an unresolved payment.
            throw new KioskValidationException("KIOSK_ACTIVE_CHECKOUT", "Terminalde çözülmemiş bir ödeme var.", 409);
        }
        // Zero affected rows means a concurrent writer won the compare-and-set. The caller must
        // re-read the session and retry.
        if (affected != 1)
            throw new KioskValidationException("KIOSK_SESSION_CONFLICT", "Oturum eşzamanlı değiştirildi; yeniden okuyun.", 409);
        // Logged before row.State is overwritten, so from= shows the previous state.
        _log.LogInformation("kiosk_session_state session={SessionId} from={From} to={To} outcome={Outcome} code={Code}",
            row.Id, row.State, toState, outcome ?? row.Outcome, errorCode ?? row.LastErrorCode);
        // Bellek satırı veritabanına yazılan değerlerle hizalanır.
        row.State = toState;
        row.LastActivityAt = now;
        // Repeats the SQL rule above so the returned row matches the stored row without
        // re-reading.
        row.CheckoutStartedAt = toState == "CHECKOUT" ? row.CheckoutStartedAt ?? now : row.CheckoutStartedAt;
        row.EndedAt = isTerminal ? now : row.EndedAt;
        row.Outcome = outcome ?? row.Outcome;
        row.LastErrorCode = errorCode ?? row.LastErrorCode;
        // Mirrors row_version=row_version+1, so the returned version is valid for the next
        // compare-and-set.
        row.RowVersion += 1;
        // The completion event is written only after the in-memory row is updated, so it carries
        // the new state, end time and version.
        if (isTerminal) await EmitCompletedAsync(conn, tx, row, ct);
        return row;
    }

    private async Task EmitCompletedAsync(IDbConnection conn, IDbTransaction tx, Row row, CancellationToken ct)
    {
        // Times are serialized in round-trip ("O") format. Version is the post-update row_version.
        var payload = new KioskSessionCompletedV1
        {
            SessionId = row.Id, TerminalId = row.TerminalId, State = row.State, Outcome = row.Outcome,
            ServiceMode = row.ServiceMode, Language = row.Language,
            StartedAt = row.StartedAt.ToString("O"),
            CheckoutStartedAt = row.CheckoutStartedAt?.ToString("O"),
            EndedAt = row.EndedAt?.ToString("O"),
            ItemCount = row.ItemCount, CartTotalMinor = row.CartTotalMinor,
            PaymentAttemptCount = row.PaymentAttemptCount, DeclineCount = row.DeclineCount, SaleId = row.CurrentSaleId,
            QueueNo = row.QueueNo, LastErrorCode = row.LastErrorCode, Version = row.RowVersion,
        };
        // The event shares the caller's connection and transaction. The occurrence time is the
        // session's end time, or the current time if none is set.
        await MasterDataEvents.EmitAsync(conn, tx, _dialect, row.TenantId, row.BranchId, row.TerminalId,
            "KioskSession", row.Id, "KioskSessionCompleted", row.RowVersion, payload,
            row.EndedAt ?? _clock.GetUtcNow(), ct, 1);
    }

    /// <summary>Boşta süresi dolan oturumları ve uzun süre ödeme aşamasında kalan oturumları
    /// durum korumalı toplu güncellemeyle sonlandırır; sonlanan her oturum için outbox event'i yazılır.</summary>
    public async Task<int> ExpireIdleAsync(string tenantId, string terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Both bulk updates stamp this single value into ended_at. The follow-up SELECT depends on
        // that to find exactly the rows ended by this sweep.
        var now = _clock.GetUtcNow();
        var tx = conn.BeginTransaction();
        try
        {
            // Idle sweep: pre-payment states whose expires_at has passed become EXPIRED with
            // IDLE_TIMEOUT. Rows with a NULL expiry are never swept. The state filter in WHERE
            // stands in for the transition check and version compare that single transitions use.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE kiosk_sessions
                   SET state='EXPIRED', outcome='EXPIRED', last_error_code='IDLE_TIMEOUT',
                       ended_at=@Now, updated_at=@Now, row_version=row_version+1
                 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId
                   AND state IN ('IDLE','BROWSING','CART','CHECKOUT')
                   AND expires_at IS NOT NULL AND expires_at < @Now
                """, new { Now = now, TenantId = tenantId, TerminalId = terminalId }, transaction: tx, cancellationToken: ct));
            // Son aktiviteden bu yana süre aşılmış PAYMENT_PENDING / PAYMENT_DECLINED oturumları kapatılır.
            var staleCutoff = now.AddSeconds(-StalePreDevicePaymentSeconds);
            // Payment sweep, measured from last activity. For example, at 600 seconds after some
            // point, the cutoff is 300 seconds after it. A PAYMENT_PENDING session last active
            // before that becomes CANCELLED, and a PAYMENT_DECLINED one becomes EXPIRED. Both get
            // PAYMENT_PENDING_TIMEOUT.
            var stale = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE kiosk_sessions
                   SET state = CASE WHEN state='PAYMENT_PENDING' THEN 'CANCELLED' ELSE 'EXPIRED' END,
                       outcome = CASE WHEN state='PAYMENT_PENDING' THEN 'CANCELLED' ELSE 'EXPIRED' END,
                       last_error_code='PAYMENT_PENDING_TIMEOUT',
                       ended_at=@Now, updated_at=@Now, row_version=row_version+1
                 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId
                   AND state IN ('PAYMENT_PENDING','PAYMENT_DECLINED')
                   AND last_activity_at < @Cutoff
                """, new { Now = now, Cutoff = staleCutoff, TenantId = tenantId, TerminalId = terminalId },
                transaction: tx, cancellationToken: ct));
            // Only reads back rows when at least one update matched, so a sweep that finds nothing
            // does only the two updates.
            if (affected + stale > 0)
            {
                // Reads the rows in this transaction so the updated states and versions are
                // visible, and emits one completion event per swept session.
                var expired = await conn.QueryAsync<Row>(new CommandDefinition(
                    $"{SelectColumns} WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND state IN ('EXPIRED','CANCELLED') AND ended_at=@Now",
                    new { TenantId = tenantId, TerminalId = terminalId, Now = now }, transaction: tx, cancellationToken: ct));
                foreach (var e in expired) await EmitCompletedAsync(conn, tx, e, ct);
            }
            // Events and state changes commit together. Logs follow the commit, and the two sweeps
            // are logged separately.
            tx.Commit();
            if (affected > 0)
                _log.LogInformation("{Event} count={Count} terminal_id={TerminalId}", "kiosk_session_expired", affected, terminalId);
            if (stale > 0)
                _log.LogWarning("{Event} count={Count} terminal_id={TerminalId} reason=pre_device_payment_stale",
                    "kiosk_session_abandoned", stale, terminalId);
            // Returns the total number of sessions ended by both sweeps.
            return affected + stale;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>
    /// Turns a missing or out-of-scope session into KIOSK_SESSION_NOT_FOUND with status 404.
    /// </summary>
    private async Task<Row> RequireAsync(IDbConnection conn, AuthenticatedScope scope, string sessionId, CancellationToken ct)
        => (await GetAsync(conn, scope, sessionId, ct))
           ?? throw new KioskValidationException("KIOSK_SESSION_NOT_FOUND", "Oturum bulunamadı.", 404);

    /// <summary>
    /// Decides by exception message text alone. A message containing any of the three markers
    /// counts as a unique violation, matched case-insensitively except for the numeric code.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
        => ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("ux_kiosk_sessions_active", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("23505", StringComparison.Ordinal);

    /// <summary>Satır temsili: zaman sütunları metin olarak okunur ve DateTimeOffset olarak
    /// ayrıştırılarak sunulur.</summary>
    public sealed class Row
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string State { get; set; } = "";
        public string Language { get; set; } = "";
        public string? ServiceMode { get; set; }
        public string? CartJson { get; set; }
        public long CartTotalMinor { get; set; }
        public long ItemCount { get; set; }
        public string? CurrentSaleId { get; set; }
        public string? SaleIdsJson { get; set; }
        public long? QueueNo { get; set; }
        public long PaymentAttemptCount { get; set; }
        public long DeclineCount { get; set; }
        public string? LastErrorCode { get; set; }
        public string? Outcome { get; set; }
        public string StartedAtText { get; set; } = "";
        public string LastActivityAtText { get; set; } = "";
        public string? ExpiresAtText { get; set; }
        public string? CheckoutStartedAtText { get; set; }
        public string? EndedAtText { get; set; }

        /// <summary>
        /// StartedAt and LastActivityAt are required. Reading them while their text is empty
        /// throws, because Parse returns null. Setters store round-trip "O" text, so values written
        /// and read back keep their offset and precision.
        /// </summary>
        public DateTimeOffset StartedAt { get => Parse(StartedAtText)!.Value; set => StartedAtText = value.ToString("O"); }
        public DateTimeOffset LastActivityAt { get => Parse(LastActivityAtText)!.Value; set => LastActivityAtText = value.ToString("O"); }
        public DateTimeOffset? ExpiresAt { get => Parse(ExpiresAtText); set => ExpiresAtText = value?.ToString("O"); }
        public DateTimeOffset? CheckoutStartedAt { get => Parse(CheckoutStartedAtText); set => CheckoutStartedAtText = value?.ToString("O"); }
        public DateTimeOffset? EndedAt { get => Parse(EndedAtText); set => EndedAtText = value?.ToString("O"); }
        /// <summary>
        /// Text is parsed with the invariant culture and converted to UTC. Empty or null text means
        /// no value.
        /// </summary>
        private static DateTimeOffset? Parse(string? s) => string.IsNullOrEmpty(s)
            ? null : DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
        public long RowVersion { get; set; }

        /// <summary>
        /// A NULL column or JSON null both give KioskCartView.Empty. The cart is deserialized again
        /// on every access.
        /// </summary>
        public KioskCartView Cart => CartJson is not null
            ? System.Text.Json.JsonSerializer.Deserialize<KioskCartView>(CartJson, KioskSessionService.Json) ?? KioskCartView.Empty
            : KioskCartView.Empty;

        /// <summary>
        /// A NULL column or JSON null both give an empty list.
        /// </summary>
        public IReadOnlyList<string> SaleIds => SaleIdsJson is not null
            ? System.Text.Json.JsonSerializer.Deserialize<string[]>(SaleIdsJson, KioskSessionService.Json) ?? Array.Empty<string>()
            : Array.Empty<string>();

        /// <summary>
        /// PaymentAttemptCount is narrowed to int for the view. The reason text is supplied by the
        /// caller and is not stored on the row.
        /// </summary>
        public KioskSessionView ToView(string? reason) =>
            new(Id, State, Language, ServiceMode, Cart, QueueNo, reason, (int)PaymentAttemptCount,
                StartedAt, LastActivityAt, ExpiresAt);
    }
}
