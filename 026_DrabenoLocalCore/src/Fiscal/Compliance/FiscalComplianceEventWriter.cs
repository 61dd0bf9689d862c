using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Writes fiscal compliance events to an append-only hash chain kept per terminal:
/// <c>integrity_hash = sha256hex(prev_hash + "\n" + body)</c>, where body is the canonical JSON of
/// the whole event. The writer builds body and hash itself. The chain head
/// (<c>SELECT … ORDER BY seq DESC LIMIT 1</c> plus the dialect's row-lock suffix) is read inside
/// the transaction before the new row is inserted.
/// When <see cref="ComplianceEventDraft.DedupeKey"/> is set, a repeated append with the same key
/// returns the stored row instead of inserting a duplicate. Unique-key conflicts are retried by
/// <see cref="AppendAsync(ComplianceEventDraft,CancellationToken)"/>, which opens its own
/// connection and transaction for each attempt.
/// </summary>
public sealed class FiscalComplianceEventWriter
{
    /// <summary>
    /// prev_hash of seq 1 in every terminal's chain. VerifyChainAsync starts from it too, so
    /// changing it makes every stored chain fail PREV_HASH_MISMATCH on its first row.
    /// </summary>
    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    // Number of attempts made when the insert hits a unique-key conflict.
    private const int UniqueRetryAttempts = 6;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalComplianceEventWriter> _log;
    private readonly FiscalComplianceSyncSignal? _signal;

    public FiscalComplianceEventWriter(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ILogger<FiscalComplianceEventWriter> log,
        FiscalComplianceSyncSignal? signal = null)
    {
        _signal = signal;
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _log = log;
    }

