/*
 * Builds the kiosk catalogue for one tenant and branch. It resolves the branch's active menu and
 * loads that menu's products, then adds to each product its sold-out state, allergens, whether it
 * has variants, its modifier groups, translations and a happy-hour adjusted price. LoadAsync is
 * the main path: every step shares one open connection and one UTC timestamp, so sold-out checks,
 * happy-hour resolution and GeneratedAt all agree. Products are filtered first, and bundles are
 * then built only from what is left. LoadForPricingAsync reuses the same menu resolution and
 * availability query on a connection the caller supplies.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Localization;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Bu terminalin/kullanıcının sattığı aktif menü + aktif ürünlerin kiosk ekranı için derlenmesi —
/// bu terminalin dilinde. Fiyatlar burada ÇÖZÜLÜR: baz + sıcak-saat oranı → her ürünün GÖRÜNÜR
/// fiyatı. Pure okuma — asla yazmaz.
/// </summary>
public sealed class KioskCatalogService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies both the UTC "now" snapshot and the local time zone that happy-hour rules are
    /// resolved in.
    /// </summary>
    private readonly System.TimeProvider _clock;
    private readonly ILogger<KioskCatalogService> _log;
    /// <summary>
    /// Supplies the active bundle definitions and the group pricing used by LoadBundlesAsync.
    /// </summary>
    private readonly KioskBundleService _bundles;

    /// <summary>
    /// These strings are emitted as ProductView.Availability; LoadBundlesAsync compares against
    /// Available to decide which products may fill bundle slots.
    /// </summary>
    public const string Available = "AVAILABLE";
    public const string SoldOut = "SOLD_OUT";

    public KioskCatalogService(
        IDbConnectionFactory factory, SqlDialect dialect, System.TimeProvider clock,
        KioskBundleService bundles, ILogger<KioskCatalogService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _bundles = bundles;
        _log = log;
    }

    /// <summary>
    /// Kiosk yapılandırmasıyla tam menü: tükendi gösterimi "HIDDEN" ise tükenen ürünler gizlenir,
    /// combo izni paketleri açar; kategori gizleme yok, düz kategori modu.
    /// </summary>
    public Task<CatalogView> LoadAsync(AuthenticatedScope scope, KioskConfig config, CancellationToken ct)
        => LoadAsync(scope, config.SoldOutDisplay == "HIDDEN", config.AllowCombo, null, ct, null);

    /// <summary>
    /// Şubenin çözülen menüsünün kategori+ürün+paket kataloğu.
    /// <para><paramref name="hiddenCategoryIds"/> verildiyse o kategorilerdeki ürünler katalogdan çıkar.</para>
    /// <para><paramref name="categoryMode"/>="tree" → ürünlerin kategorileri atalarıyla BİRLİKTE gelir
    /// (ağaç); aksi (null/"flat") → yalnız ürünlerin kullandığı aktif kategoriler (düz).</para>
    /// </summary>
    public async Task<CatalogView> LoadAsync(
        AuthenticatedScope scope, bool hideSoldOut, bool includeBundles,
        IReadOnlyCollection<string>? hiddenCategoryIds, CancellationToken ct,
        string? categoryMode = null)
    {
        using IDbConnection conn = _factory.Create();
        // The connection is opened once here and reused by the resolvers, the Dapper queries and
        // the bundle service for the rest of the call.
        conn.Open();
        // One snapshot for the whole build, so a product cannot be sold out in the product list
        // yet available to a bundle, and the happy-hour rate and GeneratedAt refer to the same
        // instant.
        DateTimeOffset now = _clock.GetUtcNow();

        // 1) aktif menü — şube için çözülür; menu_id echo edilir (istemci menü değişimini algılar).
        string? resolvedMenuId = await QrMenuResolver.ResolveMenuIdAsync(conn, tx: null, scope.BranchId, null, null, now, ct);
        // 2) o menünün ürünleri.
        List<QrMenuProductRow> rows = await QrMenuResolver.LoadProductsAsync(
            conn, tx: null, scope.TenantId, scope.BranchId, resolvedMenuId, null, ct);
        // Ids of every menu product, before any filtering, so availability and modifiers are
        // loaded for products that may be dropped later.
        string[] productIds = rows.Select(r => r.id).ToArray();

        // 3) tükendi / alerjen / varyant.
        Dictionary<string, AvailabilityRow> availability = await LoadAvailabilityAsync(conn, scope, productIds, ct);

        // 4) happy-hour kuralları; oran her ürün için ayrı çözülür (kategori gerekirse tembel okunur).
        IReadOnlyList<HappyHourPricing.Rule> happyHour = await HappyHourResolver.LoadActiveRulesAsync(conn, tx: null, scope, ct);

        // 5) çeviriler + değiştirgeli ürünler → gruplar+seçenekler toplu, ürün→grup bağı
        //    ModifierResolver kararıyla.
        ContentTranslationSet tr = await ContentTranslationSet.LoadOrEmptyAsync(conn, tx: null, scope.TenantId, _log, ct);
        // One resolver call per product happens inside; a product with no effective groups has no
        // key in the map and gets an empty list below.
        Dictionary<string, IReadOnlyList<ModifierGroupView>> modifiers =
            await LoadModifierGroupsAsync(conn, scope, productIds, tr, ct);

        var products = new List<ProductView>(rows.Count);
        foreach (QrMenuProductRow r in rows)
        {
            // A product with no availability row leaves a as null, which reads as not sold out, no
            // variants and no allergens.
            availability.TryGetValue(r.id, out AvailabilityRow? a);
            // Sold out only while the stored time is strictly in the future; for example, an until
            // value equal to now already counts as available again.
            bool soldOut = a?.SoldOutUntil is { } until && until > now;
            // tükendi + "gizle": ürün KATALOGDAN çıkar.
            if (soldOut && hideSoldOut) continue;
            // gizlenen kategorilerin ürünleri katalogdan çıkar.
            if (r.category_id is not null && hiddenCategoryIds is not null && hiddenCategoryIds.Contains(r.category_id))
                continue;
            // The menu's effective price, before any happy-hour change; it becomes
            // OriginalPriceMinor when a discount applies.
            long eff = r.EffectivePrice;
            // The category lookup is passed as a delegate that returns the already loaded category
            // id, so no extra query is needed; the ! only silences the nullable warning on the
            // Task.
            int bp = await HappyHourResolver.ResolveBpAsync(happyHour, r.id,
                categoryIdOf: () => Task.FromResult(r.category_id)!,
                now: now, timeZone: _clock.LocalTimeZone);
            // When the resolved rate is 0, OriginalPriceMinor below stays null and the visible
            // price is whatever Apply returns for a zero rate.
            long outPrice = HappyHourPricing.Apply(eff, bp);
            products.Add(new ProductView(
                Id: r.id, Name: r.DisplayName, CategoryId: r.category_id, Description: r.description,
                ImageFileName: r.image_path is { Length: > 0 } ? Path.GetFileName(r.image_path) : null,
                PriceMinor: outPrice,
                // indirim varsa ESKİ fiyat echo'lanır.
                OriginalPriceMinor: bp > 0 ? eff : null,
                Availability: soldOut ? SoldOut : Available,
                HasVariants: a is { HasVariants: 1 },
                Allergens: SplitTags(a?.AllergenTags),
                ModifierGroups: modifiers.TryGetValue(r.id, out var g) ? g : System.Array.Empty<ModifierGroupView>(),
                SortOrder: r.sort_order ?? 0L,
                I18n: tr.For("product", r.id)));
        }

        // 6) yalnız ürünlerin kullandığı kategoriler (çevirileriyle).
        //    AĞAÇ MODU (categoryMode="tree"): kategoriler atalarıyla BİRLİKTE gelir.
        //    DÜZ MOD: yalnız ürünlerin aktif kategorileri.
        string[] productCategoryIds = products.Where(p => p.CategoryId is not null).Select(p => p.CategoryId!).Distinct().ToArray();
        // Only the exact, case-sensitive string "tree" switches to tree mode; null, "flat" or any
        // other value uses flat mode.
        bool treeMode = categoryMode == "tree";
        List<CategoryView> categories;
        // Skipping the query when no product has a category avoids sending an empty IN list.
        if (productCategoryIds.Length == 0)
        {
            categories = new List<CategoryView>();
        }
        else if (treeMode)
        {
            categories = await LoadTreeCategoriesAsync(conn, scope, productCategoryIds, tr, ct);
        }
        else
        {
            // Flat mode returns only the active, non-deleted categories that products point at;
            // parent categories are not added, so ParentId may name a category absent from the
            // list.
            IEnumerable<CategoryRow> cats = await conn.QueryAsync<CategoryRow>(new CommandDefinition(
                "SELECT c.id AS \"Id\", c.name AS \"Name\", c.sort_order AS \"SortOrder\", c.color AS \"Color\", c.parent_id AS \"ParentId\"\r\n"
                + "  FROM categories c\r\n"
                + " WHERE c.id IN @Ids AND c.tenant_id=@TenantId AND c.is_active=1 AND c.deleted_at IS NULL\r\n"
                + " ORDER BY c.sort_order, c.name",
                new { Ids = productCategoryIds, TenantId = scope.TenantId }, cancellationToken: ct));
            categories = cats.Select(c => new CategoryView(c.Id, c.Name, c.SortOrder, c.Color, ImageFileName: null, I18n: tr.For("category", c.Id), ParentId: c.ParentId)).ToList();
        }
        // In both modes this set decides which products survive: a product whose category was not
        // returned (inactive, deleted, or with an inactive ancestor in tree mode) is dropped.
        HashSet<string> activeCategoryIds = categories.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        // kategorisi listede olmayan (pasif/silinmiş) ürünler çıkarılır; kategorisiz ürünler kalır.
        products = products.Where(p => p.CategoryId is null || activeCategoryIds.Contains(p.CategoryId)).ToList();
        // paketler yalnız katalogda kalan, satılabilir ürünlerden kurulur.
        IReadOnlyList<BundleView> bundles = includeBundles
            ? await LoadBundlesAsync(conn, scope, products, tr, ct)
            : System.Array.Empty<BundleView>();

        // 7) ETag — kategoriler + ürünler + menü + paketler + kategori modu.
        string etag = ComputeETag(categories, products, resolvedMenuId, bundles, categoryMode);
        // GeneratedAt is the same snapshot taken at the start and is left out of the ETag, so
        // identical content yields the same tag at any time.
        return new CatalogView(categories, products, resolvedMenuId, etag, now, bundles, categoryMode);
    }

    // ---- yardımcılar ------------------------------------------------------------------------

    private sealed record CategoryRow(string Id, string Name, long SortOrder, string? Color, string? ParentId);
    /// <summary>
    /// Dapper fills this by column alias; the sold-out time arrives as text through the dialect and
    /// is parsed on demand.
    /// </summary>
    private sealed class AvailabilityRow
    {
        public string Id { get; set; } = "";
        public string? SoldOutUntilText { get; set; }
        public string? AllergenTags { get; set; }
        public long HasVariants { get; set; }

        /// <summary>
        /// Parsed with the invariant culture on each access; text that cannot be parsed makes
        /// DateTimeOffset.Parse throw and fails the whole load.
        /// </summary>
        public DateTimeOffset? SoldOutUntil
            => string.IsNullOrEmpty(SoldOutUntilText) ? null : System.DateTimeOffset.Parse(SoldOutUntilText, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IsActive is read as a number through the dialect's BoolAsInt, and only the value 1 counts as
    /// active.
    /// </summary>
    private sealed record TreeCategoryRow(string Id, string Name, long SortOrder, string? Color, string? ParentId, long IsActive);

    /// <summary>
    /// Ağaç modu kategori çekimi: kategorisi ve BÜTÜN üst-zincir ataları aktif olan her ürün
    /// kategorisi, ata zinciriyle birlikte set'e girer. ParentId yalnız bilinen bir kategoriyi
    /// gösteriyorsa echo'lanır.
    /// </summary>
    private async Task<List<CategoryView>> LoadTreeCategoriesAsync(
        IDbConnection conn, AuthenticatedScope scope, string[] productCategoryIds, ContentTranslationSet tr, CancellationToken ct)
    {
        // Loads every non-deleted category of the tenant, inactive ones included, because ancestry
        // checks need inactive parents to be visible in order to reject their children.
        List<TreeCategoryRow> all = (await conn.QueryAsync<TreeCategoryRow>(new CommandDefinition(
            "SELECT c.id AS \"Id\", c.name AS \"Name\", c.sort_order AS \"SortOrder\", c.color AS \"Color\", c.parent_id AS \"ParentId\",\r\n"
            + "       " + _dialect.BoolAsInt("c.is_active") + " AS \"IsActive\"\r\n"
            + "  FROM categories c\r\n"
            + " WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL\r\n"
            + " ORDER BY c.sort_order, c.name",
            new { scope.TenantId }, cancellationToken: ct))).ToList();

        var byId = new Dictionary<string, TreeCategoryRow>(StringComparer.Ordinal);
        // TryAdd keeps the first row for a repeated id instead of throwing.
        foreach (TreeCategoryRow c in all) byId.TryAdd(c.Id, c);

        var include = new HashSet<string>(StringComparer.Ordinal);
        foreach (string catId in productCategoryIds)
        {
            // A product category is skipped if it is unknown, inactive, or has any inactive
            // ancestor.
            if (!byId.TryGetValue(catId, out TreeCategoryRow? cat) || !IsAncestryAllActive(cat)) continue;
            include.Add(cat.Id);
            string? pid = cat.ParentId;
            // Climbs the parent chain, adding each ancestor; it stops at an unknown parent or at
            // one already included. For example, with chain A→B→C, product category C adds C, B
            // and A, and a later category D under B adds only D, because B is already there.
            while (pid is not null && byId.TryGetValue(pid, out TreeCategoryRow? p) && include.Add(p.Id))
                pid = p.ParentId;
        }
        // The query's order (sort_order, then name) is kept. ParentId is cleared only when the
        // parent is not among the loaded rows, such as a deleted parent.
        return all.Where(c => include.Contains(c.Id))
            .Select(c => new CategoryView(
                c.Id, c.Name, c.SortOrder, c.Color, ImageFileName: null,
                I18n: tr.For("category", c.Id),
                ParentId: c.ParentId is not null && byId.ContainsKey(c.ParentId) ? c.ParentId : null)).ToList();

        // Kategorinin kendisi + bilinen BÜTÜN üst-zincir ataları aktif mi (döngü korumalı).
        bool IsAncestryAllActive(TreeCategoryRow row)
        {
            // The seen set guards against parent cycles: with A→B→A the walk stops when A comes
            // back. An unknown parent ends the walk and counts as active.
            if (row.IsActive != 1) return false;
            var seenRows = new HashSet<string>(StringComparer.Ordinal) { row.Id };
            string? parentId = row.ParentId;
            while (parentId is not null && byId.TryGetValue(parentId, out TreeCategoryRow? parent) && seenRows.Add(parent.Id))
            {
                if (parent.IsActive != 1) return false;
                parentId = parent.ParentId;
            }
            return true;
        }
    }

    /// <summary>
    /// Ürünlerin fiyatlandırma verisi — çözülen menüdeki baz fiyat, KDV oranı, tükendi ve varyant
    /// bilgisi. Bilinmeyen id → map'te yok (çağıran kendi tasarrufu).
    /// </summary>
    public async Task<Dictionary<string, PricedProduct>> LoadForPricingAsync(
        IDbConnection conn, AuthenticatedScope scope, IReadOnlyList<string> productIds, CancellationToken ct)
    {
        // An empty request returns an empty map without touching the database.
        if (productIds.Count == 0) return new Dictionary<string, PricedProduct>(StringComparer.Ordinal);
        DateTimeOffset now = _clock.GetUtcNow();
        // katalogla AYNI menü çözümü.
        string? menuId = await QrMenuResolver.ResolveMenuIdAsync(conn, tx: null, scope.BranchId, null, null, now, ct);
        // Duplicate ids are collapsed first. Ids not in the resolved menu come back as no row and
        // are absent from the result.
        List<QrMenuProductRow> rows = await QrMenuResolver.LoadProductsAsync(
            conn, tx: null, scope.TenantId, scope.BranchId, menuId, productIds.Distinct().ToArray(), ct);
        Dictionary<string, AvailabilityRow> availability =
            await LoadAvailabilityAsync(conn, scope, rows.Select(r => r.id).ToArray(), ct);
        var result = new Dictionary<string, PricedProduct>(StringComparer.Ordinal);
        foreach (QrMenuProductRow r in rows)
        {
            availability.TryGetValue(r.id, out AvailabilityRow? a);
            // BasePriceMinor is the menu's effective price with no happy-hour change applied, and
            // the VAT value is narrowed from long to int.
            result[r.id] = new PricedProduct(
                Id: r.id, Name: r.DisplayName, CategoryId: r.category_id,
                BasePriceMinor: r.EffectivePrice, VatRateBp: (int)r.vat_rate_bp,
                SoldOut: a?.SoldOutUntil is { } u && u > now,
                HasVariants: a is { HasVariants: 1 });
        }
        return result;
    }

    /// <summary>Tükendi/alerjen/varyant AYNI id kümesi için toplu okuma.</summary>
    private async Task<Dictionary<string, AvailabilityRow>> LoadAvailabilityAsync(
        IDbConnection conn, AuthenticatedScope scope, string[] productIds, CancellationToken ct)
    {
        // Returning early avoids an empty IN list.
        if (productIds.Length == 0) return new Dictionary<string, AvailabilityRow>(StringComparer.Ordinal);
        // HasVariants is 1 when at least one active, non-deleted variant exists for the product,
        // otherwise 0.
        IEnumerable<AvailabilityRow> rows = await conn.QueryAsync<AvailabilityRow>(new CommandDefinition(
            "SELECT p.id AS \"Id\",\r\n"
            + "       " + _dialect.TimestampAsText("p.sold_out_until") + " AS \"SoldOutUntilText\",\r\n"
            + "       p.allergen_tags AS \"AllergenTags\",\r\n"
            + "       CASE WHEN EXISTS (SELECT 1 FROM product_variants hv\r\n"
            + "                          WHERE hv.tenant_id=p.tenant_id AND hv.product_id=p.id\r\n"
            + "                            AND hv.deleted_at IS NULL AND hv.is_active=1) THEN 1 ELSE 0 END AS \"HasVariants\"\r\n"
            + "  FROM products p\r\n"
            + " WHERE p.id IN @Ids AND p.tenant_id=@TenantId",
            new { Ids = productIds, TenantId = scope.TenantId }, cancellationToken: ct));
        return rows.ToDictionary(r => r.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Geçerli değiştirgeleri olan ürünler → gruplar+seçenekler toplu. Ürün→grup bağı
    /// ModifierResolver kararıyla ürün başına çözülür; gruplar ve seçenekler tek sorguda okunur.
    /// </summary>
    private static async Task<Dictionary<string, IReadOnlyList<ModifierGroupView>>> LoadModifierGroupsAsync(
        IDbConnection conn, AuthenticatedScope scope, string[] productIds, ContentTranslationSet tr, CancellationToken ct)
    {
        // The result holds only products with at least one resolvable group; callers treat a
        // missing key as no modifiers.
        var result = new Dictionary<string, IReadOnlyList<ModifierGroupView>>(StringComparer.Ordinal);
        if (productIds.Length == 0) return result;

        var groupIdsByProduct = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var allGroupIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (string productId in productIds)
        {
            // One resolver call per product, so cost grows with catalogue size; the returned order
            // becomes the group order shown for that product.
            List<string> ids = await ModifierResolver.EffectiveGroupIdsAsync(conn, tx: null, scope, productId, ct);
            if (ids.Count == 0) continue;
            groupIdsByProduct[productId] = ids;
            foreach (string id in ids) allGroupIds.Add(id);
        }
        // Skipping the group and option queries when no product has groups avoids empty IN lists.
        if (allGroupIds.Count == 0) return result;

        IEnumerable<GroupRow> gr = await conn.QueryAsync<GroupRow>(new CommandDefinition(
            "SELECT g.id AS \"Id\", g.name AS \"Name\", g.selection_type AS \"SelectionType\", g.min_selection AS \"MinSelection\",\r\n"
            + "       g.max_selection AS \"MaxSelection\", g.tier AS \"Tier\", g.sort_order AS \"SortOrder\"\r\n"
            + "  FROM restaurant_modifier_groups g\r\n"
            + " WHERE g.id IN @GroupIds AND g.tenant_id=@TenantId AND g.is_active=@Active AND g.deleted_at IS NULL",
            new { GroupIds = allGroupIds.ToArray(), scope.TenantId, Active = true }, cancellationToken: ct));
        // Groups the resolver named but that are inactive, deleted or from another tenant are
        // absent here and are dropped per product below.
        var groups = gr.ToDictionary(g => g.Id, StringComparer.Ordinal);
        IEnumerable<OptionRow> or = await conn.QueryAsync<OptionRow>(new CommandDefinition(
            "SELECT o.id AS \"Id\", o.group_id AS \"GroupId\", o.name AS \"Name\", o.price_delta AS \"PriceDelta\",\r\n"
            + "       o.is_default AS \"IsDefault\", o.sort_order AS \"SortOrder\"\r\n"
            + "  FROM restaurant_modifier_options o\r\n"
            + " WHERE o.group_id IN @GroupIds AND o.tenant_id=@TenantId AND o.is_active=@Active AND o.deleted_at IS NULL\r\n"
            + " ORDER BY o.sort_order, o.name",
            new { GroupIds = allGroupIds.ToArray(), scope.TenantId, Active = true }, cancellationToken: ct));
        // GroupBy keeps source order within each group, so options stay in the query's sort_order,
        // name order.
        var optionsByGroup = or.GroupBy(o => o.GroupId, StringComparer.Ordinal)
                               .ToDictionary(g => g.Key, g => (IReadOnlyList<ModifierOptionView>)g
                                   .Select(o => new ModifierOptionView(o.Id, o.Name, o.PriceDelta, o.IsDefault != 0, tr.For("modifier_option", o.Id))).ToList(),
                                   StringComparer.Ordinal);

        // Built per product from the shared group and option maps, so one group used by several
        // products is read only once.
        foreach ((string productId, List<string> ids) in groupIdsByProduct)
        {
            var groupViews = new List<ModifierGroupView>(ids.Count);
            foreach (string id in ids)
            {
                if (!groups.TryGetValue(id, out GroupRow? g)) continue;   // geçersiz/kapsam dışı → SESSİZCE
                groupViews.Add(new ModifierGroupView(g.Id, g.Name, g.SelectionType, g.MinSelection, g.MaxSelection,
                    g.Tier, optionsByGroup.TryGetValue(g.Id, out var o) ? o : System.Array.Empty<ModifierOptionView>(),
                    tr.For("modifier_group", g.Id)));
            }
            // A product keeps its key even if every group was dropped, and gets an empty list.
            result[productId] = groupViews;
        }
        return result;
    }

    private sealed record GroupRow(string Id, string Name, string SelectionType, long MinSelection, long? MaxSelection, long Tier, long SortOrder);
    private sealed record OptionRow(string Id, string GroupId, string Name, long PriceDelta, long IsDefault, long SortOrder);

    /// <summary>
    /// Splits a comma list, trimming entries and dropping blanks; for example " nuts, ,milk " gives
    /// ["nuts", "milk"], and null or whitespace gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> SplitTags(string? csv)
        => string.IsNullOrWhiteSpace(csv) ? System.Array.Empty<string>()
           : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // ---- paketlerin terminale akıtılması ----------------------------------------------------

    /// <summary>
    /// Tanımlı paketler; her slotta yalnız katalogdaki satılabilir (tükenmemiş, varyantsız) ürünler
    /// seçenek olur. Bir slotun seçenekleri min seçimi DOLDURMUYORSA paket yayına GİRMEZ. Paket
    /// fiyatı varsayılan seçeneklerin indirimsiz baz fiyatlarıyla hesaplanır.
    /// </summary>
    private async Task<IReadOnlyList<BundleView>> LoadBundlesAsync(
        IDbConnection conn, AuthenticatedScope scope,
        IReadOnlyList<ProductView> products, ContentTranslationSet tr, CancellationToken ct)
    {
        // Only active definitions for this tenant and branch are considered.
        IReadOnlyList<KioskBundleService.BundleDefinition> defs =
            await _bundles.ListAsync(conn, scope.TenantId, scope.BranchId, onlyActive: true, ct);
        if (defs.Count == 0) return System.Array.Empty<BundleView>();
        // Only products still in the filtered catalogue, not sold out and without variants, can
        // fill a slot.
        var available = products
            .Where(p => p.Availability == Available && !p.HasVariants)
            .ToDictionary(p => p.Id, StringComparer.Ordinal);
        var result = new List<BundleView>();
        foreach (KioskBundleService.BundleDefinition def in defs)
        {
            var slots = new List<BundleSlotView>();
            var lines = new List<(string ProductId, long Quantity, long BasePriceMinor)>();
            var buildable = true;
            foreach (KioskBundleService.SlotDefinition slot in def.Slots)
            {
                // Options whose product is not sellable are removed before the minimum is checked.
                var options = slot.Options.Where(o => available.ContainsKey(o.ProductId)).Select(o =>
                    new BundleSlotOptionView(o.Id, o.ProductId, o.PriceDeltaMinor, o.IsDefault)).ToList();
                // For example, a slot with minimum 2 and only one sellable option marks the whole
                // bundle unbuildable, so it is left out.
                if (options.Count < slot.MinSelect) { buildable = false; break; }
                slots.Add(new BundleSlotView(slot.Id, slot.Name, slot.MinSelect, slot.MaxSelect,
                    options, tr.For("bundle_slot", slot.Id)));
                // The starting selection is the default options, capped at MaxSelect. If that
                // falls short of MinSelect, it is replaced by the first options in list order:
                // with minimum 2, options [Y, Z, X] and only X as default, the start becomes [Y,
                // Z].
                var start = options.Where(o => o.IsDefault).Take(slot.MaxSelect).ToList();
                if (start.Count < slot.MinSelect) start = options.Take(Math.Max(slot.MinSelect, start.Count)).ToList();
                // Each starting option adds one unit at its undiscounted base price, so the bundle
                // price does not depend on an active happy hour.
                foreach (BundleSlotOptionView o in start) lines.Add((o.ProductId, 1, BasePriceOf(available[o.ProductId])));
            }
            // A definition with no slots is also skipped.
            if (!buildable || slots.Count == 0) continue;
            // Pricing is left to the bundle service; a result it marks as not valid drops the
            // bundle silently.
            KioskBundleService.GroupPricing gp = KioskBundleService.PriceGroup(def, lines);
            if (!gp.Valid) continue;
            result.Add(new BundleView(def.Id, def.Name, def.Description, def.ImageFileName,
                def.PriceMode, gp.BundlePriceMinor, gp.ComponentsMinor, gp.SavedMinor, slots, tr.For("bundle", def.Id)));
        }
        return result;
    }

    /// <summary>İndirimsiz baz — sıcak-saat indirimi varsa eski fiyat, yoksa görünür fiyat.</summary>
    private static long BasePriceOf(ProductView p) => p.OriginalPriceMinor ?? p.PriceMinor;

    /// <summary>
    /// Hashes a JSON snapshot of everything the client sees, including translations and the
    /// category mode, with SHA-256. It keeps the first 32 hex characters (128 bits) and wraps them
    /// in double quotes, in the form of an HTTP entity tag.
    /// </summary>
    private static string ComputeETag(IReadOnlyList<CategoryView> categories, IReadOnlyList<ProductView> products,
        string? menuId, IReadOnlyList<BundleView> bundles, string? categoryMode)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { categories, products, menuId, bundles, categoryMode });
        return "\"" + Convert.ToHexString(SHA256.HashData(payload))[..32] + "\"";
    }

    /// <summary>
    /// Bundles and CategoryMode are optional in the record, but LoadAsync always passes both, with
    /// an empty bundle list when bundles are off.
    /// </summary>
    public sealed record CatalogView(
        IReadOnlyList<CategoryView> Categories,
        IReadOnlyList<ProductView> Products,
        string? MenuId,
        string ETag,
        DateTimeOffset GeneratedAt,
        IReadOnlyList<BundleView>? Bundles = null,
        string? CategoryMode = null);

    /// <summary>
    /// PriceMinor, ComponentsMinor and SavedMinor come straight from GroupPricing, computed from
    /// the default slot selection.
    /// </summary>
    public sealed record BundleView(
        string Id, string Name, string? Description, string? ImageFileName, string PriceMode,
        long PriceMinor, long ComponentsMinor, long SavedMinor,
        IReadOnlyList<BundleSlotView> Slots,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null);

    public sealed record BundleSlotView(
        string Id, string Name, int MinSelect, int MaxSelect, IReadOnlyList<BundleSlotOptionView> Options,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null);

    public sealed record BundleSlotOptionView(string Id, string ProductId, long PriceDeltaMinor, bool IsDefault);

    public sealed record CategoryView(
        string Id, string Name, long SortOrder, string? Color, string? ImageFileName,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null,
        string? ParentId = null);

    /// <summary>
    /// PriceMinor is the visible, happy-hour adjusted price. OriginalPriceMinor is set only while a
    /// discount applies, and BasePriceOf falls back to PriceMinor otherwise.
    /// </summary>
    public sealed record ProductView(
        string Id, string Name, string? CategoryId, string? Description, string? ImageFileName,
        long PriceMinor, long? OriginalPriceMinor, string Availability, bool HasVariants,
        IReadOnlyList<string> Allergens, IReadOnlyList<ModifierGroupView> ModifierGroups, long SortOrder,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null);

    public sealed record ModifierGroupView(
        string Id, string Name, string SelectionType, long MinSelection, long? MaxSelection, long Tier,
        IReadOnlyList<ModifierOptionView> Options,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null);

    public sealed record ModifierOptionView(
        string Id, string Name, long PriceDeltaMinor, bool IsDefault,
        IReadOnlyDictionary<string, LocalizedText>? I18n = null);

    public sealed record VariantView(string Id, string? Color, string? Size, long? PriceMinor);

    /// <summary>
    /// Fiyatlandırmanın ürün başına sonucu — baz fiyat, KDV oranı, tükendi ve varyant bilgisi.
    /// </summary>
    public sealed record PricedProduct(
        string Id, string Name, string? CategoryId, long BasePriceMinor, int VatRateBp, bool SoldOut, bool HasVariants);
}
