using System.Globalization;
using Dapper;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Menü seçiminin sonucu. <paramref name="Reason"/> menünün hangi adımda
/// seçildiğini söyler; hiçbir menü uymadığında da <see cref="QrMenuResolver.ReasonAll"/>
/// ile boş bir menü kimliği döner.
/// </summary>
public sealed record QrMenuResolution(string? MenuId, string Reason);

/// <summary>
/// QR sipariş sayfası için menüyü ve kategori sırasını istek anında hesaplar.
/// Hiçbir şey önceden kaydedilmez: seçim her çağrıda o anki yerel saate göre yapılır.
///
/// Seçim sırası:
///   1) Yapılandırmadaki QR menüsü, şu anki saatte
///   2) Masanın salonuna (masa yoksa verilen salona) bağlı menüler
///   3) Şubenin varsayılan menüleri, şu anki saatte
/// Her düzeyde ilk eşleşen kazanır; hiçbiri uymuyorsa menüsüz sonuç dönülür.
/// </summary>
internal static class QrMenuResolver
{
    /// <summary>
    /// These values go out in QrMenuResolution.Reason. ReasonAll always pairs with a null MenuId.
    /// </summary>
    public const string ReasonQr = "qr";
    public const string ReasonHall = "hall";
    public const string ReasonDefault = "default";
    public const string ReasonAll = "all";

    /// <summary>
    /// "9:5" → "09:05"; "11:30" → "11:30"; boş, geçersiz veya 24 saat ve üstü → null.
    /// </summary>
    public static string? NormalizeClock(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!TimeSpan.TryParseExact(text.Trim(), new[] { @"h\:m", @"hh\:mm" }, CultureInfo.InvariantCulture, out var t)) return null;
        // Rejecting 24 hours and above keeps every stored bound within one day, which the window
        // comparison relies on.
        if (t >= TimeSpan.FromHours(24)) return null;
        return t.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sınırlardan biri eksik, okunamıyor ya da iki sınır eşitse pencere her zaman
    /// açık sayılır. Başlangıç bitişten büyükse pencere gece yarısını aşar.
    /// </summary>
    public static bool IsWithinWindow(string? from, string? until, TimeSpan localTime)
    {
        if (from is null || until is null) return true;
        // This uses a looser parse than NormalizeClock, and a bound that fails to parse makes the
        // menu always available rather than hidden.
        if (!TimeSpan.TryParse(from, CultureInfo.InvariantCulture, out var f) ||
            !TimeSpan.TryParse(until, CultureInfo.InvariantCulture, out var u))
            return true;
        // Equal bounds mean open all day, not an empty window.
        if (f == u) return true;
        // The end bound is exclusive. For 16:00–02:00, 01:59 is inside, while 02:00 and 15:59 are
        // outside.
        return f < u
            ? localTime >= f && localTime < u                    // sıradan: öğle 12:00–16:00
            : localTime >= f || localTime < u;                   // gece yarısını aşan: akşam 16:00–02:00
    }

