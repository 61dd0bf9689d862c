/*
 * Serves per-tenant label images through four authorized backoffice routes. Upload decodes base64
 * image data, checks its type and size, writes it to the label assets directory under a ULID-based
 * name and records a row. Listing and file download read only rows of the caller's tenant that are
 * not soft-deleted, and delete stamps deleted_at before removing the file. The disk file name is
 * the row id plus the lower-cased extension, so download checks the requested name against that
 * shape before it touches the database or disk. AllowedExtensions serves every path as both the
 * allow-list and the content-type map.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Labels;

/// <summary>Etiket görseli asset'leri: yüklenen logo/arka plan dosyaları; tenant bazında saklanır.</summary>
public static class LabelAssetEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper bound on decoded bytes: 2 * 1024 * 1024 = 2,097,152. The base64 text itself is about a
    /// third longer.
    /// </summary>
    private const int MaxAssetSourceBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Case-insensitive allow-list that maps each accepted extension to the content type sent on
    /// download; ".jpg" and ".jpeg" share image/jpeg.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
    };
    /// <summary>GET liste, GET dosya, POST yükle, DELETE</summary>
    public static IEndpointRouteBuilder MapLabelAssetEndpoints(this IEndpointRouteBuilder app)
    {
        // All four routes require an authenticated user, whose claims give the tenant scope used
        // in every query.
        app.MapGet("/backoffice/label-assets", ListAssetsAsync).RequireAuthorization();
        app.MapGet("/backoffice/label-assets/{fileName}", GetAssetFileAsync).RequireAuthorization();
        app.MapPost("/backoffice/label-assets", UploadAssetAsync).RequireAuthorization();
        app.MapDelete("/backoffice/label-assets/{id}", DeleteAssetAsync).RequireAuthorization();
        return app;
    }
    /// <summary>Yüklü asset'leri listeler; dosyalar GET /backoffice/label-assets/{fileName} ile sunulur.</summary>
    private static async Task<IResult> ListAssetsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct = default)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Only the caller's tenant and rows without deleted_at are returned, newest first. The
        // dialect renders the timestamp as text so CreatedAt maps onto a string property.
        var rows = (await conn.QueryAsync<LabelAssetRow>(new CommandDefinition(
            $"""
            SELECT id AS "Id", file_name AS "FileName", display_name AS "DisplayName", {dialect.TimestampAsText("created_at")} AS "CreatedAt"
              FROM label_assets
             WHERE tenant_id=@TenantId AND deleted_at IS NULL
             ORDER BY created_at DESC
            """,
            new { scope.TenantId },
            cancellationToken: ct))).AsList();
        // The rows are wrapped in an object under "items", which may be empty.
        return Results.Ok(new { items = rows });
    }
    private static async Task<IResult> UploadAssetAsync(
        UploadLabelAssetRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The key must include the leading dot: " .PNG " becomes ".png" and is accepted, while
        // "png" or a null extension is rejected.
        var extension = request.Extension?.Trim().ToLowerInvariant();
        if (extension is null || !AllowedExtensions.ContainsKey(extension))
        {
            return Invalid("INVALID_ASSET_EXTENSION", "Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.");
        }
        byte[] bytes;
        try
        {
            // Invalid base64 throws FormatException, which is turned into a 400 instead of an
            // unhandled error.
            bytes = Convert.FromBase64String(request.Base64);
        }
        catch (FormatException)
        {
            return Invalid("INVALID_ASSET_DATA", "Görsel verisi geçerli bir base64 içeriği değil.");
        }
        // Empty data is also rejected, under the same ASSET_TOO_LARGE code as oversized data.
        if (bytes.Length == 0 || bytes.Length > MaxAssetSourceBytes)
        {
            return Invalid("ASSET_TOO_LARGE", "Görsel dosyası çok büyük (üst sınır 2 MB).");
        }
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The ULID is generated from the request time, and its 26-character string is the shape
        // GetAssetFileAsync later requires of a file name.
        var id = Ulid.NewUlid(now).ToString();
        var fileName = $"{id}{extension}";
        // With no display name the stored file name is used, and longer names are cut to their
        // first 120 characters.
        var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? fileName : request.DisplayName.Trim();
        if (displayName.Length > 120)
        {
            displayName = displayName[..120];
        }
        // SHA-256 of the decoded bytes as a 64-character uppercase hex string, stored with the
        // row.
        var contentHash = Convert.ToHexString(SHA256.HashData(bytes));
        Directory.CreateDirectory(appDataPaths.LabelAssetsDirectory);
        var path = Path.Combine(appDataPaths.LabelAssetsDirectory, fileName);
        // The file is written before the row is inserted, so a row only appears once its bytes are
        // on disk.
        await File.WriteAllBytesAsync(path, bytes, ct);
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO label_assets (id, tenant_id, file_name, display_name, content_hash, created_at)
            VALUES (@Id, @TenantId, @FileName, @DisplayName, @ContentHash, @Now)
            """,
            new { Id = id.ToString(), scope.TenantId, FileName = fileName, DisplayName = displayName, ContentHash = contentHash, Now = now },
            cancellationToken: ct));
        return Results.Ok(new { id = id.ToString(), fileName, displayName });
    }
    private static async Task<IResult> GetAssetFileAsync(
        string fileName,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        CancellationToken ct = default)
    {
        // Example: a 26-character id followed by ".png" gives extension ".png" and a 26-character
        // idPart, while ".png" alone leaves idPart empty and ends in NotFound.
        var name = fileName.Trim();
        var extension = Path.GetExtension(name).ToLowerInvariant();
        var idPart = name.Length > extension.Length ? name[..^extension.Length] : string.Empty;
        // Requiring exactly 26 ASCII letters or digits plus a listed extension keeps separators
        // and ".." out of the name before it is joined to the directory.
        if (idPart.Length != 26 || !idPart.All(char.IsAsciiLetterOrDigit) || !AllowedExtensions.ContainsKey(extension))
        {
            return Results.NotFound();
        }
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The match uses the trimmed name as given, so it must equal the stored name exactly and
        // belong to the caller's tenant.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM label_assets WHERE tenant_id=@TenantId AND file_name=@FileName AND deleted_at IS NULL",
            new { scope.TenantId, FileName = name },
            cancellationToken: ct));
        if (exists == 0)
        {
            return Results.NotFound();
        }
        var path = Path.Combine(appDataPaths.LabelAssetsDirectory, name);
        // A row whose file is missing from disk also yields 404.
        if (!File.Exists(path))
        {
            return Results.NotFound();
        }
        return Results.File(path, AllowedExtensions[extension]);
    }
    private static async Task<IResult> DeleteAssetAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct = default)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The lookup is scoped to the tenant and skips deleted rows, so a second delete of the
        // same id returns 404.
        var fileName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT file_name FROM label_assets WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId },
            cancellationToken: ct));
        if (fileName is null)
        {
            return Results.NotFound();
        }
        // Soft delete: the row stays with deleted_at set, which hides it from listing and
        // download.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_assets SET deleted_at=@Now WHERE id=@Id AND tenant_id=@TenantId",
            new { Now = now, Id = id, scope.TenantId },
            cancellationToken: ct));
        // The file is removed only after the row update, and a failed removal does not change the
        // 204 response.
        TryDeleteAssetFile(appDataPaths, fileName);
        return Results.NoContent();
    }
    private static void TryDeleteAssetFile(IAppDataPaths appDataPaths, string fileName)
    {
        try
        {
            // Path.GetFileName drops any directory part of the stored name before it is joined to
            // the assets directory. Errors from the check or the delete are swallowed.
            var path = Path.Combine(appDataPaths.LabelAssetsDirectory, Path.GetFileName(fileName));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// The 400 body carries a machine-readable code and a user-facing message.
    /// </summary>
    private static IResult Invalid(string code, string message)
        => Results.BadRequest(new { code, message });
    /// <summary>
    /// Dapper target for the list query; its property names match the quoted SELECT aliases.
    /// </summary>
    private sealed class LabelAssetRow
    {
        public string Id { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;
    }
}
