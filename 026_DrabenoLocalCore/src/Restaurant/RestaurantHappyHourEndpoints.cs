/*
 * Serves HTTP endpoints that manage per-branch happy-hour discount rules and report on them, with
 * every query limited to the tenant and branch taken from the caller's claims. The list and active
 * endpoints convert the clock's UTC time to local time and check each rule's day mask and minute
 * window through HappyHourPricing. Upsert and delete write to restaurant_happy_hour_rules, and
 * deletion is soft: it sets deleted_at and does not remove the row. The report reads closed
 * checks' non-voided lines that carry a rule id and a list price, recomputes list and sold totals
 * per line, and groups them by rule.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Primitives;
using System.Security.Claims;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantHappyHourEndpoints
{
    /// <summary>
    /// Trimmed rule names longer than this are rejected with NAME_TOO_LONG.
    /// </summary>
    private const int MaxNameLength = 80;
    /// <summary>
    /// A report range is rejected when its end is this many days or more after its start.
    /// </summary>
    private const int MaxReportDays = 366;
    /// <summary>
    /// Ordinal comparison makes the scope type case-sensitive, so "Product" fails validation.
    /// </summary>
    private static readonly HashSet<string> ScopeTypes = new(new[] { "all", "category", "product" }, StringComparer.Ordinal);

    /// <summary>
    /// PUT and DELETE also run QrMenuPublishTriggerFilter. The active endpoint needs the
    /// check-management policy, and the other three need the menu-management policy.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantHappyHourEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/happy-hour", ListAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/restaurant/happy-hour", UpsertAsync).RequireAuthorization("restaurant.menu.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/happy-hour/{id}", DeleteAsync).RequireAuthorization("restaurant.menu.manage").AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapGet("/restaurant/happy-hour/active", ActiveAsync).RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/happy-hour/report", ReportAsync).RequireAuthorization("restaurant.menu.manage");
        return app;
    }

    /// <summary>
    /// Returns every non-deleted rule for the caller's branch, sorted by sort_order and then name,
    /// and computes a live activeNow flag for each rule.
    /// </summary>
    private static async Task<IResult> ListAsync(ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<RuleRow>(new CommandDefinition(
            @"SELECT id, name, discount_percent_bp, days_mask, start_minute, end_minute, scope_type, scope_id, is_active, sort_order
  FROM restaurant_happy_hour_rules
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
 ORDER BY sort_order, name",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();
        // A single local timestamp is used for every row, so all activeNow flags are evaluated
        // against the same instant.
        var local = HappyHourPricing.ToLocal(clock.GetUtcNow(), clock.LocalTimeZone);
        var result = rows.Select(r => new
        {
            r.id,
            r.name,
            r.discount_percent_bp,
            r.days_mask,
            r.start_minute,
            r.end_minute,
            r.scope_type,
            r.scope_id,
            isActive = r.is_active != 0,
            r.sort_order,
            activeNow = r.is_active != 0 && HappyHourPricing.IsInWindow(r.days_mask, r.start_minute, r.end_minute, local)
        });
        return Results.Ok(new { data = result });
    }

    /// <summary>
    /// Creates a rule when request.Id is blank and otherwise updates the existing rule. All
    /// validation runs before a connection is opened.
    /// </summary>
    private static async Task<IResult> UpsertAsync(UpsertHappyHourRuleRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0) return Invalid("Kural adı zorunludur.", "NAME_REQUIRED");
        if (name.Length > MaxNameLength) return Invalid($"Kural adı en fazla {MaxNameLength} karakter olabilir.", "NAME_TOO_LONG");
        // The discount is in basis points, so the accepted range 1..10000 covers 0.01% to 100%.
        if (request.DiscountPercentBp is < 1 or > 10000) return Invalid("İndirim yüzdesi 0-100 aralığında olmalıdır.", "INVALID_PERCENT");
        // 127 is the seven low bits set, so the mask must name at least one of seven days and
        // nothing beyond them.
        if (request.DaysMask is < 1 or > 127) return Invalid("En az bir gün seçilmelidir.", "DAYS_REQUIRED");
        if (!ScopeTypes.Contains(request.ScopeType)) return Invalid("Geçersiz kapsam.", "INVALID_SCOPE");
        // Minutes count from midnight, so 0..1439 covers 00:00 to 23:59.
        if (request.StartMinute is < 0 or > 1439 || request.EndMinute is < 0 or > 1439) return Invalid("Geçersiz saat aralığı.", "INVALID_TIME");
        if (request.ScopeType != "all" && string.IsNullOrWhiteSpace(request.ScopeId)) return Invalid("Kategori/ürün kapsamı için hedef seçilmelidir.", "SCOPE_ID_REQUIRED");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Rules scoped to "all" store a null scope_id and ignore any id that was sent. Other
        // scopes trim the id.
        var scopeId = request.ScopeType == "all" ? null : request.ScopeId!.Trim();
        using var conn = factory.Create();
        conn.Open();
        if (scopeId is not null)
        {
            // The interpolated table name can only be one of these two literals, which were
            // already limited by ScopeTypes. The existence check filters by tenant but not by
            // branch.
            var targetTable = request.ScopeType == "product" ? "products" : "categories";
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"SELECT COUNT(*) FROM {targetTable} WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = scopeId, scope.TenantId }, cancellationToken: ct));
            if (exists == 0) return Invalid(request.ScopeType == "product" ? "Seçilen ürün bulunamadı." : "Seçilen kategori bulunamadı.", "SCOPE_TARGET_NOT_FOUND");
        }

        var args = new
        {
            Id = string.IsNullOrWhiteSpace(request.Id) ? Ulid.NewUlid(now).ToString() : request.Id,
            scope.TenantId,
            scope.BranchId,
            Name = name,
            Bp = request.DiscountPercentBp,
            Days = request.DaysMask,
            Start = request.StartMinute,
            End = request.EndMinute,
            ScopeType = request.ScopeType,
            ScopeId = scopeId,
            IsActive = request.IsActive == false ? 0 : 1,
            Sort = request.SortOrder,
            Now = now
        };

        // A non-blank id never inserts a row. If no live rule in this tenant and branch has that
        // id, the update changes zero rows and the caller gets 404.
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO restaurant_happy_hour_rules
 (id, tenant_id, branch_id, name, discount_percent_bp, days_mask, start_minute, end_minute,
  scope_type, scope_id, is_active, sort_order, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @Name, @Bp, @Days, @Start, @End, @ScopeType, @ScopeId, @IsActive, @Sort, @Now, @Now)",
                args, cancellationToken: ct));
            return Results.Ok(new { id = args.Id });
        }

        int updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_happy_hour_rules
   SET name=@Name, discount_percent_bp=@Bp, days_mask=@Days, start_minute=@Start, end_minute=@End,
       scope_type=@ScopeType, scope_id=@ScopeId, is_active=@IsActive, sort_order=@Sort, updated_at=@Now
 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            args, cancellationToken: ct));
        return updated == 0 ? Results.NotFound(new { error = "Kural bulunamadı." }) : Results.Ok(new { id = args.Id });
    }

    /// <summary>
    /// Soft-deletes the rule by stamping deleted_at. A rule that is already deleted or belongs to
    /// another branch matches no row and returns 404.
    /// </summary>
    private static async Task<IResult> DeleteAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        int n = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_happy_hour_rules SET deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = id, Now = now, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return n == 0 ? Results.NotFound(new { error = "Kural bulunamadı." }) : Results.Ok(new { deleted = true });
    }

    /// <summary>
    /// Returns the rules that are active at the current local time, plus the server's UTC time, so
    /// clients can apply the discounts.
    /// </summary>
    private static async Task<IResult> ActiveAsync(ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var rules = HappyHourPricing.ActiveAt(await HappyHourPricing.LoadRulesAsync(conn, tx: null, scope.TenantId, scope.BranchId, ct), HappyHourPricing.ToLocal(now, clock.LocalTimeZone));
        var result = new List<object>(rules.Count);
        foreach (var rule in rules)
        {
            IReadOnlyList<string>? productIds = null;
            // Category rules are expanded into their current product ids with one query per rule.
            // Product and "all" rules leave productIds null.
            if (rule.scope_type == "category")
            {
                var products = await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT id FROM products WHERE tenant_id=@TenantId AND category_id=@CategoryId AND deleted_at IS NULL",
                    new { scope.TenantId, CategoryId = rule.scope_id }, cancellationToken: ct));
                productIds = products.ToList();
            }
            // A rule whose start equals its end gets no "until" value. Otherwise the end minute is
            // formatted as HH:mm.
            result.Add(new { id = rule.id, name = rule.name, discountPercentBp = rule.discount_percent_bp, scopeType = rule.scope_type, scopeId = rule.scope_id, productIds = productIds, until = rule.start_minute == rule.end_minute ? null : FormatMinute(rule.end_minute) });
        }
        return Results.Ok(new { serverNow = now, rules = result });
    }

    /// <summary>
    /// Builds a discount report over the closed checks whose business dates fall between from and
    /// to, inclusive.
    /// </summary>
    private static async Task<IResult> ReportAsync(string? from, string? to, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var fallback = HappyHourPricing.ToLocal(clock.GetUtcNow(), clock.LocalTimeZone).Date;
        // If "from" is missing it defaults to today's local date, and a missing "to" defaults to
        // "from". With neither value given, the report covers today only.
        if (!TryParseDate(from, fallback, out var fromDate) || !TryParseDate(to, fromDate, out var toDate))
            return Invalid("Tarih biçimi YYYY-AA-GG olmalıdır.", "INVALID_DATE");
        if (toDate < fromDate) return Invalid("Bitiş tarihi başlangıçtan önce olamaz.", "INVALID_RANGE");
        // An end date 365 days after the start spans 366 calendar days and is accepted. One more
        // day is rejected.
        if ((toDate - fromDate).TotalDays >= MaxReportDays) return Invalid($"Rapor aralığı en fazla {MaxReportDays} gün olabilir.", "RANGE_TOO_LONG");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Only lines that have both a rule id and a list price are read, which is why
        // list_unit_price can be dereferenced below.
        var lines = (await conn.QueryAsync<ReportLineRow>(new CommandDefinition(
            $@"SELECT l.happy_hour_rule_id, l.quantity, l.unit_price, l.list_unit_price, l.vat_rate_bp, l.tax_mode
  FROM restaurant_check_lines l
  JOIN restaurant_checks c ON c.id = l.check_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}
   AND l.is_voided = 0 AND l.happy_hour_rule_id IS NOT NULL AND l.list_unit_price IS NOT NULL",
            new { scope.TenantId, scope.BranchId, From = fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), To = toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            cancellationToken: ct))).ToList();
        // This lookup has no deleted_at filter, so rules that were deleted after their sales still
        // show their names. Ids are trimmed to match the trimmed keys used when grouping.
        var names = (await conn.QueryAsync<(string id, string name)>(new CommandDefinition(
            "SELECT id, name FROM restaurant_happy_hour_rules WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct)))
            .ToDictionary(x => x.id.Trim(), x => x.name, StringComparer.Ordinal);

        var grouped = new Dictionary<string, (long lineCount, long quantity, long listTotal, long soldTotal)>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var listTotal = LineTotal(line.list_unit_price!.Value, line.quantity, line.vat_rate_bp, line.tax_mode);
            var soldTotal = LineTotal(line.unit_price, line.quantity, line.vat_rate_bp, line.tax_mode);
            var key = line.happy_hour_rule_id.Trim();
            // A rule seen for the first time starts from the default tuple, whose four counters
            // are all zero.
            var current = grouped.GetValueOrDefault(key);
            grouped[key] = (current.lineCount + 1, current.quantity + line.quantity, current.listTotal + listTotal, current.soldTotal + soldTotal);
        }
        // The discount per rule is list total minus sold total. Rules are ordered by largest
        // discount first, and ids missing from the rules table get a placeholder name.
        var outRules = grouped.Select(kv => new { ruleId = kv.Key, name = names.GetValueOrDefault(kv.Key, "(silinmiş kural)"), kv.Value.lineCount, kv.Value.quantity, kv.Value.listTotal, kv.Value.soldTotal, discountTotal = kv.Value.listTotal - kv.Value.soldTotal })
            .OrderByDescending(x => x.discountTotal).ToList();
        return Results.Ok(new
        {
            from = fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            to = toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            rules = outRules,
            totals = new { lineCount = outRules.Sum(x => x.lineCount), listTotal = outRules.Sum(x => x.listTotal), soldTotal = outRules.Sum(x => x.soldTotal), discountTotal = outRules.Sum(x => x.discountTotal) }
        });
    }

    /// <summary>
    /// Multiplies the unit price by the scaled quantity. An "inclusive" line is returned as is, and
    /// any other tax mode has VAT at vatRateBp added on top of that amount.
    /// </summary>
    private static long LineTotal(long unitPrice, long quantityScaled, long vatRateBp, string taxMode)
    {
        var amount = MoneyMath.MultiplyByQuantity(new MoneyMinor(unitPrice), new QuantityScaled(quantityScaled));
        return taxMode == "inclusive" ? amount.Minor : (amount + MoneyMath.MultiplyByRate(amount, new VatRateBp((int)vatRateBp))).Minor;
    }

    /// <summary>
    /// A blank value takes the fallback and counts as success. Otherwise the trimmed text must
    /// match yyyy-MM-dd exactly.
    /// </summary>
    private static bool TryParseDate(string? value, DateTime fallback, out DateTime date)
    {
        if (string.IsNullOrWhiteSpace(value)) { date = fallback; return true; }
        return DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>
    /// For example, minute 1290 gives 1290/60 = 21 and 1290%60 = 30, which formats as "21:30".
    /// </summary>
    private static string FormatMinute(long minute) => $"{minute / 60:00}:{minute % 60:00}";
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });

    /// <summary>
    /// The parameter names match the selected column names so that Dapper can map each row by name.
    /// </summary>
    private sealed record RuleRow(string id, string name, long discount_percent_bp, long days_mask, long start_minute, long end_minute, string scope_type, string? scope_id, long is_active, long sort_order);
    /// <summary>
    /// list_unit_price is nullable because the column can be null, although the report query only
    /// returns rows where it is set.
    /// </summary>
    private sealed record ReportLineRow(string happy_hour_rule_id, long quantity, long unit_price, long? list_unit_price, long vat_rate_bp, string tax_mode);
}
