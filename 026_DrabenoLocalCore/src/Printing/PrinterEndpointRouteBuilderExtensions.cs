/*
 * Exposes the local HTTP API for receipt-printer profiles, print jobs and gift receipts, and keeps
 * profile rows consistent in the database. Most handlers build an AuthenticatedScope from the
 * caller's claims and filter their SQL by its tenant, branch and terminal. Create and update share
 * one pipeline: Validate the request, then inside a serializable transaction clear competing
 * default flags, write the profile row, rewrite its extra role rows and commit. After the commit
 * they re-read the row so the response has the same shape as the list endpoint. Device work goes
 * to PrintQueueService, and its failures become HTTP 409 bodies.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Printing;

public static class PrinterEndpointRouteBuilderExtensions
{
    /// <summary>
    /// The column list and the @ placeholders must stay in step with the property names of the
    /// anonymous object from BuildParameters, because Dapper binds parameters by name. A new column
    /// needs an entry in this statement, in UpdateSql if it is editable, and in BuildParameters.
    /// deleted_at is not listed here.
    /// </summary>
    private const string InsertSql =
        "INSERT INTO printer_profiles\r\n" +
        " (id, tenant_id, branch_id, terminal_id, name, role, connection_type, is_default, is_active,\r\n" +
        "  windows_printer_name, usb_vendor_id, usb_product_id, usb_interface, usb_endpoint,\r\n" +
        "  host, port, connect_timeout_ms, print_timeout_ms,\r\n" +
        "  paper_width_mm, characters_per_line, encoding, code_page_number,\r\n" +
        "  cut_enabled, cut_type, feed_lines_before_cut,\r\n" +
        "  drawer_enabled, drawer_open_on, drawer_pin, drawer_pulse_on_ms, drawer_pulse_off_ms,\r\n" +
        "  auto_print, copies, header_text, footer_text, logo_base64, logo_width_px, raster_font_scale, raster_font_pt, is_global_default, is_shared,\r\n" +
        "  created_at, updated_at, row_version)\r\n" +
        "VALUES\r\n" +
        " (@Id, @TenantId, @BranchId, @TerminalId, @Name, @Role, @ConnectionType, @IsDefault, @IsActive,\r\n" +
        "  @WindowsPrinterName, @UsbVendorId, @UsbProductId, @UsbInterface, @UsbEndpoint,\r\n" +
        "  @Host, @Port, @ConnectTimeoutMs, @PrintTimeoutMs,\r\n" +
        "  @PaperWidthMm, @CharactersPerLine, @Encoding, @CodePageNumber,\r\n" +
        "  @CutEnabled, @CutType, @FeedLinesBeforeCut,\r\n" +
        "  @DrawerEnabled, @DrawerOpenOn, @DrawerPin, @DrawerPulseOnMs, @DrawerPulseOffMs,\r\n" +
        "  @AutoPrint, @Copies, @HeaderText, @FooterText, @LogoBase64, @LogoWidthPx, @RasterFontScale, @RasterFontPt, @IsGlobalDefault, @IsShared,\r\n" +
        "  @CreatedAt, @UpdatedAt, @RowVersion)";

    /// <summary>
    /// Leaves id, tenant, branch, terminal and created_at untouched, so an update never moves a
    /// profile or changes its creation time. The WHERE includes terminal_id, so a terminal can only
    /// change profiles it owns. A shared profile that another terminal owns appears in the list but
    /// matches nothing here.
    /// </summary>
    private const string UpdateSql =
        "UPDATE printer_profiles SET\r\n" +
        "  name=@Name, role=@Role, connection_type=@ConnectionType, is_default=@IsDefault, is_active=@IsActive,\r\n" +
        "  windows_printer_name=@WindowsPrinterName, usb_vendor_id=@UsbVendorId, usb_product_id=@UsbProductId,\r\n" +
        "  usb_interface=@UsbInterface, usb_endpoint=@UsbEndpoint,\r\n" +
        "  host=@Host, port=@Port, connect_timeout_ms=@ConnectTimeoutMs, print_timeout_ms=@PrintTimeoutMs,\r\n" +
        "  paper_width_mm=@PaperWidthMm, characters_per_line=@CharactersPerLine, encoding=@Encoding,\r\n" +
        "  code_page_number=@CodePageNumber,\r\n" +
        "  cut_enabled=@CutEnabled, cut_type=@CutType, feed_lines_before_cut=@FeedLinesBeforeCut,\r\n" +
        "  drawer_enabled=@DrawerEnabled, drawer_open_on=@DrawerOpenOn, drawer_pin=@DrawerPin,\r\n" +
        "  drawer_pulse_on_ms=@DrawerPulseOnMs, drawer_pulse_off_ms=@DrawerPulseOffMs,\r\n" +
        "  auto_print=@AutoPrint, copies=@Copies, header_text=@HeaderText, footer_text=@FooterText,\r\n" +
        "  logo_base64=@LogoBase64, logo_width_px=@LogoWidthPx, raster_font_scale=@RasterFontScale, raster_font_pt=@RasterFontPt,\r\n" +
        "  is_global_default=@IsGlobalDefault, is_shared=@IsShared,\r\n" +
        "  updated_at=@UpdatedAt, row_version=@RowVersion\r\n" +
        "WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId";

    /// <summary>
    /// Only these receipt types have source data that CreatePrintJobAsync can reprint from. RETURN
    /// goes to the inventory-document reprint and SALE to the sale reprint; any other type is
    /// rejected with 400 before PrintQueueService is called.
    /// </summary>
    private static readonly string[] RenderableReceiptTypes = ["SALE", "RETURN"];

    /// <summary>
    /// Registers every route with an authorization policy. Profile management and availability need
    /// printer.manage, test and code-page prints need printer.test, the drawer needs drawer.open,
    /// and job and gift-receipt routes need sale.create. The literal GET routes windows-printers
    /// and availability do not clash with {id}, because the only other GET on /printers/{id} is
    /// /preview. Returns the same builder so the caller can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapPrinterEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/printers", ListPrintersAsync).RequireAuthorization("printer.manage");
        app.MapPost("/printers", CreatePrinterAsync).RequireAuthorization("printer.manage");
        app.MapPut("/printers/{id}", UpdatePrinterAsync).RequireAuthorization("printer.manage");
        app.MapDelete("/printers/{id}", DeletePrinterAsync).RequireAuthorization("printer.manage");
        app.MapGet("/printers/windows-printers", ListWindowsPrintersAsync).RequireAuthorization("printer.manage");
        app.MapGet("/printers/availability", GetAvailabilityAsync).RequireAuthorization("printer.manage");
        app.MapPost("/printers/test-connection", TestConnectionAsync).RequireAuthorization("printer.manage");
        app.MapGet("/printers/{id}/preview", PreviewAsync).RequireAuthorization("printer.manage");
        app.MapPost("/printers/{id}/test-print", TestPrintAsync).RequireAuthorization("printer.test");
        app.MapPost("/printers/{id}/test-print/codepage-scan", CodePageScanAsync)
            .RequireAuthorization("printer.test");
        app.MapPost("/printers/{id}/open-drawer", OpenDrawerAsync).RequireAuthorization("drawer.open");
        app.MapGet("/print-jobs", ListPrintJobsAsync).RequireAuthorization("sale.create");
        app.MapGet("/print-jobs/{id}", GetPrintJobAsync).RequireAuthorization("sale.create");
        app.MapPost("/print-jobs/{id}/retry", RetryPrintJobAsync).RequireAuthorization("sale.create");
        app.MapPost("/print-jobs", CreatePrintJobAsync).RequireAuthorization("sale.create");
        app.MapPost("/sales/{id}/gift-receipt", PrintGiftReceiptAsync).RequireAuthorization("sale.create");
        return app;
    }

    /// <summary>
    /// Lists the profiles that belong to this terminal, plus shared ones from other terminals in
    /// the same branch. Soft-deleted rows are left out, and the rows are ordered by role, then
    /// name. ownedByThisTerminal tells the client which rows it can edit, since update and delete
    /// match on terminal_id.
    /// </summary>
    private static async Task<IResult> ListPrintersAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<PrinterProfileRow>(new CommandDefinition(PrintQueueService.BuildSelectPrinterSql(dialect) +
            " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId\r\n" +
            "   AND (p.terminal_id=@TerminalId OR p.is_shared=1)\r\n" +
            "   AND p.deleted_at IS NULL\r\n" +
            " ORDER BY p.role, p.name",
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct))).ToList();
        // One batched query fetches the extra roles for all rows, instead of one query per
        // profile. A profile with no role rows is absent from the map and gets an empty list.
        var rolesByProfile = await GetAdditionalRolesForManyAsync(conn, rows.Select(r => r.Id), ct);
        return Results.Ok(new { items = rows.Select(r => (object)PrinterProfileMapper.ToDto(
            r,
            rolesByProfile.TryGetValue(r.Id, out var extra) ? extra : [],
            ownedByThisTerminal: r.TerminalId == scope.TerminalId)) });
    }

    /// <summary>
    /// Creates a profile owned by the caller's terminal. An invalid request returns 400 with the
    /// first message from Validate, before any connection is opened.
    /// </summary>
    private static async Task<IResult> CreatePrinterAsync(
        UpsertPrinterProfileRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var validationError = Validate(request);
        if (validationError is not null) return Results.BadRequest(new { error = validationError });

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation makes clearing old default flags, inserting the new row and
        // writing its roles one unit. Two concurrent creates cannot both leave a default for the
        // same role.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        // Set only after Commit succeeds. The finally block then rolls back on any exception
        // before that point and does nothing once the commit is done.
        var committed = false;
        try
        {
            var now = clock.GetUtcNow();
            // The id is generated here and is never taken from the request.
            var id = Ulid.NewUlid();

            // Clearing first keeps at most one is_default profile per role among this terminal's
            // non-deleted profiles. Without it, a second default would sit beside the old one.
            if (request.IsDefault)
                await ClearExistingDefaultAsync(conn, tx, scope, request.Role, ct);
            if (request.IsGlobalDefault)
                await ClearExistingGlobalDefaultAsync(conn, tx, scope, ct);
            

            // A new row starts at row_version 1 with created_at equal to updated_at. Update relies
            // on 1 being the lowest real version.
            await conn.ExecuteAsync(new CommandDefinition(InsertSql, BuildParameters(id, scope.TenantId, scope.BranchId, scope.TerminalId, request, now, now, rowVersion: 1), tx, cancellationToken: ct));
            // Runs inside the same transaction, so the profile row and its extra roles commit or
            // roll back together.
            await ReplacePrinterProfileRolesAsync(conn, tx, id, request.Role, request.AdditionalRoles, now, ct);

            tx.Commit();
            committed = true;

            // The read-back runs after the commit and outside the transaction. It uses the shared
            // select builder so the DTO matches ListPrintersAsync.
            var row = await conn.QuerySingleAsync<PrinterProfileRow>(
                PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id", new { Id = id });
            var additionalRoles = await GetAdditionalRolesAsync(conn, id, ct);
            return Results.Ok(PrinterProfileMapper.ToDto(row, additionalRoles, ownedByThisTerminal: true));
        }
        finally
        {
            // Rolls back only when the commit was never reached, such as a failed insert. It does
            // not rethrow, so the exception still propagates from the try.
            if (!committed) tx.Rollback();
        }
    }

    /// <summary>
    /// Updates a profile owned by this terminal, using optimistic concurrency on row_version. The
    /// client must send back the version it last read; a missing rowVersion is a 400.
    /// </summary>
    private static async Task<IResult> UpdatePrinterAsync(
        string id, UpsertPrinterProfileRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var validationError = Validate(request);
        if (validationError is not null) return Results.BadRequest(new { error = validationError });
        if (request.RowVersion is null) return Results.BadRequest(new { error = "rowVersion zorunludur." });

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        var committed = false;
        try
        {
            // QuerySingleOrDefaultAsync of long yields 0 when no row matches. The row may be
            // absent, soft-deleted, or owned by another terminal. Real versions start at 1, so 0
            // always means not found.
            var existing = await conn.QuerySingleOrDefaultAsync<long>(new CommandDefinition(
                "SELECT row_version FROM printer_profiles\r\n" +
                "WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n" +
                "  AND deleted_at IS NULL",
                new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));
            if (existing == 0)
            {
                // Early returns do not reach the catch block, so each one rolls back explicitly
                // before leaving.
                tx.Rollback();
                return Results.NotFound(new { error = "Yazıcı profili bulunamadı." });
            }
            // Example: the client loaded version 3, another session has since saved version 4, and
            // the stored 4 differs from the requested 3. The result is 409 and nothing is written.
            if (existing != request.RowVersion)
            {
                tx.Rollback();
                return Results.Conflict(new { error = "Yazıcı ayarları başka bir yerden güncellenmiş. Sayfayı yenileyin." });
            }

            // excludeId spares the profile being edited; the UPDATE below sets its own flags from
            // the request anyway.
            if (request.IsDefault)
                await ClearExistingDefaultAsync(conn, tx, scope, request.Role, ct, excludeId: id);
            if (request.IsGlobalDefault)
                await ClearExistingGlobalDefaultAsync(conn, tx, scope, ct, excludeId: id);
            

            var now = clock.GetUtcNow();
            // Example: stored version 4 becomes 5, so a client still holding 4 gets a conflict
            // next time. createdAt is passed only to fill the shared parameter object; UpdateSql
            // does not write created_at.
            var p = BuildParameters(id, scope.TenantId, scope.BranchId, scope.TerminalId, request, now, now, rowVersion: existing + 1);
            await conn.ExecuteAsync(new CommandDefinition(UpdateSql, p, tx, cancellationToken: ct));
            // Deletes and re-inserts all extra roles, so sending an empty or null list removes
            // every extra role.
            await ReplacePrinterProfileRolesAsync(conn, tx, id, request.Role, request.AdditionalRoles, now, ct);

            tx.Commit();
            committed = true;

            var row = await conn.QuerySingleAsync<PrinterProfileRow>(
                PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id", new { Id = id });
            var additionalRoles = await GetAdditionalRolesAsync(conn, id, ct);
            return Results.Ok(PrinterProfileMapper.ToDto(row, additionalRoles, ownedByThisTerminal: true));
        }
        catch
        {
            // Only exceptions reach here. A failure before the commit rolls back; a failure in the
            // read-back after the commit keeps the saved data and is rethrown.
            if (!committed) tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Marks the profile deleted and inactive instead of removing the row. All list and lookup
    /// queries then skip it through the deleted_at IS NULL filter.
    /// </summary>
    private static async Task<IResult> DeletePrinterAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Soft delete: preserve history (print_jobs references).
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE printer_profiles SET deleted_at=@Now, is_active=0, updated_at=@Now\r\n" +
            "WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n" +
            "  AND deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId, Now = clock.GetUtcNow() }, cancellationToken: ct));
        // affected is 0 for an unknown id, an already-deleted profile, or one owned by another
        // terminal. All three return 404, so deleting twice returns 404 the second time.
        return affected == 0
            ? Results.NotFound(new { error = "Yazıcı profili bulunamadı." })
            : Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Needs no database or scope. Task.FromResult only gives it the same async shape as the other
    /// handlers.
    /// </summary>
    private static Task<IResult> ListWindowsPrintersAsync()
        => Task.FromResult(Results.Ok(new { items = WindowsPrinterLister.List() }));

    private static async Task<IResult> GetAvailabilityAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, PrinterAvailabilityService availability, Microsoft.Extensions.Configuration.IConfiguration configuration, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A non-empty Terminal:Id in configuration overrides the terminal from the caller's
        // claims. A missing or empty value falls back to the claim. Tenant and branch always come
        // from the claims.
        var configTerminalId = configuration["Terminal:Id"];
        var effectiveTerminalId = string.IsNullOrEmpty(configTerminalId) ? scope.TerminalId : configTerminalId;
        var report = await availability.CheckAsync(conn, scope.TenantId, scope.BranchId, effectiveTerminalId, ct);
        return Results.Ok(report);
    }

    /// <summary>
    /// Tests a connection from an unsaved request body, so settings can be checked before saving.
    /// The database is not touched.
    /// </summary>
    private static async Task<IResult> TestConnectionAsync(
        UpsertPrinterProfileRequest request, PrintQueueService queue, CancellationToken ct)
    {
        // Validation runs first, so ConnectionType is one of the known values before it is parsed.
        // For USB it also ensures the vendor and product ids are present.
        var validationError = Validate(request);
        if (validationError is not null) return Results.BadRequest(new { error = validationError });

        // Nullable USB ids keep null through the casts. UsbInterface is cast directly, and the
        // remaining fields pass through as sent.
        var config = new PrinterDeviceConfig(
            PrinterProfileMapper.ParseConnectionType(request.ConnectionType),
            request.WindowsPrinterName,
            request.UsbVendorId is null ? null : (int)request.UsbVendorId,
            request.UsbProductId is null ? null : (int)request.UsbProductId,
            (int)request.UsbInterface,
            request.UsbEndpoint is null ? null : (int)request.UsbEndpoint,
            request.Host,
            request.Port,
            request.ConnectTimeoutMs,
            request.PrintTimeoutMs);

        var result = await queue.TestConnectionAsync(config, ct);
        // A device failure is a 409 carrying the code, the user message and the retry flag from
        // ToErrorBody, not a 500.
        if (!result.IsSuccess) return Results.Json(ToErrorBody(result.Error), statusCode: 409);
        var status = result.Value;
        // Status enums are sent as their names, such as the online and paper states, instead of
        // numbers.
        return Results.Ok(new { ok = true, online = status.Online.ToString(), paper = status.Paper.ToString(), cover = status.Cover.ToString(), statusUnsupported = status.StatusUnsupported, checkedAtUtc = status.CheckedAtUtc });
    }

    private static async Task<IResult> TestPrintAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Matches only profiles owned by this terminal. A shared profile from another terminal
        // shows in the list but returns 404 here.
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
            "   AND p.deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        if (printer is null) return Results.NotFound(new { error = "Yazıcı profili bulunamadı." });

        // Resolve the same headline values the receipt labels render, so a test print can't show a mismatched tenant/station.
        var tenantName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM tenants WHERE id=@Id", new { Id = scope.TenantId }) ?? "İşletme";
        var branchName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM branches WHERE id=@Id", new { Id = scope.BranchId });
        var terminalName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM terminals WHERE id=@Id", new { Id = scope.TerminalId });
        // The cashier's name comes from the Name claim and is printed on the test receipt.
        var cashierName = ClaimValue.Required(user, ClaimTypes.Name);
        var result = await queue.TestPrintAsync(printer, tenantName, branchName, terminalName, cashierName, ct);
        if (!result.IsSuccess) return Results.Json(ToErrorBody(result.Error), statusCode: 409);
        // BytesSent reports what reached the device. PhysicallyConfirmed picks between a printed
        // message and a sent-but-unconfirmed message.
        return Results.Ok(new { ok = true, physicallyConfirmed = result.Value.PhysicallyConfirmed, bytesSent = result.Value.BytesSent,
            message = result.Value.PhysicallyConfirmed ? "Test fişi başarıyla yazdırıldı." : "Test fişi yazıcıya gönderildi ancak fiziksel baskı doğrulanamadı." });
    }

    /// <summary>
    /// Sends a scan receipt that prints the same text under several encoding and code-page labels.
    /// The operator reads the legible line and enters those values in the profile.
    /// </summary>
    private static async Task<IResult> CodePageScanAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Uses the same owner-only lookup as the test print.
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
            "   AND p.deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        if (printer is null) return Results.NotFound(new { error = "Yazıcı profili bulunamadı." });

        var result = await queue.CodePageScanAsync(printer, ct);
        if (!result.IsSuccess) return Results.Json(ToErrorBody(result.Error), statusCode: 409);
        return Results.Ok(new
        {
            ok = true,
            physicallyConfirmed = result.Value.PhysicallyConfirmed,
            bytesSent = result.Value.BytesSent,
            message = "Kod sayfası tarama fişi yazıcıya gönderildi. Ş/ş harfinin okunaklı çıktığı satırın başındaki etiketi (encoding + code page numarası) okuyup Yazıcı Ayarları'na girin.",
        });
    }

    private static async Task<IResult> OpenDrawerAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
            "   AND p.deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        if (printer is null) return Results.NotFound(new { error = "Yazıcı profili bulunamadı." });

        // Any failure from the queue becomes a 409 error body, and success returns only ok.
        var result = await queue.OpenDrawerAsync(printer, ct);
        return result.IsSuccess ? Results.Ok(new { ok = true }) : Results.Json(ToErrorBody(result.Error), statusCode: 409);
    }

    // Returns the receipt preview as plain text.
    private static async Task<IResult> PreviewAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Builds the same test receipt data as a test print, from the same name lookups and
        // profile. The rendered document becomes plain text and is never sent to a device, so the
        // preview works with the printer offline.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var printer = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(new CommandDefinition(
            PrintQueueService.BuildSelectPrinterSql(dialect) + " WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
            "   AND p.deleted_at IS NULL",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        if (printer is null) return Results.NotFound(new { error = "Yazıcı profili bulunamadı." });

        var tenantName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM tenants WHERE id=@Id", new { Id = scope.TenantId }) ?? "İşletme";
        var branchName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM branches WHERE id=@Id", new { Id = scope.BranchId });
        var terminalName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM terminals WHERE id=@Id", new { Id = scope.TerminalId });
        var cashierName = ClaimValue.Required(user, ClaimTypes.Name);
        var profile = PrinterProfileMapper.ToReceiptProfile(printer);
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var issuedAt = ReceiptDisplayTime.ToLocal(clock.GetUtcNow());
        var locale = PrintLocale.Current();
        var strings = ReceiptStrings.For(locale);
        // Spooler and USB labels come from the locale strings, while Ethernet has one fixed label.
        // An unknown stored type is shown as its raw value.
        var connectionLabel = printer.ConnectionType switch
        {
            "WINDOWS_SPOOLER" => strings.ConnectionSpooler,
            "NETWORK_TCP" => "Ethernet (TCP/IP)",
            "USB_DIRECT" => strings.ConnectionUsbDirect,
            _ => printer.ConnectionType,
        };
        // The port is printed only when a host is set. A spooler or USB profile therefore shows no
        // stray port number.
        var data = ReceiptDataBuilder.BuildTestReceipt(
            tenantName, branchName, terminalName, cashierName,
            profile.PaperWidth, encoding, (int)printer.CodePageNumber, connectionLabel,
            printer.Host, printer.Host is not null ? (int?)printer.Port : null, printer.WindowsPrinterName,
            issuedAt, locale);
        var doc = ReceiptRenderer.Render(data, profile, false, DrawerPin.Pin2, 60, 120);
        var text = PlainTextReceiptWriter.Write(doc, profile);
        // The response is raw text/plain, not a JSON envelope.
        return Results.Text(text, "text/plain");
    }

    private static async Task<IResult> ListPrintJobsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, string? saleId, string? documentId, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<PrintJobRow>(new CommandDefinition(PrintQueueService.BuildSelectPrintJobSql(dialect) +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n" +
            "   AND (@SaleId IS NULL OR sale_id=@SaleId)\r\n" +
            "   AND (@DocumentId IS NULL OR document_id=@DocumentId)\r\n" +
            " ORDER BY created_at DESC\r\n" +
            " LIMIT 100",
            new { scope.TenantId, scope.BranchId, scope.TerminalId, SaleId = saleId, DocumentId = documentId }, cancellationToken: ct));
        return Results.Ok(new { items = rows.Select(PrintQueueService.ToSummary) });
    }

    /// <summary>
    /// Matches the job only inside the caller's tenant, branch and terminal. An id from another
    /// terminal returns 404.
    /// </summary>
    private static async Task<IResult> GetPrintJobAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<PrintJobRow>(new CommandDefinition(
            PrintQueueService.BuildSelectPrintJobSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { Id = id, scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        return row is null
            ? Results.NotFound(new { error = "Yazdırma işi bulunamadı." })
            : Results.Ok(PrintQueueService.ToSummary(row));
    }

    /// <summary>
    /// Retry and its result come from PrintQueueService. An InvalidOperationException is treated as
    /// not found, and its message goes back to the client.
    /// </summary>
    private static async Task<IResult> RetryPrintJobAsync(string id, ClaimsPrincipal user, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        try
        {
            var summary = await queue.RetryJobAsync(scope.TenantId, scope.BranchId, scope.TerminalId, id, ct);
            return Results.Ok(summary);
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(new { error = ex.Message });
        }
    }

    /// <summary>
    /// The whole body may be absent. A missing body or PrinterId passes null to the queue.
    /// </summary>
    public sealed record GiftReceiptRequest(string? PrinterId = null);

    /// <summary>
    /// Prints a GIFT_RECEIPT for a completed sale directly, without creating a print job.
    /// </summary>
    private static async Task<IResult> PrintGiftReceiptAsync(string id, GiftReceiptRequest? request, ClaimsPrincipal user, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A blank or whitespace id is a 400. Other ids are trimmed, so " 01H... " finds the same
        // sale.
        if (string.IsNullOrWhiteSpace(id)) return Results.BadRequest(new { error = "Satış kimliği zorunludur." });
        try
        {
            var result = await queue.PrintGiftReceiptAsync(scope.TenantId, scope.BranchId, scope.TerminalId, id.Trim(), request?.PrinterId, ct);
            return DirectPrintResult(result);
        }
        catch (KeyNotFoundException)
        {
            return Results.NotFound(new { error = "Satış bulunamadı ya da iptal/iade edilmiş.", code = "SALE_NOT_FOUND" });
        }
    }

    /// <summary>
    /// Maps a synchronous direct-print result to an HTTP response. <c>null</c> means no receipt
    /// printer is configured; that is reported as a soft notice rather than an error.
    /// </summary>
    internal static IResult DirectPrintResult(Drabeno.DeviceSdk.Printing.PrinterResult<Drabeno.DeviceSdk.Printing.PrintResult>? result)
    {
        if (result is null) return Results.Ok(new { ok = false, message = "Fiş yazıcısı yapılandırılmamış." });
        // This body carries the code and user message but, unlike ToErrorBody, no isRetryable
        // flag.
        if (!result.IsSuccess) return Results.Json(new { ok = false, code = result.Error.Code, error = result.Error.UserMessage }, statusCode: 409);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// PrinterId is optional and passed through as sent, null included.
    /// </summary>
    public sealed record ManualPrintRequest(string ReceiptType, string EntityId, string? PrinterId);

    private static async Task<IResult> CreatePrintJobAsync(ManualPrintRequest request, ClaimsPrincipal user, PrintQueueService queue, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Blank type or entity id, and any type outside RenderableReceiptTypes, each return 400
        // before a reprint is attempted.
        if (string.IsNullOrWhiteSpace(request.ReceiptType) || string.IsNullOrWhiteSpace(request.EntityId))
            return Results.BadRequest(new { error = "receiptType ve entityId zorunludur." });
        if (!RenderableReceiptTypes.Contains(request.ReceiptType))
            return Results.BadRequest(new { error = $"'{request.ReceiptType}' fiş türü için kaynak veri sistemde henüz yok. Bu işlem akışı sisteme eklenmedi." });
        try
        {
            // RETURN reprints an inventory document and any other accepted type reprints a sale.
            // scope.UserId goes along with the tenant, branch, terminal and entity id.
            var summary = request.ReceiptType == "RETURN"
                ? await queue.ReprintInventoryDocumentAsync(scope.TenantId, scope.BranchId, scope.TerminalId, request.EntityId, request.PrinterId, scope.UserId, ct)
                : await queue.ReprintSaleAsync(scope.TenantId, scope.BranchId, scope.TerminalId, request.EntityId, request.PrinterId, scope.UserId, ct);
            return Results.Ok(summary);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException here is a 400. In RetryPrintJobAsync the same exception
            // type maps to 404.
            return Results.BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Shared 409 body for device failures. isRetryable lets the client offer a retry.
    /// </summary>
    private static object ToErrorBody(PrinterError error) => new { ok = false, code = error.Code, error = error.UserMessage, isRetryable = error.IsRetryable };

    /// <summary>
    /// Clears is_default only for profiles with the same primary role on this terminal. Extra roles
    /// in printer_profile_roles are not considered. A null excludeId clears every match.
    /// </summary>
    private static async Task ClearExistingDefaultAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string role, CancellationToken ct, string? excludeId = null)
        => await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE printer_profiles SET is_default=0\r\n" +
            "WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND role=@Role\r\n" +
            "  AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id <> @ExcludeId)",
            new { scope.TenantId, scope.BranchId, scope.TerminalId, Role = role, ExcludeId = excludeId }, tx, cancellationToken: ct));

    /// <summary>
    /// Clears is_global_default on all of this terminal's non-deleted profiles, whatever their
    /// role. That leaves at most one flagged profile on the terminal.
    /// </summary>
    private static async Task ClearExistingGlobalDefaultAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, CancellationToken ct, string? excludeId = null)
        => await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE printer_profiles SET is_global_default=0\r\n" +
            "WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n" +
            "  AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id <> @ExcludeId)",
            new { scope.TenantId, scope.BranchId, scope.TerminalId, ExcludeId = excludeId }, tx, cancellationToken: ct));

    /// <summary>
    /// Must run inside the caller's transaction, so the delete and the inserts commit with the
    /// profile row. The primary role is never stored as an extra role.
    /// </summary>
    private static async Task ReplacePrinterProfileRolesAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string printerProfileId,
        string primaryRole,
        IReadOnlyList<string>? additionalRoles,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The same printer may serve an extra job type too (e.g. this receipt printer also handles RETURN).
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM printer_profile_roles WHERE printer_profile_id=@Id",
            new { Id = printerProfileId }, tx, cancellationToken: ct));
        // Null leaves the profile with no extra roles after the delete above.
        if (additionalRoles is null) return;
        // Example: primary SALE with additional [RETURN, SALE, RETURN] stores a single RETURN row.
        // Distinct drops the repeat and the check below skips SALE.
        foreach (var role in additionalRoles.Distinct())
        {
            if (role == primaryRole) continue;
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO printer_profile_roles (id, printer_profile_id, role, created_at)\r\n" +
                "VALUES (@Id, @ProfileId, @Role, @Now)",
                new { Id = Ulid.NewUlid(), ProfileId = printerProfileId, Role = role, Now = now }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Called after the commit with no transaction, so it reads the committed role rows.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetAdditionalRolesAsync(IDbConnection conn, string printerProfileId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT role FROM printer_profile_roles WHERE printer_profile_id=@Id",
            new { Id = printerProfileId }, cancellationToken: ct));
        return rows.ToList();
    }

    private static async Task<IReadOnlyDictionary<string, List<string>>> GetAdditionalRolesForManyAsync(IDbConnection conn, IEnumerable<string> printerProfileIds, CancellationToken ct)
    {
        var ids = printerProfileIds.ToList();
        var map = new Dictionary<string, List<string>>();
        // An empty id list returns at once, which skips a query with an empty IN list.
        if (ids.Count == 0) return map;
        // Dapper expands the list in IN @Ids into one parameter per id. The quoted aliases map the
        // columns onto the row type's property names.
        var rows = await conn.QueryAsync<PrinterProfileRoleRow>(new CommandDefinition(
            "SELECT printer_profile_id AS \"PrinterProfileId\", role AS \"Role\"\r\n" +
            "FROM printer_profile_roles WHERE printer_profile_id IN @Ids",
            new { Ids = ids }, cancellationToken: ct));
        foreach (var row in rows)
        {
            if (!map.TryGetValue(row.PrinterProfileId, out var list))
            {
                list = [];
                map[row.PrinterProfileId] = list;
            }
            list.Add(row.Role);
        }
        return map;
    }

    /// <summary>
    /// Booleans become 1 or 0, and blank header, footer and logo text become null. Each property
    /// name must match a placeholder in InsertSql or UpdateSql.
    /// </summary>
    private static object BuildParameters(string id, string tenantId, string branchId, string terminalId, UpsertPrinterProfileRequest r, DateTimeOffset createdAt, DateTimeOffset updatedAt, long rowVersion)
        => new
        {
            Id = id, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId,
            r.Name, r.Role, r.ConnectionType, IsDefault = r.IsDefault ? 1 : 0, IsActive = r.IsActive ? 1 : 0,
            r.WindowsPrinterName, r.UsbVendorId, r.UsbProductId, r.UsbInterface, r.UsbEndpoint,
            r.Host, r.Port, r.ConnectTimeoutMs, r.PrintTimeoutMs,
            r.PaperWidthMm, r.CharactersPerLine, r.Encoding, r.CodePageNumber,
            CutEnabled = r.CutEnabled ? 1 : 0, r.CutType, r.FeedLinesBeforeCut,
            DrawerEnabled = r.DrawerEnabled ? 1 : 0, r.DrawerOpenOn, r.DrawerPin, r.DrawerPulseOnMs, r.DrawerPulseOffMs,
            AutoPrint = r.AutoPrint ? 1 : 0, r.Copies, HeaderText = NullIfEmpty(r.HeaderText), FooterText = NullIfEmpty(r.FooterText),
            LogoBase64 = NullIfEmpty(r.LogoBase64), r.LogoWidthPx, r.RasterFontScale, r.RasterFontPt, IsGlobalDefault = r.IsGlobalDefault ? 1 : 0, IsShared = r.IsShared ? 1 : 0,
            CreatedAt = createdAt, UpdatedAt = updatedAt, RowVersion = rowVersion,
        };

    /// <summary>
    /// Whitespace-only text such as "  " becomes null. Any other string is returned unchanged and
    /// not trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    // Multiple job-type roles can share one printer (e.g. a sale receipt printer also printing
    // returns), so validate the whole set, never treat it as a single mutually exclusive value.
    private static readonly string[] ValidRoles = ["SALE", "RETURN", "ORDER", "PACKING", "KITCHEN", "INFO", "WAREHOUSE"];
    /// <summary>
    /// The allowed-value lists are matched with Contains, exactly and case-sensitively. "sale" or
    /// "Cp857" is rejected.
    /// </summary>
    private static readonly string[] ValidConnectionTypes = ["WINDOWS_SPOOLER", "NETWORK_TCP", "USB_DIRECT"];
    private static readonly string[] ValidEncodings = ["CP857", "CP858", "CP1254", "ISO8859_9", "RASTER_UTF8"];
    private static readonly string[] ValidCutTypes = ["FULL", "PARTIAL", "NONE"];
    private static readonly string[] ValidDrawerOpenOn = ["ALWAYS", "CASH_ONLY", "MANUAL_ONLY"];

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. The checks run in a fixed
    /// order, so a request with several problems reports only the first one.
    /// </summary>
    private static string? Validate(UpsertPrinterProfileRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name)) return "Yazıcı adı zorunludur.";
        if (r.Name.Length > 100) return "Yazıcı adı çok uzun.";
        if (!ValidRoles.Contains(r.Role)) return $"'{r.Role}' geçerli bir yazıcı görevi değil.";
        if (r.AdditionalRoles is not null)
            foreach (var role in r.AdditionalRoles)
                if (!ValidRoles.Contains(role)) return $"'{role}' geçerli bir yazıcı görevi değil.";
        if (!ValidConnectionTypes.Contains(r.ConnectionType)) return $"'{r.ConnectionType}' geçerli bir bağlantı türü değil.";
        if (!ValidEncodings.Contains(r.Encoding)) return $"'{r.Encoding}' geçerli bir karakter seti değil.";
        if (!ValidCutTypes.Contains(r.CutType)) return $"'{r.CutType}' geçerli bir kesim türü değil.";
        if (!ValidDrawerOpenOn.Contains(r.DrawerOpenOn)) return $"'{r.DrawerOpenOn}' geçerli bir çekmece kuralı değil.";
        // Only the two exact widths pass; 60 or 57 is rejected.
        if (r.PaperWidthMm is not (58 or 80)) return "Kağıt genişliği 58 veya 80 mm olmalıdır.";
        if (r.CharactersPerLine is < 8 or > 128) return "Karakter sayısı 8-128 aralığında olmalıdır.";
        if (r.CodePageNumber is < 0 or > 255) return "Code page 0-255 aralığında olmalıdır.";
        if (r.Copies is < 1 or > 5) return "Kopya sayısı 1-5 aralığında olmalıdır.";
        if (r.ConnectTimeoutMs is < 100 or > 30_000) return "Bağlantı zaman aşımı 100-30000 ms aralığında olmalıdır.";
        if (r.PrintTimeoutMs is < 500 or > 120_000) return "Yazdırma zaman aşımı 500-120000 ms aralığında olmalıdır.";
        if (r.DrawerPin is not (0 or 1)) return "Çekmece pini 0 (pin2) veya 1 (pin5) olmalıdır.";
        // Both pulse values must be within 1-500 ms. Either one out of range fails with the same
        // message.
        if (r.DrawerPulseOnMs is < 1 or > 500 || r.DrawerPulseOffMs is < 1 or > 500) return "Çekmece pulse süresi 1-500 ms aralığında olmalıdır.";
        if (r.FeedLinesBeforeCut is < 0 or > 20) return "Kesimden önceki boş satır sayısı 0-20 aralığında olmalıdır.";
        if (r.RasterFontScale is < 1 or > 8) return "Yazı punto ölçeği 1-8 aralığında olmalıdır.";
        // 0 passes and is called automatic in the message. Otherwise the size must be 6-72, so 5
        // fails and 6 passes.
        if (r.RasterFontPt is not 0 and (< 6 or > 72)) return "Bitmap yazı boyutu (punto) 0 (otomatik) ya da 6-72 aralığında olmalıdır.";
        // Only the chosen connection type's fields are checked, so a spooler profile may carry any
        // Host or Port value.
        if (r.ConnectionType == "NETWORK_TCP")
        {
            if (string.IsNullOrWhiteSpace(r.Host)) return "Ethernet yazıcı için IP adresi veya ana bilgisayar adı zorunludur.";
            if (!IsValidHost(r.Host)) return "Geçersiz IP adresi veya ana bilgisayar adı.";
            if (r.Port is < 1 or > 65535) return "Port 1-65535 aralığında olmalıdır.";
        }
        else if (r.ConnectionType == "WINDOWS_SPOOLER")
        {
            if (string.IsNullOrWhiteSpace(r.WindowsPrinterName)) return "Windows yazıcı adı seçilmelidir.";
        }
        else if (r.ConnectionType == "USB_DIRECT")
        {
            // Reads as "not above 0, or above 0xFFFF": null, 0 and 70000 all fail, and 1 through
            // 65535 pass.
            if (r.UsbVendorId is not > 0 or > 0xFFFF) return "Geçerli bir USB Vendor ID giriniz (1-65535).";
            if (r.UsbProductId is not > 0 or > 0xFFFF) return "Geçerli bir USB Product ID giriniz (1-65535).";
        }
        // An empty or null logo skips the check. Otherwise the base64 must decode, and the decoded
        // size must not exceed 2,097,152 bytes.
        if (r.LogoBase64 is { Length: > 0 })
        {
            byte[]? decoded;
            try { decoded = Convert.FromBase64String(r.LogoBase64); }
            catch (FormatException) { return "Logo verisi geçerli bir base64 içeriği değil."; }
            // Generous size cap; rejects an obviously absurd payload rather than validating image dimensions.
            if (decoded.Length > 2_097_152) return "Logo dosyası çok büyük (üst sınır 2 MB).";
        }
        return null;
    }

    // IP address or host name. Rejects garbage.
    // Not a full DNS validator.
    private static bool IsValidHost(string host)
    {
        // Over 253 characters is rejected. Any string IPAddress.TryParse accepts passes. Otherwise
        // only letters, digits, hyphens and dots are allowed, with no leading or trailing dot.
        // "printer-01.local" passes, "printer_01" and ".local" fail. char.IsLetterOrDigit also
        // admits non-ASCII letters.
        if (host.Length > 253) return false;
        if (System.Net.IPAddress.TryParse(host, out _)) return true;
        return host.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.') && !host.StartsWith('.') && !host.EndsWith('.');
    }
}
