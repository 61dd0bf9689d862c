/*
 * Provides two authorized backoffice routes for a label printer profile loaded by id within the
 * caller's tenant and branch. Diagnostics resolves the printer's command language and inspects the
 * Windows printer only when no command builder exists for that language. It then passes the
 * profile size and DPI, with any inspected paper data, to LabelMediaDiagnostics and returns the
 * result without writing to the database. The test-ruler route builds an in-memory label from the
 * profile's default size and prints one copy through LabelPrintJobService. That label has a
 * border, millimetre ticks along the top and left edges, a centre cross and an info line, each
 * element built from a JSON property string merged with a generated id and type.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Drabeno.DeviceSdk.Labels;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.Drivers.LabelPrinter.WindowsDriver;

namespace Drabeno.LocalCore.Labels;

/// <summary>Yazıcı bakım ve kalibrasyon uçları. Test: 1 mm/5 mm cetveli + merkez çapraz. Tanı: media/DPI uyuşmazlığı.</summary>
public static class LabelCalibrationEndpointRouteBuilderExtensions
{
    /// <summary>POST test cetveli yazdırır; GET tanı printable alan/medyadan sonuç üretir, düzeltmeyi kaydetmez.</summary>
    public static IEndpointRouteBuilder MapLabelCalibrationEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes take the profile id from the path and require an authenticated user.
        app.MapPost("/backoffice/label-printers/{id}/print-test-ruler", PrintTestRulerAsync).RequireAuthorization();
        app.MapGet("/backoffice/label-printers/{id}/diagnostics", DiagnosticsAsync).RequireAuthorization();
        return app;
    }
    /// <summary>
    /// A profile matches when it belongs to the caller's tenant, is not soft-deleted, and is either
    /// branch-less or assigned to the caller's branch. The aliases map onto LabelPrinterProfileRow
    /// properties.
    /// </summary>
    private static string SelectProfileSql(SqlDialect dialect) => $"""
        SELECT id AS "Id", branch_id AS "BranchId", name AS "Name", connection_type AS "ConnectionType",
               windows_printer_name AS "WindowsPrinterName", driver_name AS "DriverName",
               network_host AS "NetworkHost", network_port AS "NetworkPort",
               usb_vendor_id AS "UsbVendorId", usb_product_id AS "UsbProductId",
               command_language AS "CommandLanguage", dpi AS "Dpi",
               default_width_mm AS "DefaultWidthMm", default_height_mm AS "DefaultHeightMm",
               sensor_type AS "SensorType", gap_mm AS "GapMm", gap_offset_mm AS "GapOffsetMm",
               offset_x_mm AS "OffsetXMm", offset_y_mm AS "OffsetYMm",
               scale_x AS "ScaleX", scale_y AS "ScaleY", print_density AS "PrintDensity", print_speed AS "PrintSpeed",
               feed_after_print_mm AS "FeedAfterPrintMm", mirror AS "Mirror", rotate_180 AS "Rotate180",
               copies_default AS "CopiesDefault", is_default AS "IsDefault", is_active AS "IsActive",
               {dialect.TimestampAsText("last_used_at")} AS "LastUsedAt", {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
          FROM label_printer_profiles
         WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL
        """;

    /// <summary>Profil satırını okur; SELECT alias'ları satır özelliklerine eşlenir.</summary>
    private static Task<LabelPrinterProfileRow?> FetchProfileAsync(
        IDbConnection conn,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string id,
        CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<LabelPrinterProfileRow>(new CommandDefinition(
            SelectProfileSql(dialect),
            new { Id = id, scope.TenantId, scope.BranchId },
            cancellationToken: ct));

    /// <summary>Printable alan ve medya/DPI tanısı. DB'ye yazmaz.</summary>
    private static async Task<IResult> DiagnosticsAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var printer = await FetchProfileAsync(conn, dialect, scope, id, ct);
        if (printer is null)
        {
            return Results.NotFound(new { message = "Yazıcı profili bulunamadı.", code = "LABEL_PRINTER_NOT_FOUND" });
        }
        // The resolver combines the stored command language with the Windows printer and driver
        // names. The language it returns drives both the builder check below and the response.
        var (language, isGdiPrinter) = LabelPrinterCapabilityResolver.Resolve(printer.CommandLanguage, printer.WindowsPrinterName, printer.DriverName);
        // A missing command builder for the language is the only case in which the Windows
        // printer's media gets inspected.
        var gdiFallback = LabelPrinterCapabilityResolver.CreateBuilder(language) is null;
        var inspection = GdiPrinterInspection.Unavailable;
        // Inspection runs only on Windows and only when a printer name is set. Otherwise the
        // Unavailable value is passed on, and its IsValid result decides the media block below.
        if (gdiFallback && OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(printer.WindowsPrinterName))
        {
            inspection = GdiPrinterInspector.Inspect(printer.WindowsPrinterName);
        }
        // Profile sizes are decimals and are converted to double for the evaluator.
        var result = LabelMediaDiagnostics.Evaluate(
            (double)printer.DefaultWidthMm,
            (double)printer.DefaultHeightMm,
            printer.Dpi,
            inspection.IsValid,
            inspection.PaperWidthMm,
            inspection.PaperHeightMm,
            inspection.Dpi,
            inspection.PaperSizeName);
        // The cast to object lets the two anonymous shapes share one conditional; an invalid
        // inspection is reported only as valid=false.
        var media = !inspection.IsValid
            ? (object)new { valid = false }
            : new
            {
                valid = true,
                paperSizeName = inspection.PaperSizeName,
                paperWidthMm = inspection.PaperWidthMm,
                paperHeightMm = inspection.PaperHeightMm,
                dpi = inspection.Dpi,
                landscape = inspection.Landscape,
                hardMarginXmm = inspection.HardMarginXmm,
                hardMarginYmm = inspection.HardMarginYmm,
                printableWidthMm = inspection.PrintableWidthMm,
                printableHeightMm = inspection.PrintableHeightMm,
            };
        return Results.Ok(new
        {
            profileId = printer.Id,
            name = printer.Name,
            printerName = printer.WindowsPrinterName,
            driverName = printer.DriverName,
            connectionType = printer.ConnectionType,
            language = language.ToString(),
            isGdiPrinter,
            gdiFallback,
            profile = new
            {
                labelWidthMm = printer.DefaultWidthMm,
                labelHeightMm = printer.DefaultHeightMm,
                dpi = printer.Dpi,
            },
            media,
            diagnostics = new
            {
                status = result.Status,
                mediaMismatch = result.MediaMismatch,
                dpiMismatch = result.DpiMismatch,
                message = result.Message,
            },
        });
    }

    private static async Task<IResult> PrintTestRulerAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        LabelPrintJobService jobService,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var printer = await FetchProfileAsync(conn, dialect, scope, id, ct);
        if (printer is null)
        {
            return Results.NotFound(new { message = "Yazıcı profili bulunamadı.", code = "LABEL_PRINTER_NOT_FOUND" });
        }
        var now = clock.GetUtcNow();
        var document = BuildTestRulerDocument(printer, now);
        // Exactly one copy is printed, straight from the built document and the profile.
        var result = await jobService.PrintAdHocAsync(document, printer, copies: 1, ct);
        // A failed print is returned as 409 with the service's error message.
        return result.Success
            ? Results.Ok(new { success = true })
            : Results.Json(new { success = false, message = result.ErrorMessage }, statusCode: StatusCodes.Status409Conflict);
    }

    /// <summary>Kenar çerçevesi, 1 mm aralıklı cetvel çizgileri (her 5 mm'de uzun işaret), merkez çapraz ve bilgi satırı içeren test etiketi.</summary>
    private static ResolvedLabelDocument BuildTestRulerDocument(LabelPrinterProfileRow printer, DateTimeOffset now)
    {
        var width = printer.DefaultWidthMm;
        var height = printer.DefaultHeightMm;
        var elements = new List<ResolvedLabelElement>();
        var index = 0;
        // The border rectangle spans the full label from the origin.
        elements.Add(Element(ref index, "shape", $$"""{"shapeType":"rect","x":0,"y":0,"width":{{N(width)}},"height":{{N(height)}}}"""));
        // One tick per whole millimetre strictly inside the width. For 50 mm, i runs 1 to 49, with
        // 3 mm ticks at 5, 10 … 45 and 1.5 mm ticks elsewhere, all 0.15 mm thick and hanging from
        // the top edge.
        for (var i = 1; i < width; i++)
        {
            var tick = i % 5 == 0 ? 3d : 1.5;
            elements.Add(Element(ref index, "shape", $$"""{"shapeType":"line","x":{{N(i)}},"y":0,"width":0.15,"height":{{N(tick)}}}"""));
        }
        for (var i = 1; i < height; i++)
        {
            var tick = i % 5 == 0 ? 3d : 1.5;
            // The left-edge ticks mirror the top ones, extending rightward from x=0.
            elements.Add(Element(ref index, "shape", $$"""{"shapeType":"line","x":0,"y":{{N(i)}},"width":{{N(tick)}},"height":0.15}"""));
        }
        // For a 50 x 30 label, cx=25 and cy=15. The horizontal bar then starts at x=23 and runs 4
        // mm, and the vertical bar starts at y=13 and runs 4 mm, both 0.2 mm thick.
        var cx = width / 2m;
        var cy = height / 2m;
        elements.Add(Element(ref index, "shape", $$"""{"shapeType":"line","x":{{N(cx - 2m)}},"y":{{N(cy)}},"width":4,"height":0.2}"""));
        elements.Add(Element(ref index, "shape", $$"""{"shapeType":"line","x":{{N(cx)}},"y":{{N(cy - 2m)}},"width":0.2,"height":4}"""));
        // This line is display text carried as the element's binding value, not JSON, so it is not
        // passed through N.
        var info = $"{printer.Name} | {printer.Dpi} DPI | {width}x{height}mm | {now:dd.MM.yyyy HH:mm}";
        // The text box starts 1 mm in and 5 mm above the bottom edge, is 4 mm tall and 2 mm
        // narrower than the label, so it sits inside the border.
        elements.Add(Element(ref index, "text", $$"""{"bindingKey":"calibration.info","fontSizePt":5,"x":1,"y":{{N(height - 5m)}},"width":{{N(width - 2m)}},"height":4}""", info));
        // The empty dictionary supplies no bound data values; all content is fixed in the
        // elements.
        return new ResolvedLabelDocument(width, height, printer.Dpi, new Dictionary<string, object>(), elements);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so 1.5 stays "1.5" rather than "1,5"
    /// under a culture such as Turkish, which would break the JSON.
    /// </summary>
    private static string N(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string N(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each call takes the next number from the shared counter, so ids run cal_0, cal_1 … in
    /// insertion order, beginning with the border.
    /// </summary>
    private static ResolvedLabelElement Element(ref int index, string type, string propsJson, string? textValue = null)
    {
        var id = $"cal_{index++}";
        // The parsed document is disposed when this method returns, which is why MergeIdAndType
        // builds a new JsonElement instead of reusing one from it.
        using var reader = JsonDocument.Parse(propsJson);
        var merged = MergeIdAndType(reader.RootElement, id, type);
        return new ResolvedLabelElement(merged, id, type, Visible: true, BindingValue: textValue,
            BarcodeModules: null, BarcodeError: null, QrMatrix: null);
    }

    /// <summary>
    /// Writes id and type first, then copies every property of the source object into a new object.
    /// </summary>
    private static JsonElement MergeIdAndType(JsonElement source, string id, string type)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes its buffer, before the stream is rewound and
        // read.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("id", id);
            writer.WriteString("type", type);
            foreach (var property in source.EnumerateObject())
            {
                property.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        stream.Position = 0;
        // The new JsonDocument is not disposed, so the returned RootElement stays readable after
        // this method returns.
        return JsonDocument.Parse(stream).RootElement;
    }
}
