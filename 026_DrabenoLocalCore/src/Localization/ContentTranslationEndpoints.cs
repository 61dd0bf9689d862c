/*
 * Exposes two admin routes for multilingual menu content: one returns the translatable catalog and
 * the other saves translations in bulk, both under the same authorization policy. The catalog read
 * loads the tenant's existing translations once, then queries each content table scoped to the
 * caller's tenant and branch and merges everything into one flat item list. The save path
 * validates and de-duplicates every input before opening a connection. Inside one serializable
 * transaction it checks that each target row exists in scope, then upserts or deletes one
 * content_translations row per (type, id, locale) key. ContentLocales and TranslatableEntity
 * supply the allowed values and the per-type existence SQL that both paths rely on.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json.Serialization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Localization;

/// <summary>
/// Admin → Çeviriler: çok dilli menü için içerik çevirisi yönetimi (çok-kiracılı + dal-kapsamlı — her
/// tabloda <c>tenant_id</c>, dal tablolarında ayrıca <c>branch_id</c> filtresi; <see cref="AuthenticatedScope"/>).
/// </summary>
public static class ContentTranslationEndpoints
{
    /// <summary>
    /// Both routes require this policy; only the PUT route also carries the
    /// QrMenuPublishTriggerFilter endpoint filter.
    /// </summary>
    public const string ManagePolicy = "content-translations-manage";
    /// <summary>
    /// Compared against the raw item count before duplicates are merged, so 2,001 items are
    /// rejected even if they collapse to fewer keys.
    /// </summary>
    public const int MaxBatch = 2000;
    public const int MaxNameLength = 200;
    public const int MaxDescriptionLength = 2000;
    private const int IdChunk = 500;

    public static IEndpointRouteBuilder MapContentTranslationEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/content-translations/catalog", GetCatalogAsync).RequireAuthorization(ManagePolicy);

        app.MapPut("/content-translations", SaveAsync)
            .RequireAuthorization(ManagePolicy)
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();

        return app;
    }

    /// <summary>
    /// Each entity type is read with its own query and mapped through Item, so every element has
    /// the same shape whatever its type; types are appended in a fixed order (categories, products,
    /// modifier groups, options, menus, bundles, bundle slots).
    /// </summary>
    private static async Task<IResult> GetCatalogAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();

        // Translations for the whole tenant are loaded once up front, and Item looks each entity
        // up in this set instead of running a query per row.
        var set = await ContentTranslationSet.LoadAsync(conn, null, scope.TenantId, ct);

        var p = new { TenantId = scope.TenantId, BranchId = scope.BranchId };

        var categories = await conn.QueryAsync<(string id, string name)>(new CommandDefinition("""
            SELECT id, name FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, name
            """, p, cancellationToken: ct));
        // Only active, non-deleted products that are neither misc nor semi-finished are listed, so
        // a translation can be saved for a product the catalog does not show as long as it exists
        // and is not deleted.
        var products = await conn.QueryAsync<ProductRow>(new CommandDefinition("""
            SELECT id, name, description, category_id
              FROM products
             WHERE tenant_id=@TenantId AND deleted_at IS NULL AND is_active = 1
               AND is_misc_product = 0 AND is_semi_finished = 0
             ORDER BY name
            """, p, cancellationToken: ct));
        // Collects product ids that appear as visible items in non-deleted menus of the caller's
        // branch; the ordinal set makes the per-product in_menu lookup below a case-sensitive
        // constant-time check.
        var inMenu = (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT i.product_id
              FROM restaurant_menu_items i
              JOIN restaurant_menus m ON m.id = i.menu_id AND m.deleted_at IS NULL
             WHERE m.tenant_id=@TenantId AND m.branch_id=@BranchId AND i.is_visible = 1
            """, p, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        var groups = await conn.QueryAsync<(string id, string name)>(new CommandDefinition("""
            SELECT id, name FROM restaurant_modifier_groups WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY tier, sort_order, name
            """, p, cancellationToken: ct));
        var options = await conn.QueryAsync<(string id, string groupId, string name)>(new CommandDefinition("""
            SELECT id, group_id, name FROM restaurant_modifier_options WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, name
            """, p, cancellationToken: ct));
        var menus = await conn.QueryAsync<(string id, string name)>(new CommandDefinition("""
            SELECT id, name FROM restaurant_menus WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL ORDER BY name
            """, p, cancellationToken: ct));
        // Paketler: işletme-geneli (branch_id NULL) ve bu dala ait olanlar listelenir.
        var bundles = await conn.QueryAsync<(string id, string name, string description)>(new CommandDefinition("""
            SELECT id, name, description FROM product_bundles WHERE tenant_id=@TenantId AND deleted_at IS NULL AND (branch_id IS NULL OR branch_id=@BranchId) ORDER BY sort_order, name
            """, p, cancellationToken: ct));
        // Slots carry no tenant or branch column of their own here, so scope is taken from the
        // parent bundle through the join, matching the bundle rule above.
        var bundleSlots = await conn.QueryAsync<(string id, string bundleId, string name)>(new CommandDefinition("""
            SELECT s.id, s.bundle_id, s.name
              FROM product_bundle_slots s
              JOIN product_bundles b ON b.id = s.bundle_id
             WHERE b.tenant_id=@TenantId AND b.deleted_at IS NULL AND (b.branch_id IS NULL OR b.branch_id=@BranchId)
             ORDER BY s.sort_order, s.name
            """, p, cancellationToken: ct));

        var items = new List<object>();
        // parent_id is filled only for products (category), modifier options (group) and bundle
        // slots (bundle); in_menu is non-null only for products.
        items.AddRange(categories.Select(c => Item(set, TranslatableEntity.Category, c.id, c.name, null, null, null)));
        items.AddRange(products.Select(x => Item(set, TranslatableEntity.Product, x.id, x.name, x.description, x.category_id,
            inMenu.Contains(x.id))));
        items.AddRange(groups.Select(g => Item(set, TranslatableEntity.ModifierGroup, g.id, g.name, null, null, null)));
        items.AddRange(options.Select(o => Item(set, TranslatableEntity.ModifierOption, o.id, o.name, null, o.groupId, null)));
        items.AddRange(menus.Select(m => Item(set, TranslatableEntity.Menu, m.id, m.name, null, null, null)));
        items.AddRange(bundles.Select(b => Item(set, TranslatableEntity.Bundle, b.id, b.name, b.description, null, null)));
        items.AddRange(bundleSlots.Select(s => Item(set, TranslatableEntity.BundleSlot, s.id, s.name, null, s.bundleId, null)));

        // The source locale is sent alongside the target list so the client can show
        // source-language names from the base tables next to the translations.
        return Results.Ok(new
        {
            source_locale = ContentLocales.Source,
            locales = ContentLocales.Translatable,
            items
        });
    }

    /// <summary>
    /// Açıklama yalnız açıklama taşıyan türlerde döner — <see cref="TranslatableEntity.HasDescription"/>.
    /// </summary>
    private static object Item(ContentTranslationSet set, string type, string id, string name, string? description,
        string? parentId, bool? inMenu) =>
        new
        {
            entity_type = type,
            id,
            parent_id = parentId,
            name,
            description = TranslatableEntity.HasDescription(type) ? description : null,
            in_menu = inMenu,
            translations = set.For(type, id) ?? new Dictionary<string, LocalizedText>()
        };

    // ------------------------------------------------------------ PUT (toplu upsert)
    private static async Task<IResult> SaveAsync(
        SaveContentTranslationsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // A null Items list is treated the same as an empty one.
        var items = request.Items ?? Array.Empty<ContentTranslationInput>();

        // Boş istek: hiçbir şey değişmez.
        if (items.Count == 0)
        {
            return Results.Ok(new { saved = 0, cleared = 0 });
        }

        if (items.Count > MaxBatch)
        {
            return Results.BadRequest(new
            {
                error = $"Tek seferde en çok {MaxBatch} çeviri kaydedilebilir.",
                code = "TRANSLATION_BATCH_TOO_LARGE"
            });
        }

        // Ön-doğrulama: hiçbir satır yazılmadan önce tüm girdiler denetlenir.
        var normalized = new Dictionary<(string Type, string EntityId, string Locale), (string? Name, string? Description)>();
        // Validation returns on the first bad item, so nothing is written unless every item
        // passes.
        foreach (var i in items)
        {
            if (!TranslatableEntity.IsKnown(i.EntityType))
            {
                return Results.BadRequest(new { error = $"Bilinmeyen içerik türü: {i.EntityType}.", code = "TRANSLATION_ENTITY_TYPE_INVALID" });
            }

            // Only the target locales are accepted; the source locale "tr" is rejected because its
            // text lives in the base tables.
            if (!ContentLocales.IsTranslatable(i.Locale))
            {
                return Results.BadRequest(new { error = $"Desteklenmeyen dil: {i.Locale}.", code = "TRANSLATION_LOCALE_INVALID" });
            }

            if (string.IsNullOrWhiteSpace(i.EntityId))
            {
                return Results.BadRequest(new { error = "Kayıt kimliği boş olamaz.", code = "TRANSLATION_ENTITY_ID_REQUIRED" });
            }

            var name = Normalize(i.Name);
            // Açıklama yalnız ürün ve paket üzerinde anlamlı
            var description = TranslatableEntity.HasDescription(i.EntityType) ? Normalize(i.Description) : null;

            if (name is not null && name.Length > MaxNameLength)
            {
                return Results.BadRequest(new { error = $"Çeviri adı en çok {MaxNameLength} karakter olabilir.", code = "TRANSLATION_NAME_TOO_LONG" });
            }

            if (description is not null && description.Length > MaxDescriptionLength)
            {
                return Results.BadRequest(new { error = $"Çeviri açıklaması en çok {MaxDescriptionLength} karakter olabilir.", code = "TRANSLATION_DESCRIPTION_TOO_LONG" });
            }

            // Ids are trimmed but type and locale must already match exactly; items with the same
            // key overwrite each other, last one wins, e.g. "p1 " and "p1" for "en" become one
            // key.
            normalized[(i.EntityType, i.EntityId.Trim(), i.Locale)] = (name, description);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Existence checks and writes share this serializable transaction so the targets verified
        // below are the ones the writes see.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        try
        {
            // Hedef varlık tenant'a (dal-kapsamlı türlerde ayrıca şu anki dala) ait olmalı;
            // bulunamayan kayıt hata olur.
            foreach (var group in normalized.Keys.GroupBy(k => k.Type))
            {
                var ids = group.Select(k => k.EntityId).Distinct(StringComparer.Ordinal).ToArray();
                var count = await CountExistingAsync(conn, tx, group.Key, ids, scope, ct);

                // Ids are distinct, so the count matches only when every id finds a row in scope;
                // one missing or out-of-scope id rejects the whole batch before any write.
                if (count != ids.Length)
                {
                    tx.Rollback();
                    return Results.BadRequest(new
                    {
                        error = "Çevirisi kaydedilen kayıtlardan biri bulunamadı (silinmiş olabilir). Listeyi yenileyin.",
                        code = "TRANSLATION_ENTITY_NOT_FOUND"
                    });
                }
            }

            var saved = 0;
            var cleared = 0;

            // saved counts upsert statements run, while cleared adds the rows actually deleted, so
            // clearing a translation that never existed adds 0.
            foreach (var (key, (name, description)) in normalized)
            {
                var p = new
                {
                    TenantId = scope.TenantId,
                    EntityType = key.Type,
                    EntityId = key.EntityId,
                    Locale = key.Locale
                };

                // Ad ve açıklama boşsa çeviri satırı silinir.
                if (name is null && description is null)
                {
                    cleared += await conn.ExecuteAsync(new CommandDefinition("""
                        DELETE FROM content_translations WHERE tenant_id=@TenantId AND entity_type=@EntityType AND entity_id=@EntityId AND locale=@Locale
                        """, p, tx, cancellationToken: ct));
                }
                else
                {
                    // ON CONFLICT needs a unique constraint or index over (tenant_id, entity_type,
                    // entity_id, locale); on conflict the existing row takes the new name,
                    // description and audit fields.
                    await conn.ExecuteAsync(new CommandDefinition("""
                        INSERT INTO content_translations (tenant_id, entity_type, entity_id, locale, name, description, updated_at, updated_by)
                        VALUES (@TenantId, @EntityType, @EntityId, @Locale, @Name, @Description, @Now, @UserId)
                        ON CONFLICT (tenant_id, entity_type, entity_id, locale) DO UPDATE SET
                          name = excluded.name, description = excluded.description, updated_at = excluded.updated_at, updated_by = excluded.updated_by
                        """, new
                    {
                        p.TenantId,
                        p.EntityType,
                        p.EntityId,
                        p.Locale,
                        Name = name,
                        Description = description,
                        Now = now,
                        UserId = scope.UserId
                    }, tx, cancellationToken: ct));

                    saved++;
                }
            }

            tx.Commit();
            return Results.Ok(new { saved, cleared });
        }
        catch
        {
            // Any failure during the checks or writes undoes every statement of the batch before
            // the exception is rethrown.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns the total matching rows across chunks, e.g. 1,234 ids run as 500, 500 and 234 and
    /// the three counts are summed.
    /// </summary>
    private static async Task<int> CountExistingAsync(IDbConnection conn, IDbTransaction tx, string type, string[] ids,
        AuthenticatedScope scope, CancellationToken ct)
    {
        // Throws for an unknown type; SaveAsync only reaches here after IsKnown has accepted every
        // type.
        var sql = TranslatableEntity.ExistenceSql(type);
        var found = 0;

        foreach (var chunk in ids.Chunk(IdChunk))
        {
            // Both tenant and branch are passed for every type, even though only some of the SQL
            // texts use the branch.
            found += (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql,
                new { TenantId = scope.TenantId, BranchId = scope.BranchId, Ids = chunk }, tx, cancellationToken: ct));
        }

        return found;
    }

    /// <summary>Boş/yalnız boşluk → null (çeviri satırı yok demek); boşluk kırpılır; kontrol karakterleri silinir.</summary>
    internal static string? Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Line feeds survive but every other control character, including carriage return and tab,
        // is removed before trimming: "  Soup\r\n " becomes "Soup".
        var cleaned = new string(s.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Positional properties use the snake_case column names so Dapper can map the product query's
    /// columns onto them.
    /// </summary>
    private sealed record ProductRow(string id, string name, string? description, string? category_id);
}

/// <summary>
/// Çeviri hedef dilleri; <c>tr</c> kaynak dildir ve değerleri ana tablolarda durur.
/// </summary>
public static class ContentLocales
{
    public const string Source = "tr";

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "EN" or "en-US" is not accepted.
    /// </summary>
    public static readonly IReadOnlyList<string> Translatable = new[] { "en", "ar" };

    public static bool IsTranslatable(string? locale) => locale is not null && Translatable.Contains(locale, StringComparer.Ordinal);
}

/// <summary>Çevrilebilir içerik türleri.</summary>
public static class TranslatableEntity
{
    public const string Product = "product";
    public const string Category = "category";
    public const string ModifierGroup = "modifier_group";
    public const string ModifierOption = "modifier_option";
    public const string Menu = "menu";
    public const string Bundle = "bundle";
    public const string BundleSlot = "bundle_slot";

    /// <summary>
    /// The list IsKnown checks against; a new type also needs a branch in ExistenceSql, or saves of
    /// that type throw there.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Product, Category, ModifierGroup, ModifierOption, Menu, Bundle, BundleSlot
    };

    /// <summary>
    /// Ordinal comparison, so type strings must match the constants exactly in lower case.
    /// </summary>
    public static bool IsKnown(string? type) => type is not null && All.Contains(type, StringComparer.Ordinal);

    /// <summary>Yalnız ürün ve paket açıklama taşır.</summary>
    public static bool HasDescription(string? type) => type is Product or Bundle;

    /// <summary>Tip başına "hedef VAR ve bu tenant'a (dal-kapsamlı türlerde şu anki dala) ait" kontrolü.</summary>
    internal static string ExistenceSql(string type) => type switch
    {
        Product => """SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids""",
        Category => """SELECT COUNT(*) FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids""",
        ModifierGroup => """SELECT COUNT(*) FROM restaurant_modifier_groups WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids""",
        ModifierOption => """SELECT COUNT(*) FROM restaurant_modifier_options WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids""",
        Menu => """SELECT COUNT(*) FROM restaurant_menus WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND id IN @Ids""",
        Bundle => """SELECT COUNT(*) FROM product_bundles WHERE tenant_id=@TenantId AND deleted_at IS NULL AND (branch_id IS NULL OR branch_id=@BranchId) AND id IN @Ids""",
        BundleSlot => """SELECT COUNT(*) FROM product_bundle_slots s JOIN product_bundles b ON b.id = s.bundle_id WHERE b.tenant_id=@TenantId AND b.deleted_at IS NULL AND (b.branch_id IS NULL OR b.branch_id=@BranchId) AND s.id IN @Ids""",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };
}

/// <summary>
/// Bir dildeki ad/açıklama çevirisi.
/// </summary>
public sealed record LocalizedText(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description);
