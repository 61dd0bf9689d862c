/*
 * Lets a non-primary POS terminal either share its branch primary terminal's shortcut layout
 * (SHARED) or keep its own (OWN), and copy the primary's layout into its own. Each handler builds
 * the caller's tenant/branch/terminal scope from the claims and loads the current state through
 * PosShortcutLayoutScope. The two write handlers first read a snapshot of the primary's shortcuts,
 * quick-pick grid, category order, images and quick-product setup outside any transaction. Inside
 * one transaction they then upsert the mode row, clear and rewrite this terminal's own layout from
 * that snapshot, and add an audit entry. After commit the state is read again to build the
 * response, and any exception rolls everything back and is rethrown.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

using Dapper;

using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Pos;

public static class PosShortcutLayoutEndpointRouteBuilderExtensions
{
    /// <summary>
    /// A default-constructed settings row; its property values are used only for the extra columns
    /// when UpsertModeAsync inserts a new pos_terminal_settings row.
    /// </summary>
    private static readonly PosTerminalSettingsRow CodeDefaults = new PosTerminalSettingsRow();

    // Terminal başına paylaşılan vs. özerk kısayol düzeni (kasiyer): GET /pos/shortcut-layout,
    // PUT /pos/shortcut-layout ve POST /pos/shortcut-layout/copy-from-primary.
    public static IEndpointRouteBuilder MapPosShortcutLayoutEndpoints(this IEndpointRouteBuilder app)
    {
        // Reading the layout needs product.view, while both write endpoints need product.manage.
        app.MapGet("/pos/shortcut-layout", GetAsync).RequireAuthorization(["product.view"]);
        app.MapPut("/pos/shortcut-layout", SaveAsync).RequireAuthorization(["product.manage"]);
        app.MapPost("/pos/shortcut-layout/copy-from-primary", CopyFromPrimaryAsync)
            .RequireAuthorization(["product.manage"]);
        return app;
    }

    private static async Task<IResult> GetAsync(System.Security.Claims.ClaimsPrincipal user,
            IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var state = await PosShortcutLayoutScope.LoadStateAsync(conn, scope, ct);
        // GET never copies anything, so it always reports a copied count of 0.
        return Results.Ok(ToResponse(state, copiedShortcutCount: 0));
    }

    private static async Task<IResult> SaveAsync(SavePosShortcutLayoutRequest request,
            System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
            SqlDialect dialect, IAppDataPaths appDataPaths, TimeProvider clock, CancellationToken ct)
    {
        // Normalizes the mode, so " own " becomes "OWN"; a missing mode stays null and is left for
        // IsValidMode to judge.
        var mode = request.Mode?.Trim().ToUpperInvariant();
        if (!PosShortcutLayoutScope.IsValidMode(mode))
            return Results.BadRequest(new { error = "Kısayol düzeni 'SHARED' (ana kasanın düzeni) veya 'OWN' (terminal özerk düzeni) olmalıdır.", errorCode = "INVALID_SHORTCUT_LAYOUT_MODE" });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var state = await PosShortcutLayoutScope.LoadStateAsync(conn, scope, ct);

        // The primary terminal cannot switch modes; it gets a 409 before any read of the snapshot
        // or any write.
        if (state.IsPrimaryTerminal) return PrimaryOwnsLayout();

        // Özerk (OWN) moda geçilirken henüz kendi düzeni yoksa, ana kasanın aktif kısayol + hızlı satış
        // düzenini bu kasaya kopyala (terminal kendi düzenini oluşturmak için admin'in ayrıca "Ana kasadan
        // kopyala" yapmasına gerek kalmasın). Kopyalama transaction'dan ÖNCE okunur (async; transaction sadece yazma).
        var copy = mode == "OWN" && !state.HasOwnLayout && state.PrimaryTerminalId is not null;
        LayoutSnapshot? snapshot = copy
            ? await LoadSnapshotAsync(conn, scope, state.PrimaryTerminalId!, appDataPaths, ct) : null;

        using var tx = conn.BeginTransaction();
        try
        {
            // On an existing settings row only shortcut_layout_mode and updated_at change; other
            // per-terminal settings are kept.
            await UpsertModeAsync(conn, tx, scope, mode!, now, ct);
            var copied = snapshot is null ? 0 : await ReplaceOwnLayoutAsync(conn, tx, scope, snapshot, now, ct);

            // The audit keeps the previous mode, the new mode, the source terminal only when a
            // copy happened, and the number of shortcuts copied.
            await PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync(conn, tx, dialect, scope, "pos.shortcut_layout.set_mode", "PosTerminal", scope.TerminalId,
                new { oldMode = state.Mode }, new { mode, copiedFrom = copy ? state.PrimaryTerminalId : null, copiedShortcuts = copied }, now, ct);

            tx.Commit();
            // State is re-read after commit so that HasOwnLayout in the response reflects rows
            // just written by the copy.
            var saved = await PosShortcutLayoutScope.LoadStateAsync(conn, scope, ct);
            return Results.Ok(ToResponse(saved, copiedShortcutCount: copied));
        }
        catch
        {
            // Any failure, including a failed audit insert, undoes the mode change and the layout
            // replacement together.
            tx.Rollback();
            throw;
        }
    }

    // Ana kasadaki aktif kısayol düzenini bu kasaya kopyalar (düzen özerk — promosyon/stok/admin adımı yok).
    private static async Task<IResult> CopyFromPrimaryAsync(System.Security.Claims.ClaimsPrincipal user,
            IDbConnectionFactory factory, SqlDialect dialect, IAppDataPaths appDataPaths, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var state = await PosShortcutLayoutScope.LoadStateAsync(conn, scope, ct);
        // Checks run in a fixed order, each returning 409: the caller is the primary, the branch
        // has no primary, or the terminal is not already in OWN mode.
        if (state.IsPrimaryTerminal) return PrimaryOwnsLayout();
        if (state.PrimaryTerminalId is null)
            return Results.Conflict(new { error = "Bu şubede ana kasa tanımlı değil; kopyalanacak düzen yok.", errorCode = "PRIMARY_TERMINAL_NOT_FOUND" });
        if (state.Mode != "OWN")
            return Results.Conflict(new { error = "Bu kasa zaten ana kasanın kısayol düzenini kullanıyor. Kopyalamak için önce 'Terminal özerk kısayol düzeni'ni açın.", errorCode = "SHORTCUT_LAYOUT_NOT_OWN" });

        // The snapshot is read before the transaction begins, matching SaveAsync, so the
        // transaction only covers writes.
        var snapshot = await LoadSnapshotAsync(conn, scope, state.PrimaryTerminalId, appDataPaths, ct);

        using var tx = conn.BeginTransaction();
        try
        {
            // The mode is already OWN here, so this upsert only rewrites the same mode and
            // refreshes updated_at.
            await UpsertModeAsync(conn, tx, scope, "OWN", now, ct);
            // Unlike SaveAsync, this always replaces the own layout, even when the terminal
            // already has one.
            var copied = await ReplaceOwnLayoutAsync(conn, tx, scope, snapshot, now, ct);
            await PosShortcutEndpointRouteBuilderExtensions.InsertAuditAsync(conn, tx, dialect, scope, "pos.shortcut_layout.copy_from_primary", "PosTerminal", scope.TerminalId,
                oldValue: null, new { primaryTerminalId = state.PrimaryTerminalId, copiedShortcuts = copied }, now, ct);

            tx.Commit();
            var saved = await PosShortcutLayoutScope.LoadStateAsync(conn, scope, ct);
            return Results.Ok(ToResponse(saved, copiedShortcutCount: copied));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static IResult PrimaryOwnsLayout()
        => Results.Conflict(new
        {
            error = "Ana kasa her zaman kendi kısayol düzenini kullanır; diğer kasalar varsayılan olarak bu düzeni paylaşır.",
            errorCode = "PRIMARY_TERMINAL_OWNS_LAYOUT",
        });

    /// <summary>
    /// The "has primary" flag is derived from whether a primary terminal id was found.
    /// </summary>
    private static PosShortcutLayoutResponse ToResponse(PosShortcutLayoutState state, int copiedShortcutCount)
        => new(state.Mode, state.IsPrimaryTerminal, state.PrimaryTerminalId is not null, state.PrimaryTerminalName, state.HasOwnLayout, copiedShortcutCount);

    /// <summary>
    /// Inserts the per-terminal settings row or, on a conflict with the tenant/branch/terminal key,
    /// updates only the mode; a fresh Ulid is generated on every call but is stored only when a row
    /// is inserted. Booleans are written as 1 or 0.
    /// </summary>
    private static Task UpsertModeAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string mode, DateTimeOffset now, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO pos_terminal_settings
             (id, tenant_id, branch_id, terminal_id, shortcut_layout_mode,
              card_payment_confirm_enabled, quantity_decimal_places, reports_charts_enabled, created_at, updated_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @Mode,
              @CardPaymentConfirmEnabled, @QuantityDecimalPlaces, @ReportsChartsEnabled, @Now, @Now)
            ON CONFLICT (tenant_id, branch_id, terminal_id)
            DO UPDATE SET shortcut_layout_mode=EXCLUDED.shortcut_layout_mode,
                          updated_at=EXCLUDED.updated_at
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                Mode = mode,
                Now = now,
                // Kod varsayılanları — yalnız satır ilk oluşturulurken yazılır; çakışmada SET ifadesi
                // bu üç alana dokunmaz.
                CardPaymentConfirmEnabled = CodeDefaults.CardPaymentConfirmEnabled ? 1 : 0,
                QuantityDecimalPlaces = CodeDefaults.QuantityDecimalPlaces,
                ReportsChartsEnabled = CodeDefaults.ReportsChartsEnabled ? 1 : 0
            }, tx, cancellationToken: ct));

    /// <summary>
    /// Reads the source terminal's rows within the caller's tenant and branch, with no transaction.
    /// Only active shortcuts are taken, ordered by category and then sort order, while every grid
    /// slot and category-order row of the source terminal is taken.
    /// </summary>
    private static async Task<LayoutSnapshot> LoadSnapshotAsync(IDbConnection conn, AuthenticatedScope scope, string sourceTerminalId, IAppDataPaths appDataPaths, CancellationToken ct)
    {
        var p = new { scope.TenantId, scope.BranchId, TerminalId = sourceTerminalId };
        var shortcuts = (await conn.QueryAsync<SnapshotShortcutRow>(new CommandDefinition(
            """
            SELECT product_id AS "ProductId", category_id AS "CategoryId", sort_order AS "SortOrder",
                   color AS "Color", image_path AS "ImagePath"
              FROM pos_shortcuts
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active=1
             ORDER BY category_id, sort_order
            """, p, cancellationToken: ct))).AsList();
        var layout = (await conn.QueryAsync<SnapshotLayoutRow>(new CommandDefinition(
            """
            SELECT category_id AS "CategoryId", product_id AS "ProductId", position_x AS "PositionX",
                   position_y AS "PositionY", width_units AS "WidthUnits", height_units AS "HeightUnits",
                   sort_order AS "SortOrder"
              FROM pos_quick_pick_layout
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """, p, cancellationToken: ct))).AsList();
        var categoryOrder = (await conn.QueryAsync<SnapshotCategoryOrderRow>(new CommandDefinition(
            """
            SELECT category_id AS "CategoryId", sort_order AS "SortOrder"
              FROM pos_quick_pick_category_order
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """, p, cancellationToken: ct))).AsList();
        // Images are keyed by their source name with ordinal comparison, and each distinct name is
        // loaded once; two shortcuts that both use "a.png" produce one entry.
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in shortcuts.Select(s => s.ImagePath).OfType<string>().Distinct(StringComparer.Ordinal))
        {
            // Names for which ContentTypeFor returns no content type are skipped, so those
            // shortcuts are copied without an image.
            if (SharedImageStore.ContentTypeFor(name) is null) continue;
            // Ana kasanın kısayol görseli paylaşımlı depodadır; legacy disk dosyası da okunabilir.
            var data = await SharedImageStore.TryLoadAsync(conn, "shortcut", scope.TenantId, name, ct);
            if (data is null || data.Length == 0)
            {
                // Path.GetFileName drops any directory part of the stored name, so only a file
                // directly inside ShortcutImagesDirectory is read; I/O and permission errors count
                // as a missing file.
                var legacyPath = Path.Combine(appDataPaths.ShortcutImagesDirectory, Path.GetFileName(name));
                try { data = File.Exists(legacyPath) ? await File.ReadAllBytesAsync(legacyPath, ct) : null; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { data = null; }
            }
            // Missing or empty image data is left out of the dictionary, and WriteSnapshotAsync
            // then writes a null image_path for that shortcut.
            if (data is not null && data.Length > 0) images[name] = data;
        }
        // "Hızlı" satış araçları (ürün arama fırsatçı stoku + ürün karo seçici): ana kasanın yapılandırması
        // şubedeki diğer kasalara kopyalanır — mağaza+şube+kasa kapsamıyla saklı tablolardan.
        var sourceScope = scope with { TerminalId = sourceTerminalId };
        // The quick-product settings and pins come from the source terminal's scope, read without
        // a transaction like the rest of the snapshot.
        var quickSettings = await PosQuickProductStore.LoadSettingsAsync(conn, null, sourceScope, ct);
        var quickPins = await PosQuickProductStore.LoadPinsAsync(conn, null, sourceScope, ct);
        return new LayoutSnapshot(shortcuts, layout, categoryOrder, images, quickSettings, quickPins);
    }

    /// <summary>
    /// Shortcuts are soft-deleted by setting is_active=0, while the grid, the category order and
    /// the quick-product pins are hard-deleted. Quick-product settings are not deleted here because
    /// WriteSnapshotAsync upserts them. Returns the number of shortcuts written.
    /// </summary>
    private static async Task<int> ReplaceOwnLayoutAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, LayoutSnapshot snapshot, DateTimeOffset now, CancellationToken ct)
    {
        var p = new { scope.TenantId, scope.BranchId, scope.TerminalId, Now = now };
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE pos_shortcuts SET is_active=0, updated_at=@Now WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active=1",
            new { scope.TenantId, scope.BranchId, scope.TerminalId, Now = now }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pos_quick_pick_layout WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            p, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pos_quick_pick_category_order WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            p, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            // "Hızlı" satış araçlarının kendi kurulumu (fırsatçı limit/girişler + ürün karoları) da özerk
            // düzenin parçası — paylaşımlı moda dönünce her kasa yine ana kasanın yapılandırmasını kullanır.
            "DELETE FROM pos_quick_product_pins WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            p, tx, cancellationToken: ct));
        var copied = await WriteSnapshotAsync(conn, tx, scope, snapshot, now, ct);
        return copied;
    }

    /// <summary>
    /// Writes every snapshot row under this terminal's scope, one insert per row, each with a new
    /// Ulid stamped with the same time.
    /// </summary>
    private static async Task<int> WriteSnapshotAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, LayoutSnapshot snapshot, DateTimeOffset now, CancellationToken ct)
    {
        foreach (var shortcut in snapshot.Shortcuts)
        {
            string? imagePath = null;
            // A shortcut whose source image was skipped or could not be loaded finds no entry here
            // and keeps imagePath null.
            if (shortcut.ImagePath is not null && snapshot.Images.TryGetValue(shortcut.ImagePath, out var imageBytes))
            {
                // Görsel, her kısayol için yeni bir adla mağaza kapsamlı paylaşımlı depoya (shared_images)
                // kaydedilir — uzaktaki kasalar da görür.
                imagePath = Ulid.NewUlid(now) + Path.GetExtension(shortcut.ImagePath).ToLowerInvariant();
                await SharedImageStore.SaveAsync(conn, tx, "shortcut", scope.TenantId, imagePath,
                    SharedImageStore.ContentTypeFor(imagePath)!,
                    imageBytes, now, ct);
            }
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pos_shortcuts
                 (id, tenant_id, branch_id, terminal_id, product_id, category_id, sort_order, color, image_path, is_active, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @CategoryId, @SortOrder, @Color, @ImagePath, 1, @Now, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    shortcut.ProductId,
                    shortcut.CategoryId,
                    shortcut.SortOrder,
                    shortcut.Color,
                    ImagePath = imagePath,
                    Now = now
                }, tx, cancellationToken: ct));
        }
        foreach (var slot in snapshot.Layout)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pos_quick_pick_layout
                 (id, tenant_id, branch_id, terminal_id, category_id, product_id, position_x, position_y, width_units, height_units, sort_order, updated_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @CategoryId, @ProductId, @PositionX, @PositionY, @WidthUnits, @HeightUnits, @SortOrder, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    slot.CategoryId,
                    slot.ProductId,
                    slot.PositionX,
                    slot.PositionY,
                    slot.WidthUnits,
                    slot.HeightUnits,
                    slot.SortOrder,
                    Now = now
                }, tx, cancellationToken: ct));
        }
        foreach (var category in snapshot.CategoryOrder)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pos_quick_pick_category_order (id, tenant_id, branch_id, terminal_id, category_id, sort_order, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @TerminalId, @CategoryId, @SortOrder, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    category.CategoryId,
                    category.SortOrder,
                    Now = now
                }, tx, cancellationToken: ct));
        }
        // The quick-product settings are upserted rather than inserted because
        // ReplaceOwnLayoutAsync deletes only the pins.
        await PosQuickProductStore.UpsertSettingsAsync(conn, tx, scope, snapshot.QuickProductSettings, now, ct);
        await PosQuickProductStore.InsertPinsAsync(conn, tx, scope, snapshot.QuickProductPins, now, ct);

        // The count is the number of shortcut rows inserted, including those whose image was
        // dropped; grid slots, category-order rows and pins are not counted.
        return snapshot.Shortcuts.Count;
    }

    // Kaynak terminaldeki aktif kısayol + hızlı satış düzeninin paylaşılabilir anlık görüntüsü (terminal/
    // paket/yazıcı kimlikleri tutulmaz — kopya hedef kasaya ait kalır). Transaction dışında, await ile okunur.
    private sealed record LayoutSnapshot(
        IReadOnlyList<SnapshotShortcutRow> Shortcuts,
        IReadOnlyList<SnapshotLayoutRow> Layout,
        IReadOnlyList<SnapshotCategoryOrderRow> CategoryOrder,
        IReadOnlyDictionary<string, byte[]> Images,
        PosQuickProductSettingsRow QuickProductSettings,
        IReadOnlyList<PosQuickProductPinRow> QuickProductPins);

    /// <summary>
    /// Dapper fills these properties from the quoted column aliases in the SELECT. ImagePath holds
    /// the source image name, which is only used to look up the bytes and is never written to the
    /// target terminal.
    /// </summary>
    private sealed class SnapshotShortcutRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string? CategoryId { get; set; }
        public long SortOrder { get; set; }
        public string? Color { get; set; }
        public string? ImagePath { get; set; }
    }

    /// <summary>
    /// One source grid cell: its position and size in grid units, copied unchanged to the target
    /// terminal.
    /// </summary>
    private sealed class SnapshotLayoutRow
    {
        public string? CategoryId { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public long PositionX { get; set; }
        public long PositionY { get; set; }
        public long WidthUnits { get; set; }
        public long HeightUnits { get; set; }
        public long SortOrder { get; set; }
    }

    /// <summary>
    /// One source category position in the quick-pick category order, copied with its sort order.
    /// </summary>
    private sealed class SnapshotCategoryOrderRow
    {
        public string CategoryId { get; set; } = string.Empty;
        public long SortOrder { get; set; }
    }
}
