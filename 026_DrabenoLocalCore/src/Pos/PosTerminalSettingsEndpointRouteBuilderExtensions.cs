/*
 * Serves and stores per-terminal POS settings, keyed by the tenant, branch and terminal taken from
 * the caller's claims. MapPosTerminalSettingsEndpoints wires up a GET handler and a PUT handler,
 * and both go through LoadAsync. LoadAsync reads the single settings row, or falls back to a fresh
 * PosTerminalSettingsRow, and fills the order-note flag from the tenant's industry type when that
 * flag is unset. The PUT handler overlays the request's values on the loaded ones and validates
 * the merged result field by field, returning 400 with an error code at the first failure. Only
 * after all checks pass does it run one PostgreSQL INSERT ... ON CONFLICT upsert, and it echoes
 * the merged values without re-reading the row.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Labels.PreparationLabels;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Pos.ParkedSales;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// POS terminal ayarları (tenant + branch + terminal_id başına).
///
/// <para>Hızlı Seçim tile boyutu (small/medium/large), sütun sayısı (0=otomatik veya 2-6),
/// satır yüksekliği, tile aralığı, görünüm teması, fiş/etiket yazdırma, bildirim ve
/// caller ID tercihleri gibi terminal ayarları saklanır. Kayıt satırı yoksa
/// <see cref="PosTerminalSettingsRow"/> varsayılanları geçerlidir.</para>
///
/// <para>REST <c>/pos/terminal-settings</c> (GET — product.view; PUT — product.manage, upsert).
/// PUT isteğinde gönderilmeyen alanlar mevcut değerini korur.</para>
/// </summary>
public static class PosTerminalSettingsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Compared with a case-sensitive Contains after the request value is trimmed and lower-cased,
    /// so the entries must stay lower-case; for example " Medium " becomes "medium" and passes.
    /// </summary>
    private static readonly string[] AllowedTileSizes = ["small", "medium", "large"];
    /// <summary>
    /// Inclusive bounds for an explicit column count. Together with AutoGridColumns, the accepted
    /// set is 0, 2, 3, 4, 5 and 6, so 1 and 7 are rejected.
    /// </summary>
    private const long MinGridColumns = 2;
    private const long MaxGridColumns = 6;
    /// <summary>
    /// Zero is the one value allowed outside the Min/Max range. SaveSettingsAsync tests it before
    /// the range, so 0 is not rejected as being below 2.
    /// </summary>
    private const long AutoGridColumns = 0;
    /// <summary>
    /// Inclusive row-height range checked with a relational pattern: 72 and 160 pass, while 71 and
    /// 161 fail.
    /// </summary>
    private const long MinGridRowHeight = 72;
    private const long MaxGridRowHeight = 160;

    /// <summary>
    /// Inclusive tile-gap range: 4 and 24 pass, while 3 and 25 fail.
    /// </summary>
    private const long MinTileGap = 4;
    private const long MaxTileGap = 24;
    /// <summary>
    /// Quantity decimal places accept 0 through 3 inclusive.
    /// </summary>
    private const long MinQuantityDecimalPlaces = 0;
    private const long MaxQuantityDecimalPlaces = 3;
    /// <summary>
    /// Customer display font scale steps accept 1 through 9 inclusive, so 0 is rejected.
    /// </summary>
    private const long MinCustomerDisplayFontScale = 1;
    private const long MaxCustomerDisplayFontScale = 9;

    /// <summary>
    /// Registers both handlers on the same path and returns the given builder so startup code can
    /// chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapPosTerminalSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // Minimal APIs bind the handler's parameters: the ClaimsPrincipal from the request,
        // IDbConnectionFactory and TenantCapabilityCache from dependency injection, and the
        // CancellationToken from the request-aborted token.
        app.MapGet("/pos/terminal-settings", GetSettingsAsync)
           .RequireAuthorization("product.view");

        // The PUT body binds to SavePosTerminalSettingsRequest. A property left out of the JSON
        // arrives as null, and SaveSettingsAsync reads null as "keep the stored value".
        app.MapPut("/pos/terminal-settings", SaveSettingsAsync)
           .RequireAuthorization("product.manage");

        return app;
    }

    /// <summary>
    /// Read endpoint: builds the tenant/branch/terminal key from the caller's claims, opens a
    /// connection and returns whatever LoadAsync produces. A terminal that has never saved
    /// therefore still receives a full settings object.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TenantCapabilityCache capabilities,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The connection is opened synchronously here, and the using declaration disposes it once
        // the handler finishes.
        using var conn = factory.Create();
        conn.Open();
        // Passing the shared TenantCapabilityCache lets LoadAsync's industry-type lookup go
        // through the cache. SaveSettingsAsync passes no cache, so it uses the direct
        // TenantCapabilities read instead.
        var row = await LoadAsync(conn, scope, ct, capabilities: capabilities);
        // The row is serialized as is, including an order-note flag that LoadAsync may have
        // derived rather than read from the table.
        return Results.Ok(row);
    }

    /// <summary>
    /// Terminalin ayar satırını okur (tenant + branch + terminal). Kayıt satırı yoksa
    /// varsayılan değerlerle yeni bir satır döner. <paramref name="tx"/> verilirse aynı
    /// transaction içinde okunur.
    /// </summary>
    internal static async Task<PosTerminalSettingsRow> LoadAsync(
        IDbConnection conn, AuthenticatedScope scope, CancellationToken ct, IDbTransaction? tx = null,
        TenantCapabilityCache? capabilities = null)
    {
        // Every column is aliased to the exact PosTerminalSettingsRow property name so Dapper can
        // map snake_case columns onto the properties. A new setting has to be added here, in the
        // upsert's column list, VALUES list and DO UPDATE SET list, in the parameter object and in
        // the save response; otherwise it reads back as its default or is not written.
        const string sql = @"SELECT tile_size AS ""TileSize"", grid_columns AS ""GridColumns"",
       customer_display_active AS ""CustomerDisplayActive"",
       quick_pick_free_sizing_enabled AS ""QuickPickFreeSizingEnabled"",
       quick_pick_free_positioning_enabled AS ""QuickPickFreePositioningEnabled"",
       quick_pick_category_two_rows_enabled AS ""QuickPickCategoryTwoRowsEnabled"",
       quick_pick_grid_row_height AS ""QuickPickGridRowHeight"",
       quick_pick_tile_gap AS ""QuickPickTileGap"",
       quick_pick_classic_visuals_enabled AS ""QuickPickClassicVisualsEnabled"",
       quick_pick_tap_sound_enabled AS ""QuickPickTapSoundEnabled"",
       cash_change_screen_enabled AS ""CashChangeScreenEnabled"",
       quick_pick_show_stock_enabled AS ""QuickPickShowStockEnabled"",
       dark_theme_enabled AS ""DarkThemeEnabled"",
       auto_print_parked_sale_ticket_enabled AS ""AutoPrintParkedSaleTicketEnabled"",
       ask_print_parked_sale_ticket_enabled AS ""AskPrintParkedSaleTicketEnabled"",
       manual_price_entry_enabled AS ""ManualPriceEntryEnabled"",
       second_price_enabled AS ""SecondPriceEnabled"",
       card_payment_confirm_enabled AS ""CardPaymentConfirmEnabled"",
       shift_enabled AS ""ShiftEnabled"",
       sale_grid_show_stock_enabled AS ""SaleGridShowStockEnabled"",
       quantity_decimal_places AS ""QuantityDecimalPlaces"",
       mixed_weighing_enabled AS ""MixedWeighingEnabled"",
       retail_package_service_enabled AS ""RetailPackageServiceEnabled"",
       sale_price_strip_enabled AS ""SalePriceStripEnabled"",
       quick_pick_reorder_enabled AS ""QuickPickReorderEnabled"",
       misc_product_enabled AS ""MiscProductEnabled"",
       receipt_print_enabled AS ""ReceiptPrintEnabled"",
       ask_print_receipt_enabled AS ""AskPrintReceiptEnabled"",
       reports_charts_enabled AS ""ReportsChartsEnabled"",
       cash_management_enabled AS ""CashManagementEnabled"",
       document_cancel_button_enabled AS ""DocumentCancelButtonEnabled"",
       caller_id_notification_enabled AS ""CallerIdNotificationEnabled"",
       caller_id_presentation_mode AS ""CallerIdPresentationMode"",
       caller_id_popup_auto_open_enabled AS ""CallerIdPopupAutoOpenEnabled"",
       customer_display_font_scale AS ""CustomerDisplayFontScale"",
       self_service_name_enabled AS ""SelfServiceNameEnabled"",
       notification_sound_enabled AS ""NotificationSoundEnabled"",
       notification_toast_position AS ""NotificationToastPosition"",
       multi_barcode_enabled AS ""MultiBarcodeEnabled"",
       self_service_queue_no_enabled AS ""SelfServiceQueueNoEnabled"",
       theme_mode AS ""ThemeMode"",
       print_group_lines_enabled AS ""PrintGroupLinesEnabled"",
       print_group_lines_account AS ""PrintGroupLinesAccount"",
       print_group_lines_kitchen AS ""PrintGroupLinesKitchen"",
       print_group_lines_courier AS ""PrintGroupLinesCourier"",
       print_group_lines_cancel AS ""PrintGroupLinesCancel"",
       print_group_lines_info AS ""PrintGroupLinesInfo"",
       print_group_lines_parked AS ""PrintGroupLinesParked"",
       sale_label_enabled AS ""SaleLabelEnabled"",
       sale_label_printer_id AS ""SaleLabelPrinterId"",
       sale_label_printer_kind AS ""SaleLabelPrinterKind"",
       sale_label_show_product_name AS ""SaleLabelShowProductName"",
       sale_label_show_price AS ""SaleLabelShowPrice"",
       sale_label_show_customer AS ""SaleLabelShowCustomer"",
       sale_label_show_qr AS ""SaleLabelShowQr"",
       sale_label_show_footer AS ""SaleLabelShowFooter"",
       sale_label_offset_x_mm AS ""SaleLabelOffsetXMm"",
       sale_label_offset_y_mm AS ""SaleLabelOffsetYMm"",
       sale_label_mode AS ""SaleLabelMode"",
       sale_label_qr_content AS ""SaleLabelQrContent"",
       parked_sale_ticket_target AS ""ParkedSaleTicketTarget"",
       cancel_reason_prompt_enabled AS ""CancelReasonPromptEnabled"",
       parked_merge_confirm_enabled AS ""ParkedMergeConfirmEnabled"",
       parked_merge_button_enabled AS ""ParkedMergeButtonEnabled"",
       prep_label_timing AS ""PrepLabelTiming"",
       order_note_button_enabled AS ""OrderNoteButtonEnabled"",
       quantity_tap_dialog_enabled AS ""QuantityTapDialogEnabled""
  FROM pos_terminal_settings
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId";
        // Dapper's QuerySingleOrDefaultAsync returns null when no row matches and throws if more
        // than one matches. The WHERE uses the same triple that the upsert's ON CONFLICT targets.
        // When tx is given, the read runs inside the caller's transaction.
        var row = await conn.QuerySingleOrDefaultAsync<PosTerminalSettingsRow>(new CommandDefinition(
            sql,
            new { scope.TenantId, scope.BranchId, scope.TerminalId },
            transaction: tx,
            cancellationToken: ct));
        // When there is no stored row, a fresh PosTerminalSettingsRow supplies every value. Both
        // the GET response and SaveSettingsAsync's merge then see its defaults for a terminal that
        // has never saved.
        row ??= new PosTerminalSettingsRow();

        // Sipariş notu butonu kayıtlı değilse varsayılan işletme tipine göre belirlenir:
        // restoranda açık, diğer tiplerde kapalı.
        if (row.OrderNoteButtonEnabled is null)
        {
            // Reached only when the flag is null, either because no row exists or because the
            // stored column is null. With a cache, the capability row comes from
            // TenantCapabilityCache; without one it comes straight from TenantCapabilities. Either
            // lookup may yield null, which leaves industryType null.
            string? industryType = capabilities is not null
                ? (await capabilities.GetRowAsync(conn, tx, scope.TenantId, ct))?.IndustryType
                : (await TenantCapabilities.ReadRowAsync(conn, tx, scope.TenantId, ct))?.IndustryType;
            // Ordinal comparison: only the exact lower-case string "restaurant" yields true.
            // "Restaurant", a missing capability row or a null industry type all yield false. The
            // derived value is set on the returned object only and is not written back here.
            row.OrderNoteButtonEnabled = string.Equals(
                industryType, "restaurant", StringComparison.Ordinal);
        }

        // From here on OrderNoteButtonEnabled is never null. SaveSettingsAsync's fallback for this
        // flag therefore always gets a concrete value, and that value is persisted on the next
        // save.
        return row;
    }

    /// <summary>
    /// Write endpoint: loads the current settings, overlays each value the request supplies,
    /// validates the merged set and upserts it. Every validation returns before the INSERT runs, so
    /// a rejected request changes nothing stored. The checks run in code order and only the first
    /// failing one is reported.
    /// </summary>
    private static async Task<IResult> SaveSettingsAsync(
        SavePosTerminalSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // One timestamp is taken up front and reused for the new row id and for created_at and
        // updated_at, so all three agree within a single save.
        DateTimeOffset now = clock.GetUtcNow();
        // Created without a using declaration; the finally block at the end disposes it on every
        // return path, including the early BadRequest returns.
        var conn = factory.Create();
        // LoadAsync is then called with no transaction and no capability cache, so an unset
        // order-note flag is resolved through TenantCapabilities.ReadRowAsync.
        try { conn.Open();
        // Gönderilmeyen alanlar için mevcut değer DB'den okunur; yalnız gönderilen alanlar değişir.
        var existing = await LoadAsync(conn, scope, ct);
        // Trimming and lower-casing apply only to a value from the request; the stored value is
        // used as is. Validation runs on the merged value, so a stored tile size outside the list
        // also fails when the request omits this field.
        var tileSize = request.TileSize?.Trim().ToLowerInvariant() ?? existing.TileSize;
        if (!AllowedTileSizes.Contains(tileSize))
            return Results.BadRequest(new { Error = "Tile boyutu 'small', 'medium' veya 'large' olmalıdır.", Code = "INVALID_TILE_SIZE" });

        // Sütun sayısı: Otomatik (0) ya da 2-6 aralığında olmalı.
        var gridColumns = request.GridColumns ?? existing.GridColumns;
        // Zero is tested first so the Automatic setting skips the range check. For example, 0 and
        // 4 pass, while 1 and 7 return INVALID_GRID_COLUMNS.
        if (gridColumns != AutoGridColumns
            && (gridColumns < MinGridColumns || gridColumns > MaxGridColumns))
            return Results.BadRequest(new { Error = $"Sütun sayısı Otomatik (0) ya da {MinGridColumns} ile {MaxGridColumns} arasında olmalıdır.", Code = "INVALID_GRID_COLUMNS" });

        // Same merge rule as above: a null request value keeps the stored height, and the merged
        // value must then fall in 72..160 inclusive.
        var rowHeight = request.QuickPickGridRowHeight ?? existing.QuickPickGridRowHeight;
        if (rowHeight is < MinGridRowHeight or > MaxGridRowHeight)
            return Results.BadRequest(new { Error = $"Satır yüksekliği {MinGridRowHeight} ile {MaxGridRowHeight} arasında olmalıdır.", Code = "INVALID_GRID_ROW_HEIGHT" });

        // Same pattern with the 4..24 range. A request gap of 3 returns INVALID_TILE_GAP even if
        // every later field is valid, because the method returns at the first failure.
        var tileGap = request.QuickPickTileGap ?? existing.QuickPickTileGap;
        if (tileGap is < MinTileGap or > MaxTileGap)
            return Results.BadRequest(new { Error = $"Tile aralığı {MinTileGap} ile {MaxTileGap} arasında olmalıdır.", Code = "INVALID_TILE_GAP" });

        // Allowed values are 0 through 3; sending 4 is rejected with
        // INVALID_QUANTITY_DECIMAL_PLACES.
        var quantityDecimalPlaces = request.QuantityDecimalPlaces ?? existing.QuantityDecimalPlaces;
        if (quantityDecimalPlaces is < MinQuantityDecimalPlaces or > MaxQuantityDecimalPlaces)
            return Results.BadRequest(new { Error = $"Miktar ondalık hane sayısı {MinQuantityDecimalPlaces} ile {MaxQuantityDecimalPlaces} arasında olmalıdır.", Code = "INVALID_QUANTITY_DECIMAL_PLACES" });

        // Allowed steps are 1 through 9; a stored or sent value of 0 is rejected.
        var customerDisplayFontScale = request.CustomerDisplayFontScale ?? existing.CustomerDisplayFontScale;
        if (customerDisplayFontScale is < MinCustomerDisplayFontScale or > MaxCustomerDisplayFontScale)
            return Results.BadRequest(new { Error = $"Müşteri ekranı punto kademesi {MinCustomerDisplayFontScale} ile {MaxCustomerDisplayFontScale} arasında olmalıdır.", Code = "INVALID_CUSTOMER_DISPLAY_FONT_SCALE" });

        // Plain flags with no validation. A null request value means the field was not sent, so
        // the stored value is kept. A client therefore cannot clear a flag by sending null, only
        // by sending false.
        var customerDisplayActive = request.CustomerDisplayActive ?? existing.CustomerDisplayActive;
        var freeSizing = request.QuickPickFreeSizingEnabled ?? existing.QuickPickFreeSizingEnabled;
        var freePositioning = request.QuickPickFreePositioningEnabled ?? existing.QuickPickFreePositioningEnabled;
        var categoryTwoRows = request.QuickPickCategoryTwoRowsEnabled ?? existing.QuickPickCategoryTwoRowsEnabled;
        var classicVisuals = request.QuickPickClassicVisualsEnabled ?? existing.QuickPickClassicVisualsEnabled;
        var tapSoundEnabled = request.QuickPickTapSoundEnabled ?? existing.QuickPickTapSoundEnabled;
        var cashChangeScreenEnabled = request.CashChangeScreenEnabled ?? existing.CashChangeScreenEnabled;
        var showStockEnabled = request.QuickPickShowStockEnabled ?? existing.QuickPickShowStockEnabled;

        // Tema: `ThemeMode` ('LIGHT'/'DARK'/'BLUE') öncelikli; yoksa eski `DarkThemeEnabled`
        // DARK/LIGHT'a eşlenir; ikisi de yoksa mevcut değer korunur.
        var themeMode = request.ThemeMode?.Trim().ToUpperInvariant()
            ?? (request.DarkThemeEnabled is bool boolean ? boolean ? "DARK" : "LIGHT" : null)
            ?? existing.ThemeMode;
        // The ?? chain stops at the first non-null candidate. A ThemeMode of only spaces trims to
        // an empty string, wins over DarkThemeEnabled and fails here. Examples: ThemeMode absent
        // and DarkThemeEnabled true gives DARK; both absent keeps the stored mode, which must
        // itself be LIGHT, DARK or BLUE.
        if (themeMode is not ("LIGHT" or "DARK" or "BLUE"))
            return Results.BadRequest(new { Error = "Görünüm 'LIGHT', 'DARK' veya 'BLUE' olmalıdır.", Code = "INVALID_THEME_MODE" });
        // The boolean column is derived from the mode rather than taken from the request. LIGHT
        // stores false, while DARK and BLUE both store true, so ThemeMode BLUE with
        // DarkThemeEnabled false still stores dark_theme_enabled as true.
        var darkThemeEnabled = themeMode != "LIGHT";
        // This flag and the next are checked as a pair before the upsert, and both true is
        // rejected. The check uses merged values, so turning one on while the other is stored as
        // true also requires the request to turn the other off.
        var autoPrintParkedSaleTicketEnabled = request.AutoPrintParkedSaleTicketEnabled ?? existing.AutoPrintParkedSaleTicketEnabled;
        var askPrintParkedSaleTicketEnabled = request.AskPrintParkedSaleTicketEnabled ?? existing.AskPrintParkedSaleTicketEnabled;
        var manualPriceEntryEnabled = request.ManualPriceEntryEnabled ?? existing.ManualPriceEntryEnabled;
        var secondPriceEnabled = request.SecondPriceEnabled ?? existing.SecondPriceEnabled;
        var cardPaymentConfirmEnabled = request.CardPaymentConfirmEnabled ?? existing.CardPaymentConfirmEnabled;
        var shiftEnabled = request.ShiftEnabled ?? existing.ShiftEnabled;
        var saleGridShowStockEnabled = request.SaleGridShowStockEnabled ?? existing.SaleGridShowStockEnabled;
        var mixedWeighingEnabled = request.MixedWeighingEnabled ?? existing.MixedWeighingEnabled;
        var retailPackageServiceEnabled = request.RetailPackageServiceEnabled ?? existing.RetailPackageServiceEnabled;
        var salePriceStripEnabled = request.SalePriceStripEnabled ?? existing.SalePriceStripEnabled;
        var quickPickReorderEnabled = request.QuickPickReorderEnabled ?? existing.QuickPickReorderEnabled;
        var miscProductEnabled = request.MiscProductEnabled ?? existing.MiscProductEnabled;
        // Receipt printing and its confirmation prompt form another pair, checked before the
        // upsert. When the merged ReceiptPrintEnabled is false, the merged AskPrintReceiptEnabled
        // must also be false; sending only ReceiptPrintEnabled false while the prompt is stored as
        // true is rejected.
        var receiptPrintEnabled = request.ReceiptPrintEnabled ?? existing.ReceiptPrintEnabled;
        var askPrintReceiptEnabled = request.AskPrintReceiptEnabled ?? existing.AskPrintReceiptEnabled;
        var reportsChartsEnabled = request.ReportsChartsEnabled ?? existing.ReportsChartsEnabled;
        var cashManagementEnabled = request.CashManagementEnabled ?? existing.CashManagementEnabled;
        var documentCancelButtonEnabled = request.DocumentCancelButtonEnabled ?? existing.DocumentCancelButtonEnabled;
        var callerIdNotificationEnabled = request.CallerIdNotificationEnabled ?? existing.CallerIdNotificationEnabled;
        var callerIdPopupAutoOpenEnabled = request.CallerIdPopupAutoOpenEnabled ?? existing.CallerIdPopupAutoOpenEnabled;
        var selfServiceNameEnabled = request.SelfServiceNameEnabled ?? existing.SelfServiceNameEnabled;
        var notificationSoundEnabled = request.NotificationSoundEnabled ?? existing.NotificationSoundEnabled;
        var multiBarcodeEnabled = request.MultiBarcodeEnabled ?? existing.MultiBarcodeEnabled;
        var selfServiceQueueNoEnabled = request.SelfServiceQueueNoEnabled ?? existing.SelfServiceQueueNoEnabled;
        // The master print-group flag and its per-document flags are merged independently; no rule
        // here ties the per-document flags to the master flag.
        var printGroupLinesEnabled = request.PrintGroupLinesEnabled ?? existing.PrintGroupLinesEnabled;
        var printGroupLinesAccount = request.PrintGroupLinesAccount ?? existing.PrintGroupLinesAccount;
        var printGroupLinesKitchen = request.PrintGroupLinesKitchen ?? existing.PrintGroupLinesKitchen;
        var printGroupLinesCourier = request.PrintGroupLinesCourier ?? existing.PrintGroupLinesCourier;
        var printGroupLinesCancel = request.PrintGroupLinesCancel ?? existing.PrintGroupLinesCancel;
        var printGroupLinesInfo = request.PrintGroupLinesInfo ?? existing.PrintGroupLinesInfo;
        var printGroupLinesParked = request.PrintGroupLinesParked ?? existing.PrintGroupLinesParked;
        // Sale label display flags merge the same way. The printer id and kind are not merged
        // here; they are handled further down with their own lookup.
        var saleLabelEnabled = request.SaleLabelEnabled ?? existing.SaleLabelEnabled;
        var saleLabelShowProductName = request.SaleLabelShowProductName ?? existing.SaleLabelShowProductName;
        var saleLabelShowPrice = request.SaleLabelShowPrice ?? existing.SaleLabelShowPrice;
        var saleLabelShowCustomer = request.SaleLabelShowCustomer ?? existing.SaleLabelShowCustomer;
        var saleLabelShowQr = request.SaleLabelShowQr ?? existing.SaleLabelShowQr;
        var saleLabelShowFooter = request.SaleLabelShowFooter ?? existing.SaleLabelShowFooter;
        // Offsets are rounded to one decimal place, with halves going away from zero, before the
        // range test. For example, 3.25 becomes 3.3, -10.04 becomes -10.0 and passes, and 10.06
        // becomes 10.1 and fails.
        var saleLabelOffsetXMm = Math.Round(request.SaleLabelOffsetXMm ?? existing.SaleLabelOffsetXMm, 1, MidpointRounding.AwayFromZero);
        var saleLabelOffsetYMm = Math.Round(request.SaleLabelOffsetYMm ?? existing.SaleLabelOffsetYMm, 1, MidpointRounding.AwayFromZero);
        // Both axes share one inclusive limit of 10 mm in either direction, and exceeding it on
        // either axis returns the same error code.
        if (Math.Abs(saleLabelOffsetXMm) > 10 || Math.Abs(saleLabelOffsetYMm) > 10)
            return Results.BadRequest(new { Error = "Satış etiketi kaydırması -10..10 mm aralığında olmalıdır.", Code = "INVALID_SALE_LABEL_OFFSET" });
        // Text values are trimmed and upper-cased only when they come from the request, so a
        // client's per_line is stored in upper case. The merged value is then passed to
        // SaleLabelModes.IsValid, and a false result rejects the save.
        var saleLabelMode = request.SaleLabelMode?.Trim().ToUpperInvariant()
            ?? existing.SaleLabelMode;
        if (!SaleLabelModes.IsValid(saleLabelMode))
            return Results.BadRequest(new { Error = "Satış etiketi basım modu PER_LINE (satır başına) ya da PER_UNIT (adet başına) olmalıdır.", Code = "INVALID_SALE_LABEL_MODE" });
        // Same normalize-then-validate steps for the QR content, checked by
        // SaleLabelQrContents.IsValid.
        var saleLabelQrContent = request.SaleLabelQrContent?.Trim().ToUpperInvariant()
            ?? existing.SaleLabelQrContent;
        if (!SaleLabelQrContents.IsValid(saleLabelQrContent))
            return Results.BadRequest(new { Error = "Satış etiketi QR içeriği SALE_CODE (satış kodu) ya da FEEDBACK_LINK (dilek/şikâyet linki) olmalıdır.", Code = "INVALID_SALE_LABEL_QR_CONTENT" });
        // Normalized here but validated only after the prep-label timing, so when both are invalid
        // the timing error is the one returned.
        var parkedSaleTicketTarget = request.ParkedSaleTicketTarget?.Trim().ToUpperInvariant()
            ?? existing.ParkedSaleTicketTarget;
        var cancelReasonPromptEnabled = request.CancelReasonPromptEnabled ?? existing.CancelReasonPromptEnabled;
        var parkedMergeConfirmEnabled = request.ParkedMergeConfirmEnabled ?? existing.ParkedMergeConfirmEnabled;
        var parkedMergeButtonEnabled = request.ParkedMergeButtonEnabled ?? existing.ParkedMergeButtonEnabled;
        var prepLabelTiming = request.PrepLabelTiming?.Trim().ToUpperInvariant() ?? existing.PrepLabelTiming;
        // The existing value here is never null, because LoadAsync fills a missing flag from the
        // industry type. Omitting the field therefore persists that derived value.
        var orderNoteButtonEnabled = request.OrderNoteButtonEnabled ?? existing.OrderNoteButtonEnabled;
        var quantityTapDialogEnabled = request.QuantityTapDialogEnabled ?? existing.QuantityTapDialogEnabled;
        // Checked by PrepLabelTimings.IsValid against the merged, upper-cased value.
        if (!PrepLabelTimings.IsValid(prepLabelTiming))
            return Results.BadRequest(new { Error = "Hazırlama etiketi zamanı ON_SEND (Mutfağa Gönder anında) ya da AFTER_PAYMENT (ödeme sonrası) olmalıdır.", Code = "INVALID_PREP_LABEL_TIMING" });
        // Checked by ParkedSaleTicketTargets.IsValid against the merged, upper-cased value.
        if (!ParkedSaleTicketTargets.IsValid(parkedSaleTicketTarget))
            return Results.BadRequest(new { Error = "Bekletme fişi hedefi RECEIPT (fiş yazıcısı) ya da LABEL (satış etiketi yazıcısı) olmalıdır.", Code = "INVALID_PARKED_SALE_TICKET_TARGET" });
        // Satış etiketi yazıcısı: boş kimlik seçimi temizler; dolu kimlikte tür doğrulanır ve
        // yazıcının var ve aktif olduğu denetlenir. Gönderilmezse mevcut seçim korunur.
        var saleLabelPrinterId = existing.SaleLabelPrinterId;
        // The stored id and kind are the starting point, so an absent SaleLabelPrinterId leaves
        // both untouched. The request's kind is ignored unless an id is sent as well.
        var saleLabelPrinterKind = existing.SaleLabelPrinterKind;
        if (request.SaleLabelPrinterId is not null)
        {
            // Trimmed first, so an id made only of spaces counts as empty and clears the
            // selection.
            var requestedId = request.SaleLabelPrinterId.Trim();
            if (requestedId.Length == 0)
            {
                // Clearing sets id and kind to null together, keeping the two columns consistent.
                saleLabelPrinterId = null;
                saleLabelPrinterKind = null;
            }
            else
            {
                // A missing kind defaults to LABEL; for example, id P1 with no kind is looked up
                // as a LABEL printer.
                var requestedKind = request.SaleLabelPrinterKind?.Trim().ToUpperInvariant() ?? "LABEL";
                if (requestedKind is not ("LABEL" or "RECEIPT"))
                    return Results.BadRequest(new { Error = "Satış etiketi yazıcı türü 'LABEL' veya 'RECEIPT' olmalıdır.", Code = "INVALID_SALE_LABEL_PRINTER_KIND" });
                // The lookup is scoped to the caller's tenant and branch and to the requested
                // kind. A false result rejects the save before anything is written.
                if (!await SaleLabelPrinterResolver.ExistsAsync(conn, scope.TenantId, scope.BranchId, requestedId, requestedKind, ct))
                    return Results.BadRequest(new { Error = "Seçilen satış etiketi yazıcısı bulunamadı veya pasif.", Code = "SALE_LABEL_PRINTER_NOT_FOUND" });
                // A printer id is stored only after it passed the lookup, together with the kind
                // it was checked under.
                saleLabelPrinterId = requestedId;
                saleLabelPrinterKind = requestedKind;
            }
        }
        // After normalization the toast position must be one of three upper-case values; for
        // example, bottom_left from the request becomes BOTTOM_LEFT and passes.
        var notificationToastPosition = request.NotificationToastPosition?.Trim().ToUpperInvariant() ?? existing.NotificationToastPosition;
        if (notificationToastPosition is not ("BOTTOM_RIGHT" or "BOTTOM_LEFT" or "TOP_RIGHT"))
            return Results.BadRequest(new { Error = "Bildirim konumu 'BOTTOM_RIGHT', 'BOTTOM_LEFT' veya 'TOP_RIGHT' olmalıdır.", Code = "INVALID_NOTIFICATION_TOAST_POSITION" });
        // Caller ID presentation accepts POPUP or SIDE_PANEL. As with the other merged values, a
        // stored value outside these also fails when the field is omitted.
        var callerIdPresentationMode = request.CallerIdPresentationMode?.Trim().ToUpperInvariant() ?? existing.CallerIdPresentationMode;
        if (callerIdPresentationMode is not ("POPUP" or "SIDE_PANEL"))
            return Results.BadRequest(new { Error = "Caller ID gösterim şekli 'POPUP' veya 'SIDE_PANEL' olmalıdır.", Code = "INVALID_CALLER_ID_PRESENTATION_MODE" });
        // Bekletilen satış fişi: otomatik yazdırma ile yazdırma sorusu aynı anda açık olamaz.
        if (autoPrintParkedSaleTicketEnabled && askPrintParkedSaleTicketEnabled)
            return Results.BadRequest(new { Error = "'Bekletilen satışa otomatik fiş yazdır' ve 'fiş yazdırma sorulsun mu' aynı anda açık olamaz.", Code = "PARKED_SALE_TICKET_MODE_CONFLICT" });
        // Fiş yazdırma onayı yalnız "Fiş yazdır" açıkken açılabilir.
        if (!receiptPrintEnabled && askPrintReceiptEnabled)
            return Results.BadRequest(new { Error = "'Fiş yazdır' kapalıyken 'fiş yazdırma onayı' açık olamaz.", Code = "RECEIPT_PRINT_ASK_CONFLICT" });

        // Reached only after every merged value has passed, including the two pairing rules just
        // above. PostgreSQL's ON CONFLICT on tenant_id, branch_id and terminal_id turns the insert
        // into an update when a row exists. The DO UPDATE SET list leaves id and created_at alone,
        // so both keep their first-insert values while updated_at moves forward.
        const string sql = @"INSERT INTO pos_terminal_settings
 (id, tenant_id, branch_id, terminal_id, tile_size, grid_columns, customer_display_active,
  quick_pick_free_sizing_enabled, quick_pick_free_positioning_enabled,
  quick_pick_category_two_rows_enabled, quick_pick_grid_row_height, quick_pick_tile_gap,
  quick_pick_classic_visuals_enabled, quick_pick_tap_sound_enabled, cash_change_screen_enabled,
  quick_pick_show_stock_enabled,
  dark_theme_enabled,
  auto_print_parked_sale_ticket_enabled,
  ask_print_parked_sale_ticket_enabled,
  manual_price_entry_enabled,
  second_price_enabled,
  card_payment_confirm_enabled,
  shift_enabled,
  sale_grid_show_stock_enabled,
  quantity_decimal_places,
  mixed_weighing_enabled,
  retail_package_service_enabled,
  sale_price_strip_enabled,
  quick_pick_reorder_enabled,
  misc_product_enabled,
  receipt_print_enabled,
  ask_print_receipt_enabled,
  reports_charts_enabled,
  cash_management_enabled,
  document_cancel_button_enabled,
  caller_id_notification_enabled,
  caller_id_presentation_mode,
  caller_id_popup_auto_open_enabled,
  customer_display_font_scale,
  self_service_name_enabled,
  notification_sound_enabled,
  notification_toast_position,
  multi_barcode_enabled,
  self_service_queue_no_enabled,
  theme_mode,
  print_group_lines_enabled, print_group_lines_account, print_group_lines_kitchen,
  print_group_lines_courier, print_group_lines_cancel, print_group_lines_info,
  print_group_lines_parked,
  sale_label_enabled, sale_label_printer_id, sale_label_printer_kind,
  sale_label_show_product_name, sale_label_show_price, sale_label_show_customer,
  sale_label_show_qr, sale_label_show_footer,
  sale_label_offset_x_mm, sale_label_offset_y_mm, sale_label_mode, sale_label_qr_content,
  parked_sale_ticket_target, cancel_reason_prompt_enabled,
  parked_merge_confirm_enabled, parked_merge_button_enabled, prep_label_timing,
  order_note_button_enabled,
  quantity_tap_dialog_enabled,
  created_at, updated_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @TileSize, @GridColumns, @CustomerDisplayActive,
  @FreeSizing, @FreePositioning, @CategoryTwoRows, @RowHeight, @TileGap, @ClassicVisuals, @TapSoundEnabled, @CashChangeScreenEnabled, @ShowStockEnabled, @DarkThemeEnabled, @AutoPrintParkedSaleTicketEnabled, @AskPrintParkedSaleTicketEnabled, @ManualPriceEntryEnabled, @SecondPriceEnabled, @CardPaymentConfirmEnabled, @ShiftEnabled, @SaleGridShowStockEnabled, @QuantityDecimalPlaces, @MixedWeighingEnabled, @RetailPackageServiceEnabled, @SalePriceStripEnabled, @QuickPickReorderEnabled, @MiscProductEnabled, @ReceiptPrintEnabled, @AskPrintReceiptEnabled, @ReportsChartsEnabled, @CashManagementEnabled, @DocumentCancelButtonEnabled, @CallerIdNotificationEnabled, @CallerIdPresentationMode, @CallerIdPopupAutoOpenEnabled, @CustomerDisplayFontScale, @SelfServiceNameEnabled, @NotificationSoundEnabled, @NotificationToastPosition, @MultiBarcodeEnabled, @SelfServiceQueueNoEnabled, @ThemeMode,
  @PrintGroupLinesEnabled, @PrintGroupLinesAccount, @PrintGroupLinesKitchen,
  @PrintGroupLinesCourier, @PrintGroupLinesCancel, @PrintGroupLinesInfo,
  @PrintGroupLinesParked,
  @SaleLabelEnabled, @SaleLabelPrinterId, @SaleLabelPrinterKind,
  @SaleLabelShowProductName, @SaleLabelShowPrice, @SaleLabelShowCustomer,
  @SaleLabelShowQr, @SaleLabelShowFooter,
  @SaleLabelOffsetXMm, @SaleLabelOffsetYMm, @SaleLabelMode, @SaleLabelQrContent,
  @ParkedSaleTicketTarget, @CancelReasonPromptEnabled,
  @ParkedMergeConfirmEnabled, @ParkedMergeButtonEnabled, @PrepLabelTiming,
  @OrderNoteButtonEnabled,
  @QuantityTapDialogEnabled,
  @Now, @Now)
ON CONFLICT (tenant_id, branch_id, terminal_id)
DO UPDATE SET tile_size=EXCLUDED.tile_size,
              grid_columns=EXCLUDED.grid_columns,
              customer_display_active=EXCLUDED.customer_display_active,
              quick_pick_free_sizing_enabled=EXCLUDED.quick_pick_free_sizing_enabled,
              quick_pick_free_positioning_enabled=EXCLUDED.quick_pick_free_positioning_enabled,
              quick_pick_category_two_rows_enabled=EXCLUDED.quick_pick_category_two_rows_enabled,
              quick_pick_grid_row_height=EXCLUDED.quick_pick_grid_row_height,
              quick_pick_tile_gap=EXCLUDED.quick_pick_tile_gap,
              quick_pick_classic_visuals_enabled=EXCLUDED.quick_pick_classic_visuals_enabled,
              quick_pick_tap_sound_enabled=EXCLUDED.quick_pick_tap_sound_enabled,
              cash_change_screen_enabled=EXCLUDED.cash_change_screen_enabled,
              quick_pick_show_stock_enabled=EXCLUDED.quick_pick_show_stock_enabled,
              dark_theme_enabled=EXCLUDED.dark_theme_enabled,
              auto_print_parked_sale_ticket_enabled=EXCLUDED.auto_print_parked_sale_ticket_enabled,
              ask_print_parked_sale_ticket_enabled=EXCLUDED.ask_print_parked_sale_ticket_enabled,
              manual_price_entry_enabled=EXCLUDED.manual_price_entry_enabled,
              second_price_enabled=EXCLUDED.second_price_enabled,
              card_payment_confirm_enabled=EXCLUDED.card_payment_confirm_enabled,
              shift_enabled=EXCLUDED.shift_enabled,
              sale_grid_show_stock_enabled=EXCLUDED.sale_grid_show_stock_enabled,
              quantity_decimal_places=EXCLUDED.quantity_decimal_places,
              mixed_weighing_enabled=EXCLUDED.mixed_weighing_enabled,
              retail_package_service_enabled=EXCLUDED.retail_package_service_enabled,
              sale_price_strip_enabled=EXCLUDED.sale_price_strip_enabled,
              quick_pick_reorder_enabled=EXCLUDED.quick_pick_reorder_enabled,
              misc_product_enabled=EXCLUDED.misc_product_enabled,
              receipt_print_enabled=EXCLUDED.receipt_print_enabled,
              ask_print_receipt_enabled=EXCLUDED.ask_print_receipt_enabled,
              reports_charts_enabled=EXCLUDED.reports_charts_enabled,
              cash_management_enabled=EXCLUDED.cash_management_enabled,
              document_cancel_button_enabled=EXCLUDED.document_cancel_button_enabled,
              caller_id_notification_enabled=EXCLUDED.caller_id_notification_enabled,
              caller_id_presentation_mode=EXCLUDED.caller_id_presentation_mode,
              caller_id_popup_auto_open_enabled=EXCLUDED.caller_id_popup_auto_open_enabled,
              customer_display_font_scale=EXCLUDED.customer_display_font_scale,
              self_service_name_enabled=EXCLUDED.self_service_name_enabled,
              notification_sound_enabled=EXCLUDED.notification_sound_enabled,
              notification_toast_position=EXCLUDED.notification_toast_position,
              multi_barcode_enabled=EXCLUDED.multi_barcode_enabled,
              self_service_queue_no_enabled=EXCLUDED.self_service_queue_no_enabled,
              theme_mode=EXCLUDED.theme_mode,
              print_group_lines_enabled=EXCLUDED.print_group_lines_enabled,
              print_group_lines_account=EXCLUDED.print_group_lines_account,
              print_group_lines_kitchen=EXCLUDED.print_group_lines_kitchen,
              print_group_lines_courier=EXCLUDED.print_group_lines_courier,
              print_group_lines_cancel=EXCLUDED.print_group_lines_cancel,
              print_group_lines_info=EXCLUDED.print_group_lines_info,
              print_group_lines_parked=EXCLUDED.print_group_lines_parked,
              sale_label_enabled=EXCLUDED.sale_label_enabled,
              sale_label_printer_id=EXCLUDED.sale_label_printer_id,
              sale_label_printer_kind=EXCLUDED.sale_label_printer_kind,
              sale_label_show_product_name=EXCLUDED.sale_label_show_product_name,
              sale_label_show_price=EXCLUDED.sale_label_show_price,
              sale_label_show_customer=EXCLUDED.sale_label_show_customer,
              sale_label_show_qr=EXCLUDED.sale_label_show_qr,
              sale_label_show_footer=EXCLUDED.sale_label_show_footer,
              sale_label_offset_x_mm=EXCLUDED.sale_label_offset_x_mm,
              sale_label_offset_y_mm=EXCLUDED.sale_label_offset_y_mm,
              sale_label_mode=EXCLUDED.sale_label_mode,
              sale_label_qr_content=EXCLUDED.sale_label_qr_content,
              parked_sale_ticket_target=EXCLUDED.parked_sale_ticket_target,
              cancel_reason_prompt_enabled=EXCLUDED.cancel_reason_prompt_enabled,
              parked_merge_confirm_enabled=EXCLUDED.parked_merge_confirm_enabled,
              parked_merge_button_enabled=EXCLUDED.parked_merge_button_enabled,
              prep_label_timing=EXCLUDED.prep_label_timing,
              order_note_button_enabled=EXCLUDED.order_note_button_enabled,
              quantity_tap_dialog_enabled=EXCLUDED.quantity_tap_dialog_enabled,
              updated_at=EXCLUDED.updated_at";
        // Parameter names must match the @ names in the SQL, which differ from the column names in
        // places, such as RowHeight, FreeSizing and Now. The Ulid built from now ends up stored
        // only when no row exists yet.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, TileSize = tileSize, GridColumns = gridColumns, CustomerDisplayActive = customerDisplayActive,
            FreeSizing = freeSizing, FreePositioning = freePositioning, CategoryTwoRows = categoryTwoRows, RowHeight = rowHeight, TileGap = tileGap, ClassicVisuals = classicVisuals, TapSoundEnabled = tapSoundEnabled, CashChangeScreenEnabled = cashChangeScreenEnabled, ShowStockEnabled = showStockEnabled, DarkThemeEnabled = darkThemeEnabled,
            AutoPrintParkedSaleTicketEnabled = autoPrintParkedSaleTicketEnabled,
            AskPrintParkedSaleTicketEnabled = askPrintParkedSaleTicketEnabled,
            ManualPriceEntryEnabled = manualPriceEntryEnabled,
            SecondPriceEnabled = secondPriceEnabled,
            CardPaymentConfirmEnabled = cardPaymentConfirmEnabled,
            ShiftEnabled = shiftEnabled,
            SaleGridShowStockEnabled = saleGridShowStockEnabled,
            QuantityDecimalPlaces = quantityDecimalPlaces,
            MixedWeighingEnabled = mixedWeighingEnabled,
            RetailPackageServiceEnabled = retailPackageServiceEnabled,
            SalePriceStripEnabled = salePriceStripEnabled,
            QuickPickReorderEnabled = quickPickReorderEnabled,
            MiscProductEnabled = miscProductEnabled,
            ReceiptPrintEnabled = receiptPrintEnabled,
            AskPrintReceiptEnabled = askPrintReceiptEnabled,
            ReportsChartsEnabled = reportsChartsEnabled,
            CashManagementEnabled = cashManagementEnabled,
            DocumentCancelButtonEnabled = documentCancelButtonEnabled,
            CallerIdNotificationEnabled = callerIdNotificationEnabled,
            CallerIdPresentationMode = callerIdPresentationMode,
            CallerIdPopupAutoOpenEnabled = callerIdPopupAutoOpenEnabled,
            CustomerDisplayFontScale = customerDisplayFontScale,
            SelfServiceNameEnabled = selfServiceNameEnabled,
            NotificationSoundEnabled = notificationSoundEnabled,
            NotificationToastPosition = notificationToastPosition,
            MultiBarcodeEnabled = multiBarcodeEnabled,
            SelfServiceQueueNoEnabled = selfServiceQueueNoEnabled,
            ThemeMode = themeMode,
            PrintGroupLinesEnabled = printGroupLinesEnabled,
            PrintGroupLinesAccount = printGroupLinesAccount,
            PrintGroupLinesKitchen = printGroupLinesKitchen,
            PrintGroupLinesCourier = printGroupLinesCourier,
            PrintGroupLinesCancel = printGroupLinesCancel,
            PrintGroupLinesInfo = printGroupLinesInfo,
            PrintGroupLinesParked = printGroupLinesParked,
            SaleLabelEnabled = saleLabelEnabled,
            SaleLabelPrinterId = saleLabelPrinterId,
            SaleLabelPrinterKind = saleLabelPrinterKind,
            SaleLabelShowProductName = saleLabelShowProductName,
            SaleLabelShowPrice = saleLabelShowPrice,
            SaleLabelShowCustomer = saleLabelShowCustomer,
            SaleLabelShowQr = saleLabelShowQr,
            SaleLabelShowFooter = saleLabelShowFooter,
            SaleLabelOffsetXMm = saleLabelOffsetXMm,
            SaleLabelOffsetYMm = saleLabelOffsetYMm,
            SaleLabelMode = saleLabelMode,
            SaleLabelQrContent = saleLabelQrContent,
            ParkedSaleTicketTarget = parkedSaleTicketTarget,
            CancelReasonPromptEnabled = cancelReasonPromptEnabled,
            ParkedMergeConfirmEnabled = parkedMergeConfirmEnabled,
            ParkedMergeButtonEnabled = parkedMergeButtonEnabled,
            PrepLabelTiming = prepLabelTiming,
            OrderNoteButtonEnabled = orderNoteButtonEnabled,
            QuantityTapDialogEnabled = quantityTapDialogEnabled,
            Now = now
        }, cancellationToken: ct));

        // The response is assembled from the merged locals rather than re-read from the table,
        // with property names matching the aliases in LoadAsync's SELECT.
        return Results.Ok(new
        {
            TileSize = tileSize,
            GridColumns = gridColumns,
            CustomerDisplayActive = customerDisplayActive,
            QuickPickFreeSizingEnabled = freeSizing,
            QuickPickFreePositioningEnabled = freePositioning,
            QuickPickCategoryTwoRowsEnabled = categoryTwoRows,
            QuickPickGridRowHeight = rowHeight,
            QuickPickTileGap = tileGap,
            QuickPickClassicVisualsEnabled = classicVisuals,
            QuickPickTapSoundEnabled = tapSoundEnabled,
            CashChangeScreenEnabled = cashChangeScreenEnabled,
            QuickPickShowStockEnabled = showStockEnabled,
            DarkThemeEnabled = darkThemeEnabled,
            AutoPrintParkedSaleTicketEnabled = autoPrintParkedSaleTicketEnabled,
            AskPrintParkedSaleTicketEnabled = askPrintParkedSaleTicketEnabled,
            ManualPriceEntryEnabled = manualPriceEntryEnabled,
            SecondPriceEnabled = secondPriceEnabled,
            CardPaymentConfirmEnabled = cardPaymentConfirmEnabled,
            ShiftEnabled = shiftEnabled,
            SaleGridShowStockEnabled = saleGridShowStockEnabled,
            QuantityDecimalPlaces = quantityDecimalPlaces,
            MixedWeighingEnabled = mixedWeighingEnabled,
            RetailPackageServiceEnabled = retailPackageServiceEnabled,
            SalePriceStripEnabled = salePriceStripEnabled,
            QuickPickReorderEnabled = quickPickReorderEnabled,
            MiscProductEnabled = miscProductEnabled,
            ReceiptPrintEnabled = receiptPrintEnabled,
            AskPrintReceiptEnabled = askPrintReceiptEnabled,
            ReportsChartsEnabled = reportsChartsEnabled,
            CashManagementEnabled = cashManagementEnabled,
            DocumentCancelButtonEnabled = documentCancelButtonEnabled,
            CallerIdNotificationEnabled = callerIdNotificationEnabled,
            CallerIdPresentationMode = callerIdPresentationMode,
            CallerIdPopupAutoOpenEnabled = callerIdPopupAutoOpenEnabled,
            CustomerDisplayFontScale = customerDisplayFontScale,
            SelfServiceNameEnabled = selfServiceNameEnabled,
            NotificationSoundEnabled = notificationSoundEnabled,
            NotificationToastPosition = notificationToastPosition,
            MultiBarcodeEnabled = multiBarcodeEnabled,
            SelfServiceQueueNoEnabled = selfServiceQueueNoEnabled,
            ThemeMode = themeMode,
            PrintGroupLinesEnabled = printGroupLinesEnabled,
            PrintGroupLinesAccount = printGroupLinesAccount,
            PrintGroupLinesKitchen = printGroupLinesKitchen,
            PrintGroupLinesCourier = printGroupLinesCourier,
            PrintGroupLinesCancel = printGroupLinesCancel,
            PrintGroupLinesInfo = printGroupLinesInfo,
            PrintGroupLinesParked = printGroupLinesParked,
            SaleLabelEnabled = saleLabelEnabled,
            SaleLabelPrinterId = saleLabelPrinterId,
            SaleLabelPrinterKind = saleLabelPrinterKind,
            SaleLabelShowProductName = saleLabelShowProductName,
            SaleLabelShowPrice = saleLabelShowPrice,
            SaleLabelShowCustomer = saleLabelShowCustomer,
            SaleLabelShowQr = saleLabelShowQr,
            SaleLabelShowFooter = saleLabelShowFooter,
            SaleLabelOffsetXMm = saleLabelOffsetXMm,
            SaleLabelOffsetYMm = saleLabelOffsetYMm,
            SaleLabelMode = saleLabelMode,
            SaleLabelQrContent = saleLabelQrContent,
            ParkedSaleTicketTarget = parkedSaleTicketTarget,
            CancelReasonPromptEnabled = cancelReasonPromptEnabled,
            ParkedMergeConfirmEnabled = parkedMergeConfirmEnabled,
            ParkedMergeButtonEnabled = parkedMergeButtonEnabled,
            PrepLabelTiming = prepLabelTiming,
            OrderNoteButtonEnabled = orderNoteButtonEnabled,
            QuantityTapDialogEnabled = quantityTapDialogEnabled
        });
        }
        finally { conn?.Dispose(); }
    }
}
