/*
 * Serves the authenticated endpoints that edit a QR menu's branding (logo path, cover path, accent
 * color) for one tenant and branch, plus one image per category for the tenant. Each request takes
 * tenant and branch from the signed-in user's AuthenticatedScope and opens its own connection.
 * Writes, their SharedImageStore save or delete, and the reload of the result all run inside one
 * transaction. Uploaded images arrive as base64 plus an extension, are checked against the
 * extension table and the 2 MB cap, and get a fresh ULID-based file name in the "product" image
 * scope. The local disk cache is written or pruned only after commit.
 */
using System.Data;
using System.IO;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Restaurant;

// QR menü markalama: müşterinin telefonunda açılan halka açık QR menü sayfasındaki
// restoran logosu, kapak görseli ve vurgu rengi ile kategori görselleri. Uç noktalar
// `/restaurant/...` rotalarında yaşar; kiracı ve şube, oturum açmış kullanıcının
// kapsamından alınır.
//
// Görseller `product` görsel kapsamında saklanır.
public static partial class QrMenuBranding
{
    /// <summary>
    /// Matched by ColumnFor after trimming and lowercasing, so " Logo " from a route or body
    /// selects logo_path.
    /// </summary>
    public const string KindLogo = "logo";
    public const string KindCover = "cover";

    // Bulut tarafında marka görsellerinin ve kategori görsellerinin anahtarları.
    public const string CloudLogoKey = "brand-logo";
    public const string CloudCoverKey = "brand-cover";
    public const string CloudCategoryKeyPrefix = "cat-";

    // Marka görselleri için çözünürlük tavanı.
    public const int CoverMaxDimension = 960;

    // Yüklenen ham (base64-çözülmüş) görsel boyutu üst sınırı: 2 MB.
    private const int MaxImageSourceBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Accepts exactly '#' followed by six hex digits, so shorthand "#abc" and eight-digit
    /// "#1F3358FF" are both rejected.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex HexColor();

