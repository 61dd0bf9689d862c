/*
 * Each public method opens its own connection from the factory. The two writes follow one pattern:
 * read the current row inside a transaction, let TrainingRules judge it (CanTransition for
 * onboarding, Merge for progress), then either roll back and return the refusal or upsert with ON
 * CONFLICT and commit. Reads map database rows into DTOs, turning integer flags into booleans and
 * the JSON step list into strings. Progress is keyed by (tenant_id, user_id, scenario_id), and
 * onboarding state by (tenant_id, user_id).
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Training;

/// <summary>
/// Progress and the onboarding offer, per <c>(tenant_id, user_id)</c>.
///
/// <para>An onboarding transition reads the current state and upserts the new one inside one
/// transaction. A transition that <see cref="TrainingRules"/> does not allow writes nothing and
/// returns the current state, so the caller can report the conflict.</para>
/// </summary>
public sealed class TrainingRepository : ITrainingRepository
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Used only to render boolean columns as integers in SELECTs, so Eligible and EverCompleted
    /// always arrive as 0/1 longs.
    /// </summary>
    private readonly SqlDialect _dialect;

    public TrainingRepository(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// The aliases match StateRow's property names so Dapper can map by name. It is a property, so
    /// the SQL is rebuilt on each access.
    /// </summary>
    private string StateSelect =>
        "SELECT onboarding_status AS \"Status\", " + _dialect.BoolAsInt("offer_eligible") + " AS \"Eligible\", offer_count AS \"OfferCount\"\r\n" +
        $"FROM training_user_state WHERE tenant_id=@TenantId AND user_id=@UserId";

    private string ProgressSelect =>
        "SELECT scenario_id AS \"ScenarioId\", track AS \"Track\", scenario_version AS \"ScenarioVersion\", status AS \"Status\",\r\n" +
        "       current_step_id AS \"CurrentStepId\", completed_step_ids AS \"CompletedStepIds\", total_steps AS \"TotalSteps\",\r\n" +
        "       attempt AS \"Attempt\", " + _dialect.BoolAsInt("ever_completed") + " AS \"EverCompleted\",\r\n" +
        "       started_at_utc AS \"StartedAtUtc\", completed_at_utc AS \"CompletedAtUtc\", updated_at_utc AS \"UpdatedAtUtc\"\r\n" +
        $"FROM training_progress WHERE tenant_id=@TenantId AND user_id=@UserId";

    /// <summary>
    /// Returns null when the user has no state row yet. It runs outside any transaction.
    /// </summary>
    public async Task<TrainingOnboardingDto?> GetOnboardingAsync(string tenantId, string userId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return ToDto(await ReadStateAsync(conn, null, tenantId, userId, ct));
    }

    /// <summary>
    /// Ordering by scenario_id gives the device a stable list order. A user with no progress gets
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TrainingProgressRow>> ListProgressAsync(string tenantId, string userId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<ProgressDbRow>(new CommandDefinition(
            ProgressSelect + " ORDER BY scenario_id",
            new { TenantId = tenantId, UserId = userId },
            cancellationToken: ct));
        return rows.Select(r => r.ToRow()).ToList();
    }

    /// <summary>
    /// Returns (false, state) when the transition is refused and (true, state after the write) when
    /// it is applied.
    /// </summary>
    public async Task<(bool applied, TrainingOnboardingDto row)> SetOnboardingAsync(
        string tenantId, string userId, string? terminalId, string status, string nowUtc, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var existing = await ReadStateAsync(conn, tx, tenantId, userId, ct);
        // A missing row counts as NOT_OFFERED. For example, a first request of OFFERED is checked
        // as NOT_OFFERED to OFFERED.
        var current = existing?.Status ?? "NOT_OFFERED";

        if (!TrainingRules.CanTransition(current, status))
        {
            tx.Rollback();
            // With no stored row, the reply is synthesised as (current, eligible, 0 offers),
            // mirroring the defaults a fresh insert would not yet have counted.
            return (false, ToDto(existing) ?? new TrainingOnboardingDto(current, true, 0));
        }

        // Only OFFERED bumps offer_count. For example, a stored count of 2 becomes 3, while
        // first_offered_at_utc keeps its earliest value through COALESCE.
        var offered = status == "OFFERED";
        // A decision stamps decided_at_utc with now, overwriting any earlier decision. OFFERED
        // passes null, so COALESCE keeps the stored decision time.
        var decided = status is "DISMISSED" or "STARTED" or "COMPLETED";

        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO training_user_state (tenant_id, user_id, onboarding_status, offer_eligible, offer_count,\r\n" +
            "                                 first_offered_at_utc, decided_at_utc, last_terminal_id, updated_at_utc)\r\n" +
            "VALUES (@TenantId, @UserId, @Status, 1, @OfferInc, @FirstOffered, @Decided, @TerminalId, @Now)\r\n" +
            "ON CONFLICT (tenant_id, user_id) DO UPDATE SET\r\n" +
            "    onboarding_status = excluded.onboarding_status,\r\n" +
            "    offer_count = training_user_state.offer_count + @OfferInc,\r\n" +
            "    first_offered_at_utc = COALESCE(training_user_state.first_offered_at_utc, excluded.first_offered_at_utc),\r\n" +
            "    decided_at_utc = COALESCE(excluded.decided_at_utc, training_user_state.decided_at_utc),\r\n" +
            "    last_terminal_id = excluded.last_terminal_id,\r\n" +
            "    updated_at_utc = excluded.updated_at_utc",
            new
            {
                TenantId = tenantId,
                UserId = userId,
                Status = status,
                OfferInc = offered ? 1 : 0,

                // The server's first offer time, set once; the decision time follows the latest decision.
                FirstOffered = offered ? nowUtc : null,
                Decided = decided ? nowUtc : null,
                TerminalId = terminalId,
                Now = nowUtc,
            },
            transaction: tx, cancellationToken: ct));

        // Re-read inside the transaction so the reply shows the stored values, such as the
        // incremented count. The row was just upserted, hence the non-null assertion.
        var now = await ReadStateAsync(conn, tx, tenantId, userId, ct);
        tx.Commit();
        return (true, ToDto(now)!);
    }

    /// <summary>
    /// The existing row is read under the same transaction as the upsert, so Merge judges the state
    /// that the write replaces.
    /// </summary>
    public async Task<TrainingProgressMerge> SaveProgressAsync(
        string tenantId, string userId, string terminalId, string scenarioId,
        TrainingProgressRequest request, string nowUtc, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var existing = (await conn.QuerySingleOrDefaultAsync<ProgressDbRow>(new CommandDefinition(
            ProgressSelect + " AND scenario_id=@ScenarioId",
            new { TenantId = tenantId, UserId = userId, ScenarioId = scenarioId },
            tx, cancellationToken: ct)))?.ToRow();

        var merge = TrainingRules.Merge(existing, scenarioId, request, nowUtc);

        // Stale and Invalid results are rolled back and returned unchanged for the endpoint to
        // map.
        if (merge is not TrainingProgressMerge.Write write)
        {
            tx.Rollback();
            return merge;
        }

        // Stored values come from Merge's row, not the request, so the server's timestamps and
        // counters win.
        var row = write.Row;

        // Step ids are written as a JSON array string, which ParseSteps reads back, and
        // ever_completed is written as 1/0. The terminal id comes from the caller, not from the
        // row.
        await conn.ExecuteAsync(new CommandDefinition(
            // Whole-row replace: a checkpoint is ONE snapshot, so a later one overwrites the
            // earlier fields coherently.
            "INSERT INTO training_progress (tenant_id, user_id, scenario_id, track, scenario_version, status, current_step_id,\r\n" +
            "                               completed_step_ids, total_steps, attempt, ever_completed, started_at_utc,\r\n" +
            "                               completed_at_utc, last_terminal_id, updated_at_utc)\r\n" +
            "VALUES (@TenantId, @UserId, @ScenarioId, @Track, @ScenarioVersion, @Status, @CurrentStepId, @CompletedStepIds,\r\n" +
            "        @TotalSteps, @Attempt, @EverCompleted, @StartedAtUtc, @CompletedAtUtc, @TerminalId, @UpdatedAtUtc)\r\n" +
            "ON CONFLICT (tenant_id, user_id, scenario_id) DO UPDATE SET\r\n" +
            "    track = excluded.track, scenario_version = excluded.scenario_version, status = excluded.status,\r\n" +
            "    current_step_id = excluded.current_step_id, completed_step_ids = excluded.completed_step_ids,\r\n" +
            "    total_steps = excluded.total_steps, attempt = excluded.attempt, ever_completed = excluded.ever_completed,\r\n" +
            "    started_at_utc = excluded.started_at_utc, completed_at_utc = excluded.completed_at_utc,\r\n" +
            "    last_terminal_id = excluded.last_terminal_id, updated_at_utc = excluded.updated_at_utc",
            new
            {
                TenantId = tenantId,
                UserId = userId,
                row.ScenarioId,
                row.Track,
                row.ScenarioVersion,
                row.Status,
                row.CurrentStepId,
                CompletedStepIds = JsonSerializer.Serialize(row.CompletedStepIds),
                row.TotalSteps,
                row.Attempt,
                EverCompleted = row.EverCompleted ? 1 : 0,
                row.StartedAtUtc,
                row.CompletedAtUtc,
                TerminalId = terminalId,
                row.UpdatedAtUtc,
            },
            transaction: tx, cancellationToken: ct));

        tx.Commit();
        // The same Write result is returned, carrying the row that was just stored.
        return merge;
    }

    /// <summary>
    /// Passing tx makes the read join the caller's transaction, while null runs it on its own. It
    /// yields null when no row matches.
    /// </summary>
    private async Task<StateRow?> ReadStateAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string userId, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<StateRow>(new CommandDefinition(
            StateSelect,
            new { TenantId = tenantId, UserId = userId },
            tx, cancellationToken: ct));

    /// <summary>
    /// Any Eligible value other than 1 maps to false.
    /// </summary>
    private static TrainingOnboardingDto? ToDto(StateRow? row) =>
        row is null ? null : new TrainingOnboardingDto(row.Status, row.Eligible == 1, row.OfferCount);

    /// <summary>
    /// "[\"a\",\"b\"]" yields [a, b], and the JSON literal null yields an empty list through ??.
    /// </summary>
    private static IReadOnlyList<string> ParseSteps(string? json)
    {
        try { return JsonSerializer.Deserialize<string[]>(json!) ?? Array.Empty<string>(); }
        // A corrupt column must not brick the read.
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Integer columns map to long, so flags are compared with == 1 rather than cast.
    /// </summary>
    private sealed class StateRow
    {
        public string Status { get; set; } = "";
        public long Eligible { get; set; }
        public long OfferCount { get; set; }
    }

    private sealed class ProgressDbRow
    {
        public string ScenarioId { get; set; } = "";
        public string Track { get; set; } = "";
        public long ScenarioVersion { get; set; }
        public string Status { get; set; } = "";
        public string? CurrentStepId { get; set; }
        /// <summary>
        /// Defaults to an empty JSON array so a row mapped without this column still parses to no
        /// steps.
        /// </summary>
        public string CompletedStepIds { get; set; } = "[]";
        public long TotalSteps { get; set; }
        public long Attempt { get; set; }
        public long EverCompleted { get; set; }
        public string? StartedAtUtc { get; set; }
        public string? CompletedAtUtc { get; set; }
        public string UpdatedAtUtc { get; set; } = "";

        /// <summary>
        /// Converts storage forms to the domain row: the JSON step text becomes a list and
        /// ever_completed 1 becomes true.
        /// </summary>
        public TrainingProgressRow ToRow() => new(
            ScenarioId, Track, ScenarioVersion, Status, CurrentStepId,
            ParseSteps(CompletedStepIds), TotalSteps, Attempt, EverCompleted == 1,
            StartedAtUtc, CompletedAtUtc, UpdatedAtUtc);
    }
}
