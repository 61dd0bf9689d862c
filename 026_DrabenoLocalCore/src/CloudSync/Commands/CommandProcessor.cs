using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Komut yürütücü — cloud'dan gelen komutu doğrular, ilgili handler'ı çalıştırır, terminal sonucu
/// processed_commands'a kaydeder ve cloud'a ACK gönderir. Daha önce işlenmiş bir komut geri gelirse
/// yerel sonuç korunur ve yalnızca yeniden ACK'lenir.
/// </summary>
public sealed class CommandProcessor
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly IReadOnlyDictionary<string, ICommandHandler> _handlers;
    private readonly ICommandCloudClient _cloud;
    private readonly ILogger<CommandProcessor> _log;
    private readonly IMonotonicClock? _monotonic;
    private readonly StartupState? _startup;
    private readonly DegradedModeState? _degraded;
    private readonly CloudClockOffset? _clockOffset;
    private readonly IModuleEntitlementService? _modules; // çekirdek komut+outbox hattı modül-bağımsız kalsın diye isteğe bağlı (null ise modül kapısı atlanır)

    public CommandProcessor(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        IEnumerable<ICommandHandler> handlers,
        ICommandCloudClient cloud,
        ILogger<CommandProcessor> log,
        IMonotonicClock? monotonic = null,
        StartupState? startup = null,
        DegradedModeState? degraded = null,
        CloudClockOffset? clockOffset = null,
        IModuleEntitlementService? modules = null)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        // ToDictionary throws if two handlers share a CommandType. Keys are matched
        // case-sensitively.
        _handlers = handlers.ToDictionary(h => h.CommandType, StringComparer.Ordinal);
        _cloud = cloud;
        _log = log;
        _monotonic = monotonic;
        _startup = startup;
        _degraded = degraded;
        _clockOffset = clockOffset;
        _modules = modules;
    }

    /// <summary>
    /// Komut işleme kapısı — startup hazır DEĞİLSE veya degraded moddaysa kapalıdır; bu durumda komut
    /// lease/İMLEME/ACK OLUŞTURMADAN atlanır (expiresAt hiç değerlendirilmez).
    /// </summary>
    public bool IsGateOpen => (_startup?.IsReady ?? true) && !(_degraded?.IsDegraded ?? false);

    /// <summary>Güvenilir şimdiki zaman — bkz. CloudSyncClock.TrustedNow (monotonic saat ve cloud saat farkı verildiyse kullanılır).</summary>
    public DateTimeOffset TrustedNow() => CloudSyncClock.TrustedNow(_clock, _monotonic, _clockOffset);

    /// <summary>Bu süreçte işlenebilen komut tipleri (capabilities için).</summary>
    public IReadOnlyCollection<string> SupportedCommandTypes => _handlers.Keys.ToArray();

    /// <summary>Bir komutu uçtan uca işler + cloud'a terminal sonucu ACK'ler. Döndürür: lokal karar.</summary>
    public async Task<CommandProcessResult?> ProcessAsync(
        CommandEnvelope command, AuthenticatedScope scope, string installationId, CancellationToken ct)
    {
        // With the gate closed nothing is written and nothing is acknowledged, so the command
        // stays available for a later delivery.
        if (!IsGateOpen)
        {
            // DB/hazırlık yok: startup ya da degraded mod — lease/İMLEME OLUŞTURMA.
            _log.LogDebug("CommandProcessor: kapı kapalı (ready={Ready}, degraded={Degraded}); {Id} atlandı.",
                _startup?.IsReady, _degraded?.IsDegraded, command.CommandId);
            return null;
        }
        // One timestamp serves the expiry check, processed_at and the ACK, so they agree with each
        // other.
        var now = TrustedNow();
        bool replayed = false, persisted = false;

        // This lookup runs before any handler, so a redelivered command never repeats its
        // mutation.
        var existing = await FindProcessedAsync(command.CommandId, ct);
        CommandOutcome outcome;
        if (existing is not null)
        {
            // Komut geri geldi: yerel sonuç KORUNUR (mutation TEKRAR YAPILMAZ), aynı sonuç cloud'a tekrar ACK edilir.
            outcome = existing.ToOutcome();
            // persisted is true because a row exists, which lets the ACK mark it.
            replayed = persisted = true;
            _log.LogInformation("CommandProcessor: {Type} {Id} zaten işlenmiş ({Status}); sonuç yeniden ACK'lenir.",
                command.CommandType, command.CommandId, outcome.Status);
        }
        else
        {
            var run = await ExecuteAsync(command, scope, installationId, now, ct);
            outcome = run.Outcome;
            persisted = run.Persisted;
            // Terminal ama kaydedilmemiş ve eşzamanlı çift teslim değilse: güvenlik ağı olarak ayrı tx'te yaz.
            if (outcome.IsTerminal && !persisted && !run.Duplicate)
            {
                persisted = await PersistTerminalAsync(command, outcome, now, ct);
            }
            // Hâlâ kayıtlı değilse başka bir teslimin yazdığı sonucu bulmayı dene.
            if (outcome.IsTerminal && !persisted)
            {
                // The insert lost a UNIQUE race, so the other delivery's stored outcome replaces
                // the local one and is what gets acknowledged.
                var retry = await FindProcessedAsync(command.CommandId, ct);
                if (retry is not null) { outcome = retry.ToOutcome(); replayed = persisted = true; }
            }
        }

        var ack = CommandAck.From(outcome, now);
        var ackResult = await _cloud.AckAsync(command.CommandId, ack, ct);
        if (ackResult.Settled)
        {
            // A NOT_LEASE_OWNER reply still counts as settled, so acked_at is set and the row is
            // not resent.
            if (ackResult.NotLeaseOwner)
                _log.LogWarning("CommandProcessor: {Id} ACK 409 NOT_LEASE_OWNER — cloud yeniden teslim edecek; yerel sonuç korunur.", command.CommandId);
            // A row exists only when persisted is true; otherwise there is nothing to mark.
            if (persisted) await MarkAckedAsync(command.CommandId, now, ct); // ACK'lendi — bekleyenler listesinden çık
        }
        else
        {
            // Ağ/HTTP hatası: kayıt acked_at NULL kalır → bir sonraki 30 sn döngüsü yeniden dener.
            _log.LogWarning("CommandProcessor: {Id} ACK gönderilemedi ({Error}); acked_at NULL kalır, 30 sn döngüsü yeniden dener.",
                command.CommandId, ackResult.Error);
        }

        _log.LogInformation("CommandProcessor: {Type} {Id} → {Status}{Code} (replay={Replay}, acked={Acked})",
            command.CommandType, command.CommandId, outcome.Status,
            outcome.ErrorCode is null ? "" : "/" + outcome.ErrorCode, replayed, ackResult.Settled);

        return new CommandProcessResult(outcome, replayed, persisted, ackResult.Settled);
    }

    private async Task<RunResult> ExecuteAsync(CommandEnvelope command, AuthenticatedScope scope, string installationId,
        DateTimeOffset now, CancellationToken ct)
    {
        // Şube doğrulaması: storeId yerel şube ya da kurulum kimliğiyle eşleşmeli; branchId cloud'un kendi
        // şube kimliğidir ve yalnızca loglanır, reddedilmez.
        if (!string.IsNullOrWhiteSpace(command.StoreId))
        {
            // StoreId may equal either the branch id or the installation id, with an ordinal
            // case-sensitive match.
            if (!string.Equals(command.StoreId, scope.BranchId, StringComparison.Ordinal)
                && !string.Equals(command.StoreId, installationId, StringComparison.Ordinal))
                return Fail(CommandOutcome.Failed("WRONG_BRANCH", $"Komut mağazası/şubesi (storeId={command.StoreId}) bu kurulumun şubesi değil.", false));
        }
        else if (!string.IsNullOrWhiteSpace(command.BranchId)
                 && !string.Equals(command.BranchId, scope.BranchId, StringComparison.Ordinal))
        {
            _log.LogDebug("CommandProcessor: {Id} storeId yok; branchId {BranchId} yerel şube değil (bulut kimliği) — cloud pull süzgecine güvenilir, reddedilmez.",
                command.CommandId, command.BranchId);
        }
        // The comparison is strict: a command expiring exactly at now is still run.
        if (command.ExpiresAt is { } exp && exp < now)
            return Fail(CommandOutcome.Failed("EXPIRED_LOCALLY", $"Komut süresi doldu ({exp:O}).", false));

        if (!_handlers.TryGetValue(command.CommandType, out var handler))
            return Fail(CommandOutcome.Failed("UNSUPPORTED_COMMAND_TYPE", $"Desteklenmeyen komut tipi: {command.CommandType}", false));

        // Modül kapısı: handler'ın gerektirdiği modüllerden biri lisansta kapalıysa terminal FAILED(MODULE_NOT_LICENSED).
        // _modules null ise kapı atlanır.
        if (_modules is not null)
            foreach (var module in handler.RequiredModules)
                if (!await _modules.IsEnabledAsync(module, ct))
                    return Fail(CommandOutcome.Failed(
                        CommandProcessor.ModuleNotLicensedCode,
                        $"Bu işlem için '{module}' modülü kasanın lisansında açık değil.",
                        false));

        // This sits outside the try, so a parse exception leaves ProcessAsync instead of becoming
        // HANDLER_EXCEPTION.
        JsonElement payload = CommandPayload.Parse(command.PayloadJson);

        // This context has no connection; here it is only used to read ExpectedVersion before the
        // handler runs.
        var ctx = new CommandContext(command, payload, scope, Connection: null, Transaction: null, now);

        // expectedVersion zorunluluğu
        if (handler.RequiresExpectedVersion && ctx.ExpectedVersion is null)
            return Fail(CommandOutcome.Failed("MISSING_EXPECTED_VERSION", "expectedVersion zorunlu (05 §5 #4).", false));

        try
        {
            // Serializable transaction gerektiren handler: handler + processed_commands TEK transaction'da,
            // serialization çakışmalarında en fazla 20 deneme.
            if (handler.RequiresSerializableTransaction)
            {
                // Each attempt opens a new connection and transaction, so the handler runs again
                // from scratch, at most 20 times.
                return await TransactionRetry.ExecuteWithSerializationRetryAsync(
                    () => RunInTransactionAsync(handler, command, payload, scope, now, ct),
                    ct,
                    (ex, attempt, delayMs) =>
                        _log.LogDebug(ex, "CommandProcessor: {Id} serialization yeniden deneme {Attempt} ({Delay} ms)",
                            command.CommandId, attempt, delayMs),
                    20);
            }

            // Transaction gerektirmeyen handler: tek bağlantıda transaction'sız çalışır.
            return await RunWithoutTransactionAsync(handler, command, payload, scope, now, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // uygulama durma sürecinde — işlenmiş bırakılmaz, lease TTL/replay'i halleder
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "CommandProcessor: {Type} {Id} işleyici istisnası — FAILED(retryable).", command.CommandType, command.CommandId);
            // The exception message is stored, cut to 1000 characters on insert.
            return Fail(CommandOutcome.Failed("HANDLER_EXCEPTION", ex.Message, true));
        }
    }

    /// <summary>
    /// Handler'ı transaction'sız bir bağlantıda çalıştırır; sonuç burada processed_commands'a yazılmaz
    /// (terminal sonuç çağıranda güvenlik ağıyla kaydedilir).
    /// </summary>
    private async Task<RunResult> RunWithoutTransactionAsync(ICommandHandler handler, CommandEnvelope command, JsonElement payload,
        AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        CommandOutcome outcome;
        // The causation scope ends before return, so only the handler's outbox writes carry the
        // command id.
        using (OutboxCausation.Begin("cmd:" + command.CommandId, correlationId: null)) // handler'ın outbox kayıtları komut kimliğiyle damgalansın
        {
            outcome = await handler.HandleAsync(new CommandContext(command, payload, scope, conn, Transaction: null, now), ct);
        }
        // This path never persists and never reports a duplicate.
        return new RunResult(outcome, false, false);
    }

    /// <summary>
    /// Handler'ı TEK serializable transaction'da çalıştırır. APPLIED değilse mutation geri alınır.
    /// processed_commands INSERT'inde UNIQUE ihlali (<see cref="TransactionRetry.IsUniqueViolation"/>) = eşzamanlı
    /// çift teslim: mutation geri alınır ve sonuç Duplicate olarak döner.
    /// </summary>
    private async Task<RunResult> RunInTransactionAsync(ICommandHandler handler, CommandEnvelope command, JsonElement payload,
        AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            CommandOutcome outcome;
            using (OutboxCausation.Begin("cmd:" + command.CommandId, correlationId: null)) // handler'ın outbox kayıtları komut kimliğiyle damgalansın
            {
                outcome = await handler.HandleAsync(new CommandContext(command, payload, scope, conn, tx, now), ct);
            }
            // The comparison is ordinal on the exact string. Any other status is rolled back here
            // and recorded by the caller in a separate transaction.
            if (outcome.Status != "APPLIED")
            {
                TransactionRetry.SafeRollback(tx); // REJECTED/FAILED → mutation geri alınır
                return new RunResult(outcome, false, false);
            }
            try
            {
                // The insert shares the handler's transaction, so the mutation and its
                // processed_commands row commit together or not at all. A UNIQUE violation means a
                // concurrent delivery committed first.
                await InsertProcessedAsync(conn, tx, command, outcome, now, ct);
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueViolation(ex))
            {
                TransactionRetry.SafeRollback(tx); // mutation geri alınır — UNIQUE kazananı tespit
                _log.LogWarning("CommandProcessor: {Id} eşzamanlı çift teslim (processed_commands UNIQUE); mutation geri alındı.", command.CommandId);
                // Duplicate makes the caller skip its separate insert and read the winner's row
                // instead.
                return new RunResult(outcome, false, Duplicate: true);
            }
            tx.Commit();
            return new RunResult(outcome, true, false);
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>Güvenlik ağı: processed_commands terminal INSERT (ayrı tx). UNIQUE ihlali → false.</summary>
    private async Task<bool> PersistTerminalAsync(CommandEnvelope command, CommandOutcome outcome, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // This uses the default isolation level. Only the single insert runs in this transaction.
        using var tx = conn.BeginTransaction();
        try
        {
            await InsertProcessedAsync(conn, tx, command, outcome, now, ct);
            tx.Commit();
            return true;
        }
        catch (Exception ex) when (TransactionRetry.IsUniqueViolation(ex))
        {
            TransactionRetry.SafeRollback(tx);
            // A UNIQUE violation means another delivery already wrote the row.
            return false; // zaten işlenmiş (çağıran kayıtlı sonucu arar)
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// acked_at starts NULL so that ResendPendingAcksAsync picks the row up. An error message of
    /// 1500 characters is stored as its first 1000.
    /// </summary>
    private static Task InsertProcessedAsync(IDbConnection conn, IDbTransaction? tx, CommandEnvelope command,
        CommandOutcome outcome, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO processed_commands
             (command_id, command_type, status, result_json, aggregate_version, error_code, error_message, processed_at, acked_at, attempt)
            VALUES
             (@CommandId, @CommandType, @Status, @ResultJson, @AggregateVersion, @ErrorCode, @ErrorMessage, @Now, NULL, @Attempt)
            """, new
        {
            CommandId = command.CommandId,
            CommandType = command.CommandType,
            Status = outcome.Status,
            ResultJson = outcome.ResultJson,
            AggregateVersion = outcome.AggregateVersion,
            ErrorCode = outcome.ErrorCode,
            ErrorMessage = outcome.ErrorMessage is { Length: > 1000 } em ? em[..1000] : outcome.ErrorMessage,
            Now = now.ToUniversalTime(),
            command.Attempt,
        }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));

    private async Task<ProcessedRow?> FindProcessedAsync(string commandId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Throws if more than one row has the same command_id, and returns null when none does.
        return await conn.QuerySingleOrDefaultAsync<ProcessedRow>(new CommandDefinition($"""
            SELECT command_id AS "CommandId", command_type AS "CommandType", status AS "Status", result_json AS "ResultJson",
                   aggregate_version AS "AggregateVersion", error_code AS "ErrorCode", error_message AS "ErrorMessage",
                   {_dialect.TimestampAsText("acked_at")} AS "AckedAt"
              FROM processed_commands WHERE command_id=@Id
            """, new { Id = commandId }, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    private async Task MarkAckedAsync(string commandId, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The acked_at IS NULL condition keeps the first ACK time. Repeat calls change nothing.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE processed_commands SET acked_at=@Now WHERE command_id=@Id AND acked_at IS NULL",
            new { Id = commandId, Now = now.ToUniversalTime() }, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    /// <summary>
    /// ACK'i bekleyen (acked_at NULL = daha önce cloud'a ULAŞMAYAN) işlenmiş komutların ACK'ini
    /// yeniden dener — 30 sn poll döngüsü çağırır. processed_commands YEREL OLARAK KORUNUR.
    /// Döndürür: bu turda ulaşan ACK sayısı.
    /// </summary>
    public async Task<int> ResendPendingAcksAsync(CancellationToken ct, int limit = 100)
    {
        List<ProcessedRow> pending;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Oldest rows come first. Rows beyond the limit (100 by default) wait for a later
            // call.
            pending = (await conn.QueryAsync<ProcessedRow>(new CommandDefinition($"""
            SELECT command_id AS "CommandId", command_type AS "CommandType", status AS "Status", result_json AS "ResultJson",
                   aggregate_version AS "AggregateVersion", error_code AS "ErrorCode", error_message AS "ErrorMessage",
                   {_dialect.TimestampAsText("acked_at")} AS "AckedAt"
              FROM processed_commands
             WHERE acked_at IS NULL
             ORDER BY processed_at
             LIMIT @Limit
            """, new { Limit = limit }, cancellationToken: ct, flags: CommandFlags.Buffered))).ToList();
        }

        if (pending.Count == 0) return 0;

        var settled = 0;
        // One timestamp is shared by every ACK and mark in this batch.
        var now = TrustedNow();
        foreach (var row in pending)
        {
            // Cancellation is checked between rows; rows already marked stay marked.
            ct.ThrowIfCancellationRequested();
            var ack = CommandAck.From(row.ToOutcome(), now);
            var result = await _cloud.AckAsync(row.CommandId, ack, ct);
            if (!result.Settled)
            {
                _log.LogDebug("AckRetry: {Id} yine gönderilemedi ({Error}).", row.CommandId, result.Error);
                // The row keeps acked_at NULL and is selected again on the next call.
                continue;
            }
            await MarkAckedAsync(row.CommandId, now, ct);
            settled++;
        }
        if (settled > 0) _log.LogInformation("AckRetry: {Count} bekleyen ACK gönderildi.", settled);
        return settled;
    }

    private static RunResult Fail(CommandOutcome outcome) => new(outcome, false, false);

    private sealed record RunResult(CommandOutcome Outcome, bool Persisted, bool Duplicate);

    private sealed class ProcessedRow
    {
        public string CommandId { get; set; } = string.Empty;
        public string CommandType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? ResultJson { get; set; }
        public long? AggregateVersion { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>null = henüz ACK'lenmemiş.</summary>
        public string? AckedAt { get; set; }

        public CommandOutcome ToOutcome() => new(Status, false, AggregateVersion, ResultJson, ErrorCode, ErrorMessage);
    }

    /// <summary>Modül lisansta kapalı olduğunda dönen hata kodu.</summary>
    public const string ModuleNotLicensedCode = "MODULE_NOT_LICENSED";

}

/// <summary>
/// Etkin tenant, varsayılan şube/cihaz ve sistem kullanıcısından komutlar için bir
/// <see cref="AuthenticatedScope"/> üretir.
/// </summary>
public static class CommandScopeResolver
{
    /// <summary>Komutları yürüten sistem kullanıcısının kullanıcı adı.</summary>
    public const string SystemUsername = "__patron_system__";

    /// <summary>Komutlar için scope; kurulum aktive edilmemişse veya varsayılan scope yoksa null.</summary>
    public static async Task<AuthenticatedScope?> ResolveAsync(
        IDbConnectionFactory factory, IPatronInstallationService installations, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        // A null or whitespace tenant id is treated as not activated.
        if (string.IsNullOrWhiteSpace(tenantId)) return null; // aktive edilmemiş kurulum

        var def = await installations.ResolveDefaultScopeAsync(tenantId, ct);
        if (def is null) return null;

        // The system user is created only when the lookup finds none.
        var systemUserId = await FindSystemUserIdAsync(factory, tenantId, ct)
                           ?? await installations.GetOrCreateSystemUserIdAsync(tenantId, ct);
        return PatronScopeFactory.Create(tenantId, def.Value.Item1, def.Value.Item2, systemUserId);
    }

    /// <summary>Tenant'ta sistem kullanıcısının id'si; yoksa null.</summary>
    public static async Task<string?> FindSystemUserIdAsync(IDbConnectionFactory factory, string tenantId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Returns the first row's id, or null when the tenant has no such user.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM users WHERE tenant_id=@TenantId AND username=@Username",
            new { TenantId = tenantId, Username = SystemUsername }, cancellationToken: ct, flags: CommandFlags.Buffered));
    }
}
