/*
 * Stores per-tenant upsell rules in kiosk_upsell_rules and turns the rules that fire for a cart
 * into suggestion shelves. UpsertAsync validates a request, tries an UPDATE, falls back to an
 * INSERT, and then reads the row back through ListAsync. DeleteAsync soft-deletes a rule by
 * stamping deleted_at. SuggestAsync lists the active rules for the scope's branch and matches
 * their triggers against the cart's products, categories and total in minor units. It then loads
 * every candidate product in one catalog call and builds up to three views of up to four available
 * products each. ListAsync and SuggestAsync run on a connection the caller supplies, while the two
 * write methods create and open their own.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Hareket 13.2 — çapraz satış / upsell kuralları. Sepetteki ürün/kategori/tutara göre
/// öneri üretir; POS (ve kiosk sepeti) "Bunu da ister misiniz?" rafında gösterir.
/// Tetikleyiciler: CATEGORY | PRODUCT | CART_AMOUNT (kuruş eşiği) | ALWAYS.
/// </summary>
public sealed class KioskUpsellService
{
    /// <summary>
    /// These limits apply only when building suggestions, whereas UpsertAsync accepts up to 12
    /// stored product ids per rule, so a rule may hold more products than one shelf can show.
    /// </summary>
    public const int MaxRules = 3;
    public const int MaxProductsPerRule = 4;
    public const int MaxTitleLength = 80;

    public const string TriggerCategory = "CATEGORY";
    public const string TriggerProduct = "PRODUCT";
    public const string TriggerCartAmount = "CART_AMOUNT";
    public const string TriggerAlways = "ALWAYS";

    /// <summary>
    /// Ordinal matching means trigger types must be sent exactly in upper case; "category" is
    /// rejected by UpsertAsync and matches nothing in SuggestAsync.
    /// </summary>
    private static readonly HashSet<string> Triggers = new(StringComparer.Ordinal)
    {
        TriggerCategory, TriggerProduct, TriggerCartAmount, TriggerAlways,
    };

    private readonly IDbConnectionFactory _factory;
    private readonly KioskCatalogService _catalog;
    private readonly TimeProvider _clock;

    public KioskUpsellService(IDbConnectionFactory factory, KioskCatalogService catalog, TimeProvider clock)
    {
        _factory = factory;
        _catalog = catalog;
        _clock = clock;
    }

    public async Task<IReadOnlyList<RuleDefinition>> ListAsync(
        IDbConnection conn, string tenantId, string? branchId, bool onlyActive, CancellationToken ct)
    {
        // The {0} and {1} slots only receive fixed SQL fragments, and values still travel as
        // Dapper parameters. Ordering by ascending priority matters because SuggestAsync walks
        // rules in this order, so lower numbers claim shared products and the three shelf slots
        // first.
        const string sql = @"SELECT id AS ""Id"", branch_id AS ""BranchId"", trigger_type AS ""TriggerType"", trigger_ref AS ""TriggerRef"",
       suggested_product_ids_json AS ""SuggestedProductIdsJson"", title AS ""Title"", priority AS ""Priority"",
       is_active AS ""IsActive"", row_version AS ""RowVersion""
  FROM kiosk_upsell_rules
 WHERE tenant_id=@TenantId AND deleted_at IS NULL
   {0}
   {1}
 ORDER BY priority, created_at";
        // With a branch id, rules with a null branch_id (tenant-wide) are returned along with that
        // branch's own rules; with a null branch id, no branch filter is applied at all.
        var sqlText = string.Format(
            sql,
            branchId == null ? "" : "AND (branch_id IS NULL OR branch_id=@BranchId)",
            onlyActive ? "AND is_active=1" : "");
        // is_active is read as an integer and any nonzero value becomes true; unreadable
        // product-id JSON becomes an empty list instead of failing the whole query.
        var rows = await conn.QueryAsync<RuleRow>(new CommandDefinition(
            sqlText, new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return rows.Select(r => new RuleDefinition(
            r.Id, r.BranchId, r.TriggerType, r.TriggerRef,
            ParseIds(r.SuggestedProductIdsJson), r.Title, r.Priority, r.IsActive != 0L, r.RowVersion)).ToList();
    }

    public async Task<RuleDefinition> UpsertAsync(AuthenticatedScope scope, RuleUpsertRequest request, CancellationToken ct)
    {
        // A null trigger type is mapped to an empty string so that it fails validation with
        // KIOSK_UPSELL_INVALID instead of throwing from the set lookup.
        if (!Triggers.Contains(request.TriggerType ?? ""))
        {
            throw new KioskValidationException("KIOSK_UPSELL_INVALID", "triggerType CATEGORY | PRODUCT | CART_AMOUNT | ALWAYS.");
        }
        if (request.TriggerType != TriggerAlways && string.IsNullOrWhiteSpace(request.TriggerRef))
        {
            throw new KioskValidationException("KIOSK_UPSELL_INVALID", "triggerRef gerekli.");
        }
        // For example, a triggerRef of "15000" is accepted, while "150.5" or "-1" is rejected.
        if (request.TriggerType == TriggerCartAmount
            && (!long.TryParse(request.TriggerRef, out var threshold) || threshold < 0))
        {
            throw new KioskValidationException("KIOSK_UPSELL_INVALID", "CART_AMOUNT için triggerRef kuruş cinsinden sayı olmalı.");
        }
        // The count is checked before duplicates are removed, so twelve copies of one id pass and
        // are stored as a single id.
        if (request.SuggestedProductIds == null || request.SuggestedProductIds.Count == 0
            || request.SuggestedProductIds.Count > 12)
        {
            throw new KioskValidationException("KIOSK_UPSELL_INVALID", "1–12 önerilen ürün gerekli.");
        }
        // A blank title is stored as null, and the length limit is checked on the trimmed text.
        var title = string.IsNullOrWhiteSpace(request.Title) ? null : request.Title!.Trim();
        if (title is { Length: > MaxTitleLength })
        {
            throw new KioskValidationException("KIOSK_UPSELL_INVALID", $"Başlık en çok {MaxTitleLength} karakter olabilir.");
        }

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();

        // Without an id, a new ULID is made from the same clock reading used for timestamps; a
        // supplied id is trimmed and becomes the UPDATE target, or the new row's id if nothing
        // matches.
        var id = string.IsNullOrWhiteSpace(request.Id) ? Ulid.NewUlid(now) : request.Id!.Trim();
        // Priority defaults to 100, and the rule is inactive only when IsActive is explicitly
        // false, so null means active; ALWAYS rules store no trigger reference.
        var p = new
        {
            Id = id,
            TenantId = scope.TenantId,
            BranchId = string.IsNullOrWhiteSpace(request.BranchId) ? null : request.BranchId,
            TriggerType = request.TriggerType,
            TriggerRef = request.TriggerType == TriggerAlways ? null : request.TriggerRef?.Trim(),
            Json = JsonSerializer.Serialize(request.SuggestedProductIds.Distinct().ToList()),
            Title = title,
            Priority = request.Priority ?? 100L,
            IsActive = request.IsActive == false ? 0 : 1,
            Now = now,
        };
        // Clearing deleted_at here means upserting the id of a soft-deleted rule revives it, and
        // row_version is bumped on every write.
        const string update = @"UPDATE kiosk_upsell_rules SET branch_id=@BranchId, trigger_type=@TriggerType, trigger_ref=@TriggerRef, suggested_product_ids_json=@Json,
       title=@Title, priority=@Priority, is_active=@IsActive, updated_at=@Now, deleted_at=NULL, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId";
        var touched = await conn.ExecuteAsync(new CommandDefinition(update, p, cancellationToken: ct));
        // Zero affected rows means no row with this id exists for the tenant, so a fresh row
        // starting at row_version 1 is inserted.
        if (touched == 0)
        {
            const string insert = @"INSERT INTO kiosk_upsell_rules (id, tenant_id, branch_id, trigger_type, trigger_ref, suggested_product_ids_json, title, priority, is_active, created_at, updated_at, row_version)
VALUES (@Id, @TenantId, @BranchId, @TriggerType, @TriggerRef, @Json, @Title, @Priority, @IsActive, @Now, @Now, 1)";
            await conn.ExecuteAsync(new CommandDefinition(insert, p, cancellationToken: ct));
        }

        // The read-back spans all branches and inactive rules so that the row just written is
        // found whatever its branch or flag; First throws if it is still absent.
        var all = await ListAsync(conn, scope.TenantId, null, onlyActive: false, ct);
        return all.First(r => r.Id == id);
    }

    public async Task<bool> DeleteAsync(AuthenticatedScope scope, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only rules not yet deleted are touched, so an unknown id, another tenant's id or a
        // repeated delete all return false; is_active is cleared as well.
        const string sql = "UPDATE kiosk_upsell_rules SET deleted_at=@Now, is_active=0, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL";
        var touched = await conn.ExecuteAsync(
            new CommandDefinition(sql, new { Id = id, TenantId = scope.TenantId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
        return touched == 1;
    }

    /// <summary>
    /// POS/Kiosk sepetindeki ürünler için geçerli öneriler. cartProducts = productId → kategoriId.
    /// </summary>
    public async Task<IReadOnlyList<KioskUpsellView>> SuggestAsync(
        IDbConnection conn, AuthenticatedScope scope,
        IReadOnlyDictionary<string, string?> cartProducts,   // productId → categoryId
        long cartTotalMinor, CancellationToken ct)
    {
        var rules = await ListAsync(conn, scope.TenantId, scope.BranchId, onlyActive: true, ct);
        if (rules.Count == 0)
        {
            return [];
        }

        // For example, a CART_AMOUNT rule with "15000" fires at a total of 15000 but not at 14999.
        // A CATEGORY rule fires if any cart product maps to that category, and rows with unknown
        // trigger types never fire.
        var matched = rules.Where(r => r.TriggerType switch
        {
            TriggerAlways => true,
            TriggerProduct => r.TriggerRef != null && cartProducts.ContainsKey(r.TriggerRef),
            TriggerCategory => r.TriggerRef != null && cartProducts.Values.Any(c => c == r.TriggerRef),
            TriggerCartAmount => long.TryParse(r.TriggerRef, out var t) && cartTotalMinor >= t,
            _ => false,
        }).ToList();

        if (matched.Count == 0)
        {
            return [];
        }

        // Önerilenlerden sepettekileri çıkar; ürünleri toplu çöz ve geçerlileri (tükenmemiş, varyantsız) tut.
        var allSuggested = matched.SelectMany(r => r.SuggestedProductIds).Where(id => !cartProducts.ContainsKey(id)).Distinct().ToList();
        if (allSuggested.Count == 0)
        {
            return [];
        }
        // Products absent from the returned map are skipped below, just like sold-out ones or ones
        // with variants.
        var products = await _catalog.LoadForPricingAsync(conn, scope, allSuggested, ct);

        var views = new List<KioskUpsellView>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in matched)
        {
            // Because seen.Add is the last condition, only products that pass every check are
            // claimed. Because Take stops the lazy Where after four items, later products stay
            // unclaimed. For example, rule A with [x, y] and rule B with [y, z] give A: x, y and
            // B: z.
            var ids = rule.SuggestedProductIds
                .Where(id => !cartProducts.ContainsKey(id)
                             && products.TryGetValue(id, out var pv) && !pv.SoldOut && !pv.HasVariants
                             && seen.Add(id)) // aynı ürünü birden fazla kuralda gösterme (dedup)
                .Take(MaxProductsPerRule).ToList();
            // A rule left with no showable products is skipped and does not use up one of the
            // MaxRules slots.
            if (ids.Count == 0)
            {
                continue;
            }
            views.Add(new KioskUpsellView(rule.Id, rule.Title, ids));
            if (views.Count >= MaxRules)
            {
                break;
            }
        }
        return views;
    }

    private static IReadOnlyList<string> ParseIds(string json)
    {
        try
        {
            // Both a JSON null literal and malformed JSON yield an empty list.
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public sealed record RuleDefinition(
        string Id,
        string? BranchId,
        string TriggerType,
        string? TriggerRef,
        IReadOnlyList<string> SuggestedProductIds,
        string? Title,
        long Priority,
        bool IsActive,
        long RowVersion);

    public sealed record RuleUpsertRequest(
        string? Id,
        string? BranchId,
        string TriggerType,
        string? TriggerRef,
        IReadOnlyList<string> SuggestedProductIds,
        string? Title,
        long? Priority,
        bool? IsActive);

    /// <summary>
    /// Dapper fills this class through the quoted column aliases in ListAsync; is_active arrives as
    /// an integer, hence the long property.
    /// </summary>
    private sealed class RuleRow
    {
        public string Id { get; set; } = "";
        public string? BranchId { get; set; }
        public string TriggerType { get; set; } = "";
        public string? TriggerRef { get; set; }
        public string SuggestedProductIdsJson { get; set; } = "[]";
        public string? Title { get; set; }
        public long Priority { get; set; }
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
    }
}