    /// <summary>Public append: opens its own connection + transaction and
    /// retries when a unique-key conflict occurs.</summary>
    public async Task<RecordedComplianceEvent> AppendAsync(ComplianceEventDraft draft, CancellationToken ct)
    {
        // Each attempt uses a fresh connection and transaction, so it sees rows committed by the
        // competing writer. On the sixth conflict the filter is false and the exception reaches
        // the caller.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
                {
                    using var conn = _factory.Create();
                    conn.Open();
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        var written = await AppendAsync(conn, tx, draft, ct).ConfigureAwait(false);
                        tx.Commit();
                        return written;
                    }
                    catch
                    {
                        TransactionRetry.SafeRollback(tx);
                        throw;
                    }
                }, ct).ConfigureAwait(false);
            }
            // A concurrent writer took the same (terminal_id, seq) or (terminal_id, dedupe_key);
            // the next attempt reads the new head or returns the stored row for the dedupe key.
            catch (Exception ex) when (attempt < UniqueRetryAttempts
                                       && TransactionRetry.IsUniqueKeyViolation(ex))
            {
                continue;
            }
        }
    }

    /// <summary>Appends inside a transaction owned by the caller. No retry happens here; a
    /// unique-key conflict propagates to the caller.</summary>
    public async Task<RecordedComplianceEvent> AppendAsync(
        IDbConnection conn, IDbTransaction tx, ComplianceEventDraft draft, CancellationToken ct)
    {
        // The dedupe lookup comes before the head read, so a replay never consumes a seq, inserts
        // nothing and sends no sync signal.
        if (draft.DedupeKey != null)
        {
            // occurred_at is read as text through the dialect. Text that ParseUtc cannot read
            // comes back as DateTimeOffset.MinValue.
            var replay = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
                "SELECT id AS Id, seq AS Seq, integrity_hash AS IntegrityHash, "
                + _dialect.TimestampAsText("occurred_at") + @" AS OccurredAt
  FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND dedupe_key=@DedupeKey",
                new { draft.TerminalId, DedupeKey = draft.DedupeKey }, tx, cancellationToken: ct));
            if (replay != null)
            {
                return new RecordedComplianceEvent(
                    replay.Id, replay.Seq, replay.IntegrityHash, ParseUtc(replay.OccurredAt), true);
            }
        }

        // Read the chain head with a row lock.
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
            @"SELECT id AS Id, seq AS Seq, integrity_hash AS IntegrityHash, '' AS OccurredAt
  FROM fiscal_compliance_events WHERE terminal_id=@TerminalId
 ORDER BY seq DESC LIMIT 1" + _dialect.RowLockSuffix,
            new { draft.TerminalId }, tx, cancellationToken: ct));

        // This one instant feeds the ULID, the body timestamp, the occurred_at column, the offset
        // and the signal, so body and columns agree.
        var now = _clock.GetUtcNow().ToUniversalTime();
        // An empty chain starts at seq 1 with GenesisHash; a head at seq 41 gives seq 42.
        var seq = (head?.Seq ?? 0L) + 1;
        var prevHash = head?.IntegrityHash ?? GenesisHash;
        // A caller-supplied EventId is stored unchanged. Otherwise the ULID is derived from now.
        var id = draft.EventId ?? Ulid.NewUlid(now);
        // Local time offset in minutes at the time of the event.
        var offsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;

        // Field names, order and formatting here decide the hash. Verification rehashes the stored
        // body text rather than re-serializing, so old rows keep verifying. VerifyChainAsync reads
        // seq, id, eventType and userId from this JSON, so renaming those properties fails every
        // new row with BODY_COLUMN_MISMATCH.
        var body = FiscalComplianceCanonicalJson.Serialize(new ComplianceEventBody(
            V: 1,
            Id: id,
            TenantId: draft.TenantId,
            BranchId: draft.BranchId,
            TerminalId: draft.TerminalId,
            Seq: seq,
            EventType: draft.EventType,
            UserId: draft.UserId,
            AppRunId: draft.AppRunId,
            CoreRunId: CoreRunIdentity.Id,
            OccurredAtUtc: FormatUtc(now),
            LocalOffsetMinutes: offsetMinutes,
            AppVersion: CoreRunIdentity.AppVersion,
            PolicyVersion: draft.PolicyVersion,
            TechnicalState: draft.TechnicalState,
            ObligationState: draft.ObligationState,
            DeclarationState: draft.DeclarationState,
            ComplianceView: draft.ComplianceView,
            Device: draft.Device,
            Payload: draft.Payload));

        // Only prev_hash and body are covered. Columns outside the body, such as dedupe_key and
        // sync_status, are not part of the hash.
        var hash = ComputeHash(prevHash, body);

        // A duplicate (terminal_id, seq) or dedupe_key fails here and propagates. The sync signal
        // below fires before the caller commits, so a later rollback does not withdraw it.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO fiscal_compliance_events
 (id, tenant_id, branch_id, terminal_id, seq, event_type, user_id, app_run_id, core_run_id,
  technical_state, obligation_state, declaration_state, compliance_view, policy_version, app_version,
  occurred_at, local_offset_minutes, dedupe_key, body, prev_hash, integrity_hash, sync_status)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @Seq, @EventType, @UserId, @AppRunId, @CoreRunId,
  @TechnicalState, @ObligationState, @DeclarationState, @ComplianceView, @PolicyVersion, @AppVersion,
  @OccurredAt, @Offset, @DedupeKey, @Body, @PrevHash, @Hash, 'Pending')",
            new
            {
                Id = id,
                draft.TenantId,
                draft.BranchId,
                draft.TerminalId,
                Seq = seq,
                draft.EventType,
                draft.UserId,
                draft.AppRunId,
                CoreRunId = CoreRunIdentity.Id,
                draft.TechnicalState,
                draft.ObligationState,
                draft.DeclarationState,
                draft.ComplianceView,
                PolicyVersion = draft.PolicyVersion is { } pv ? (long)pv : (long?)null,
                AppVersion = CoreRunIdentity.AppVersion,
                OccurredAt = now,
                Offset = (long)offsetMinutes,
                draft.DedupeKey,
                Body = body,
                PrevHash = prevHash,
                Hash = hash
            },
            tx, cancellationToken: ct));

        // Nudge the sync worker about the new event.
        _signal?.Notify(draft.EventType, now);

        // false marks a fresh insert; the dedupe replay above returns true.
        return new RecordedComplianceEvent(id, seq, hash, now, false);
    }

    /// <summary>
    /// Tolerant write: appends the event and, if that fails (for example a connection or disk
    /// error), logs the error and returns null so the caller can continue its main work.
    /// Cancellation is not swallowed.
    /// </summary>
    public async Task<RecordedComplianceEvent?> TryAppendAsync(ComplianceEventDraft draft, CancellationToken ct)
    {
        try
        {
            // After the retries are used up, a unique-key conflict also ends up logged here with
            // null returned.
            return await AppendAsync(draft, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "LC_FCC_EVENT_WRITE_FAILED: tür={EventType} kasa={TerminalId}",
                draft.EventType, draft.TerminalId);
            return null;
        }
    }

    /// <summary>
    /// Walks a terminal's chain in seq order and reports the first failure:
    /// <c>SEQ_GAP</c> / <c>PREV_HASH_MISMATCH</c> / <c>HASH_MISMATCH</c> /
    /// <c>BODY_COLUMN_MISMATCH</c> (seq/id/eventType/userId in the body differ from the columns).
    /// </summary>
    public async Task<ComplianceChainVerification> VerifyChainAsync(
        IDbConnection conn, string tenantId, string terminalId, CancellationToken ct)
    {
        // Runs outside any transaction. Appends chain by terminal_id alone, while this query also
        // filters by tenant_id.
        var rows = await conn.QueryAsync<ChainRow>(new CommandDefinition(
            @"SELECT id AS Id, seq AS Seq, event_type AS EventType, user_id AS UserId, body AS Body,
       prev_hash AS PrevHash, integrity_hash AS IntegrityHash
  FROM fiscal_compliance_events WHERE tenant_id=@TenantId AND terminal_id=@TerminalId
 ORDER BY seq",
            new { TenantId = tenantId, TerminalId = terminalId }, cancellationToken: ct));

        long expectedSeq = 1;
        var expectedPrev = GenesisHash;
        long count = 0;

        foreach (var row in rows)
        {
            // count includes the failing row, so on failure it is the number of rows examined.
            count++;
            string? failure = null;
            // Checks run in this order and only the first failure is reported. The hash is
            // recomputed from the stored prev_hash, which already equals expectedPrev here.
            if (row.Seq != expectedSeq)
            {
                failure = "SEQ_GAP";
            }
            else if (!string.Equals(row.PrevHash, expectedPrev, StringComparison.Ordinal))
            {
                failure = "PREV_HASH_MISMATCH";
            }
            else if (!string.Equals(ComputeHash(row.PrevHash, row.Body), row.IntegrityHash, StringComparison.Ordinal))
            {
                failure = "HASH_MISMATCH";
            }
            else if (!BodyMatchesColumns(row))
            {
                failure = "BODY_COLUMN_MISMATCH";
            }

            if (failure != null)
            {
                return new ComplianceChainVerification(false, count, row.Seq, failure, null);
            }

            expectedPrev = row.IntegrityHash;
            expectedSeq++;
        }

        // An empty chain is valid with count 0 and no head hash. Otherwise the last row's
        // integrity_hash is returned.
        return new ComplianceChainVerification(true, count, null, null, count == 0 ? null : expectedPrev);
    }

    /// <summary>
    /// The "\n" separator is part of every stored hash; changing it invalidates all existing
    /// chains.
    /// </summary>
    public static string ComputeHash(string prevHash, string body) =>
        FiscalComplianceCanonicalJson.Sha256Hex(prevHash + "\n" + body);

    /// <summary>
    /// Always UTC with seven fractional digits (100 ns ticks) and a literal Z. This text goes into
    /// the hashed body, so the format must stay fixed.
    /// </summary>
    public static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is read as UTC. Unparseable text yields MinValue instead of throwing.
    /// </summary>
    internal static DateTimeOffset ParseUtc(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var value)
            ? value.ToUniversalTime()
            : DateTimeOffset.MinValue;

    /// <summary>Checks that seq, id, eventType and userId in the body match the row's columns.</summary>
    private static bool BodyMatchesColumns(ChainRow row)
    {
        try
        {
            using var document = JsonDocument.Parse(row.Body);
            var root = document.RootElement;
            // A userId that is missing or not a string counts as null, matching a null user_id
            // column.
            return root.GetProperty("seq").GetInt64() == row.Seq
                   && root.GetProperty("id").GetString() == row.Id
                   && root.GetProperty("eventType").GetString() == row.EventType
                   && (root.TryGetProperty("userId", out var user)
                           && user.ValueKind == JsonValueKind.String
                       ? user.GetString()
                       : null) == row.UserId;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // An unreadable body or a missing field counts as a mismatch.
            return false;
        }
    }

    /// <summary>The hashed event body. PolicyVersion is a number or <c>null</c>;
    /// <c>Device</c>/<c>Payload</c> are serialized as given.</summary>
    private sealed record ComplianceEventBody(
        int V,
        string Id,
        string TenantId,
        string BranchId,
        string TerminalId,
        long Seq,
        string EventType,
        string? UserId,
        string? AppRunId,
        string? CoreRunId,
        string OccurredAtUtc,
        int LocalOffsetMinutes,
        string AppVersion,
        int? PolicyVersion,
        string TechnicalState,
        string ObligationState,
        string DeclarationState,
        string ComplianceView,
        object Device,
        object Payload);

    /// <summary>
    /// The head query selects '' for OccurredAt because only the dedupe replay needs it.
    /// </summary>
    private sealed class HeadRow
    {
        public string Id { get; set; } = string.Empty;
        public long Seq { get; set; }
        public string IntegrityHash { get; set; } = string.Empty;
        public string? OccurredAt { get; set; }
    }

    private sealed class ChainRow
    {
        public string Id { get; set; } = string.Empty;
        public long Seq { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string Body { get; set; } = string.Empty;
        public string PrevHash { get; set; } = string.Empty;
        public string IntegrityHash { get; set; } = string.Empty;
    }
}
