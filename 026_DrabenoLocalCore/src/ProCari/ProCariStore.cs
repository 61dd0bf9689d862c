/*
 * Stores and reads the Pro Cari data for each tenant through Dapper: the on/off setting, discount
 * rules with their tier, branch and scope child rows, and the memberships that link a cari to a
 * rule. Every method runs on the connection and optional transaction the caller passes in. Rule
 * reads share one SELECT builder, then fetch all child rows for the found rule ids in one batch
 * and group them by rule before mapping. Rule writes put the parent row first and then its
 * children, and an update replaces all children only after its row_version check matches.
 * ResolveAsync ties these together: it checks the setting, walks the active memberships, loads the
 * matching rule and ledger facts, and computes the stats window.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Pro Cari persistence. Every query is tenant-scoped; rule and membership timestamps are read back as text
/// through the dialect's TimestampAsText and parsed on mapping.
/// </summary>
public static class ProCariStore
{
    /// <summary>
    /// Reads the tenant's flag as a nullable long, so a tenant with no settings row reads as
    /// disabled.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        CancellationToken ct)
    {
        const string sql = "SELECT enabled FROM pro_cari_settings WHERE tenant_id=@TenantId";
        var enabled = await conn.ExecuteScalarAsync<long?>(
            new CommandDefinition(sql, new { TenantId = tenantId }, tx, cancellationToken: ct));
        // Only a stored 1 counts, so both a missing row (null) and a stored 0 give false.
        return enabled == 1;
    }

    /// <summary>
    /// Upserts the single settings row for the tenant, storing the bool as 1 or 0 to match the
    /// comparison in IsEnabledAsync.
    /// </summary>
    public static Task SetEnabledAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        bool enabled,
        string userId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // ON CONFLICT (tenant_id) needs a unique key on tenant_id, and the excluded values are the
        // ones this INSERT proposed, so a repeat call overwrites the flag, time and user.
        const string sql = """
INSERT INTO pro_cari_settings (tenant_id, enabled, updated_at, updated_by_user_id)
VALUES (@TenantId, @Enabled, @Now, @UserId)
ON CONFLICT (tenant_id) DO UPDATE SET enabled=excluded.enabled, updated_at=excluded.updated_at, updated_by_user_id=excluded.updated_by_user_id
""";
        return conn.ExecuteAsync(new CommandDefinition(
            sql, new { TenantId = tenantId, Enabled = enabled ? 1 : 0, Now = now.ToUniversalTime(), UserId = userId },
            tx, cancellationToken: ct));
    }

    /// <summary>Loads every rule for the tenant, tiers/branches/scopes attached, for the admin Pro Cari page.</summary>
    public static async Task<IReadOnlyList<ProCariRule>> LoadRulesAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        CancellationToken ct,
        bool includeDeleted = false)
    {
        // Only constant fragments are spliced into the SQL, and the tenant goes in as a parameter.
        // Sorting by priority DESC, then name, then id gives a stable order even when priorities
        // and names tie.
        var rows = (await conn.QueryAsync<RuleRow>(new CommandDefinition(
            $"{RuleSelect(dialect)} WHERE tenant_id=@TenantId{(includeDeleted ? "" : " AND deleted_at IS NULL")} ORDER BY priority DESC, name, id",
            new { TenantId = tenantId }, tx, cancellationToken: ct))).ToList();
        // With no rules, the three child queries are skipped and an empty list comes back.
        if (rows.Count == 0) return Array.Empty<ProCariRule>();

        // One batch of three child queries covers every rule found, however many rules there are.
        var children = await LoadChildrenAsync(conn, tx, tenantId, rows.Select(r => r.id).ToList(), ct);
        return rows.Select(r => Map(r, children)).ToList();
    }

    public static async Task<ProCariRule?> LoadRuleAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string ruleId,
        CancellationToken ct,
        bool includeDeleted = false)
    {
        // QuerySingleOrDefaultAsync gives null when nothing matches and throws if tenant_id plus
        // id matches more than one row.
        var row = await conn.QuerySingleOrDefaultAsync<RuleRow>(new CommandDefinition(
            $"{RuleSelect(dialect)} WHERE tenant_id=@TenantId AND id=@Id{(includeDeleted ? "" : " AND deleted_at IS NULL")}",
            new { TenantId = tenantId, Id = ruleId }, tx, cancellationToken: ct));
        if (row == null) return null;
        // Uses the same batch child loader as LoadRulesAsync, with a one-element id list.
        var children = await LoadChildrenAsync(conn, tx, tenantId, new[] { row.id }, ct);
        return Map(row, children);
    }

    /// <summary>
    /// Tells a soft-deleted rule apart from a rule that simply isn't visible. It returns false both
    /// for a live rule and for an id with no row at all.
    /// </summary>
    public static async Task<bool> IsRuleDeletedAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string ruleId,
        CancellationToken ct)
    {
        // Counts only rows whose deleted_at is set, within the tenant.
        const string sql = "SELECT COUNT(*) FROM pro_cari_rules WHERE tenant_id=@TenantId AND id=@Id AND deleted_at IS NOT NULL";
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            sql, new { TenantId = tenantId, Id = ruleId }, tx, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Inserts a new rule with row_version 1 and the same user and time as both creator and last
    /// updater, then writes its children under the same tx.
    /// </summary>
    public static async Task InsertRuleAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        ProCariRule r,
        string userId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        const string sql = """
INSERT INTO pro_cari_rules
  (id, tenant_id, name, description, is_active, model, discount_type, discount_value, progression_step, progression_cap,
   minimum_order_amount, minimum_order_count, maximum_discount_amount, maximum_discount_rate_bp, stacking_policy,
   reset_policy, reset_inactivity_days, reset_anchor_at, spend_period, spend_period_from, spend_period_until,
   valid_from, valid_until, channels, branch_scope, product_scope, priority,
   created_at, created_by_user_id, updated_at, updated_by_user_id, row_version)
VALUES
  (@Id, @TenantId, @Name, @Description, @IsActive, @Model, @DiscountType, @DiscountValue, @ProgressionStep, @ProgressionCap,
   @MinimumOrderAmount, @MinimumOrderCount, @MaximumDiscountAmount, @MaximumDiscountRateBp, @StackingPolicy,
   @ResetPolicy, @ResetInactivityDays, @ResetAnchorAt, @SpendPeriod, @SpendPeriodFrom, @SpendPeriodUntil,
   @ValidFrom, @ValidUntil, @Channels, @BranchScope, @ProductScope, @Priority,
   @Now, @UserId, @Now, @UserId, 1)
""";
        // Params is shared with UpdateRuleAsync, so both paths normalise names, descriptions,
        // flags and timestamps the same way.
        await conn.ExecuteAsync(new CommandDefinition(sql, Params(tenantId, r, userId, now), tx,
            cancellationToken: ct));
        // Children go in after the parent row and reuse r.Id as their rule_id.
        await WriteChildrenAsync(conn, tx, tenantId, r, now, ct);
    }

    /// <summary>Optimistic-concurrency update: returns false when the row_version moved since the caller loaded it.</summary>
    public static async Task<bool> UpdateRuleAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        ProCariRule r,
        long expectedRowVersion,
        string userId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The WHERE clause matches nothing when the rule is soft-deleted or its row_version
        // differs. For example, if the caller loaded version 3 and another update already moved it
        // to 4, no row changes. A successful update raises the version by one.
        const string sql = """
UPDATE pro_cari_rules SET
   name=@Name, description=@Description, is_active=@IsActive, model=@Model, discount_type=@DiscountType,
   discount_value=@DiscountValue, progression_step=@ProgressionStep, progression_cap=@ProgressionCap,
   minimum_order_amount=@MinimumOrderAmount, minimum_order_count=@MinimumOrderCount,
   maximum_discount_amount=@MaximumDiscountAmount, maximum_discount_rate_bp=@MaximumDiscountRateBp,
   stacking_policy=@StackingPolicy, reset_policy=@ResetPolicy, reset_inactivity_days=@ResetInactivityDays,
   reset_anchor_at=@ResetAnchorAt, spend_period=@SpendPeriod, spend_period_from=@SpendPeriodFrom,
   spend_period_until=@SpendPeriodUntil, valid_from=@ValidFrom, valid_until=@ValidUntil, channels=@Channels,
   branch_scope=@BranchScope, product_scope=@ProductScope, priority=@Priority,
   updated_at=@Now, updated_by_user_id=@UserId, row_version=row_version+1
 WHERE tenant_id=@TenantId AND id=@Id AND deleted_at IS NULL AND row_version=@ExpectedRowVersion
""";
        // Params returns an anonymous object with no ExpectedRowVersion, so it is wrapped in
        // DynamicParameters to add that value.
        var args = new DynamicParameters(Params(tenantId, r, userId, now));
        args.Add("ExpectedRowVersion", expectedRowVersion);
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: ct));
        // On a version or deletion mismatch, the child rows are left untouched.
        if (affected == 0) return false;

        // Children are replaced in full rather than diffed. Each rewritten tier and scope gets a
        // new id and a created_at of now.
        await DeleteChildrenAsync(conn, tx, tenantId, r.Id, ct);
        await WriteChildrenAsync(conn, tx, tenantId, r, now, ct);
        return true;
    }

    /// <summary>
    /// Marks the rule deleted, clears is_active and bumps row_version in one statement. It works
    /// only once per rule, so a second call matches no row and returns false. Memberships are not
    /// touched here.
    /// </summary>
    public static async Task<bool> SoftDeleteRuleAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string ruleId,
        string userId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        const string sql = """
UPDATE pro_cari_rules SET deleted_at=@Now, is_active=0, updated_at=@Now, updated_by_user_id=@UserId, row_version=row_version+1
 WHERE tenant_id=@TenantId AND id=@Id AND deleted_at IS NULL
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            sql, new { TenantId = tenantId, Id = ruleId, Now = now.ToUniversalTime(), UserId = userId }, tx,
            cancellationToken: ct));
        return affected > 0;
    }

    /// <summary>
    /// Counts ACTIVE memberships of the rule whatever their start time, and does not check whether
    /// the rule itself is soft-deleted.
    /// </summary>
    public static Task<long> CountActiveMembersAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string ruleId,
        CancellationToken ct)
    {
        const string sql = "SELECT COUNT(*) FROM pro_cari_memberships WHERE tenant_id=@TenantId AND rule_id=@RuleId AND status='ACTIVE'";
        return conn.ExecuteScalarAsync<long>(new CommandDefinition(
            sql, new { TenantId = tenantId, RuleId = ruleId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// All ACTIVE memberships of a cari, ordered by the rule's priority (then started_at) for the admin customer
    /// card. Memberships whose rule row no longer exists are excluded by the JOIN.
    /// </summary>
    public static async Task<IReadOnlyList<ProCariMembership>> LoadActiveMembershipsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string cariId,
        CancellationToken ct)
    {
        // The join checks only rule id and tenant, not deleted_at, so memberships of soft-deleted
        // rules still come back. ResolveAsync skips those because LoadRuleAsync returns null for
        // them.
        var sql = MembershipSelect(dialect, "m") + """
   JOIN pro_cari_rules r ON r.id = m.rule_id AND r.tenant_id = m.tenant_id
 WHERE m.tenant_id=@TenantId AND m.cari_id=@CariId AND m.status='ACTIVE'
 ORDER BY r.priority DESC, m.started_at, m.id
""";
        // The cari id is trimmed here, as on insert and when mapping. A null cariId throws here,
        // which ResolveAsync prevents by checking for blank input first.
        var rows = await conn.QueryAsync<MembershipRow>(new CommandDefinition(
            sql, new { TenantId = tenantId, CariId = cariId.Trim() }, tx, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>The most recent membership of a cari, whatever its status.</summary>
    public static async Task<ProCariMembership?> LoadLastMembershipAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string cariId,
        CancellationToken ct)
    {
        // Uses the same query and order as LoadMembershipHistoryAsync and keeps only the first
        // row. id DESC breaks ties between rows created at the same instant.
        var sql = MembershipSelect(dialect, "m") + " WHERE m.tenant_id=@TenantId AND m.cari_id=@CariId ORDER BY m.created_at DESC, m.id DESC";
        var rows = await conn.QueryAsync<MembershipRow>(new CommandDefinition(
            sql, new { TenantId = tenantId, CariId = cariId.Trim() }, tx, cancellationToken: ct));
        // With no memberships, FirstOrDefault yields null and the method returns null.
        var row = rows.FirstOrDefault();
        return row == null ? null : Map(row);
    }

    /// <summary>Full membership history of a cari, newest first, for the customer card.</summary>
    public static async Task<IReadOnlyList<ProCariMembership>> LoadMembershipHistoryAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string cariId,
        CancellationToken ct)
    {
        var sql = MembershipSelect(dialect, "m") + " WHERE m.tenant_id=@TenantId AND m.cari_id=@CariId ORDER BY m.created_at DESC, m.id DESC";
        var rows = await conn.QueryAsync<MembershipRow>(new CommandDefinition(
            sql, new { TenantId = tenantId, CariId = cariId.Trim() }, tx, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Always inserts with status ACTIVE and row_version 1, so the Status and RowVersion already on
    /// m are not written. A null ProgressionFrom stays null.
    /// </summary>
    public static Task InsertMembershipAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        ProCariMembership m,
        string userId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        const string sql = """
INSERT INTO pro_cari_memberships
  (id, tenant_id, cari_id, rule_id, status, started_at, progression_from, created_at, created_by_user_id, row_version)
VALUES (@Id, @TenantId, @CariId, @RuleId, 'ACTIVE', @StartedAt, @ProgressionFrom, @Now, @UserId, 1)
""";

        return conn.ExecuteAsync(new CommandDefinition(
            sql, new
            {
                m.Id,
                TenantId = tenantId,
                CariId = m.CariId.Trim(),
                m.RuleId,
                StartedAt = m.StartedAt.ToUniversalTime(),
                ProgressionFrom = m.ProgressionFrom?.ToUniversalTime(),
                Now = now.ToUniversalTime(),
                UserId = userId
            },
            tx, cancellationToken: ct));
    }

    /// <summary>
    /// Moves only an ACTIVE membership to REMOVED and records who ended it, when and why. A second
    /// call, or a call on an unknown id, returns false.
    /// </summary>
    public static async Task<bool> EndMembershipAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string membershipId,
        string userId,
        string reason,
        DateTimeOffset now,
        CancellationToken ct)
    {
        const string sql = """
UPDATE pro_cari_memberships SET status='REMOVED', ended_at=@Now, ended_by_user_id=@UserId, end_reason=@Reason, row_version=row_version+1
 WHERE tenant_id=@TenantId AND id=@Id AND status='ACTIVE'
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            sql, new { TenantId = tenantId, Id = membershipId, Now = now.ToUniversalTime(), UserId = userId, Reason = reason },
            tx, cancellationToken: ct));
        return affected > 0;
    }

    /// <summary>
    /// Resolves the cari's pro-cari context. When the feature is enabled for the tenant, the first active
    /// membership (by rule priority, then start time) that has already started and whose rule is not deleted
    /// is authoritative; its rule and the stats window computed from the cari's ledger facts are returned.
    /// </summary>
    public static async Task<ProCariContext?> ResolveAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string cariId,
        DateTimeOffset now,
        TimeZoneInfo timeZone,
        CancellationToken ct)
    {
        // A blank cari id resolves to no context before any query runs.
        if (string.IsNullOrWhiteSpace(cariId))
            return null;

        // When the tenant's feature is off, no memberships are read.
        if (!await IsEnabledAsync(conn, tx, tenantId, ct))
            return null;

        // Memberships arrive highest rule priority first, so the first one that qualifies wins.
        var memberships = await LoadActiveMembershipsAsync(conn, tx, dialect, tenantId, cariId, ct);
        foreach (var membership in memberships)
        {
            // A membership that starts in the future is skipped. For example, if a priority-10
            // membership starts tomorrow and a priority-5 one has already started, the priority-5
            // rule is used.
            if (membership.StartedAt > now)
                continue;

            // LoadRuleAsync returns null for a soft-deleted rule, so its membership is passed over
            // and the next one is tried.
            var rule = await LoadRuleAsync(conn, tx, dialect, tenantId, membership.RuleId, ct);
            if (rule == null)
                continue;

            // Ledger facts are loaded per cari and only once, for the first qualifying membership,
            // because the method returns right after.
            var facts = await ProCariLedger.LoadFactsAsync(conn, tx, dialect, tenantId, cariId, ct);
            return new ProCariContext(membership, rule, ProCariStatsWindow.Compute(rule, membership.ProgressionFrom, facts, now, timeZone));
        }

        // Reached when the cari has no active membership that has started and has a live rule.
        return null;
    }

    // ---- internals ----

    private static string RuleSelect(SqlDialect d)
    {
        // Has no WHERE clause, so callers append their own filters. Timestamp columns are read as
        // text through the dialect and aliased back to their column names. The selected names must
        // match the RuleRow parameters for Dapper to bind them, so adding a column here means
        // adding it to RuleRow too.
        return $"""
SELECT id, name, description, is_active, model, discount_type, discount_value, progression_step, progression_cap,
       minimum_order_amount, minimum_order_count, maximum_discount_amount, maximum_discount_rate_bp, stacking_policy,
       reset_policy, reset_inactivity_days, {d.TimestampAsText("reset_anchor_at")} AS reset_anchor_at, spend_period,
       {d.TimestampAsText("spend_period_from")} AS spend_period_from, {d.TimestampAsText("spend_period_until")} AS spend_period_until,
       {d.TimestampAsText("valid_from")} AS valid_from, {d.TimestampAsText("valid_until")} AS valid_until,
       channels, branch_scope, product_scope, priority, row_version
  FROM pro_cari_rules
""";
    }

    /// <summary>
    /// Every column is prefixed with the alias a, so callers can join other tables without
    /// ambiguous column names.
    /// </summary>
    private static string MembershipSelect(SqlDialect d, string a)
    {
        return $"""
SELECT {a}.id, {a}.cari_id, {a}.rule_id, {a}.status, {d.TimestampAsText($"{a}.started_at")} AS started_at,
       {d.TimestampAsText($"{a}.progression_from")} AS progression_from, {d.TimestampAsText($"{a}.ended_at")} AS ended_at,
       {a}.end_reason, {a}.row_version
  FROM pro_cari_memberships {a}
""";
    }

    /// <summary>
    /// Builds the shared parameter object for rule insert and update. Name is trimmed, a blank or
    /// whitespace Description becomes null (for example "  " is stored as NULL), bools become 1 or
    /// 0, optional timestamps are converted to UTC, and the channel list is joined into one string.
    /// </summary>
    private static object Params(string tenantId, ProCariRule r, string userId, DateTimeOffset now)
    {
        return new
        {
            Id = r.Id,
            TenantId = tenantId,
            Name = r.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description!.Trim(),
            IsActive = r.IsActive ? 1 : 0,
            Model = r.Model,
            DiscountType = r.DiscountType,
            r.DiscountValue,
            r.ProgressionStep,
            r.ProgressionCap,
            r.MinimumOrderAmount,
            r.MinimumOrderCount,
            r.MaximumDiscountAmount,
            r.MaximumDiscountRateBp,
            StackingPolicy = r.StackingPolicy,
            ResetPolicy = r.ResetPolicy,
            ResetInactivityDays = r.ResetInactivityDays,
            ResetAnchorAt = r.ResetAnchorAt?.ToUniversalTime(),
            SpendPeriod = r.SpendPeriod,
            SpendPeriodFrom = r.SpendPeriodFrom?.ToUniversalTime(),
            SpendPeriodUntil = r.SpendPeriodUntil?.ToUniversalTime(),
            ValidFrom = r.ValidFrom?.ToUniversalTime(),
            ValidUntil = r.ValidUntil?.ToUniversalTime(),
            Channels = ProCariChannels.Join(r.Channels),
            r.BranchScope,
            r.ProductScope,
            r.Priority,
            Now = now.ToUniversalTime(),
            UserId = userId
        };
    }

    /// <summary>
    /// Table names come from a fixed array, and each DELETE is limited to the tenant and rule.
    /// </summary>
    private static async Task DeleteChildrenAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string ruleId,
        CancellationToken ct)
    {
        string[] tables = { "pro_cari_rule_tiers", "pro_cari_rule_branches", "pro_cari_rule_scopes" };
        foreach (var t in tables)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                $"DELETE FROM {t} WHERE tenant_id=@TenantId AND rule_id=@RuleId",
                new { TenantId = tenantId, RuleId = ruleId }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// All child rows share one UTC creation time. Tiers are written in ascending ThresholdFrom
    /// order, and each tier and scope gets a fresh Ulid seeded from that time.
    /// </summary>
    private static async Task WriteChildrenAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        ProCariRule r,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var utc = now.ToUniversalTime();
        foreach (var tier in r.Tiers.OrderBy(t => t.ThresholdFrom))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO pro_cari_rule_tiers (id, tenant_id, rule_id, threshold_from, discount_type, discount_value, created_at)
VALUES (@Id, @TenantId, @RuleId, @ThresholdFrom, @DiscountType, @DiscountValue, @Now)
""",
                new
                {
                    Id = Ulid.NewUlid(utc),
                    TenantId = tenantId,
                    RuleId = r.Id,
                    tier.ThresholdFrom,
                    tier.DiscountType,
                    tier.DiscountValue,
                    Now = utc
                },
                tx, cancellationToken: ct));
        }

        // Branch ids are de-duplicated with an ordinal, case-sensitive comparison. For example,
        // ["b1", "b1", "B1"] inserts b1 and B1.
        foreach (var branchId in r.BranchIds.Distinct(StringComparer.Ordinal))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO pro_cari_rule_branches (rule_id, branch_id, tenant_id) VALUES (@RuleId, @BranchId, @TenantId)",
                new { RuleId = r.Id, BranchId = branchId, TenantId = tenantId },
                tx, cancellationToken: ct));
        }

        // Scopes are inserted exactly as given, with no de-duplication.
        foreach (var scope in r.Scopes)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO pro_cari_rule_scopes (id, tenant_id, rule_id, scope_type, scope_id, mode, created_at)
VALUES (@Id, @TenantId, @RuleId, @ScopeType, @ScopeId, @Mode, @Now)
""",
                new
                {
                    Id = Ulid.NewUlid(utc),
                    TenantId = tenantId,
                    RuleId = r.Id,
                    scope.ScopeType,
                    scope.ScopeId,
                    scope.Mode,
                    Now = utc
                },
                tx, cancellationToken: ct));
        }
    }

    private static async Task<Children> LoadChildrenAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        IReadOnlyList<string> ruleIds,
        CancellationToken ct)
    {
        var tiers = await conn.QueryAsync<TierRow>(new CommandDefinition(
            "SELECT rule_id, threshold_from, discount_type, discount_value FROM pro_cari_rule_tiers WHERE tenant_id=@TenantId AND rule_id IN @Ids ORDER BY threshold_from",
            new { TenantId = tenantId, Ids = ruleIds }, tx, cancellationToken: ct));
        var branches = await conn.QueryAsync<BranchRow>(new CommandDefinition(
            "SELECT rule_id, branch_id FROM pro_cari_rule_branches WHERE tenant_id=@TenantId AND rule_id IN @Ids ORDER BY branch_id",
            new { TenantId = tenantId, Ids = ruleIds }, tx, cancellationToken: ct));
        var scopes = await conn.QueryAsync<ScopeRow>(new CommandDefinition(
            "SELECT rule_id, scope_type, scope_id, mode FROM pro_cari_rule_scopes WHERE tenant_id=@TenantId AND rule_id IN @Ids ORDER BY scope_type, scope_id",
            new { TenantId = tenantId, Ids = ruleIds }, tx, cancellationToken: ct));

        // Rules with no rows in a child table simply have no key in that lookup.
        return new Children(
            tiers.ToLookup(t => t.rule_id),
            branches.ToLookup(b => b.rule_id),
            scopes.ToLookup(s => s.rule_id));
    }

    /// <summary>
    /// Turns a rule row plus the batched children into the domain rule. is_active is true only when
    /// it equals 1. Text timestamps are parsed to nullable values, and reset_inactivity_days and
    /// priority are narrowed from long to int.
    /// </summary>
    private static ProCariRule Map(RuleRow r, Children c)
    {
        return new ProCariRule(
            r.id,
            r.name,
            r.description,
            r.is_active == 1,
            r.model,
            r.discount_type,
            r.discount_value,
            r.progression_step,
            r.progression_cap,
            r.minimum_order_amount,
            r.minimum_order_count,
            r.maximum_discount_amount,
            r.maximum_discount_rate_bp,
            r.stacking_policy,
            r.reset_policy,
            r.reset_inactivity_days == null ? null : (int?)r.reset_inactivity_days,
            ProCariLedger.ParseTimestampOrNull(r.reset_anchor_at),
            r.spend_period,
            ProCariLedger.ParseTimestampOrNull(r.spend_period_from),
            ProCariLedger.ParseTimestampOrNull(r.spend_period_until),
            ProCariLedger.ParseTimestampOrNull(r.valid_from),
            ProCariLedger.ParseTimestampOrNull(r.valid_until),
            ProCariChannels.Split(r.channels),
            r.branch_scope,
            c.Branches[r.id].Select(b => b.branch_id).ToList(),
            r.product_scope,
            c.Scopes[r.id].Select(s => new ProCariScope(s.scope_type, s.scope_id, s.mode)).ToList(),
            c.Tiers[r.id].Select(t => new ProCariTier(t.threshold_from, t.discount_type, t.discount_value)).ToList(),
            (int)r.priority,
            r.row_version);
    }

    /// <summary>
    /// started_at is parsed with the non-null ParseTimestamp, while progression_from and ended_at
    /// may be null. cari_id is trimmed again when it is read back.
    /// </summary>
    private static ProCariMembership Map(MembershipRow m)
    {
        return new ProCariMembership(
            m.id,
            m.cari_id.Trim(),
            m.rule_id,
            m.status,
            ProCariLedger.ParseTimestamp(m.started_at),
            ProCariLedger.ParseTimestampOrNull(m.progression_from),
            ProCariLedger.ParseTimestampOrNull(m.ended_at),
            m.end_reason,
            m.row_version);
    }

    /// <summary>
    /// Holds the three child lookups keyed by rule_id, so one batch of loads can serve many rules.
    /// </summary>
    private sealed record Children(
        ILookup<string, TierRow> Tiers,
        ILookup<string, BranchRow> Branches,
        ILookup<string, ScopeRow> Scopes);

    /// <summary>
    /// The parameter names and types mirror the aliased columns from RuleRow's SELECT, so Dapper
    /// can bind each row to this constructor. Timestamp fields are strings because they are
    /// selected through TimestampAsText.
    /// </summary>
    private sealed record RuleRow(
        string id,
        string name,
        string? description,
        long is_active,
        string model,
        string discount_type,
        long discount_value,
        long progression_step,
        long? progression_cap,
        long minimum_order_amount,
        long minimum_order_count,
        long? maximum_discount_amount,
        long? maximum_discount_rate_bp,
        string stacking_policy,
        string reset_policy,
        long? reset_inactivity_days,
        string? reset_anchor_at,
        string spend_period,
        string? spend_period_from,
        string? spend_period_until,
        string? valid_from,
        string? valid_until,
        string channels,
        string branch_scope,
        string product_scope,
        long priority,
        long row_version);

    private sealed record TierRow(
        string rule_id,
        long threshold_from,
        string discount_type,
        long discount_value);

    private sealed record BranchRow(
        string rule_id,
        string branch_id);

    private sealed record ScopeRow(
        string rule_id,
        string scope_type,
        string scope_id,
        string mode);

    /// <summary>
    /// Mirrors the MembershipSelect columns. started_at is a non-null string, which Map parses with
    /// ParseTimestamp.
    /// </summary>
    private sealed record MembershipRow(
        string id,
        string cari_id,
        string rule_id,
        string status,
        string started_at,
        string? progression_from,
        string? ended_at,
        string? end_reason,
        long row_version);
}