    /// <summary>
    /// Keys include the leading dot, so a request extension of "png" fails lookup while ".PNG "
    /// passes once trimmed and lowercased. The value becomes the content type handed to
    /// SharedImageStore.SaveAsync.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp"
    };

    // qr_menu_branding'in tek SELECT'i — logo, kapak ve renk; hepsi boşsa null.
    public static async Task<QrMenuBrandingView?> LoadAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
    {
        // The aliases match the Row property names so Dapper can fill them. At most one row is
        // expected per tenant and branch, which is the same key the upsert's ON CONFLICT uses.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            """
            SELECT logo_path AS "LogoPath", cover_path AS "CoverPath", accent_color AS "AccentColor"
              FROM qr_menu_branding WHERE tenant_id=@TenantId AND branch_id=@BranchId
            """,
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        if (row is null) return null;
        // Each field is trimmed, and blank values become null before the view's IsEmpty check.
        // This makes a row whose columns were all cleared read the same as having no row at all.
        var view = new QrMenuBrandingView(NullIfBlank(row.LogoPath), NullIfBlank(row.CoverPath), NullIfBlank(row.AccentColor));
        return view.IsEmpty ? null : view;
    }

    /// <summary>
    /// Used for both reads and request input, so "  #1F3358 " becomes "#1F3358" and "   " becomes
    /// null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ---------------------------------------------------------- uç noktalar

    public static IEndpointRouteBuilder MapRestaurantQrBrandingEndpoints(this IEndpointRouteBuilder app)
    {
        // All seven routes require the "restaurant.menu.manage" policy. The five mutating routes
        // also carry QrMenuPublishTriggerFilter, while the two GET routes do not.
        app.MapGet("/restaurant/qr-branding", GetAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/restaurant/qr-branding", PutAsync).AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/qr-branding/image", UploadImageAsync).AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .RequireAuthorization("restaurant.menu.manage");
        app.MapDelete("/restaurant/qr-branding/image/{kind}", ClearImageAsync).AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/qr-category-images", ListCategoryImagesAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/qr-category-images/{categoryId}", UploadCategoryImageAsync).AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .RequireAuthorization("restaurant.menu.manage");
        app.MapDelete("/restaurant/qr-category-images/{categoryId}", ClearCategoryImageAsync).AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .RequireAuthorization("restaurant.menu.manage");
        return app;
    }

    /// <summary>
    /// A null view still yields an object with three null fields, so clients get the same shape
    /// whether or not branding exists.
    /// </summary>
    private static object ToDto(QrMenuBrandingView? v) => new { logoPath = v?.LogoPath, coverPath = v?.CoverPath, accentColor = v?.AccentColor };

    /// <summary>
    /// Produces a 400 response carrying a human-readable Turkish message and a stable errorCode for
    /// the client.
    /// </summary>
    private static IResult Invalid(string message, string code) => TypedResults.BadRequest(new { error = message, errorCode = code });

    private static async Task<IResult> GetAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A single read, so no transaction is opened here.
        return TypedResults.Ok(ToDto(await LoadAsync(conn, null, scope.TenantId, scope.BranchId, ct)));
    }

    private static async Task<IResult> PutAsync(UpdateQrMenuBrandingRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // A blank or missing color is not an error: it reaches the upsert as null and clears
        // accent_color. For example, " #1F3358" trims, matches and is stored as "#1f3358".
        var color = NullIfBlank(request.AccentColor);
        // Validation runs before any connection is opened, so a bad color touches no data.
        if (color is not null && !HexColor().IsMatch(color)) return Invalid("Renk #RRGGBB biçiminde olmalı (ör. #1F3358).", "QR_BRANDING_COLOR_INVALID");
        color = color?.ToLowerInvariant();

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        await UpsertAsync(conn, tx, scope, "accent_color", color, now, ct);
        // Reloading inside the same transaction returns the row as just written, including logo
        // and cover paths this request did not change.
        var view = await LoadAsync(conn, tx, scope.TenantId, scope.BranchId, ct);
        tx.Commit();
        return TypedResults.Ok(ToDto(view));
    }

    private static async Task<IResult> UploadImageAsync(UploadQrMenuBrandingImageRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, IAppDataPaths paths, TimeProvider clock, CancellationToken ct)
    {
        // Kind is validated first. ColumnFor returns only "logo_path" or "cover_path", and those
        // are the only strings that reach the interpolated SQL in CurrentPathAsync and UpsertAsync
        // from here.
        var column = ColumnFor(request.Kind);
        if (column is null) return Invalid("Görsel türü logo ya da cover olmalı.", "QR_BRANDING_KIND_INVALID");

        var ext = request.Extension?.Trim().ToLowerInvariant();
        if (ext is null || !AllowedImageExtensions.TryGetValue(ext, out var contentType))
            return Invalid("Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.", "INVALID_IMAGE_EXTENSION");

        byte[] bytes;
        // A null Base64 becomes "" and decodes to zero bytes, which the next check rejects.
        try { bytes = Convert.FromBase64String(request.Base64 ?? ""); }
        catch (FormatException) { return Invalid("Görsel verisi geçerli bir base64 içeriği değil.", "INVALID_IMAGE_DATA"); }
        // The cap is 2,097,152 decoded bytes, so a 2,097,153-byte image is refused. An empty
        // decode returns the same IMAGE_TOO_LARGE code.
        if (bytes.Length == 0 || bytes.Length > MaxImageSourceBytes)
            return Invalid("Görsel dosyası çok büyük (üst sınır 2 MB).", "IMAGE_TOO_LARGE");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // A new ULID per upload means the new file never shares a name with the previous one. The
        // old file can then be deleted separately without overwriting the new one.
        var fileName = Ulid.NewUlid(now) + ext;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The previous path must be read before the upsert replaces it, or the old image could not
        // be found to delete.
        var previous = await CurrentPathAsync(conn, tx, scope, column, ct);
        await UpsertAsync(conn, tx, scope, column, fileName, now, ct);
        await SharedImageStore.SaveAsync(conn, tx, "product", scope.TenantId, fileName, contentType, bytes, now, ct);
        if (previous is not null) await SharedImageStore.DeleteAsync(conn, tx, "product", scope.TenantId, previous, ct);
        var view = await LoadAsync(conn, tx, scope.TenantId, scope.BranchId, ct);
        tx.Commit();

        // Cache writes happen only after Commit returns. If anything before it throws, the
        // disposed transaction is not committed and the disk cache is left untouched.
        SharedImageStore.TryWriteCache(paths.ProductImagesDirectory, fileName, bytes);
        if (previous is not null) DeleteCachedFile(paths, previous);

        return TypedResults.Ok(ToDto(view));
    }

    private static async Task<IResult> ClearImageAsync(string kind, ClaimsPrincipal user, IDbConnectionFactory factory, IAppDataPaths paths, TimeProvider clock, CancellationToken ct)
    {
        var column = ColumnFor(kind);
        if (column is null) return Invalid("Görsel türü logo ya da cover olmalı.", "QR_BRANDING_KIND_INVALID");

        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // When no image is stored, nothing is written or deleted and the current view is simply
        // returned. Repeating the DELETE therefore gives the same response.
        var previous = await CurrentPathAsync(conn, tx, scope, column, ct);
        if (previous is not null)
        {
            // The column is set to null rather than deleting the row, because the row also holds
            // the other image and the accent color.
            await UpsertAsync(conn, tx, scope, column, null, clock.GetUtcNow(), ct);
            await SharedImageStore.DeleteAsync(conn, tx, "product", scope.TenantId, previous, ct);
        }
        var view = await LoadAsync(conn, tx, scope.TenantId, scope.BranchId, ct);
        tx.Commit();
        if (previous is not null)
        {
            DeleteCachedFile(paths, previous);
        }

        return TypedResults.Ok(ToDto(view));
    }

    /// <summary>
    /// Returns null for null, blank or any other kind, which both image endpoints turn into
    /// QR_BRANDING_KIND_INVALID.
    /// </summary>
    private static string? ColumnFor(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        KindLogo => "logo_path",
        KindCover => "cover_path",
        _ => null
    };

    private static async Task<string?> CurrentPathAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string column, CancellationToken ct)
    {
        // Returns null both when the branch has no branding row and when the column is null.
        // NullIfBlank also maps a whitespace value to null.
        var path = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"SELECT {column} FROM qr_menu_branding WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return NullIfBlank(path);
    }

    // Tek sütunluk UPSERT — satır yoksa yalnızca bu sütunla eklenir, varsa
    // yalnızca istenen sütun excluded'dan güncellenir.
    private static Task UpsertAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string column, string? value, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO qr_menu_branding (tenant_id, branch_id, {column}, updated_at) VALUES (@TenantId, @BranchId, @Value, @Now)
            ON CONFLICT (tenant_id, branch_id) DO UPDATE SET {column}=excluded.{column}, updated_at=excluded.updated_at
            """,
            new { scope.TenantId, scope.BranchId, Value = value, Now = now }, tx, cancellationToken: ct));

    // ------------------------------------------------------------- kategori görselleri

    // categoryId → kategori görselinin dosya adı.
    public static async Task<Dictionary<string, string>> LoadCategoryImagesAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        // Scoped by tenant only, not branch, so every branch shares one image per category. Rows
        // for soft-deleted categories are included here.
        var rows = await conn.QueryAsync<(string CategoryId, string Path)>(new CommandDefinition(
            "SELECT category_id, image_path FROM qr_menu_category_images WHERE tenant_id=@TenantId", new { TenantId = tenantId }, tx, cancellationToken: ct));
        // Ordinal keys make category ids case-sensitive. ToDictionary would throw on a repeated
        // category id, which the (tenant_id, category_id) conflict key in the upsert keeps from
        // being inserted.
        return rows.ToDictionary(r => r.CategoryId, r => r.Path, StringComparer.Ordinal);
    }

    // Her kategori (silinmemiş) + görsel yolu (yoksa null) — panelde bir kategori listesi gerekiyor.
    private static async Task<IResult> ListCategoryImagesAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Both reads run without a transaction, one after the other on the same connection.
        var images = await LoadCategoryImagesAsync(conn, null, scope.TenantId, ct);
        // Only non-deleted categories are listed, in sort_order, then name, then id, so ties in
        // sort_order still come out in a stable order.
        var categories = await conn.QueryAsync<(string Id, string Name)>(new CommandDefinition(
            "SELECT id, name FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, name, id",
            new { TenantId = scope.TenantId }, cancellationToken: ct));
        // GetValueOrDefault gives null for categories with no image, and image rows for deleted
        // categories are simply never looked up.
        return TypedResults.Ok(new
        {
            items = categories.Select(c => new { categoryId = c.Id, name = c.Name, imagePath = images.GetValueOrDefault(c.Id) })
        });
    }

    private static async Task<IResult> UploadCategoryImageAsync(string categoryId, UploadCatalogImageBody request, ClaimsPrincipal user, IDbConnectionFactory factory, IAppDataPaths paths, TimeProvider clock, CancellationToken ct)
    {
        var ext = request.Extension?.Trim().ToLowerInvariant();
        if (ext is null || !AllowedImageExtensions.TryGetValue(ext, out var contentType))
            return Invalid("Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.", "INVALID_IMAGE_EXTENSION");

        byte[] bytes;
        try { bytes = Convert.FromBase64String(request.Base64 ?? ""); }
        catch (FormatException) { return Invalid("Görsel verisi geçerli bir base64 içeriği değil.", "INVALID_IMAGE_DATA"); }
        if (bytes.Length == 0 || bytes.Length > MaxImageSourceBytes)
            return Invalid("Görsel dosyası çok büyük (üst sınır 2 MB).", "IMAGE_TOO_LARGE");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var fileName = Ulid.NewUlid(now) + ext;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // The category must exist for this tenant and not be soft-deleted. Checking inside the
        // transaction keeps the check and the insert on one snapshot.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM categories WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = categoryId, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        // Returning here disposes the uncommitted transaction, so nothing from this request is
        // kept.
        if (exists == 0) return TypedResults.NotFound(new { error = "Kategori bulunamadı.", errorCode = "CATEGORY_NOT_FOUND" });

        // Unlike CurrentPathAsync, this result is not trimmed. Below, only null or "" count as "no
        // previous image".
        var previous = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT image_path FROM qr_menu_category_images WHERE tenant_id=@TenantId AND category_id=@Id",
            new { TenantId = scope.TenantId, Id = categoryId }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO qr_menu_category_images (tenant_id, category_id, image_path, updated_at) VALUES (@TenantId, @Id, @Path, @Now)
            ON CONFLICT (tenant_id, category_id) DO UPDATE SET image_path=excluded.image_path, updated_at=excluded.updated_at
            """,
            new { TenantId = scope.TenantId, Id = categoryId, Path = fileName, Now = now }, tx, cancellationToken: ct));
        await SharedImageStore.SaveAsync(conn, tx, "product", scope.TenantId, fileName, contentType, bytes, now, ct);
        if (!string.IsNullOrEmpty(previous)) await SharedImageStore.DeleteAsync(conn, tx, "product", scope.TenantId, previous, ct);
        // The dirty mark is written inside the same transaction, so it is committed together with
        // the image change or not at all.
        await QrMenuPublishRequests.MarkDirtyAsync(conn, tx, scope.TenantId, null, now, ct);
        tx.Commit();

        SharedImageStore.TryWriteCache(paths.ProductImagesDirectory, fileName, bytes);
        if (!string.IsNullOrEmpty(previous)) DeleteCachedFile(paths, previous);

        // The response carries the new file name directly instead of reloading the list.
        return TypedResults.Ok(new { categoryId, imagePath = fileName });
    }

    private static async Task<IResult> ClearCategoryImageAsync(string categoryId, ClaimsPrincipal user, IDbConnectionFactory factory, IAppDataPaths paths, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The commit below runs even when there was no image, in which case the transaction
        // contains only this read.
        var previous = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT image_path FROM qr_menu_category_images WHERE tenant_id=@TenantId AND category_id=@Id",
            new { TenantId = scope.TenantId, Id = categoryId }, tx, cancellationToken: ct));
        if (!string.IsNullOrEmpty(previous))
        {
            // The row is removed outright, since it holds nothing but the image path.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM qr_menu_category_images WHERE tenant_id=@TenantId AND category_id=@Id",
                new { TenantId = scope.TenantId, Id = categoryId }, tx, cancellationToken: ct));
            await SharedImageStore.DeleteAsync(conn, tx, "product", scope.TenantId, previous, ct);
            await QrMenuPublishRequests.MarkDirtyAsync(conn, tx, scope.TenantId, null, clock.GetUtcNow(), ct);
        }
        tx.Commit();
        if (!string.IsNullOrEmpty(previous))
        {
            DeleteCachedFile(paths, previous);
        }

        // Always reports a null imagePath, whether or not an image existed before.
        return TypedResults.Ok(new { categoryId, imagePath = (string?)null });
    }

    private static void DeleteCachedFile(IAppDataPaths paths, string fileName)
    {
        try
        {
            // Path.GetFileName drops any directory part of the stored value, so "a/b/x.png"
            // resolves to x.png inside ProductImagesDirectory.
            var full = Path.Combine(paths.ProductImagesDirectory, Path.GetFileName(fileName));
            // Only IOException is caught, so any other exception from deleting the file still
            // reaches the caller after the database change has committed.
            if (File.Exists(full)) File.Delete(full);
        }
        catch (IOException) { /* ön bellek temizliği yardımcıdır — sunucu imajı zaten silindi */ }
    }

    /// <summary>
    /// Dapper mapping target for LoadAsync, whose column aliases match these property names.
    /// </summary>
    private sealed class Row
    {
        public string? LogoPath { get; set; }
        public string? CoverPath { get; set; }
        public string? AccentColor { get; set; }
    }
}