    /// <summary>
    /// Yalnız seçilen menü kimliğini döner; gerekçe gerekmeyen çağıranlar için.
    /// </summary>
    public static async Task<string?> ResolveMenuIdAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string branchId, string? configMenuId, string? tableId, DateTimeOffset now, CancellationToken ct,
        string? hallId = null)
    {
        // The reason is discarded.
        var (menuId, _) = await ResolveMenuAsync(conn, tx, branchId, configMenuId, tableId, now, ct, hallId);
        return menuId;
    }

    public static async Task<QrMenuResolution> ResolveMenuAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string branchId, string? configMenuId, string? tableId, DateTimeOffset now, CancellationToken ct,
        string? hallId = null)
    {
        // Saat pencereleri bu makinenin yerel saat dilimine göre karşılaştırılır.
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local);
        // Windows are compared against time of day only, so the date plays no part.
        var localTime = local.TimeOfDay;

        if (configMenuId is not null)
        {
            // The branch and active filters mean a configured menu from another branch, or a
            // deleted one, silently falls through to the hall step.
            var candidate = await conn.QuerySingleOrDefaultAsync<MenuWindowRow>(new CommandDefinition(
                @"SELECT id, available_from, available_until FROM restaurant_menus WHERE id=@Id AND branch_id=@BranchId AND is_active = 1 AND deleted_at IS NULL",
                new { Id = configMenuId, BranchId = branchId }, tx, cancellationToken: ct));
            if (candidate is not null && IsWithinWindow(candidate.available_from, candidate.available_until, localTime))
                return new QrMenuResolution(candidate.id, ReasonQr);
        }

        // When a table is given, hallId is ignored even if none of the table's hall menus fit; the
        // search then goes straight to branch defaults.
        if (tableId is not null)
        {
            // Default menus in the hall are tried first, and the name breaks ties, so the same
            // hour always picks the same menu.
            var hallMenus = await conn.QueryAsync<MenuWindowRow>(new CommandDefinition(
                @"SELECT m.id, m.available_from, m.available_until
  FROM restaurant_tables t
  JOIN restaurant_menu_halls mh ON mh.hall_id = t.hall_id
  JOIN restaurant_menus m ON m.id = mh.menu_id AND m.is_active = 1 AND m.deleted_at IS NULL
 WHERE t.id=@TableId AND m.branch_id=@BranchId
 ORDER BY m.is_default DESC, m.name",
                new { TableId = tableId, BranchId = branchId }, tx, cancellationToken: ct));
            var hallMatch = hallMenus.FirstOrDefault(m => IsWithinWindow(m.available_from, m.available_until, localTime));
            if (hallMatch is not null) return new QrMenuResolution(hallMatch.id, ReasonHall);
        }
        else if (hallId is not null)
        {
            // Masasız QR: verilen salona bağlı menülerden şu ana uyan ilki seçilir.
            var hallMenus = await conn.QueryAsync<MenuWindowRow>(new CommandDefinition(
                @"SELECT m.id, m.available_from, m.available_until
  FROM restaurant_menu_halls mh
  JOIN restaurant_menus m ON m.id = mh.menu_id AND m.is_active = 1 AND m.deleted_at IS NULL
 WHERE mh.hall_id=@HallId AND m.branch_id=@BranchId
 ORDER BY m.is_default DESC, m.name",
                new { HallId = hallId, BranchId = branchId }, tx, cancellationToken: ct));
            var hallMatch = hallMenus.FirstOrDefault(m => IsWithinWindow(m.available_from, m.available_until, localTime));
            if (hallMatch is not null) return new QrMenuResolution(hallMatch.id, ReasonHall);
        }

        // Among several fitting default menus, the first by name wins.
        var defaultMenus = await conn.QueryAsync<MenuWindowRow>(new CommandDefinition(
            @"SELECT id, available_from, available_until FROM restaurant_menus WHERE branch_id=@BranchId AND is_default = 1 AND is_active = 1 AND deleted_at IS NULL ORDER BY name",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        var hit = defaultMenus.FirstOrDefault(m => IsWithinWindow(m.available_from, m.available_until, localTime));
        // A null MenuId here makes LoadProductsAsync use ALL mode.
        return hit is not null ? new QrMenuResolution(hit.id, ReasonDefault) : new QrMenuResolution(null, ReasonAll);
    }

    public static async Task<List<(string Id, string Name)>> BuildCategoriesAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string tenantId, string? menuId, IReadOnlyList<QrMenuProductRow> products, CancellationToken ct)
    {
        // Only categories that have at least one loaded product are listed; products with no
        // category appear under none.
        var used = products.Where(p => p.category_id is not null).Select(p => p.category_id!)
            .ToHashSet(StringComparer.Ordinal);
        var all = (await conn.QueryAsync<(string id, string name)>(new CommandDefinition(
            @"SELECT id, name FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, name, id",
            new { TenantId = tenantId }, tx, cancellationToken: ct)))
            .Where(c => used.Contains(c.id)).ToList();

        // Menüye özel kategori sırası ve görünen ad varsa önce onlar kullanılır;
        // menü yoksa ya da kayıt bulunmazsa kategorilerin kendi sırası geçerli kalır.
        var positions = menuId is null
            ? new List<(string categoryId, long sortOrder, string? displayName)>()
            : (await conn.QueryAsync<(string categoryId, long sortOrder, string? displayName)>(new CommandDefinition(
                @"SELECT category_id, sort_order, display_name FROM restaurant_menu_categories WHERE menu_id=@MenuId AND sort_order >= 0 ORDER BY sort_order, category_id",
                new { MenuId = menuId }, tx, cancellationToken: ct))).ToList();
        var byId    = all.ToDictionary(c => c.id, StringComparer.Ordinal);
        var ordered = new List<(string Id, string Name)>();
        // Positions for categories without products are skipped. Rows with negative sort_order are
        // never read, so those categories land in the tail.
        foreach (var pos in positions)
            if (byId.TryGetValue(pos.categoryId, out var c))
                ordered.Add((c.id, string.IsNullOrWhiteSpace(pos.displayName) ? c.name : pos.displayName!));
        // Menüde sırası verilmemiş ama ürünü olan kategoriler kaybolmasın diye sona eklenir.
        var placed = ordered.Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        // The tail keeps the categories' own order: sort_order, then name, then id.
        ordered.AddRange(all.Where(c => !placed.Contains(c.id)).Select(c => (c.id, c.name)));
        return ordered;
    }

    /// <summary>
    /// Menünün kaynak moduna göre gösterilecek ürünleri yükler: ALL tüm satılabilir
    /// ürünler, CATEGORIES menüye dahil kategorilerdeki ürünler, diğer her mod
    /// yalnız menüye eklenmiş görünür kalemler.
    /// </summary>
    public static async Task<List<QrMenuProductRow>> LoadProductsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string tenantId, string branchId, string? menuId, string[]? onlyIds, CancellationToken ct)
    {
        string modeKey;
        if (menuId is null)
            modeKey = "ALL";
        else
        {
            var raw  = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT source_mode FROM restaurant_menus WHERE id=@Id", new { Id = menuId }, tx, cancellationToken: ct));
            // A null from Normalize falls back to MANUAL, which takes the switch's default arm:
            // only visible menu items are shown.
            modeKey  = QrMenuSourceModes.Normalize(raw) ?? "MANUAL";
        }
        // A null onlyIds applies no id filter; an array is expanded by Dapper into the IN list.
        var idFilter = onlyIds is null ? string.Empty : " AND p.id IN @Ids";
        var menuFilter = modeKey switch
        {
            "ALL"        => @" AND p.is_misc_product = 0 AND p.is_semi_finished = 0 AND (mi.id IS NULL OR mi.is_visible = 1)",
            "CATEGORIES" => @" AND p.is_misc_product = 0 AND p.is_semi_finished = 0 AND (mi.id IS NULL OR mi.is_visible = 1) AND p.category_id IN (SELECT mc.category_id FROM restaurant_menu_categories mc WHERE mc.menu_id = @MenuId AND mc.is_included = 1)",
            _            => @" AND mi.id IS NOT NULL AND mi.is_visible = 1"
        };
        // Menü kalemi olan ürünler kendi sıralarıyla öne alınır; kalemi olmayan ya da
        // sırası negatif olanlar ada göre sona düşer. Menü kalemi görünen adı ve
        // fiyatı ezebilir; şube fiyatı ayrıca döner.
        var rows = (await conn.QueryAsync<QrMenuProductRow>(new CommandDefinition(@"SELECT p.id, p.name, p.category_id, p.unit, p.description, p.image_path,
       p.vat_rate_bp, p.tax_mode, p.is_active,
       p.sale_price AS product_price, bp.sale_price AS branch_price, mi.price_override,
       mi.display_name, mi.sort_order,
       p.allergen_tags, p.diet_tags, p.calories_kcal, p.prep_minutes, p.is_featured
  FROM products p
  LEFT JOIN restaurant_menu_items mi ON mi.product_id = p.id AND mi.menu_id = @MenuId
  LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
   AND p.is_weighted = 0 AND p.product_role <> 'INGREDIENT'" + menuFilter + idFilter + @"
 ORDER BY CASE WHEN mi.id IS NULL OR mi.sort_order < 0 THEN 1 ELSE 0 END, COALESCE(mi.sort_order, 0), p.name, p.id",
            new { TenantId = tenantId, BranchId = branchId, MenuId = menuId ?? string.Empty, Ids = onlyIds }, tx, cancellationToken: ct))).ToList();
        // Negatif sıra değeri dışarıya sıra olarak verilmez; null'a çevrilir.
        return rows.Select(r => r.sort_order is { } n and < 0 ? r with { sort_order = null } : r).ToList();
    }

    /// <summary>
    /// Dapper maps columns to these constructor parameter names, so renaming them away from the SQL
    /// column names breaks the mapping.
    /// </summary>
    private sealed record MenuWindowRow(string id, string? available_from, string? available_until);
}
