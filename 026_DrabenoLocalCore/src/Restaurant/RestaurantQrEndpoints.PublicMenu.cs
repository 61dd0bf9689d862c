using Drabeno.LocalCore.Catalog.ImageMatching;
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Printing;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Localization;
using Microsoft.AspNetCore.RateLimiting;
using Npgsql;
using static Drabeno.LocalCore.Restaurant.RestaurantQrSecurity;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR sipariş / menü uç noktaları — RestaurantEndpoints'ten ayrıştırıldı.
/// </summary>
public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Herkese açık (token doğrulamalı) menünün ortak gövdesi — kategori, ürün, modifier,
    /// önerme, marka, açık/kapalı durumu. Liste ucu ve QR menü ucu AYNI gövdeyi üretir;
    /// alan değişikliği tek yere gider.
    /// </summary>
    private static async Task<PublicMenuView> BuildPublicMenuAsync(
        IDbConnection conn, SqlDialect dialect, QrConfigRow config, string token,
        DateTimeOffset now, TimeZoneInfo timeZone, ILoggerFactory loggers, CancellationToken ct)
    {
        // The menu id is resolved for this moment from the branch, the config's menu and its table
        // or hall, so the same token can yield a different menu at another time.
        var menuId = await QrMenuResolver.ResolveMenuIdAsync(conn, null, config.branch_id, config.menu_id, config.MenuTableId, now, ct, config.MenuHallId);
        var productRows = await QrMenuResolver.LoadProductsAsync(conn, null, config.tenant_id, config.branch_id, menuId, null, ct);
        // Çeviri haritaları — boş gövdeden farksız; okuyamayan tablo yerel QR'ı zehirlemez
        var translations = await ContentTranslationSet.LoadOrEmptyAsync(
            conn, null, config.tenant_id,
            loggers.CreateLogger("Drabeno.LocalCore.Restaurant.QrPublicMenu"), ct);
        // Escaped once and reused in every image URL, so a token with reserved characters survives
        // the query string.
        var encodedToken = Uri.EscapeDataString(token);
        var categoryImages = await QrMenuBranding.LoadCategoryImagesAsync(conn, null, config.tenant_id, ct);
        var categories = (await QrMenuResolver.BuildCategoriesAsync(conn, null, config.tenant_id, menuId, productRows, ct))
            .Select(c => new
            {
                Id = c.Id,
                c.Name,
                I18n = translations.For("category", c.Id),
                ImageUrl = categoryImages.TryGetValue(c.Id, out var catImg)
                    ? $"/public/restaurant/product-images/{catImg}?token={encodedToken}&size=l"
                    : null
            }).ToArray();
        var (groupsByProduct, groupDict) = await QrMenuEnrichment.LoadModifierGroupsAsync(conn, null, config.tenant_id, productRows, ct);
        // Happy hour — ham ve indirimli fiyat + yüzde etiketi (QrHappyHour)
        var happyHour = await QrMenuEnrichment.LoadHappyHourAsync(conn, null, config.tenant_id, config.branch_id, productRows, now, timeZone, ct);
        // Hasar-tükendi ürünler — menüde 'bitti' rozeti + sepet/sipariş reddi
        var soldOut = await QrMenuEnrichment.LoadSoldOutAsync(conn, null, dialect, config.tenant_id, now, ct);
        // Materialized with ToList so the digest and the body serialize the same product objects.
        var products = productRows.Select(p =>
        {
            // With no happy-hour entry, hhPct stays 0. Zero means no discount: the price is the
            // plain customer price, and regularPrice and happyHourPct are null.
            happyHour.TryGetValue(p.id, out var hhPct);
            // Fiyat müşterinin gördüğü rakam; indirim varsa ham fiyat ayrıca gösterilir.
            return new
            {
                Id = p.id,
                DisplayName = p.DisplayName,
                p.category_id,
                p.unit,
                // VAT dâhil menü fiyatı; dokunmatik tarafı aynı rakamı sepete koyar
                price = p.CustomerPrice(QrMenuEnrichment.ApplyHappyHour(p.EffectivePrice, hhPct)),
                // İndirim kapalıysa alanlar YOK — eski istemciye dokunma
                regularPrice = hhPct > 0 ? p.CustomerPrice(p.EffectivePrice) : (long?)null,
                happyHourPct = hhPct > 0 ? (int?)hhPct : null,
                p.description,
                ImageUrl = string.IsNullOrWhiteSpace(p.image_path)
                    ? null
                    : $"/public/restaurant/product-images/{p.image_path}?token={encodedToken}",
                ModifierGroupIds = groupsByProduct.TryGetValue(p.id, out var gids) ? gids : [],
                I18n = translations.For("product", p.id),
                SoldOut = soldOut.Contains(p.id),
                // ÜRÜN PROFİLİ — alerjen/etiket, kalori kcal, hazırlık dakikası,
                // öne çık bayrağı.
                p.Allergens,
                p.DietTags,
                p.CaloriesKcal,
                p.PrepMinutes,
                p.Featured
            };
        }).ToList();
        var brandingView = await QrMenuBranding.LoadAsync(conn, null, config.tenant_id, config.branch_id, ct);
        // Branding stays null when nothing is configured. Logo and cover URLs are null
        // individually when their paths are null, and only the cover asks for the large size.
        var branding = brandingView == null ? null : new
        {
            brandingView.AccentColor,
            LogoUrl = brandingView.LogoPath == null ? null : $"/public/restaurant/product-images/{brandingView.LogoPath}?token={encodedToken}",
            CoverUrl = brandingView.CoverPath == null ? null
                : $"/public/restaurant/product-images/{brandingView.CoverPath}?token={encodedToken}&size=l"
        };
        // Önerme — liste ucu bu gövdeyi tükettiği için kart AYNEN oradan tüketilir (z5i)
        var productIds = productRows.Select(x => x.id).ToHashSet(StringComparer.Ordinal);
        var suggestions = QrMenuSuggestions.ToPayload(
            await QrMenuSuggestions.LoadAsync(conn, null, config.tenant_id, config.branch_id, productIds, ct));
        // Seçenekli modifier — tam şema (ad, zorunluluk/limit, seçenekler+delta)
        var modifierGroups = groupDict.Values.Select(g => new
        {
            Id = g.Id,
            Name = g.Name,
            SelectionType = g.SelectionType,
            MinSelect = g.MinSelect,
            MaxSelect = g.MaxSelect,
            I18n = translations.For("modifier_group", g.Id),
            // Grup gövdesi: seçenek varlıkları
            Options = g.Options.Select(o => new { o.Id, o.Name, o.PriceDelta, o.IsDefault, I18n = translations.For("modifier_option", o.Id) }).ToList()
        }).ToList();
        // LEFT JOINs keep the branch row when the table, hall or menu id is null or has no match.
        // info is null only when the branch row itself is missing, hence the null-conditional
        // reads below.
        var info = await conn.QuerySingleOrDefaultAsync<PublicMenuInfoRow>(new CommandDefinition(
            """
            SELECT b.name AS branch_name, t.name AS table_name, h.name AS table_hall_name, vh.name AS venue_hall_name, m.name AS menu_name
              FROM branches b
              LEFT JOIN restaurant_tables t ON t.id = @TableId
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
              LEFT JOIN restaurant_halls vh ON vh.id = @HallId
              LEFT JOIN restaurant_menus m ON m.id = @MenuId
             WHERE b.id=@BranchId
            """,
            new { BranchId = config.branch_id, TableId = config.table_id, HallId = config.MenuHallId, MenuId = menuId }, cancellationToken: ct));
        // Açık adisyon (QR bu adisyonu ALIR, yenisini açmaz; yoksa checkId null kalır)
        var openCheckId = config.table_id is null
            ? null
            : await FindOpenTableCheckIdAsync(conn, null, config.table_id, ct);
        // Sipariş güvenliği — tesis güvenlik ayarları + masa hâli + garson aktifliği toplanır,
        // tek akışla karara bağlanır
        var security = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, config.branch_id, ct);
        // Short-circuits when there is no table, so venue and table-less QRs report tableOpen
        // false without a query.
        var tableOpen = config.table_id is not null
            && await RestaurantQrSecurity.IsTableOpenAsync(conn, null, config.table_id, openCheckId, ct);
        // Evaluated for every QR, not just dine-in, so Evaluate always receives a user-activity
        // result.
        var userActive = await RestaurantQrSecurity.IsServiceUserActiveAsync(conn, null, config.tenant_id, config.service_user_id, ct);
        var ordering = RestaurantQrSecurity.Evaluate(config.ordering_enabled != 0, security, now,
            config.table_id is not null, tableOpen, userActive);
        // Çağrı bayrakları mod kapısından geçer: Takeaway QR'ı bitli bir config satırıyla
        // bile garsonu arayamaz
        var serviceCallsEnabled = config.IsDineIn && config.service_calls_enabled != 0;
        // Hesap isteme: çağrı butonuyla AYNI mod kapısından geçer. Tek kaynak:
        // FloorEndpoints.IsCheckRequestEnabledAsync (yalnız çağrılar açıkken DB'ye gidilir).
        var billRequestEnabled = serviceCallsEnabled
            && await RestaurantFloorEndpoints.IsCheckRequestEnabledAsync(conn, null, config.branch_id, ct);
        // The open-table requirement applies only to dine-in QRs, whatever the branch setting.
        var requireOpenTable = config.IsDineIn && security.RequireOpenTable;
        // Masa/koltuk seçimi — yalnız bölge QR'ında ve sipariş açıkken
        var venueTables = config.IsVenue && ordering.Enabled
            ? (await QrVenueTables.LoadAsync(conn, null, config.tenant_id, config.branch_id, config.hall_id, ct))
                .Select(t => new { t.Id, t.Name, t.HallName }).ToArray()
            : null;
        // The digest covers the shared body only. checkId, sessionTableId and session are added
        // per request after the build, so they never change the version and both endpoints report
        // the same digest for the same data.
        var scope = config.EffectiveScope;
        // Digest tüm DİĞER gövde alanlarından; bölge alanları yalnız VENUE kapsamında girer
        var digest = QrMenuDigest.Short(new
        {
            info?.branch_name, info?.table_name, info?.hall_name, info?.menu_name,
            menuI18n = translations.For("menu", menuId),
            dineIn = config.IsDineIn,
            categories, products, modifierGroups, suggestions, branding,
            ordering.Enabled, ordering.Reason, requireOpenTable, tableOpen,
            serviceCallsEnabled, billRequestEnabled, ordering.Message,
            orderWindow = new { from = security.OrderWindowFrom, until = security.OrderWindowUntil },
            venue = scope == "VENUE" ? new { scope, tables = venueTables } : null
        });
        // body: tek dönüşte tüm veri — liste ucuyla AYNI veri (z5i), body artık tek gövde
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["branchName"] = info?.branch_name,
            ["tableName"] = info?.table_name,
            ["hallName"] = info?.hall_name,
            ["menuName"] = info?.menu_name,
            // Menü adının çevirisi — default gövdesiyle AYRI alanda
            ["menuI18n"] = translations.For("menu", menuId),
            ["scope"] = scope,
            ["tables"] = venueTables,
            ["dineIn"] = config.IsDineIn,
            ["categories"] = categories,
            ["products"] = products,
            ["modifierGroups"] = modifierGroups,
            ["suggestions"] = suggestions,
            ["branding"] = branding,
            ["orderingEnabled"] = ordering.Enabled,
            ["orderingClosedReason"] = ordering.Reason,
            ["orderingClosedMessage"] = ordering.Message,
            ["requireOpenTable"] = requireOpenTable,
            ["tableOpen"] = tableOpen,
            ["serviceCallsEnabled"] = serviceCallsEnabled,
            ["billRequestEnabled"] = billRequestEnabled,
            ["digest"] = digest
        };
        // The body is a mutable dictionary so the menu endpoint can add per-request keys after the
        // digest is taken.
        return new PublicMenuView(body, digest, openCheckId, security);
    }

    /// <summary>
    /// Herkese açık menü — token ile doğrulanır (kullanıcı oturumu gerekmez). Menü görünümü
    /// şube/masa kaydının çözülmüş menüsünden okunur (bkz. QrMenuResolver.ResolveMenuIdAsync).
    /// </summary>
    private static async Task<IResult> PublicMenuAsync(
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock,
        ILoggerFactory loggers, CancellationToken ct)
    {
        // Only the first token query value is considered once stringified; a blank token is
        // rejected before any database work.
        var token = http.Request.Query["token"].ToString();
        if (string.IsNullOrWhiteSpace(token))
            return Results.BadRequest(new { error = "Geçersiz istek." });
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        var config = await LoadConfigAsync(conn, null, token, ct);
        // An unknown token and a disabled config give the same 404 and QR_INVALID code.
        if (config is null || config.is_enabled == 0) return Results.NotFound(new { error = "Menü bulunamadı veya kapalı.", code = "QR_INVALID" });

        var view = await BuildPublicMenuAsync(conn, dialect, config, token, now, clock.LocalTimeZone, loggers, ct);
        // Menü yenilemesi (?refresh=1) sayaca girmez — sık gelen yenilemeler tarama adedini şişirirdi.
        if (!IsLiveRefresh(http))
        {
            // The scan is counted after the menu is built, so a failed build does not count. The
            // timestamp is stored as an ISO 8601 round-trip string.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_qr_configs SET scan_count = scan_count + 1, last_scanned_at=@Now WHERE id=@Id",
                new { Now = now.ToString("O"), Id = config.id }, cancellationToken: ct));
        }
        // Tarayıcı cookie'si bu QR açılışına aitse aynı cihaz oturumu korunur; aksi hâlde
        // yeni oturum alır.
        var presentedSessionId = RestaurantQrSecurity.ReadSessionId(http);
        // Bölge QR'ında mevcut oturumun bağlı adisyonu kullanılır; yoksa masanın açık adisyonu.
        string? refreshedCheckId = view.OpenCheckId;
        // With no cookie, or on a non-venue QR, refreshedCheckId stays the table's open check
        // found during the build.
        if (config.IsVenue && presentedSessionId is not null)
            refreshedCheckId = await RestaurantQrSecurity.OpenBoundCheckAsync(
                conn, null, presentedSessionId, config.id, ct);
        // Runs on every menu load, including refreshes. The presented cookie id is passed so the
        // same device keeps its session when it matches this QR.
        var session = await RestaurantQrSecurity.IssueOrRefreshAsync(
            conn, null, presentedSessionId,
            config.tenant_id, config.branch_id, config.id, refreshedCheckId,
            view.Security, now, ct);
        // Reloaded after issuing so the check and table come from the stored session row rather
        // than the values passed in.
        var sessionRow = await RestaurantQrSecurity.LoadAsync(conn, null, session.Id, ct);
        // Oturumun adisyonu öncelikli; yoksa masanın açık adisyonu
        var sessionCheckId = sessionRow?.check_id;
        // The session's bound check wins. If the session has none, the table's open check is used;
        // both may be null.
        view.Body["checkId"] = sessionCheckId ?? view.OpenCheckId;
        // Koltuk oturumu body'ye kendi bağlı masasını ekler
        if (config.IsVenue)
            view.Body["sessionTableId"] = sessionRow?.table_id;
        view.Body["session"] = new { id = session.Id, expiresAt = session.Expires };
        // Canlı menü cevabı ara katmanda/önyüzde bayat kalamaz
        http.Response.Headers.CacheControl = "no-store";
        return Results.Ok(view.Body);
    }

    /// <summary>İstekteki canlı menü yenilemesi mi? Tarama adedini şişirmemek için ortak
    /// yardımcı.</summary>
    internal static bool IsLiveRefresh(HttpContext http) =>
        http.Request.Query["refresh"].ToString() == "1"
        || http.Request.Headers["X-Qr-Refresh"].ToString() == "1";

    /// <summary>
    /// Canlı menü veri sürümü (sıfır yazım). Önbellekte sürüm varsa hemen döner; yoksa
    /// menü gövdesi kurulup digest'i önbelleğe yazılır.
    /// </summary>
    private static async Task<IResult> PublicMenuVersionAsync(
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock,
        ILoggerFactory loggers, CancellationToken ct)
    {
        var token = http.Request.Query["token"].ToString();
        if (string.IsNullOrWhiteSpace(token))
            return Results.BadRequest(new { error = "Geçersiz istek." });
        var now = clock.GetUtcNow();

        // Bütün 200'ler canlı sürüm cümlesidir — ara katmanda saklanırsa eski sürüm dönebilirdi.
        http.Response.Headers.CacheControl = "no-store";
        // A cache hit answers without opening a connection. generatedAt is still the current time,
        // not the time the digest was computed.
        if (QrMenuVersionCache.TryGet(token, out var cachedVersion))
            return Results.Ok(new { version = cachedVersion, generatedAt = now });
        // Read before the config load and menu build. Set receives this generation rather than the
        // current one, so the stored digest stays tied to the cache state from when loading began.
        var fillGeneration = QrMenuVersionCache.Generation;

        using var conn = factory.Create();
        conn.Open();
        var config = await LoadConfigAsync(conn, null, token, ct);
        if (config is null || config.is_enabled == 0)
            return Results.NotFound(new { error = "Menü bulunamadı veya kapalı.", code = "QR_INVALID" });

        // Cookie tohumlaması ve scan_count artışı burada yan etki olarak yaşamaz.
        var view = await BuildPublicMenuAsync(conn, dialect, config, token, now, clock.LocalTimeZone, loggers, ct);
        // Only this endpoint fills the version cache; the full menu endpoint never writes it.
        QrMenuVersionCache.Set(token, view.Digest, fillGeneration);
        return Results.Ok(new { version = view.Digest, generatedAt = now });
    }

    /// <summary>Masanın AÇIK adisyonunun id'si (yoksa null) — kamusal QR uçlarının bağlamı
    /// (QR açık adisyonu ALIR, yenisini açmaz; menü/ödeme bu adisyona).</summary>
    private static Task<string?> FindOpenTableCheckIdAsync(
        IDbConnection conn, IDbTransaction? tx, string tableId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM restaurant_checks WHERE table_id=@TableId AND lifecycle_status='Open' ORDER BY opened_at, id LIMIT 1",
            new { TableId = tableId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Menüdeki ürün görseli (token ile). size=l → ~960px kart görünümü; aksi hâlde
    /// ~320px izgara küçük resmi. Kamuya açık olduğu için yalnız ürün görselleri.
    /// </summary>
    private static async Task<IResult> PublicProductImageAsync(
        string fileName, IDbConnectionFactory factory, IAppDataPaths appDataPaths,
        HttpContext http, CancellationToken ct)
    {
        var token = http.Request.Query["token"].ToString();
        // Every rejection on this endpoint answers 404, including a missing token, unlike the 400
        // on the menu endpoints.
        if (string.IsNullOrWhiteSpace(token)) return Results.NotFound();
        var name = fileName?.Trim() ?? string.Empty;
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        // The extension is lowercased only for the lookup; the original casing of the name is
        // still used for the store and file path.
        var id = name.Length > ext.Length ? name[..^ext.Length] : string.Empty;
        // Only a 26-character ASCII letter/digit id with an allowed extension passes. Separators,
        // dots and spaces are rejected before the name is joined to the image directory at the
        // Path.Combine below. Example: "abc.PNG" gives ext ".png" and id "abc" (length 3), so it
        // returns 404. A bare ".png" gives an empty id.
        if (id.Length != 26 || !id.All(char.IsAsciiLetterOrDigit) || !AllowedImageExtensions.TryGetValue(ext, out var contentType))
            return Results.NotFound();
        string? tenantId;
        // The connection is used only to resolve the tenant and is disposed before the image
        // fetch, so it is not held during file or shared-store work.
        using (var conn = factory.Create())
        {
            conn.Open();
            var config = await LoadConfigAsync(conn, null, token, ct);
            if (config is null || config.is_enabled == 0) return Results.NotFound();
            tenantId = config.tenant_id;
        }
        // Görsel yerelde yoksa paylaşılan depodan yerel kopyası sağlanır.
        var image = await SharedImageStore.EnsureLocalCopyAsync(factory, "product", tenantId!, appDataPaths.ProductImagesDirectory, name, ct);
        if (!image.Found) return Results.NotFound();
        // Set before the content branch, so memory bytes, thumbnails and the original file all get
        // the same one-hour public cache. The menu JSON, by contrast, is no-store.
        http.Response.Headers.CacheControl = "public, max-age=3600";
        if (image.MemoryContent is not null)
            return Results.Bytes(image.MemoryContent, contentType);
        var filePath = System.IO.Path.Combine(appDataPaths.ProductImagesDirectory, name);
        // Only the exact value "l" selects 960px; any other or missing size gives 320px.
        var large = string.Equals(http.Request.Query["size"].ToString(), "l", StringComparison.Ordinal);
        var thumb = large
            ? await ImageThumbnailCache.TryGetOrCreateAsync(filePath, appDataPaths.ThumbnailCacheDirectory, "PRODUCT:" + name, ct, 960)
            : await ImageThumbnailCache.TryGetOrCreateAsync(filePath, appDataPaths.ThumbnailCacheDirectory, "PRODUCT:" + name, ct, 320);
        // If no thumbnail could be produced, the original file is sent with the content type of
        // its extension.
        return thumb is not null
            ? Results.File(thumb.Value.Path, thumb.Value.ContentType)
            : Results.File(filePath, contentType);
    }

    /// <summary>Herkese açık self sipariş — token sorgudan, oturum cihaz çerezinden okunur.</summary>
    private static Task<IResult> PublicSelfOrderAsync(
        SelfOrderRequest request, IDbConnectionFactory factory, SqlDialect dialect,
        IPrinterResolver resolver, PrintJobQueueSignal signal, HttpContext http, TimeProvider clock,
        CancellationToken ct) =>
        SelfOrderByTokenAsync(http.Request.Query["token"].ToString(), request, factory, dialect, resolver, signal, clock, ct,
            new SessionRequirement(true, RestaurantQrSecurity.ReadSessionId(http), null));
}
