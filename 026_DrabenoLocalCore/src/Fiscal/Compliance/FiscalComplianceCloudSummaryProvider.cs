/*
 * Builds a per-terminal fiscal compliance summary for one tenant from the database and decides
 * when it should go out with a cloud heartbeat. TakeIfDueAsync takes the tenant from its argument
 * or from configuration, allows at most one rebuild per RebuildInterval, calls BuildAsync, then
 * hashes the result and holds back an unchanged summary until ResendInterval has passed. The
 * caller must call MarkSent after a successful send; until then, the same summary is offered
 * again. The hash and timing fields are shared between callers and guarded by _gate.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal.Compliance;

public sealed class FiscalComplianceCloudSummaryProvider
{
    /// <summary>
    /// Used as the SQL LIMIT: only the first 32 terminals by id are included, and the rest are left
    /// out of the summary.
    /// </summary>
    public const int MaxTerminals = 32;
    /// <summary>Değişmeyen özet için en sık gönderim; aksi hâlde yalnız hash değişince.</summary>
    public static readonly TimeSpan ResendInterval = TimeSpan.FromMinutes(30);
    /// <summary>Her heartbeat'te DB okunmasın; özet böyle sıklıktan fazla yeniden üretilmez.</summary>
    public static readonly TimeSpan RebuildInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The serialized JSON is also the hash input, so changing these options changes every hash and
    /// forces a resend.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalComplianceCloudSummaryProvider> _log;

    private readonly object _gate = new();
    private string? _lastSentHash;
    private DateTimeOffset _lastSentAt = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue means the next call may rebuild at once.
    /// </summary>
    private DateTimeOffset _nextBuildAt = DateTimeOffset.MinValue;

    public FiscalComplianceCloudSummaryProvider(IDbConnectionFactory factory, SqlDialect dialect,
        IConfiguration config, ILogger<FiscalComplianceCloudSummaryProvider> log, TimeProvider? clock = null)
    {
        _factory = factory;
        _dialect = dialect;
        _config = config;
        _log = log;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Gönderilecek özet varsa onu, yoksa <c>null</c> döner. Özetin okunamaması gönderimi
    /// çökertmez: özet atlanır, asıl heartbeat sürer.
    /// </summary>
    public async Task<CloudComplianceReport?> TakeIfDueAsync(string? tenantId, CancellationToken ct)
    {
        tenantId = string.IsNullOrWhiteSpace(tenantId) ? _config["Terminal:TenantId"] : tenantId;
        if (string.IsNullOrWhiteSpace(tenantId)) return null;

        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // The build slot is claimed under the lock before the await, so concurrent callers
            // within the same minute get null instead of also reading the database.
            if (now < _nextBuildAt) return null;
            _nextBuildAt = now + RebuildInterval;
        }

        IReadOnlyList<CloudComplianceTerminal> terminals;
        try
        {
            terminals = await BuildAsync(tenantId, ct);
            // Clearing the remembered error type means that after a success, the next failure is
            // logged again.
            _lastErrorType = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Each exception type is logged once until a success or a different type occurs;
            // cancellation is not caught and propagates to the caller.
            var type = ex.GetType().Name;
            if (_lastErrorType != type)
            {
                _lastErrorType = type;
                _log.LogWarning("LC_FCC_CLOUD_SUMMARY_FAILED: uyum özeti okunamadı ({Error}); bulut gönderimi özetsiz sürüyor.", type);
            }
            return null;
        }
        // With no terminals, nothing is returned and the next build still waits one
        // RebuildInterval.
        if (terminals.Count == 0) return null;

        // The value is the uppercase hex form of a SHA-256 hash over the serialized list, 64
        // characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(terminals, Json))));
        lock (_gate)
        {
            // Example: MarkSent stored hash H at 12:00. A build at 12:10 yields H again, and 10 <
            // 30 minutes, so it returns null. A build at 12:31 yields H and is returned.
            if (hash == _lastSentHash && now - _lastSentAt < ResendInterval)
                return null;
            // Özet değişmiş (ya da ResendInterval dolmuş) → bir sonraki çağrıda yeniden üretilebilsin.
            _nextBuildAt = DateTimeOffset.MinValue;
        }
        // Returning the report records nothing; only MarkSent stores the hash and time, so an
        // unsent report is rebuilt and offered on the next call.
        return new CloudComplianceReport(terminals, hash);
    }

    private string? _lastErrorType;

    /// <summary>
    /// Stores the sent hash and time and pushes the next rebuild one RebuildInterval later.
    /// </summary>
    public void MarkSent(CloudComplianceReport report)
    {
        lock (_gate)
        {
            _lastSentHash = report.Hash;
            _lastSentAt = _clock.GetUtcNow();
            _nextBuildAt = _lastSentAt + RebuildInterval;
        }
    }

    internal async Task<IReadOnlyList<CloudComplianceTerminal>> BuildAsync(string tenantId, CancellationToken ct)
    {
        // A new connection is opened for each build and disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();

        // Her terminalin en son uyum görünümü, yani şu anki DURUM okunur; tenant parametre olarak geçer.
        var states = (await conn.QueryAsync<StateRow>(new CommandDefinition(
            $"""
            SELECT t.id AS TerminalId, t.branch_id AS BranchId, t.name AS Name, e.compliance_view AS ComplianceView,
                   e.technical_state AS TechnicalState, e.declaration_state AS DeclarationState, e.policy_version AS PolicyVersion,
                   {_dialect.TimestampAsText("e.occurred_at")} AS CheckedAt
              FROM terminals t
              JOIN fiscal_compliance_events e ON e.terminal_id = t.id
             WHERE t.tenant_id = @TenantId AND t.deleted_at IS NULL AND e.compliance_view IS NOT NULL
               AND e.seq = (SELECT MAX(e2.seq) FROM fiscal_compliance_events e2
                             WHERE e2.terminal_id = t.id AND e2.compliance_view IS NOT NULL)
             ORDER BY t.id
             LIMIT {MaxTerminals}
            """,
            new { TenantId = tenantId }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

        // Without any terminal states, the pending-count query is skipped.
        if (states.Count == 0) return [];

        // Pending rows from events and from declarations are unioned, then summed per terminal id.
        // A terminal with no pending rows reads 0 through GetValueOrDefault.
        var pending = (await conn.QueryAsync<PendingRow>(new CommandDefinition(
            $"""
            SELECT terminal_id AS TerminalId, {_dialect.AsLong("COUNT(*)")} AS Count FROM fiscal_compliance_events
             WHERE tenant_id = @TenantId AND sync_status = 'Pending' GROUP BY terminal_id
            UNION ALL
            SELECT terminal_id AS TerminalId, {_dialect.AsLong("COUNT(*)")} AS Count FROM fiscal_compliance_declarations
             WHERE tenant_id = @TenantId AND sync_status = 'Pending' GROUP BY terminal_id
            """,
            new { TenantId = tenantId }, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .GroupBy(p => p.TerminalId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Count), StringComparer.Ordinal);

        // The pending total is a long sum and is clamped to int.MaxValue before being stored as an
        // int.
        return states.Select(s => new CloudComplianceTerminal(
            s.TerminalId,
            s.BranchId,
            s.Name,
            s.ComplianceView,
            s.TechnicalState,
            s.DeclarationState,
            s.PolicyVersion is { } v ? (int?)v : null,
            (int)Math.Min(pending.GetValueOrDefault(s.TerminalId), int.MaxValue),
            NormalizeUtc(s.CheckedAt)
        )).ToList();
    }

    /// <summary>Zaman metni UTC'ye indirilip ISO biçiminde döner; okunamazsa <c>null</c>.</summary>
    private static string? NormalizeUtc(string? text)
    {
        // Text without an offset is taken as UTC; text with an offset is shifted to UTC, so a
        // +03:00 time moves back three hours.
        if (text is null || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var value))
            return null;
        // Fractional seconds are dropped from the result.
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Dapper fills these records by matching the column aliases in the queries to the constructor
    /// parameter names.
    /// </summary>
    private sealed record StateRow(string TerminalId, string? BranchId, string? Name, string? ComplianceView,
        string? TechnicalState, string? DeclarationState, long? PolicyVersion, string? CheckedAt);
    private sealed record PendingRow(string TerminalId, long Count);
}
