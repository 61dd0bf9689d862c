/*
 * Serves HTTP endpoints that manage one tenant's customer display: its text and colour settings,
 * an ordered list of image and video media, and a logo. Each write handler checks its input before
 * it opens a connection. It then runs its statements in one transaction, filters every query by
 * the caller's tenant, writes an audit row inside that same transaction, and touches the local
 * file cache only after commit. File bytes live in a blob table keyed by file name and tenant, and
 * a folder under app data acts as a cache; GetMediaFileAsync reads that folder first and refills
 * it from the database. Settings use an optimistic row_version counter, so a client must send back
 * the version it last read.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.Net.Http.Headers;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.CustomerDisplay;

public static class CustomerDisplayEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper limit for decoded image and logo bytes: 2 * 1024 * 1024 = 2,097,152. The check runs
    /// after base64 decoding, so the encoded text in the request is about a third larger.
    /// </summary>
    private const int MaxImageSourceBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Upper limit for decoded video bytes: 40 * 1024 * 1024 = 41,943,040.
    /// </summary>
    private const int MaxVideoSourceBytes = 40 * 1024 * 1024;
    /// <summary>
    /// Largest number of items one reorder request may carry. The ids go into a single IN list, and
    /// each item then runs its own UPDATE.
    /// </summary>
    private const int MaxReorderBatch = 100;
    /// <summary>
    /// Maps an extension with its leading dot to the content type stored in the blob row and used
    /// when the file is served. Media uploads, logo uploads and GetMediaFileAsync all read this
    /// map. Callers lowercase the extension before the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp"
    };
    /// <summary>
    /// Video extensions. They are accepted only for media whose type is "video" and never for the
    /// logo.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4",
        [".webm"] = "video/webm"
    };
    /// <summary>
    /// Compared ordinally and without normalising, so theme and text colour must arrive exactly in
    /// lowercase. Media type and fit mode, by contrast, are trimmed and lowercased before their
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> AllowedColors = new(
        ["navy", "green", "burgundy", "black", "white", "red"],
        StringComparer.Ordinal);
    /// <summary>
    /// Fit modes are checked after trimming and lowercasing, so " Cover " passes as "cover".
    /// </summary>
    private static readonly HashSet<string> AllowedFitModes = new(
        ["cover", "contain"],
        StringComparer.Ordinal);

    /// <summary>
    /// Registers every route with its policy. Reading settings and fetching files need
    /// "sale.create", media and settings writes need "customer_display.manage", and logo writes
    /// need "tenant.manage". Returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapCustomerDisplayEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/customer-display/settings", GetSettingsAsync)
            .RequireAuthorization("sale.create");
        app.MapPut("/customer-display/settings", UpdateSettingsAsync)
            .RequireAuthorization("customer_display.manage");
        app.MapPost("/customer-display/media", UploadMediaAsync)
            .RequireAuthorization("customer_display.manage");
        app.MapDelete("/customer-display/media/{id}", DeleteMediaAsync)
            .RequireAuthorization("customer_display.manage");
        app.MapPut("/customer-display/media/reorder", ReorderMediaAsync)
            .RequireAuthorization("customer_display.manage");
        app.MapPut("/customer-display/media/{id}/fit", UpdateMediaFitAsync)
            .RequireAuthorization("customer_display.manage");
        // File fetching uses the same policy as reading settings, so a caller who can see the
        // settings can also load the files they name.
        app.MapGet("/customer-display/media/{fileName}", GetMediaFileAsync)
            .RequireAuthorization("sale.create");
        app.MapPost("/customer-display/logo", UploadLogoAsync)
            .RequireAuthorization("tenant.manage");
        app.MapDelete("/customer-display/logo", ClearLogoAsync)
            .RequireAuthorization("tenant.manage");

        return app;
    }

    /// <summary>
    /// Reads settings and media for the caller's tenant without a transaction. A tenant that has
    /// never saved settings still gets a full response built from defaults.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var response = await LoadSettingsResponseAsync(conn, scope, ct);
        return Results.Ok(response);
    }

    /// <summary>
    /// Shared by the GET handler and by other code in the assembly. It passes a null transaction,
    /// so the settings read and the media read are separate queries.
    /// </summary>
    internal static async Task<object> LoadSettingsResponseAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        // The row is null for a tenant with no saved settings; ToSettingsResponse fills in
        // defaults in that case.
        var row = await LoadSettingsRowAsync(conn, null, scope, ct);
        var media = await LoadMediaAsync(conn, null, scope, ct);
        return ToSettingsResponse(row, media);
    }

    /// <summary>
    /// Creates or updates the tenant's settings row using optimistic concurrency. All validation
    /// runs before a connection is opened, so bad input never reaches the database.
    /// </summary>
    private static async Task<IResult> UpdateSettingsAsync(
        UpdateCustomerDisplaySettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A missing title becomes an empty string rather than null. The 160-character limit counts
        // characters after trimming.
        var title = request.Title?.Trim() ?? string.Empty;
        if (title.Length > 160)
        {
            return Invalid("Firma başlığı 160 karakteri geçemez.", "INVALID_TITLE");
        }

        // A subtitle that is blank or only whitespace becomes null, which clears the stored
        // subtitle.
        var subtitle = NormalizeOptional(request.Subtitle);
        if (subtitle is not null && subtitle.Length > 200)
        {
            return Invalid("Alt bilgi 200 karakteri geçemez.", "INVALID_SUBTITLE");
        }

        // Version 0 means "no row exists yet"; the branch for a missing row below requires exactly
        // 0.
        if (request.RowVersion < 0)
        {
            return Invalid("Ayar sürümü geçersiz.", "INVALID_ROW_VERSION");
        }

        // A null or mixed-case value fails here because the set compares ordinally.
        if (!AllowedColors.Contains(request.Theme))
        {
            return Invalid("Geçersiz tema rengi.", "INVALID_THEME");
        }

        if (!AllowedColors.Contains(request.TextColor))
        {
            return Invalid("Geçersiz yazı rengi.", "INVALID_TEXT_COLOR");
        }

        // Checked only when supplied, inclusive at both ends: 3 and 60 pass, 2 and 61 fail. Null
        // means keep the stored value, or 8 when there is none.
        if (request.SuccessHoldSeconds is { } hold
            && hold is < 3 or > 60)
        {
            return Invalid(
                "Başarı ekranı süresi 3–60 saniye olmalıdır.",
                "INVALID_SUCCESS_HOLD_SECONDS");
        }

        // This normalised value is used only when the request actually carries the field; see the
        // choice below.
        var farewellText = NormalizeOptional(request.FarewellText);
        if (farewellText is not null && farewellText.Length > 120)
        {
            return Invalid(
                "Veda mesajı 120 karakteri geçemez.",
                "INVALID_FAREWELL_TEXT");
        }

        var scope = AuthenticatedScope.From(user);
        // One timestamp is reused for created_at, updated_at, the audit row and any new id, so all
        // rows written in this request agree.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current row is read inside the transaction, so the version check and the write
            // act on the same state.
            var current = await LoadSettingsRowAsync(conn, tx, scope, ct);
            // Falls back from the request, to the stored value, to true. Example: the request
            // sends null and the stored value is false, so the result is false.
            var paymentStatusEnabled = request.PaymentStatusEnabled ?? current?.PaymentStatusEnabled ?? true;
            // Tells an absent field apart from a blank one. Null in the request keeps the stored
            // text, while "  " normalises to null and clears it.
            var effectiveFarewellText = request.FarewellText is null
                ? current?.FarewellText
                : farewellText;
            // The column holds a long, so it is cast back to int. With no request value and no row
            // the result is 8.
            var successHoldSeconds = request.SuccessHoldSeconds
                                     ?? (int)(current?.SuccessHoldSeconds ?? 8L);
            var receiptReminderEnabled = request.ReceiptReminderEnabled
                                         ?? current?.ReceiptReminderEnabled
                                         ?? true;
            long newRowVersion;
            // First save for this tenant: the row is inserted, and the client must have sent 0,
            // which is the version ToSettingsResponse reports when no row exists.
            if (current is null)
            {
                if (request.RowVersion != 0)
                {
                    // Nothing has been written yet, so the rollback only ends the transaction
                    // before the 409 is returned.
                    return Rollback(tx, Conflict(
                        "Ayarlar başka bir kullanıcı tarafından oluşturuldu. Sayfayı yenileyip tekrar deneyin.",
                        "ROW_VERSION_CONFLICT"));
                }

                // row_version is not in the column list, so its stored starting value comes from
                // the table definition; the response reports 1. Booleans are sent as 1 or 0.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO customer_display_settings
                     (id, tenant_id, title, subtitle, default_active, theme, text_color,
                      payment_status_enabled, farewell_text, success_hold_seconds, receipt_reminder_enabled, created_at, updated_at)
                    VALUES
                     (@Id, @TenantId, @Title, @Subtitle, @DefaultActive, @Theme, @TextColor,
                      @PaymentStatusEnabled, @FarewellText, @SuccessHoldSeconds, @ReceiptReminderEnabled, @Now, @Now)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(now),
                        TenantId = scope.TenantId,
                        Title = title,
                        Subtitle = subtitle,
                        request.DefaultActive,
                        request.Theme,
                        request.TextColor,
                        PaymentStatusEnabled = paymentStatusEnabled ? 1 : 0,
                        FarewellText = effectiveFarewellText,
                        SuccessHoldSeconds = (long)successHoldSeconds,
                        ReceiptReminderEnabled = receiptReminderEnabled ? 1 : 0,
                        Now = now
                    },
                    transaction: tx,
                    cancellationToken: ct));
                newRowVersion = 1;
            }
            else
            {
                // This early check returns a conflict when the version read inside the transaction
                // already differs from the one the client sent.
                if (current.RowVersion != request.RowVersion)
                {
                    return Rollback(tx, Conflict(
                        "Ayarlar başka bir kullanıcı tarafından değiştirildi. Sayfayı yenileyip tekrar deneyin.",
                        "ROW_VERSION_CONFLICT"));
                }

                // The WHERE clause repeats the version match and the increment happens in SQL. If
                // another writer bumps the version between the read and this statement, zero rows
                // change instead of that change being overwritten.
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE customer_display_settings
                       SET title=@Title, subtitle=@Subtitle, default_active=@DefaultActive,
                           theme=@Theme, text_color=@TextColor,
                           payment_status_enabled=@PaymentStatusEnabled, farewell_text=@FarewellText,
                           success_hold_seconds=@SuccessHoldSeconds, receipt_reminder_enabled=@ReceiptReminderEnabled,
                           updated_at=@Now, row_version=row_version + 1
                     WHERE tenant_id=@TenantId AND row_version=@RowVersion
                    """,
                    new
                    {
                        Title = title,
                        Subtitle = subtitle,
                        request.DefaultActive,
                        request.Theme,
                        request.TextColor,
                        PaymentStatusEnabled = paymentStatusEnabled ? 1 : 0,
                        FarewellText = effectiveFarewellText,
                        SuccessHoldSeconds = (long)successHoldSeconds,
                        ReceiptReminderEnabled = receiptReminderEnabled ? 1 : 0,
                        Now = now,
                        TenantId = scope.TenantId,
                        request.RowVersion
                    },
                    transaction: tx,
                    cancellationToken: ct));
                // Zero affected rows means the version moved underneath this request, so nothing
                // is kept.
                if (affected != 1)
                {
                    return Rollback(tx, Conflict(
                        "Ayarlar başka bir kullanıcı tarafından değiştirildi. Sayfayı yenileyip tekrar deneyin.",
                        "ROW_VERSION_CONFLICT"));
                }
                // Example: the client sent 4, the row is now at 5, and the response carries 5 for
                // the next save.
                newRowVersion = request.RowVersion + 1;
            }

            // The old snapshot is null on the first insert. The new snapshot holds the effective
            // values after fallbacks, not the raw request. Because the audit row is in the same
            // transaction, a rollback removes it as well.
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "customer_display.settings.update",
                "CustomerDisplaySettings",
                scope.TenantId,
                current is null
                    ? null
                    : new
                    {
                        current.Title,
                        current.Subtitle,
                        current.DefaultActive,
                        current.Theme,
                        current.TextColor,
                        current.PaymentStatusEnabled,
                        current.FarewellText,
                        current.SuccessHoldSeconds,
                        current.ReceiptReminderEnabled,
                        current.RowVersion
                    },
                new
                {
                    title,
                    subtitle,
                    request.DefaultActive,
                    request.Theme,
                    request.TextColor,
                    PaymentStatusEnabled = paymentStatusEnabled,
                    FarewellText = effectiveFarewellText,
                    SuccessHoldSeconds = successHoldSeconds,
                    ReceiptReminderEnabled = receiptReminderEnabled,
                    RowVersion = newRowVersion
                },
                now,
                ct);

            // Media is read inside the transaction so the response carries the current list; this
            // endpoint never changes media.
            var media = await LoadMediaAsync(conn, tx, scope, ct);
            tx.Commit();
            // The response is built from the values just written instead of re-reading the row.
            // LogoPath is carried over from the current row because this endpoint never changes
            // it. Id is not part of the response payload, so the empty fallback on a first insert
            // never shows.
            return Results.Ok(ToSettingsResponse(
                new CustomerDisplaySettingsRow
                {
                    Id = current?.Id ?? string.Empty,
                    Title = title,
                    Subtitle = subtitle,
                    LogoPath = current?.LogoPath,
                    DefaultActive = request.DefaultActive,
                    Theme = request.Theme,
                    TextColor = request.TextColor,
                    RowVersion = newRowVersion,
                    PaymentStatusEnabled = paymentStatusEnabled,
                    FarewellText = effectiveFarewellText,
                    SuccessHoldSeconds = successHoldSeconds,
                    ReceiptReminderEnabled = receiptReminderEnabled
                },
                media));
        }
        catch
        {
            // Any exception rolls back and is rethrown. Early-return paths roll back through the
            // Rollback helper instead.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Adds one image or video. It checks type, extension, duration, fit mode, base64 and size.
    /// Then, in one transaction, it places the item after all others, inserts the media row, the
    /// blob and the audit row. The local cache is written only after commit.
    /// </summary>
    private static async Task<IResult> UploadMediaAsync(
        UploadCustomerDisplayMediaRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Trimmed and lowercased, so " Video " is accepted as "video".
        var mediaType = request.MediaType?.Trim().ToLowerInvariant();
        if (mediaType is not ("image" or "video"))
        {
            return Invalid("Medya türü 'image' veya 'video' olmalıdır.", "INVALID_MEDIA_TYPE");
        }

        var extension = request.Extension?.Trim().ToLowerInvariant();
        // The extension must include its leading dot: ".png" matches and "png" is rejected.
        var allowedExtensions = mediaType == "image"
            ? AllowedImageExtensions
            : AllowedVideoExtensions;
        if (extension is null || !allowedExtensions.ContainsKey(extension))
        {
            return Invalid(
                mediaType == "image"
                    ? "Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp."
                    : "Desteklenmeyen video türü. İzin verilenler: mp4, webm.",
                "INVALID_MEDIA_EXTENSION");
        }

        // Both bounds are inclusive, so 1 and 3600 seconds are accepted.
        if (request.DisplaySeconds is < 1 or > 3600)
        {
            return Invalid("Gösterim süresi 1-3600 saniye arasında olmalıdır.", "INVALID_DISPLAY_SECONDS");
        }

        var fitMode = request.FitMode?.Trim().ToLowerInvariant();
        if (fitMode is null || !AllowedFitModes.Contains(fitMode))
        {
            return Invalid("Sığdırma modu 'cover' veya 'contain' olmalıdır.", "INVALID_FIT_MODE");
        }

        byte[] bytes;
        try
        {
            // Only a malformed string becomes a 400 here; a string that decodes to zero bytes is
            // caught by the size check below.
            bytes = Convert.FromBase64String(request.Base64);
        }
        catch (FormatException)
        {
            return Invalid("Medya verisi geçerli bir base64 içeriği değil.", "INVALID_MEDIA_DATA");
        }

        // An empty payload is also rejected here, with the same MEDIA_TOO_LARGE code.
        var maxBytes = mediaType == "image" ? MaxImageSourceBytes : MaxVideoSourceBytes;
        if (bytes.Length == 0 || bytes.Length > maxBytes)
        {
            return Invalid(
                mediaType == "image"
                    ? "Görsel dosyası çok büyük (üst sınır 2 MB)."
                    : "Video dosyası çok büyük (üst sınır 40 MB).",
                "MEDIA_TOO_LARGE");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // MAX over live rows only, read inside the transaction. It returns null when the
            // tenant has no media.
            var sortOrder = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT MAX(sort_order) FROM customer_display_media WHERE tenant_id=@TenantId AND deleted_at IS NULL",
                new { TenantId = scope.TenantId },
                transaction: tx,
                cancellationToken: ct));
            // New items go after every live item. Example: no media gives 10, and a current
            // maximum of 30 gives 40.
            var nextSortOrder = (sortOrder ?? 0) + 10;
            var id = Ulid.NewUlid(now);
            // The file name is the new id plus the lowercased extension. It is stored as file_path
            // and used as the blob key, and it has the 26-character base that GetMediaFileAsync
            // requires.
            var fileName = id + extension;
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO customer_display_media
                 (id, tenant_id, file_path, media_type, display_seconds, sort_order, fit_mode, created_at)
                VALUES
                 (@Id, @TenantId, @FilePath, @MediaType, @DisplaySeconds, @SortOrder, @FitMode, @Now)
                """,
                new
                {
                    Id = id,
                    TenantId = scope.TenantId,
                    FilePath = fileName,
                    MediaType = mediaType,
                    DisplaySeconds = request.DisplaySeconds,
                    SortOrder = nextSortOrder,
                    FitMode = fitMode,
                    Now = now
                },
                transaction: tx,
                cancellationToken: ct));
            // The blob goes into the same transaction as the media row, using the content type
            // from the map that was checked above.
            await InsertBlobAsync(conn, tx, scope, fileName, allowedExtensions[extension], bytes, now, ct);
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "customer_display.media.add",
                "CustomerDisplayMedia",
                id,
                null,
                new { FileName = fileName, MediaType = mediaType, request.DisplaySeconds, SortOrder = nextSortOrder, FitMode = fitMode },
                now,
                ct);
            // Commit comes before the cache write, so disk holds files only for committed rows. If
            // the write fails, GetMediaFileAsync rebuilds the file from the blob later.
            tx.Commit();
            TryWriteMediaCache(appDataPaths, fileName, bytes);
            return Results.Ok(new
            {
                Id = id,
                FileName = fileName,
                MediaType = mediaType,
                request.DisplaySeconds,
                SortOrder = nextSortOrder,
                FitMode = fitMode
            });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Removes an item softly: the media row stays with deleted_at set, the blob row is deleted,
    /// and the cached file is removed after commit.
    /// </summary>
    private static async Task<IResult> DeleteMediaAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var mediaId = id?.Trim();
        // Rejects anything that is not exactly 26 ASCII letters or digits before the database is
        // touched.
        if (!IsPersistedId(mediaId))
        {
            return Invalid("Medya kimliği geçersiz.", "INVALID_MEDIA_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Loads the live row to get its file path. An id that is missing, already deleted or
            // owned by another tenant gives a 404.
            var current = await conn.QuerySingleOrDefaultAsync<CustomerDisplayMediaLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", file_path AS "FilePath" FROM customer_display_media
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = mediaId, TenantId = scope.TenantId },
                transaction: tx,
                cancellationToken: ct));
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new
                {
                    Message = "Medya bulunamadı.",
                    Code = "MEDIA_NOT_FOUND"
                }));
            }

            // Setting deleted_at hides the item from every query in this class,
            // IsTenantOwnedFileAsync included, so the file stops being served at once.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE customer_display_media SET deleted_at=@Now WHERE id=@Id AND tenant_id=@TenantId",
                new { Now = now, Id = mediaId, TenantId = scope.TenantId },
                transaction: tx,
                cancellationToken: ct));
            // The blob is removed for good in the same transaction, so a rollback restores it
            // along with the row.
            await DeleteBlobAsync(conn, tx, scope, current.FilePath, ct);
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "customer_display.media.remove",
                "CustomerDisplayMedia",
                mediaId,
                new { current.FilePath },
                null,
                now,
                ct);
            tx.Commit();
            // Runs after commit. An IOException while deleting is swallowed; the database state is
            // already final.
            TryDeleteMediaFile(appDataPaths, current.FilePath);
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// A single UPDATE with no transaction and no audit row. Zero affected rows, meaning missing,
    /// deleted or another tenant's, gives a 404.
    /// </summary>
    private static async Task<IResult> UpdateMediaFitAsync(
        string id,
        UpdateCustomerDisplayMediaFitRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var mediaId = id?.Trim();
        if (!IsPersistedId(mediaId))
        {
            return Invalid("Medya kimliği geçersiz.", "INVALID_MEDIA_ID");
        }

        var fitMode = request.FitMode?.Trim().ToLowerInvariant();
        if (fitMode is null || !AllowedFitModes.Contains(fitMode))
        {
            return Invalid("Sığdırma modu 'cover' veya 'contain' olmalıdır.", "INVALID_FIT_MODE");
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE customer_display_media SET fit_mode=@FitMode
             WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
            """,
            new { FitMode = fitMode, Id = mediaId, TenantId = scope.TenantId }, cancellationToken: ct));
        return affected == 1
            ? Results.NoContent()
            : Results.NotFound(new { Message = "Medya bulunamadı.", Code = "MEDIA_NOT_FOUND" });
    }

    /// <summary>
    /// Sets sort orders for a batch. It checks the whole batch, confirms every id is a live item of
    /// this tenant, and only then writes each new position.
    /// </summary>
    private static async Task<IResult> ReorderMediaAsync(
        ReorderCustomerDisplayMediaRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A null list, an empty list or more than 100 items is rejected.
        if (request.Items is null || request.Items.Count is 0 or > MaxReorderBatch)
        {
            return Invalid(
                $"1 ile {MaxReorderBatch} arasında medya sıralanmalıdır.",
                "INVALID_REORDER_BATCH");
        }

        var ids = request.Items.Select(item => item.Id?.Trim()).ToArray();
        // Ids are compared ordinally after trimming, so "A" and "a" count as different ids.
        if (ids.Any(itemId => !IsPersistedId(itemId)) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
        {
            return Invalid("Sıralama listesinde geçersiz veya yinelenen kimlik var.", "INVALID_REORDER_BATCH");
        }

        // Any non-negative number is allowed and duplicates are not rejected. Ties fall back to
        // created_at order in LoadMediaAsync.
        if (request.Items.Any(item => item.SortOrder < 0))
        {
            return Invalid("Sıra numarası negatif olamaz.", "INVALID_SORT_ORDER");
        }

        var scope = AuthenticatedScope.From(user);
        _ = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Dapper expands IN @Ids into one parameter per id. Since the ids are already
            // distinct, the count equals the list length only when every id matches a live item of
            // this tenant.
            var matchedRows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM customer_display_media
                 WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids
                """,
                new { TenantId = scope.TenantId, Ids = ids },
                transaction: tx,
                cancellationToken: ct));
            // Example: three ids where one was deleted gives 2, which differs from 3, so the
            // request returns 404 and nothing is changed.
            if (matchedRows != ids.Length)
            {
                return Rollback(tx, Results.NotFound(new
                {
                    Message = "Sıralanan medyalardan biri bulunamadı.",
                    Code = "MEDIA_NOT_FOUND"
                }));
            }

            // Each UPDATE trims the id again so it matches the value that was checked above.
            foreach (var item in request.Items)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE customer_display_media
                       SET sort_order=@SortOrder
                     WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { item.SortOrder, Id = item.Id.Trim(), TenantId = scope.TenantId },
                    transaction: tx,
                    cancellationToken: ct));
            }

            tx.Commit();
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Serves a media file or the logo by file name. It checks the name's shape, then ownership,
    /// then prefers the disk cache and otherwise reads the blob and refills the cache.
    /// </summary>
    private static async Task<IResult> GetMediaFileAsync(
        string fileName,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var name = fileName?.Trim() ?? string.Empty;
        // Example: "X.PNG" gives ".png" for the type lookup, while the name itself keeps its case
        // for the queries below.
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The base name is the name without its extension. A name with no extension gives an empty
        // extension and a null content type below.
        var baseName = name.Length > extension.Length ? name[..^extension.Length] : string.Empty;
        // The type is looked up across both maps, because logos and media share this route.
        var contentType = AllowedImageExtensions.TryGetValue(extension, out var imageType)
            ? imageType
            : AllowedVideoExtensions.TryGetValue(extension, out var videoType) ? videoType : null;
        // Only 26 ASCII letters or digits plus a known extension pass, so no path separator or
        // ".." reaches the Path.Combine below. Failures get a bodiless 404.
        if (baseName.Length != 26 || !baseName.All(char.IsAsciiLetterOrDigit) || contentType is null)
        {
            return Results.NotFound();
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A name that belongs to another tenant or to a deleted item gets a 404 even when a copy
        // sits on disk. The comparison uses the name as sent, so it matches only the exact stored
        // file_path.
        if (!await IsTenantOwnedFileAsync(conn, scope, name, ct))
        {
            return Results.NotFound();
        }

        var filePath = Path.Combine(appDataPaths.CustomerDisplayMediaDirectory, name);
        // A cached file is served straight from disk, after a best-effort copy into the blob table
        // if the blob is missing.
        if (File.Exists(filePath))
        {
            await TryBackfillBlobAsync(conn, scope, name, contentType, filePath, clock, ct);
            return Results.File(filePath, contentType);
        }

        // Runs without a transaction; it is a single read.
        var content = await conn.ExecuteScalarAsync<byte[]?>(new CommandDefinition(
            "SELECT content FROM customer_display_media_blobs WHERE file_name=@FileName AND tenant_id=@TenantId",
            new { FileName = name, TenantId = scope.TenantId },
            cancellationToken: ct));
        // A null result or an empty array is treated as not found.
        if (content is not { Length: > 0 })
        {
            return Results.NotFound();
        }
        // Refills the cache so later requests are served from disk.
        TryWriteMediaCache(appDataPaths, name, content);
        return Results.Bytes(content, contentType);
    }

    /// <summary>
    /// Adds two counts: live media rows and the settings logo path for this tenant. Any positive
    /// total means the tenant owns the name.
    /// </summary>
    private static async Task<bool> IsTenantOwnedFileAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        string fileName,
        CancellationToken ct)
    {
        var ownedCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT
              (SELECT COUNT(*) FROM customer_display_media
                WHERE tenant_id=@TenantId AND file_path=@FileName AND deleted_at IS NULL)
            + (SELECT COUNT(*) FROM customer_display_settings
                WHERE tenant_id=@TenantId AND logo_path=@FileName)
            """,
            new { TenantId = scope.TenantId, FileName = fileName },
            cancellationToken: ct));
        return ownedCount > 0;
    }

    /// <summary>
    /// Best effort: copies an on-disk file into the blob table when no blob exists for it. Every
    /// error except cancellation is swallowed.
    /// </summary>
    private static async Task TryBackfillBlobAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        string fileName,
        string contentType,
        string filePath,
        TimeProvider clock,
        CancellationToken ct)
    {
        try
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM customer_display_media_blobs WHERE file_name=@FileName AND tenant_id=@TenantId",
                new { FileName = fileName, TenantId = scope.TenantId },
                cancellationToken: ct));
            if (exists > 0)
            {
                return;
            }
            var bytes = await File.ReadAllBytesAsync(filePath, ct);
            // An empty file is skipped, matching GetMediaFileAsync, which treats an empty blob as
            // missing.
            if (bytes.Length == 0)
            {
                return;
            }
            // The insert runs with no transaction, as a standalone statement.
            await InsertBlobAsync(conn, null, scope, fileName, contentType, bytes, clock.GetUtcNow(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The cached file still serves this request; a later request retries.
        }
    }

    /// <summary>
    /// Writes one blob row keyed by file name and tenant, with byte_size stored beside the content.
    /// The transaction is nullable because the backfill calls this outside one.
    /// </summary>
    private static Task InsertBlobAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string fileName,
        string contentType,
        byte[] content,
        DateTimeOffset now,
        CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO customer_display_media_blobs
             (file_name, tenant_id, content_type, byte_size, content, created_at)
            VALUES
             (@FileName, @TenantId, @ContentType, @ByteSize, @Content, @Now)
            """,
            new
            {
                FileName = fileName,
                TenantId = scope.TenantId,
                ContentType = contentType,
                ByteSize = (long)content.Length,
                Content = content,
                Now = now
            },
            transaction: tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Deletes by file name and tenant. Matching zero rows is not treated as an error.
    /// </summary>
    private static Task DeleteBlobAsync(
        IDbConnection conn,
        IDbTransaction tx,
        AuthenticatedScope scope,
        string fileName,
        CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM customer_display_media_blobs WHERE file_name=@FileName AND tenant_id=@TenantId",
            new { FileName = fileName, TenantId = scope.TenantId },
            transaction: tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Writes the media file into local app data via a temp file plus
    /// atomic move, so a concurrent reader never observes a partial file.
    /// Failure is non-fatal: the database copy remains authoritative.
    /// </summary>
    private static void TryWriteMediaCache(
        IAppDataPaths appDataPaths,
        string fileName,
        byte[] content)
    {
        // Stays empty until a temp path exists, and is reset after the move, so the catch block
        // deletes only a temp file that may still be there.
        var tempPath = string.Empty;
        try
        {
            Directory.CreateDirectory(appDataPaths.CustomerDisplayMediaDirectory);
            var filePath = Path.Combine(appDataPaths.CustomerDisplayMediaDirectory, fileName);
            // The temp file sits beside the target with a unique 32-hex-digit suffix, so
            // concurrent writers of the same name never share a temp file.
            tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(tempPath, content);
            // overwrite: true replaces any existing cached copy.
            File.Move(tempPath, filePath, overwrite: true);
            tempPath = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup failures are ignored; at worst a stray .tmp file stays behind.
            if (tempPath.Length > 0)
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Replaces the tenant's logo. In one transaction it stores the new blob, creates or updates
    /// the settings row to point at it, and deletes the old logo blob. After commit it writes the
    /// new cached file and removes the old one.
    /// </summary>
    private static async Task<IResult> UploadLogoAsync(
        UploadCustomerDisplayLogoRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var extension = request.Extension?.Trim().ToLowerInvariant();
        // Only image extensions are allowed for a logo.
        if (extension is null || !AllowedImageExtensions.ContainsKey(extension))
        {
            return Invalid("Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.", "INVALID_LOGO_EXTENSION");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(request.Base64);
        }
        catch (FormatException)
        {
            return Invalid("Görsel verisi geçerli bir base64 içeriği değil.", "INVALID_LOGO_DATA");
        }

        // A zero-byte decode is rejected here with the LOGO_TOO_LARGE code.
        if (bytes.Length == 0 || bytes.Length > MaxImageSourceBytes)
        {
            return Invalid("Görsel dosyası çok büyük (üst sınır 2 MB).", "LOGO_TOO_LARGE");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await LoadSettingsRowAsync(conn, tx, scope, ct);
            // This id is both the base of the file name and, when no settings row exists, the new
            // row's id.
            var id = Ulid.NewUlid(now);
            var fileName = id + extension;
            await InsertBlobAsync(conn, tx, scope, fileName, AllowedImageExtensions[extension], bytes, now, ct);
            if (current is null)
            {
                // Creates a minimal settings row with an empty title, null subtitle and
                // default_active true. The other columns take their table defaults.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO customer_display_settings
                     (id, tenant_id, title, subtitle, logo_path, default_active, created_at, updated_at)
                    VALUES
                     (@Id, @TenantId, '', NULL, @LogoPath, @DefaultActive, @Now, @Now)
                    """,
                    new
                    {
                        Id = id,
                        TenantId = scope.TenantId,
                        LogoPath = fileName,
                        DefaultActive = true,
                        Now = now
                    },
                    transaction: tx,
                    cancellationToken: ct));
            }
            else
            {
                // Also bumps row_version, so a client editing settings with a version read before
                // this upload gets ROW_VERSION_CONFLICT and must reload.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE customer_display_settings
                       SET logo_path=@LogoPath, updated_at=@Now, row_version=row_version + 1
                     WHERE tenant_id=@TenantId
                    """,
                    new { LogoPath = fileName, Now = now, TenantId = scope.TenantId },
                    transaction: tx,
                    cancellationToken: ct));
            }

            // The old blob is deleted after the new one is inserted. Their names cannot clash
            // because the new name comes from a fresh id.
            if (!string.IsNullOrEmpty(current?.LogoPath))
            {
                await DeleteBlobAsync(conn, tx, scope, current.LogoPath, ct);
            }
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "customer_display.logo.upload",
                "CustomerDisplaySettings",
                scope.TenantId,
                new { LogoFile = current?.LogoPath },
                new { LogoFile = fileName },
                now,
                ct);
            tx.Commit();
            // The new file is cached before the old one is removed; both steps run only after
            // commit.
            TryWriteMediaCache(appDataPaths, fileName, bytes);
            if (!string.IsNullOrEmpty(current?.LogoPath))
            {
                TryDeleteMediaFile(appDataPaths, current.LogoPath);
            }
            return Results.Ok(new { LogoFile = fileName });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Clearing is idempotent. With no row or no logo it commits an empty transaction and returns
    /// 204 without an audit row.
    /// </summary>
    private static async Task<IResult> ClearLogoAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await LoadSettingsRowAsync(conn, tx, scope, ct);
            if (current is null || string.IsNullOrEmpty(current.LogoPath))
            {
                tx.Commit();
                return Results.NoContent();
            }

            // Bumps row_version for the same reason as a logo upload.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE customer_display_settings
                   SET logo_path=NULL, updated_at=@Now, row_version=row_version + 1
                 WHERE tenant_id=@TenantId
                """,
                new { Now = now, TenantId = scope.TenantId },
                transaction: tx,
                cancellationToken: ct));
            await DeleteBlobAsync(conn, tx, scope, current.LogoPath, ct);
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "customer_display.logo.clear",
                "CustomerDisplaySettings",
                scope.TenantId,
                new { LogoFile = current.LogoPath },
                new { LogoFile = (string?)null },
                now,
                ct);
            tx.Commit();
            // The cached file is deleted after commit; an IOException is ignored.
            TryDeleteMediaFile(appDataPaths, current.LogoPath);
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// QuerySingleOrDefaultAsync returns null when there is no row and throws when there is more
    /// than one, so this relies on one settings row per tenant.
    /// </summary>
    private static Task<CustomerDisplaySettingsRow?> LoadSettingsRowAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<CustomerDisplaySettingsRow>(new CommandDefinition(
            """
            SELECT id AS "Id", title AS "Title", subtitle AS "Subtitle", logo_path AS "LogoPath",
                   default_active AS "DefaultActive", theme AS "Theme", text_color AS "TextColor",
                   payment_status_enabled AS "PaymentStatusEnabled", farewell_text AS "FarewellText",
                   success_hold_seconds AS "SuccessHoldSeconds", receipt_reminder_enabled AS "ReceiptReminderEnabled",
                   row_version AS "RowVersion"
              FROM customer_display_settings
             WHERE tenant_id=@TenantId
            """,
            new { TenantId = scope.TenantId },
            transaction: tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns live items in display order, with created_at breaking ties between equal sort_order
    /// values.
    /// </summary>
    private static async Task<IReadOnlyList<CustomerDisplayMediaRow>> LoadMediaAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        var rows = await conn.QueryAsync<CustomerDisplayMediaRow>(new CommandDefinition(
            """
            SELECT id AS "Id", file_path AS "FilePath", media_type AS "MediaType",
                   display_seconds AS "DisplaySeconds", sort_order AS "SortOrder", fit_mode AS "FitMode"
              FROM customer_display_media
             WHERE tenant_id=@TenantId AND deleted_at IS NULL
             ORDER BY sort_order, created_at
            """,
            new { TenantId = scope.TenantId },
            transaction: tx,
            cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Builds the response shape, filling defaults when no row exists: empty title, "navy",
    /// "white", 8 seconds, true flags and version 0. That version 0 is what UpdateSettingsAsync
    /// needs for the first insert. FilePath is exposed as FileName.
    /// </summary>
    private static object ToSettingsResponse(
        CustomerDisplaySettingsRow? row,
        IReadOnlyList<CustomerDisplayMediaRow> media)
    {
        return new
        {
            Title = row?.Title ?? string.Empty,
            Subtitle = row?.Subtitle,
            LogoFile = row?.LogoPath,
            DefaultActive = row?.DefaultActive ?? true,
            Theme = row?.Theme ?? "navy",
            TextColor = row?.TextColor ?? "white",
            PaymentStatusEnabled = row?.PaymentStatusEnabled ?? true,
            FarewellText = row?.FarewellText,
            SuccessHoldSeconds = row?.SuccessHoldSeconds ?? 8L,
            ReceiptReminderEnabled = row?.ReceiptReminderEnabled ?? true,
            RowVersion = row?.RowVersion ?? 0,
            Media = media.Select(m => new
            {
                m.Id,
                FileName = m.FilePath,
                m.MediaType,
                m.DisplaySeconds,
                m.SortOrder,
                m.FitMode
            })
        };
    }

    /// <summary>
    /// Deletes the cached copy if present. Only IOException is swallowed.
    /// </summary>
    private static void TryDeleteMediaFile(IAppDataPaths appDataPaths, string fileName)
    {
        try
        {
            var filePath = Path.Combine(appDataPaths.CustomerDisplayMediaDirectory, fileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Writes one audit row with the caller's tenant, branch, terminal and user. The interpolated
    /// SQL adds only fixed fragments; all values stay parameters.
    /// </summary>
    private static Task InsertAuditAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityType,
        string entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // A null snapshot is stored as SQL NULL rather than the JSON text "null".
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text parameter is cast to jsonb; other dialects store the string as
        // it is.
        var oldParameter = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParameter = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldParameter}, {newParameter}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                UserId = scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now
            },
            transaction: tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Trims, and turns an empty or whitespace-only value into null.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    /// <summary>
    /// True only for exactly 26 ASCII letters or digits; null, spaces and non-ASCII letters fail.
    /// </summary>
    private static bool IsPersistedId(string? value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Error bodies share the { Message, Code } shape used by the 404 and 409 responses too.
    /// </summary>
    private static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { Message = message, Code = code });

    private static IResult Conflict(string message, string code) =>
        Results.Conflict(new { Message = message, Code = code });

    /// <summary>
    /// Rolls back and returns the given result. Callers return it at once, after which the using
    /// statement disposes the transaction.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }
}
