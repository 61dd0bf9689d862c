/*
 * Serves the HTTP API for a tenant's "Pro Cari" customer discount programme. It covers the on/off
 * setting, creating and validating discount rules, attaching, detaching and switching a rule on a
 * customer account, manual progress corrections, a sale-time discount preview and per-sale
 * snapshot lookup. Each handler takes its tenant, user and terminal identity from
 * AuthenticatedScope.From on the caller's claims. Read handlers open one connection with no
 * transaction. Write handlers run their work through InTransactionAsync, which wraps it in a
 * Serializable transaction with serialization retry. Inside that same transaction they write an
 * audit row through CariLedger.InsertAuditAsync beside the change. Failures come back as JSON
 * bodies carrying a human-readable message and a machine code.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Authorization;

namespace Drabeno.LocalCore.ProCari;

public static class ProCariEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper bound on the free-text reason. MakeProAsync, RemoveProAsync, ChangeRuleAsync and
    /// AdjustProgressAsync check it before opening any transaction and answer REASON_TOO_LONG when
    /// it is exceeded.
    /// </summary>
    private const int ReasonMaxLength = 500;

    /// <summary>
    /// Binds every Pro Cari route to its handler and authorization policy, then hands report routes
    /// to ProCariReportEndpoints. Each read route needs pro_cari.view, except GET settings, which
    /// only requires an authenticated user. Writes are split across rule_manage, assign and
    /// progress_adjust policies.
    /// </summary>
    public static IEndpointRouteBuilder MapProCariEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- Ayarlar ----
        app.MapGet("/pro-cari/settings", GetSettingsAsync)
            .RequireAuthorization();
        // Changing the setting needs the system.diagnostics.view policy rather than a pro_cari
        // one. PutSettingsAsync also demands a daily super-admin session on top of that policy.
        app.MapPut("/pro-cari/settings", PutSettingsAsync)
            .RequireAuthorization("system.diagnostics.view");

        // ---- Kurallar ----
        app.MapGet("/pro-cari/rules", ListRulesAsync)
            .RequireAuthorization("pro_cari.view");
        app.MapGet("/pro-cari/rules/{id}", GetRuleAsync)
            .RequireAuthorization("pro_cari.view");
        // Validation stores nothing, so it sits under the view policy even though it is a POST.
        app.MapPost("/pro-cari/rules/validate", ValidateRuleAsync)
            .RequireAuthorization("pro_cari.view");
        app.MapPost("/pro-cari/rules", CreateRuleAsync)
            .RequireAuthorization("pro_cari.rule_manage");
        app.MapPut("/pro-cari/rules/{id}", UpdateRuleAsync)
            .RequireAuthorization("pro_cari.rule_manage");
        app.MapDelete("/pro-cari/rules/{id}", DeleteRuleAsync)
            .RequireAuthorization("pro_cari.rule_manage");

        // ---- Carileri ----
        app.MapGet("/pro-cari/members", ListMembersAsync)
            .RequireAuthorization("pro_cari.view");
        app.MapGet("/pro-cari/customers/{cariId}", GetCustomerStatusAsync)
            .RequireAuthorization("pro_cari.view");
        // Make-pro, remove-pro and rule change share the single assign policy. Progress
        // adjustments below need their own permission.
        app.MapPost("/pro-cari/customers/{cariId}/make-pro", MakeProAsync)
            .RequireAuthorization("pro_cari.assign");
        app.MapPost("/pro-cari/customers/{cariId}/remove-pro", RemoveProAsync)
            .RequireAuthorization("pro_cari.assign");
        app.MapPut("/pro-cari/customers/{cariId}/rule", ChangeRuleAsync)
            .RequireAuthorization("pro_cari.assign");
        app.MapPost("/pro-cari/customers/{cariId}/adjustments", AdjustProgressAsync)
            .RequireAuthorization("pro_cari.progress_adjust");

        // ---- Önizleme (Satış) ----
        app.MapPost("/pro-cari/preview", PreviewAsync)
            .RequireAuthorization("pro_cari.view");

        // ---- Fiş Anlık Görüntüsü ----
        app.MapGet("/pro-cari/sales/{saleId}", GetSaleSnapshotAsync)
            .RequireAuthorization("pro_cari.view");

        // ---- Raporlar ----
        ProCariReportEndpoints.MapProCariReportEndpoints(app);
        // Returns the same builder so the caller can keep chaining registrations.
        return app;
    }

    // ------------------------------------------------------------------
    // Ayarlar
    // ------------------------------------------------------------------

    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Reads outside any transaction (null tx). The response carries only the enabled flag.
        var enabled = await ProCariStore.IsEnabledAsync(conn, null, scope.TenantId, ct);
        return Results.Ok(new { enabled });
    }

    private static async Task<IResult> PutSettingsAsync(
        ProCariSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // This second gate runs before any database access, so a caller holding the policy but not
        // the daily session gets a 403 JSON body and nothing is read or written.
        if (!IsDailySuperAdmin(user))
        {
            // Uygulamayı açma/kapama "Teknik Servis" içinde, günlük şifre
            // oturumu gerektirir (yetkiden bağımsız ikinci gate).
            return Results.Json(
                new { message = "Pro Cari yalnızca günlük yönetici şifresiyle açılmış oturumda (Teknik Servis) açılıp kapatılabilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" },
                statusCode: StatusCodes.Status403Forbidden);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            // The previous value is read inside the same transaction so the audit row records the
            // real before/after pair.
            var old = await ProCariStore.IsEnabledAsync(conn, tx, scope.TenantId, ct);
            await ProCariStore.SetEnabledAsync(conn, tx, scope.TenantId, request.Enabled, scope.UserId, now, ct);
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.settings", "ProCariSettings", scope.TenantId,
                new { enabled = old }, new { enabled = request.Enabled }, now, ct);
            // Echoes the requested value instead of re-reading it; the write and audit have
            // already run in this transaction.
            return Results.Ok(new { enabled = request.Enabled });
        }, ct);
        return result;
    }

    // ------------------------------------------------------------------
    // Kurallar
    // ------------------------------------------------------------------

    private static async Task<IResult> ListRulesAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Loads the tenant's rules without a transaction; membership counts are attached below.
        var rules = await ProCariStore.LoadRulesAsync(conn, null, dialect, scope.TenantId, ct, false);
        // One grouped query counts ACTIVE memberships per rule instead of one query per rule.
        // dialect.AsLong wraps COUNT(*) so it maps onto the long Count property, and the
        // dictionary uses ordinal keys to match rule ids exactly.
        var counts = (await conn.QueryAsync<RuleCountRow>(new CommandDefinition(
            "SELECT rule_id AS RuleId, " + dialect.AsLong("COUNT(*)") + " AS Count FROM pro_cari_memberships " +
            "WHERE tenant_id=@TenantId AND status='ACTIVE' GROUP BY rule_id",
            new { TenantId = scope.TenantId }, cancellationToken: ct))).ToDictionary(x => x.RuleId, x => x.Count, StringComparer.Ordinal);
        // Rules with no active member are missing from the count dictionary, so GetValueOrDefault
        // gives them 0.
        return Results.Ok(rules.Select(r => RuleView(r, counts.GetValueOrDefault(r.Id))));
    }

    private static async Task<IResult> GetRuleAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rule = await ProCariStore.LoadRuleAsync(conn, null, dialect, scope.TenantId, id, ct, false);
        // An unknown id yields 404 with PRO_CARI_RULE_NOT_FOUND before any count query runs.
        if (rule is null) return NotFound("Kural bulunamadı.", "PRO_CARI_RULE_NOT_FOUND");
        var count = await ProCariStore.CountActiveMembersAsync(conn, null, scope.TenantId, id, ct);
        return Results.Ok(RuleView(rule, count));
    }

    /// <summary>
    /// Synchronous despite its name; it builds a throwaway rule with id "PREVIEW" and version 1 and
    /// writes nothing.
    /// </summary>
    private static IResult ValidateRuleAsync(ProCariRuleRequest request)
    {
        var rule = request.ToRule("PREVIEW", 1);
        // Both previews below depend on this result. The schedule is built only for FIXED,
        // PROGRESSIVE and ORDER_COUNT_TIERED rules. For tiered ones the horizon is the highest
        // ThresholdFrom plus 2, held between 12 and 60: threshold 20 gives 22 sales, 5 gives 12,
        // 100 gives 60. With no tiers, Max on the nullable yields null, so 0 + 2 is lifted to 12.
        var result = ProCariRuleValidator.Validate(rule);
        // Basamak önizlemesi: varsayılan 12 satış.
        var schedule = result.IsValid && rule.Model is "FIXED" or "PROGRESSIVE"
                                       or "ORDER_COUNT_TIERED"
            ? ProCariDiscountEngine.Schedule(rule,
                rule.Model == "ORDER_COUNT_TIERED"
                    ? Math.Max(12, (int)Math.Min(60, (rule.Tiers.Max(t => (long?)t.ThresholdFrom) ?? 0) + 2))
                    : 12)
                .Select(s => new { order = s.OrderNumber, level = ProCariLevelView.From(s.Level) }).ToList()
            : null;
        // For tiered models each band runs from its threshold to the next band's threshold after
        // sorting; the last band's "to" is null. Thresholds 0, 5, 10 become 0→5, 5→10 and 10→null.
        var tiers = result.IsValid && ProCariModels.IsTiered(rule.Model)
            ? rule.Tiers.OrderBy(t => t.ThresholdFrom).Select((t, i) =>
                new
                {
                    from = t.ThresholdFrom,
                    to = i + 1 < rule.Tiers.Count
                        ? (long?)rule.Tiers.OrderBy(x => x.ThresholdFrom).ElementAt(i + 1).ThresholdFrom
                        : null,
                    level = ProCariLevelView.From(new ProCariLevel(t.DiscountType, t.DiscountValue))
                }).ToList()
            : null;
        // Answers 200 even for an invalid rule; the client reads the valid flag and errors.
        // Preview text, schedule and tiers are only filled when the rule passed.
        return Results.Ok(new
        {
            valid = result.IsValid,
            errors = result.Errors,
            warnings = result.Warnings,
            preview = result.IsValid ? ProCariRuleText.Describe(rule) : null,
            schedule,
            tiers
        });
    }

    private static async Task<IResult> CreateRuleAsync(
        ProCariRuleRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // A valid ULID in the Idempotency-Key header becomes the rule id. A retried request with
        // the same key therefore finds the rule it already created instead of inserting a second
        // one.
        var idem = http.Request.Headers["Idempotency-Key"].ToString();
        var id = Ulid.IsValid(idem) ? idem : Ulid.NewUlid();
        var rule = request.ToRule(id, 1);
        var validation = ProCariRuleValidator.Validate(rule);
        // Validation runs before any connection is opened, so an invalid rule costs no database
        // work.
        if (!validation.IsValid) return Invalid(validation);
        var now = clock.GetUtcNow();

        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            // Aynı idempotency anahtarı → tekrar oluşturma, mevcut kuralı dön.
            var existing = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, id, ct, true);
            // On a repeated key the stored rule is returned as is, with an active-member count of
            // 0 and no name check, insert or audit.
            if (existing is not null) return Results.Ok(RuleView(existing, 0));

            // exceptId is null here, so any existing non-deleted rule with the same normalized
            // name blocks creation.
            if (await NameTakenAsync(conn, tx, scope.TenantId, rule.Name, null, ct))
                return Results.Conflict(new { message = "Bu adla bir kural zaten var.", code = "PRO_CARI_RULE_NAME_TAKEN" });

            await ProCariStore.InsertRuleAsync(conn, tx, scope.TenantId, rule, scope.UserId, now, ct);
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.rule_create", "ProCariRule", id, null, rule, now, ct);
            // Re-reads the inserted row so the response reflects what the store actually saved,
            // including its row version.
            var created = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, id, ct, false);
            return Results.Ok(RuleView(created!, 0));
        }, ct);
        return result;
    }

    private static async Task<IResult> UpdateRuleAsync(
        string id,
        ProCariRuleRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Clients must send the version they last read; without it the handler answers 400 before
        // validating anything.
        if (request.RowVersion is not { } rowVersion)
            return BadRequest("rowVersion zorunludur.", "ROW_VERSION_REQUIRED");
        // The client's row version travels with the rule so the store update can detect a
        // concurrent change.
        var rule = request.ToRule(id, rowVersion);
        var validation = ProCariRuleValidator.Validate(rule);
        if (!validation.IsValid) return Invalid(validation);
        var now = clock.GetUtcNow();

        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            // The pre-update rule is kept as the audit "old" value; a missing rule yields 404.
            var old = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, id, ct, false);
            if (old is null) return NotFound("Kural bulunamadı.", "PRO_CARI_RULE_NOT_FOUND");
            // Passing the rule's own id as exceptId lets a rule keep its current name while other
            // rules' names still conflict.
            if (await NameTakenAsync(conn, tx, scope.TenantId, rule.Name, id, ct))
                return Results.Conflict(new { message = "Bu adla bir kural zaten var.", code = "PRO_CARI_RULE_NAME_TAKEN" });

            // A false result is reported as ROW_VERSION_CONFLICT (409); no audit row is written in
            // that case.
            var updated = await ProCariStore.UpdateRuleAsync(conn, tx, scope.TenantId, rule, rowVersion,
                scope.UserId, now, ct);
            if (!updated)
                return Results.Conflict(new
                {
                    message = "Kural başka bir kullanıcı tarafından değiştirildi. Sayfayı yenileyin.",
                    code = "ROW_VERSION_CONFLICT"
                });
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.rule_update", "ProCariRule", id, old, rule, now, ct);
            // Re-reads after the update so the response carries the stored row version the client
            // needs for its next edit.
            var fresh = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, id, ct, false);
            var count = await ProCariStore.CountActiveMembersAsync(conn, tx, scope.TenantId, id, ct);
            return Results.Ok(RuleView(fresh!, count));
        }, ct);
        return result;
    }

    private static async Task<IResult> DeleteRuleAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            var old = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, id, ct, false);
            if (old is null) return NotFound("Kural bulunamadı.", "PRO_CARI_RULE_NOT_FOUND");
            // A rule with any ACTIVE membership cannot be deleted. The caller must first move
            // those customers, and the 409 message reports how many there are.
            var count = await ProCariStore.CountActiveMembersAsync(conn, tx, scope.TenantId, id, ct);
            if (count > 0)
                return Results.Conflict(new
                {
                    message = $"Bu kurala bağlı {count} Pro Cari var. Önce carileri başka kurala taşıyın.",
                    code = "PRO_CARI_RULE_IN_USE"
                });
            // Soft delete. NameTakenAsync only considers rows with deleted_at null, so the name
            // becomes reusable afterwards.
            await ProCariStore.SoftDeleteRuleAsync(conn, tx, scope.TenantId, id, scope.UserId, now, ct);
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.rule_delete", "ProCariRule", id, old, null, now, ct);
            return Results.Ok(new { id, deleted = true });
        }, ct);
        return result;
    }

    // ------------------------------------------------------------------
    // Carileri
    // ------------------------------------------------------------------

    /// <summary>Aktif Pro Cari carileri + kural + birikimli özet (liste görünümü).</summary>
    private static async Task<IResult> ListMembersAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var now = clock.GetUtcNow();
        // Rules are loaded once into an ordinal dictionary so each member row can look up its rule
        // without another query.
        var rules = (await ProCariStore.LoadRulesAsync(conn, null, dialect, scope.TenantId, ct, true))
            .ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Timestamps are selected as text through the dialect and parsed in C# through
        // ProCariLedger. Rows are sorted by the account title (unvan), and the join is limited to
        // the same tenant on both tables.
        var memberRows = (await conn.QueryAsync<MemberRow>(new CommandDefinition(
            "SELECT m.id AS membership_id, m.cari_id, m.rule_id, " + dialect.TimestampAsText("m.started_at") + " AS started_at,\r\n" +
            "       " + dialect.TimestampAsText("m.progression_from") + " AS progression_from, c.unvan, c.telefon, c.kod\r\n" +
            "  FROM pro_cari_memberships m\r\n" +
            "  JOIN cari_hesap c ON c.id = m.cari_id AND c.tenant_id = m.tenant_id\r\n" +
            " WHERE m.tenant_id=@TenantId AND m.status='ACTIVE'\r\n" +
            " ORDER BY c.unvan",
            new { TenantId = scope.TenantId }, cancellationToken: ct))).ToList();
        // Pre-sized to the member count, though rows whose rule is not found are skipped.
        var result = new List<object>(memberRows.Count);
        foreach (var m in memberRows)
        {
            // A membership whose rule is absent from the loaded set is silently left out of the
            // list.
            if (!rules.TryGetValue(m.rule_id, out var rule)) continue;
            // Each member costs its own facts query, so this list issues one extra query per
            // active member.
            var facts = await ProCariLedger.LoadFactsAsync(conn, null, dialect, scope.TenantId, m.cari_id, ct);
            // progression_from may be null or unparsable text, which is passed on as null. Stats
            // use the server clock and its local time zone for any calendar windows.
            var stats = ProCariStatsWindow.Compute(rule, ProCariLedger.ParseTimestampOrNull(m.progression_from), facts, now, clock.LocalTimeZone);
            var describe = ProCariDiscountEngine.DescribeProgress(rule, stats);
            result.Add(new
            {
                cariId = m.cari_id.Trim(),
                kod = m.kod,
                unvan = m.unvan,
                telefon = m.telefon,
                membershipId = m.membership_id,
                ruleId = rule.Id,
                ruleName = rule.Name,
                startedAt = ProCariLedger.ParseTimestamp(m.started_at),
                lifetimeOrderCount = stats.LifetimeOrderCount,
                lifetimeSpend = stats.LifetimeSpend,
                lifetimeDiscount = stats.LifetimeDiscount,
                currentLevel = ProCariLevelView.From(describe.Current),
                lastOrderAt = stats.LastOrderAt,
            });
        }
        return Results.Ok(result);
    }

    /// <summary>Tek cari: pro mu, aktif üyelik + birikim, üyelik geçmişi, ledger geçmişi.</summary>
    private static async Task<IResult> GetCustomerStatusAsync(
        string cariId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var now = clock.GetUtcNow();
        var enabled = await ProCariStore.IsEnabledAsync(conn, null, scope.TenantId, ct);
        // Loaded without a transaction; only the first active membership is used below.
        var memberships = await ProCariStore.LoadActiveMembershipsAsync(conn, null, dialect, scope.TenantId, cariId, ct);
        var history = await ProCariStore.LoadMembershipHistoryAsync(conn, null, dialect, scope.TenantId, cariId, ct);
        // Rules are keyed by id both to resolve the active rule and to turn history rule ids into
        // names.
        var rules = (await ProCariStore.LoadRulesAsync(conn, null, dialect, scope.TenantId, ct, true))
            .ToDictionary(r => r.Id, StringComparer.Ordinal);
        var facts = await ProCariLedger.LoadFactsAsync(conn, null, dialect, scope.TenantId, cariId, ct);

        object? active = null;
        // If the active membership's rule cannot be found, active stays null and the response
        // reports isPro false even though a membership row exists.
        if (memberships.Count > 0 && rules.TryGetValue(memberships[0].RuleId, out var activeRule))
        {
            var membership = memberships[0];
            var stats = ProCariStatsWindow.Compute(activeRule, membership.ProgressionFrom, facts, now, clock.LocalTimeZone);
            var progress = ProCariDiscountEngine.DescribeProgress(activeRule, stats);
            active = new
            {
                membership,
                rule = ProCariRuleSummary.From(activeRule),
                stats,
                progress = ProCariProgressView.From(progress)
            };
        }

        // Reads the whole ledger for the trimmed account id, newest first with id as a
        // tie-breaker. Only the first 100 rows are mapped into the response.
        var ledger = await conn.QueryAsync<LedgerRow>(new CommandDefinition(
            "SELECT id, event_type, source_id, sale_id, order_delta, spend_delta, discount_delta,\r\n" +
            "       " + dialect.TimestampAsText("occurred_at") + " AS occurred_at, reason, user_id, " + dialect.TimestampAsText("created_at") + " AS created_at\r\n" +
            "  FROM pro_cari_ledger WHERE tenant_id=@TenantId AND cari_id=@CariId\r\n" +
            " ORDER BY created_at DESC, id DESC",
            new { TenantId = scope.TenantId, CariId = cariId.Trim() }, cancellationToken: ct));

        // proEnabled is the tenant switch and isPro is whether an active membership resolved to a
        // known rule. History rule names fall back to the raw rule id when the rule is not in the
        // dictionary.
        return Results.Ok(new
        {
            cariId,
            proEnabled = enabled,
            isPro = active is not null,
            active,
            history = history.Select(h =>
                new
                {
                    id = h.Id,
                    ruleId = h.RuleId,
                    ruleName = rules.TryGetValue(h.RuleId, out var r) ? r.Name : h.RuleId,
                    status = h.Status,
                    startedAt = h.StartedAt,
                    progressionFrom = h.ProgressionFrom,
                    endedAt = h.EndedAt,
                    endReason = h.EndReason,
                }),
            ledger = ledger.Take(100).Select(l =>
                new
                {
                    id = l.id,
                    eventType = l.event_type,
                    sourceId = l.source_id,
                    saleId = l.sale_id,
                    orderDelta = l.order_delta,
                    spendDelta = l.spend_delta,
                    discountDelta = l.discount_delta,
                    occurredAt = ProCariLedger.ParseTimestamp(l.occurred_at),
                    reason = l.reason,
                    userId = l.user_id,
                    createdAt = ProCariLedger.ParseTimestamp(l.created_at),
                }),
        });
    }

    private static async Task<IResult> MakeProAsync(
        string cariId,
        ProCariMakeProRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A missing choice defaults to CONTINUE; trimming and upper-casing accept "restart" or "
        // Continue ".
        var progression = (request.Progression ?? "CONTINUE").Trim().ToUpperInvariant();
        if (progression is not ("CONTINUE" or "RESTART"))
            return BadRequest("İlerleme seçimi CONTINUE ya da RESTART olmalıdır.", "PRO_CARI_PROGRESSION_INVALID");
        // A null reason passes, because the null-conditional length compares as false.
        if (request.Reason?.Length > ReasonMaxLength)
            return BadRequest("Açıklama çok uzun.", "REASON_TOO_LONG");
        var now = clock.GetUtcNow();
        // StartDate defaults to the request time and is converted to UTC before being stored and
        // audited.
        var startedAt = (request.StartDate ?? now).ToUniversalTime();

        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            // 1) Durum kontrolü (tenant-scope)
            var cariError = await CheckCariAsync(conn, tx, scope.TenantId, cariId, ct);
            // A missing, inactive or supplier account stops here with the error CheckCariAsync
            // built.
            if (cariError is not null) return cariError;

            // 2) Kural
            var rule = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, request.RuleId, ct, false);
            if (rule is null) return NotFound("Kural bulunamadı.", "PRO_CARI_RULE_NOT_FOUND");
            // A rule that exists but is marked inactive is refused with 400, not 404.
            if (!rule.IsActive) return BadRequest("Pasif kural atanamaz.", "PRO_CARI_RULE_INACTIVE");

            // 3) Zaten aktif mi?
            var active = await ProCariStore.LoadActiveMembershipsAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
            // Only one active membership may exist per account; switching rules goes through
            // ChangeRuleAsync.
            if (active.Count > 0)
                return Results.Conflict(new
                {
                    message = "Cari zaten Pro Cari. Kuralını değiştirmek için kural değiştir kullanın.",
                    code = "PRO_CARI_ALREADY_PRO"
                });

            // 4) İlerleme kaynağı: RESTART → başlangıç tarihi; aksi halde son
            //    üyelikten devam.
            var last = await ProCariStore.LoadLastMembershipAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
            // RESTART starts counting at startedAt. CONTINUE with an earlier membership reuses
            // that membership's ProgressionFrom, which may itself be null. With no earlier
            // membership it falls back to startedAt. Example: a customer who left with
            // ProgressionFrom set to a past date and returns via CONTINUE keeps that past date.
            DateTimeOffset? progressionFrom = progression == "RESTART"
                ? startedAt
                : (last?.ProgressionFrom ?? (last is null ? startedAt : (DateTimeOffset?)null));

            // 5) Üyelik aç
            var membership = new ProCariMembership(
                Ulid.NewUlid(now), cariId.Trim(), rule.Id, "ACTIVE",
                startedAt, progressionFrom, null, null, 1);
            // The new membership starts at version 1 with a time-based ULID and no end fields. The
            // audit row records the progression choice and reason next to the rule.
            await ProCariStore.InsertMembershipAsync(conn, tx, scope.TenantId, membership, scope.UserId, now, ct);
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.make_pro", "Cari", cariId.Trim(),
                new { isPro = false },
                new { isPro = true, ruleId = rule.Id, ruleName = rule.Name, startedAt, progression, reason = request.Reason }, now, ct);
            return Results.Ok(new { membership, rule = ProCariRuleSummary.From(rule) });
        }, ct);
        return result;
    }

    private static async Task<IResult> RemoveProAsync(
        string cariId,
        ProCariRemoveProRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        if (request.Reason?.Length > ReasonMaxLength)
            return BadRequest("Açıklama çok uzun.", "REASON_TOO_LONG");
        var now = clock.GetUtcNow();
        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            var active = await ProCariStore.LoadActiveMembershipsAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
            if (active.Count == 0)
                return NotFound("Cari Pro Cari değil.", "PRO_CARI_NOT_PRO");
            // Every active membership is ended with the trimmed reason, not only the first, so the
            // account is left with none.
            foreach (var m in active)
                await ProCariStore.EndMembershipAsync(conn, tx, scope.TenantId, m.Id, scope.UserId,
                    request.Reason?.Trim(), now, ct);
            // The audit "old" value lists all the rule ids that were active before removal.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.remove_pro", "Cari", cariId.Trim(),
                new { isPro = true, rules = active.Select(m => m.RuleId) },
                new { isPro = false, reason = request.Reason }, now, ct);
            return Results.Ok(new { cariId, isPro = false });
        }, ct);
        return result;
    }

    private static async Task<IResult> ChangeRuleAsync(
        string cariId,
        ProCariChangeRuleRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        if (request.Reason?.Length > ReasonMaxLength)
            return BadRequest("Açıklama çok uzun.", "REASON_TOO_LONG");
        var now = clock.GetUtcNow();
        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            var active = await ProCariStore.LoadActiveMembershipsAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
            if (active.Count == 0)
                return NotFound("Cari Pro Cari değil.", "PRO_CARI_NOT_PRO");
            // Only the first active membership is switched; a customer is expected to have one.
            var current = active[0];
            // Asking for the current rule is a no-op: it returns 200 with unchanged true and
            // writes no audit.
            if (current.RuleId == request.RuleId)
                return Results.Ok(new { membership = current, unchanged = true });
            var rule = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, request.RuleId, ct, false);
            if (rule is null) return NotFound("Kural bulunamadı.", "PRO_CARI_RULE_NOT_FOUND");
            if (!rule.IsActive) return BadRequest("Pasif kural atanamaz.", "PRO_CARI_RULE_INACTIVE");

            // The old rule is only needed for its name in the end reason and audit. A null rule
            // makes the null name concatenate as empty text.
            var oldRule = await ProCariStore.LoadRuleAsync(conn, tx, dialect, scope.TenantId, current.RuleId, ct, true);
            // The old membership is ended before the new one is inserted, in the same transaction,
            // so there is never a moment with two active rows. The new row starts now but carries
            // the old ProgressionFrom.
            await ProCariStore.EndMembershipAsync(conn, tx, scope.TenantId, current.Id, scope.UserId,
                "Kural değişti: " + oldRule?.Name + " → " + rule.Name, now, ct);
            // İlerleme başlangıcı eski üyelikten aynen taşınır.
            var membership = new ProCariMembership(
                Ulid.NewUlid(now), current.CariId, rule.Id, "ACTIVE",
                now, current.ProgressionFrom, null, null, 1);
            await ProCariStore.InsertMembershipAsync(conn, tx, scope.TenantId, membership, scope.UserId, now, ct);
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "pro_cari.rule_change", "Cari", cariId.Trim(),
                new { ruleId = current.RuleId, ruleName = oldRule?.Name },
                new { ruleId = rule.Id, ruleName = rule.Name, reason = request.Reason }, now, ct);
            return Results.Ok(new { membership, rule = ProCariRuleSummary.From(rule) });
        }, ct);
        return result;
    }

    private static async Task<IResult> AdjustProgressAsync(
        string cariId,
        ProCariAdjustmentRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // A reason is mandatory for manual corrections, unlike the optional reasons elsewhere in
        // this file.
        if (string.IsNullOrWhiteSpace(request.Reason))
            return BadRequest("Düzeltme sebebi zorunludur.", "PRO_CARI_REASON_REQUIRED");
        if (request.Reason.Length > ReasonMaxLength)
            return BadRequest("Açıklama çok uzun.", "REASON_TOO_LONG");
        // At least one delta must be non-zero; the ledger entry's discount delta is always 0 here.
        if (request.OrderDelta == 0 && request.SpendDelta == 0)
            return BadRequest("Düzeltme tutarı boş.", "PRO_CARI_ADJUSTMENT_EMPTY");
        // Bounds in either direction: at most 100,000 orders and 100,000,000,000 spend units per
        // adjustment.
        if (Math.Abs(request.OrderDelta) > 100_000 || Math.Abs(request.SpendDelta) > 100_000_000_000L)
            return BadRequest("Düzeltme değeri desteklenen aralığın dışında.", "PRO_CARI_ADJUSTMENT_OUT_OF_RANGE");
        var idem = http.Request.Headers["Idempotency-Key"].ToString();
        var now = clock.GetUtcNow();
        // The Idempotency-Key, when it is a valid ULID, is the adjustment's source id; otherwise a
        // fresh time-based ULID is used.
        var sourceId = Ulid.IsValid(idem) ? idem : Ulid.NewUlid(now);

        var result = await InTransactionAsync(factory, async (conn, tx) =>
        {
            // Uses full membership history, so accounts that were Pro once can still be corrected.
            // The entry is tied to the active membership if one exists, else to the first history
            // row.
            var memberships = await ProCariStore.LoadMembershipHistoryAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
            if (memberships.Count == 0)
                return NotFound("Cari hiç Pro Cari olmamış.", "PRO_CARI_NOT_PRO");
            var membership = memberships.FirstOrDefault(h => h.Status == "ACTIVE") ?? memberships[0];
            // The entry id is derived from sourceId, so resending the same Idempotency-Key targets
            // the same entry. AppendAsync's false result is reported as duplicate below.
            var inserted = await ProCariLedger.AppendAsync(conn, tx, new ProCariLedgerEntry(
                Ulid.Derive("pro-cari-adjust", sourceId), scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, cariId.Trim(), membership.Id, "MANUAL_ADJUSTMENT",
                sourceId, null, request.OrderDelta, request.SpendDelta, 0, now, request.Reason.Trim()), now, ct);
            // The audit row is only written when the ledger entry was actually inserted, so a
            // retried request leaves a single audit.
            if (inserted)
                await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                    "pro_cari.progress_adjust", "Cari", cariId.Trim(), null,
                    new { orderDelta = request.OrderDelta, spendDelta = request.SpendDelta, reason = request.Reason.Trim(), sourceId },
                    now, ct);
            // Returns the source id either way; duplicate tells the client the key had already
            // been applied.
            return Results.Ok(new { id = sourceId, duplicate = !inserted });
        }, ct);
        return result;
    }

    // ------------------------------------------------------------------
    // Önizleme (Satış) & Anlık Görüntü
    // ------------------------------------------------------------------

    private static async Task<IResult> PreviewAsync(
        ProCariPreviewRequest request,
        ClaimsPrincipal user,
        SalesService sales,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A blank account id is rejected before any sale line is built.
        if (string.IsNullOrWhiteSpace(request.CariId))
            return BadRequest("Cari zorunludur.", "PRO_CARI_CUSTOMER_REQUIRED");
        // Null lines become an empty list and lines with zero or negative quantity are dropped.
        // Negative line discounts are raised to 0 and a null variant id becomes "". Modifiers are
        // passed as null, leaving only the option ids.
        var lines = (request.Lines ?? new List<CreateSaleLineRequest>())
            .Where(l => l.Quantity > 0)
            .Select(l => new CreateSaleLine(l.ProductId, new QuantityScaled(l.Quantity),
                l.UnitPriceOverride is null ? null : new MoneyMinor(l.UnitPriceOverride.Value),
                new MoneyMinor(Math.Max(0, l.DiscountAmount)),
                SourceBarcode: l.SourceBarcode,
                Modifiers: null,
                VariantId: l.VariantId ?? "",
                ModifierOptionIds: l.ModifierOptionIds))
            .ToList();
        try
        {
            // The channel is normalized with "POS" as the fallback, and the total discount is
            // floored at 0 like the line discounts.
            var preview = await sales.PreviewProCariAsync(new ProCariPreviewCommand(
                scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId, scope.UserId,
                request.CariId.Trim(), ProCariChannelMapper.Normalize(request.Channel, "POS"),
                lines, new MoneyMinor(Math.Max(0, request.TotalDiscount))), ct);
            return Results.Ok(new
            {
                isPro = preview.IsPro,
                rule = preview.Rule is null ? null : ProCariRuleSummary.From(preview.Rule),
                stats = preview.Stats,
                progress = preview.Progress is null ? null : ProCariProgressView.From(preview.Progress),
                calculation = preview.Calculation,
            });
        }
        catch (SaleValidationException ex)
        {
            // Only SaleValidationException becomes a 400 with its own message and code; other
            // exceptions propagate.
            return BadRequest(ex.Message, ex.Code);
        }
    }

    // ------------------------------------------------------------------
    // Fiş Anlık Görüntüsü
    // ------------------------------------------------------------------

    private static async Task<IResult> GetSaleSnapshotAsync(
        string saleId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Looked up by tenant and sale id; a sale with no Pro Cari discount has no snapshot and
        // yields 404.
        var snapshot = await ProCariSaleSnapshots.LoadAsync(conn, null, scope.TenantId, saleId, ct);
        return snapshot is null
            ? NotFound("Bu satışta Pro Cari indirimi yok.", "PRO_CARI_SNAPSHOT_NOT_FOUND")
            : Results.Ok(snapshot);
    }

    // ==================================================================
    // Yardımcılar
    // ==================================================================

    internal static object RuleView(ProCariRule r, long activeMembers) => new
    {
        id = r.Id,
        name = r.Name,
        description = r.Description,
        isActive = r.IsActive,
        model = r.Model,
        discountType = r.DiscountType,
        discountValue = r.DiscountValue,
        progressionStep = r.ProgressionStep,
        progressionCap = r.ProgressionCap,
        minimumOrderAmount = r.MinimumOrderAmount,
        minimumOrderCount = r.MinimumOrderCount,
        maximumDiscountAmount = r.MaximumDiscountAmount,
        maximumDiscountRateBp = r.MaximumDiscountRateBp,
        stackingPolicy = r.StackingPolicy,
        resetPolicy = r.ResetPolicy,
        resetInactivityDays = r.ResetInactivityDays,
        resetAnchorAt = r.ResetAnchorAt,
        spendPeriod = r.SpendPeriod,
        spendPeriodFrom = r.SpendPeriodFrom,
        spendPeriodUntil = r.SpendPeriodUntil,
        validFrom = r.ValidFrom,
        validUntil = r.ValidUntil,
        channels = r.Channels,
        branchScope = r.BranchScope,
        branchIds = r.BranchIds,
        productScope = r.ProductScope,
        scopes = r.Scopes,
        tiers = r.Tiers,
        priority = r.Priority,
        rowVersion = r.RowVersion,
        preview = ProCariRuleText.Describe(r),
        activeMembers
    };

    /// <summary>
    /// Compares rule names by loading every non-deleted name for the tenant and normalizing in
    /// memory, rather than in SQL.
    /// </summary>
    private static async Task<bool> NameTakenAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string name,
        string? exceptId,
        CancellationToken ct)
    {
        var names = await conn.QueryAsync<(string Id, string Name)>(new CommandDefinition(
            "SELECT id AS Id, name AS Name FROM pro_cari_rules WHERE tenant_id=@TenantId AND deleted_at IS NULL",
            new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        var wanted = name.Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        // exceptId excludes the rule being edited; when it is null no row is excluded because
        // every stored id differs from null.
        return names.Any(n => n.Id != exceptId && n.Name.Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) == wanted);
    }

    private static async Task<IResult?> CheckCariAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string cariId,
        CancellationToken ct)
    {
        // A nullable tuple lets a missing account come back as null instead of throwing; IsActive
        // is read as a long so 0 means inactive.
        var row = await conn.QuerySingleOrDefaultAsync<(string Tip, long IsActive)?>(new CommandDefinition(
            "SELECT tip AS Tip, is_active AS IsActive FROM cari_hesap WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = cariId.Trim() }, transaction: tx, cancellationToken: ct));
        // The checks run in order, so a missing account reports CARI_NOT_FOUND before anything
        // else. A null return means the account may become Pro.
        if (row is null) return NotFound("Cari bulunamadı.", "CARI_NOT_FOUND");
        if (row.Value.IsActive == 0) return BadRequest("Pasif cari Pro Cari yapılamaz.", "CARI_INACTIVE");
        // Only the exact type value "tedarikci" is refused; any other type passes.
        if (row.Value.Tip == "tedarikci") return BadRequest("Tedarikçi cari Pro Cari yapılamaz.", "PRO_CARI_SUPPLIER");
        return null;
    }

    /// <summary>
    /// Cari endpoint'leri için transaction sarmalayıcı; Serializable
    /// transaction + serialization hatasında yeniden deneme.
    /// </summary>
    internal static async Task<IResult> InTransactionAsync(
        IDbConnectionFactory factory,
        Func<System.Data.IDbConnection, System.Data.IDbTransaction, Task<IResult>> work,
        CancellationToken ct)
    {
        // Each retry attempt opens a new connection and transaction and runs work from the start.
        // Any work delegate must therefore be safe to rerun and do everything through the given
        // conn and tx.
        var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Serializable isolation makes the read-then-write checks inside work, such as name
            // uniqueness or existing memberships, conflict with concurrent writers instead of both
            // passing.
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                var r = await work(conn, tx);
                // The transaction commits whenever work returns, including returned 4xx results.
                // Handlers therefore return errors before their first write.
                tx.Commit();
                return r;
            }
            catch
            {
                // Rolls back and rethrows so the retry helper can decide whether the exception is
                // a serialization failure worth retrying.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
        return result;
    }

    /// <summary>
    /// Requires the first amr claim to equal "daily_admin" and at least one role claim equal to
    /// "SUPER_ADMIN"; either alone is not enough.
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin"
           && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>
    /// The message comes from the first error, so this relies on a failed validation carrying at
    /// least one error.
    /// </summary>
    private static IResult Invalid(ProCariValidationResult v)
        => Results.BadRequest(new
        {
            message = v.Errors[0].Message,
            code = "PRO_CARI_RULE_INVALID",
            errors = v.Errors,
            warnings = v.Warnings
        });

    /// <summary>
    /// Shared error shape: every 400 in this file has a message and a code.
    /// </summary>
    private static IResult BadRequest(string message, string code)
        => Results.BadRequest(new { message, code });

    private static IResult NotFound(string message, string code)
        => Results.NotFound(new { message, code });

    /// <summary>
    /// Settable properties let Dapper fill it from the RuleId and Count column aliases.
    /// </summary>
    private sealed class RuleCountRow
    {
        public string RuleId { get; set; } = "";
        public long Count { get; set; }
    }

    /// <summary>
    /// Dapper matches these snake_case constructor parameters to the SQL column names and aliases.
    /// Timestamps stay strings until ProCariLedger parses them.
    /// </summary>
    private sealed record MemberRow(
        string membership_id,
        string cari_id,
        string rule_id,
        string started_at,
        string? progression_from,
        string unvan,
        string? telefon,
        string? kod);

    /// <summary>
    /// Mirrors the ledger query's columns by name. Both timestamps are read as text and parsed when
    /// the response is built.
    /// </summary>
    private sealed record LedgerRow(
        string id,
        string event_type,
        string? source_id,
        string? sale_id,
        long order_delta,
        long spend_delta,
        long discount_delta,
        string occurred_at,
        string? reason,
        string? user_id,
        string created_at);
}
