/*
 * Serves the backoffice HTTP endpoints for receipt templates: listing, creating, updating and
 * soft-deleting tenant-scoped template rows, rendering a sample receipt as a preview, turning
 * older settings into a block list, and sending a sample to a real printer. Each write runs in one
 * transaction that holds both the row change and an audit log row, so both are committed together
 * or both are rolled back. Requests first pass synchronous validators (document type, name, scope
 * shape, config), then database checks for scope references, for an active-template conflict and,
 * on update, for an optimistic row version. Preview, test print and block conversion share
 * ResolvePreviewPrinterAsync to pick the printer for the caller's branch and terminal. Preview and
 * test print also share RenderSample to build the sample document.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Receipts;

/// <summary>
/// Static extension class that holds every handler. Its only shared state is the static read-only
/// lookup sets, the compiled regex and the JSON options, and requests read these without changing
/// them.
/// </summary>
public static class ReceiptTemplateEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Built-in document types, accepted as listed. Comparison is ordinal, so case matters:
    /// "satis_fisi" is not found here, and it also fails the custom pattern because that pattern
    /// requires uppercase.
    /// </summary>
    private static readonly HashSet<string> BaseDocumentTypes = new(
        [
            "SATIS_FISI", "IADE_FISI", "ALIS_FISI", "VERESIYE_MAKBUZU", "TAHSILAT_MAKBUZU",
            "HEDIYE_FISI", "BEKLET_FISI", "HAZIRLAMA_FISI", "KURYE_FISI", "HESAP_FISI"
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Custom document types are one uppercase letter followed by 2 to 39 uppercase letters, digits
    /// or underscores, giving 3 to 40 characters in all.
    /// </summary>
    private static readonly Regex CustomDocumentTypePattern =
        new("^[A-Z][A-Z0-9_]{2,39}$", RegexOptions.Compiled);

    /// <summary>
    /// Allowed FontDensity values. The comparison is ordinal, so "Bold" is rejected.
    /// </summary>
    private static readonly HashSet<string> FontDensities = new(
        ["light", "normal", "bold"],
        StringComparer.Ordinal);

    /// <summary>
    /// Allowed custom section positions. The comparison is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> CustomSectionPositions = new(
        ["header", "before-lines", "after-lines", "footer"],
        StringComparer.Ordinal);

    /// <summary>
    /// Allowed PrepFontSize values. ValidateConfig checks this set only when the field is set.
    /// </summary>
    private static readonly HashSet<string> PrepFontSizes = new(
        ["kucuk", "normal", "buyuk"],
        StringComparer.Ordinal);

    /// <summary>
    /// Config JSON is stored and rendered with camelCase property names, and every handler
    /// serializes request configs through these same options.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Registers seven routes. GET and the two POSTs that only render (preview, blocks) need the
    /// view policy. Create, update, delete and test print need the manage policy, because test
    /// print sends output to a physical printer.
    /// </summary>
    public static IEndpointRouteBuilder MapReceiptTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/receipt-templates", GetTemplatesAsync)
            .RequireAuthorization("receipt.template.view");
        app.MapPost("/backoffice/receipt-templates", CreateTemplateAsync)
            .RequireAuthorization("receipt.template.manage");
        app.MapPut("/backoffice/receipt-templates/{id}", UpdateTemplateAsync)
            .RequireAuthorization("receipt.template.manage");
        app.MapDelete("/backoffice/receipt-templates/{id}", DeleteTemplateAsync)
            .RequireAuthorization("receipt.template.manage");
        app.MapPost("/backoffice/receipt-templates/preview", PreviewTemplateAsync)
            .RequireAuthorization("receipt.template.view");
        app.MapPost("/backoffice/receipt-templates/blocks", LegacyBlocksAsync)
            .RequireAuthorization("receipt.template.view");
        app.MapPost("/backoffice/receipt-templates/test-print", TestPrintTemplateAsync)
            .RequireAuthorization("receipt.template.manage");
        return app;
    }

    // Canlı fiş önizlemesi: örnek fiş, bu kasa için çözülen yazıcı profiliyle çizilir (profil yoksa 80 mm varsayılan).
    // Çıktı: düz metin (varsayılan) veya yapılandırılmış JSON (format=json).
    private static async Task<IResult> PreviewTemplateAsync(
        PreviewReceiptTemplateRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPrinterResolver resolver,
        HttpContext http,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A null document type becomes empty, and ValidateDocumentType then rejects it as missing.
        var documentType = request.DocumentType?.Trim() ?? string.Empty;
        // The ?? chain returns the first failing validator's result. The config is validated
        // together with the document type, so any blocks are checked against that type.
        var invalid = ValidateDocumentType(documentType) ?? ValidateConfig(request.Config, documentType);
        if (invalid is not null)
            return invalid;

        // Serializing with ConfigJsonOptions gives the same JSON form that create and update
        // store, so the preview is rendered from the shape a saved template would have.
        var configJson = JsonSerializer.Serialize(request.Config, ConfigJsonOptions);
        var scope = AuthenticatedScope.From(user);
        // Returns null when no printer resolves. The preview still renders in that case, using the
        // default profile below.
        var printer = await ResolvePreviewPrinterAsync(factory, resolver, scope, documentType, ct);
        PrinterProfileRow? row = printer;
        // The `with` copy keeps every mapped profile field except the two cut settings. Without a
        // printer row, a fixed 80 mm profile with no cut and no logo is built instead.
        ReceiptPrinterProfile profile = row is not null
            ? PrinterProfileMapper.ToReceiptProfile(row) with
            {
                // Önizlemede kesme ve kesim öncesi besleme yok.
                CutType = CutType.None,
                FeedLinesBeforeCut = 0
            }
            : new ReceiptPrinterProfile(PaperWidth.Mm80, 48, CutType.None, 0, 1, null, 0);

        // Yazıcı bilgileri yanıt header'larında döner: kağıt genişliği, logo varlığı ve yazıcı adı.
        http.Response.Headers["X-Drabeno-Paper-Width"] = profile.PaperWidth == PaperWidth.Mm58 ? "58" : "80";
        // "1" is sent only when the profile carries non-empty PNG bytes. A null or zero-length
        // logo both count as no logo.
        http.Response.Headers["X-Drabeno-Printer-Logo"] = profile.LogoPng is { Length: > 0 } ? "1" : "0";
        // The name header is sent only when a printer resolved. Uri.EscapeDataString
        // percent-encodes it, so non-ASCII characters such as Turkish letters can be carried in a
        // header value.
        if (row is not null)
            http.Response.Headers["X-Drabeno-Printer-Name"] = Uri.EscapeDataString(row.Name);

        // The time is read once from the injected TimeProvider and converted to display-local
        // time. The sample and its JSON model therefore show the same moment.
        var nowLocal = ReceiptDisplayTime.ToLocal(clock.GetUtcNow());
        // Only an exact "json" query value selects the JSON branch below. "JSON", a missing
        // parameter or several values fall through to plain text.
        var document = RenderSample(documentType, configJson, profile, nowLocal, PrintLocale.Current());

        // ?format=json: metin, kağıt genişliği, satır kırma genişliği ve yapılandırılmış önizleme modeli birlikte döner.
        if (http.Request.Query["format"] == "json")
        {
            // The JSON branch writes the same text as the plain response and adds paper width,
            // wrap width and the structured model, all derived from the one profile.
            var text = PlainTextReceiptWriter.Write(document, profile);
            var paperWidthMm = profile.PaperWidth == PaperWidth.Mm58 ? 58 : 80;
            var wrapChars = ReceiptLayoutMetrics.WrapWidth(profile);
            var modelBuilt = ReceiptPreviewModel.From(document);
            return Results.Ok(new
            {
                text,
                paperWidthMm,
                wrapChars,
                printerName = row?.Name,
                logoVisible = profile.LogoPng is { Length: > 0 },
                model = modelBuilt
            });
        }

        // Default response is the rendered text with an explicit UTF-8 charset, so Turkish
        // characters reach the client intact.
        return Results.Text(
            PlainTextReceiptWriter.Write(document, profile),
            "text/plain; charset=utf-8");
    }

    /// <summary>
    /// Chooses the sample data and the renderer for a document type. Preparation, courier, parked
    /// and account tickets go through PreparationTicketRenderer with a config parsed from the same
    /// JSON. Every other type, custom types included, goes through ReceiptRenderer with settings
    /// read for that type. The profile is a parameter so test print can render for its target
    /// printer.
    /// </summary>
    private static ReceiptDocument RenderSample(
        string documentType,
        string configJson,
        ReceiptPrinterProfile profile,
        DateTimeOffset nowLocal,
        string locale)
    {
        // Each case keys on the exact document type string that ValidateDocumentType has already
        // checked.
        switch (documentType)
        {
            case "HAZIRLAMA_FISI":
                {
                    // The fixed sample is copied with the locale passed in, so preview and test
                    // print render with the caller's print locale.
                    var ticket = SamplePreparationTicket(nowLocal) with { Locale = locale };
                    var cfg = WithSampleCompany(PrintQueueService.ParsePreparationConfig(configJson));
                    return PreparationTicketRenderer.Render(ticket, profile, cfg);
                }
            case "KURYE_FISI":
                {
                    var ticket = SampleCourierTicket(nowLocal) with { Locale = locale };
                    var cfg = WithSampleCompany(PrintQueueService.ParsePreparationConfig(configJson));
                    return PreparationTicketRenderer.Render(ticket, profile, cfg);
                }
            case "BEKLET_FISI":
                {
                    // The parked ticket uses ParseParkedTicketConfig, not the preparation parser
                    // used by the two cases above.
                    var ticket = SampleParkedTicket(nowLocal) with { Locale = locale };
                    var cfg = WithSampleCompany(PrintQueueService.ParseParkedTicketConfig(configJson));
                    return PreparationTicketRenderer.Render(ticket, profile, cfg);
                }
            case "HESAP_FISI":
                {
                    // Hesap fişi: blok düzeni yoksa satış fişi ayarlarından türetilen bilgi fişi yapılandırması kullanılır.
                    var legacy = PrintQueueService.ParsePreparationConfig(configJson);
                    // When blocks exist, the parsed config is kept and only its company is swapped
                    // for the sample one. The no-blocks path passes the sample company and no
                    // printer footer directly.
                    var infoConfig = legacy.Blocks is null
                        ? PrintQueueService.InfoTicketConfig(
                            ReceiptTemplateSettings.FromJson(configJson, "SATIS_FISI"),
                            ReceiptDataBuilder.SampleCompany,
                            printerFooterText: null)
                        : WithSampleCompany(legacy);
                    var ticket = SampleInfoTicket(nowLocal) with { Locale = locale };
                    return PreparationTicketRenderer.Render(ticket, profile, infoConfig);
                }
            // Covers the remaining built-in types and every custom type. Settings are read from
            // the JSON for the requested type.
            default:
                {
                    var settings = ReceiptTemplateSettings.FromJson(configJson, documentType);
                    var data = ReceiptDataBuilder.BuildSampleReceipt(settings, documentType, nowLocal) with { Locale = locale };
                    // The drawer pin and pulse timings are fixed values for the sample, and no
                    // drawer pulse is sent.
                    return ReceiptRenderer.Render(
                        data,
                        profile,
                        includeDrawerPulse: false,
                        drawerPin: DrawerPin.Pin2,
                        drawerPulseOnMs: 60,
                        drawerPulseOffMs: 120);
                }
        }
    }

    /// <summary>
    /// Only block-based configs get the sample company. A config with null Blocks is returned
    /// unchanged.
    /// </summary>
    private static PreparationTicketConfig WithSampleCompany(PreparationTicketConfig config) =>
        config.Blocks is null ? config : config with { Company = ReceiptDataBuilder.SampleCompany };

    /// Eski ayarlardan blok dizisi türetir: yapılandırmada blok dizisi varsa aynen döner, yoksa kaydedilmiş
    /// ayarlar ve yazıcının başlık/alt bilgi metinleri bloklara çevrilir.
    private static async Task<IResult> LegacyBlocksAsync(
        LegacyBlocksRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPrinterResolver resolver,
        CancellationToken ct)
    {
        var documentType = request.DocumentType?.Trim() ?? string.Empty;
        // The config is optional here: a null config skips ValidateConfig, whereas preview and
        // test print reject it.
        var invalid = ValidateDocumentType(documentType) ?? (request.Config is null ? null : ValidateConfig(request.Config, documentType));
        if (invalid is not null)
            return invalid;

        // If the client already holds a blocks array, it is echoed back with custom=false, and no
        // printer lookup or conversion takes place.
        if (request.Config?.Blocks is JsonElement ready && ready.ValueKind == JsonValueKind.Array)
            return Results.Ok(new { blocks = ready, custom = false });

        // configJson stays null when no config was sent, and FromLegacy then receives null.
        var configJson = request.Config is null ? null : JsonSerializer.Serialize(request.Config, ConfigJsonOptions);
        // Başlık ve alt bilgi metinleri bu kasa için çözülen yazıcının profilinden gelir.
        var resolved = await ResolvePreviewPrinterAsync(factory, resolver, AuthenticatedScope.From(user), documentType, ct);
        PrinterProfileRow? resolvedRow = resolved;
        // The block family decides which printer texts carry over: the header only for the Fixed
        // family, the footer for Fixed or HESAP_FISI. Without a printer, both are null.
        var family = ReceiptBlockDefaults.FamilyOf(documentType);
        var headerText = family == ReceiptBlockFamily.Fixed ? resolvedRow?.HeaderText : null;
        var footerText = family == ReceiptBlockFamily.Fixed || documentType == "HESAP_FISI"
            ? resolvedRow?.FooterText
            : null;
        // Converts the stored settings and the chosen printer texts into a block list.
        var blocks = ReceiptBlockDefaults.FromLegacy(documentType, configJson, headerText, footerText);
        var resolvedText = new[] { headerText, footerText };
        // custom is true when a non-blank printer header or footer, once trimmed, equals the text
        // prop of some text block exactly. Example: footer "  Thanks " and a block {type:"text",
        // props:{text:"Thanks"}} give true; block text "Thanks!" gives false. The block text
        // itself is not trimmed.
        var custom = resolvedText.Any(text =>
            !string.IsNullOrWhiteSpace(text)
            && blocks.Any(block => block["type"] is string t
                                   && t == "text"
                                   && block["props"] is Dictionary<string, object?> props
                                   && props.TryGetValue("text", out var value)
                                   && value is string str
                                   && str == text.Trim()));

        return Results.Ok(new { blocks, custom });
    }

    // Test baskı: bu kasa için çözülen yazıcıya örnek fiş gönderilir; yazıcı yoksa PRINTER_NOT_FOUND.
    private static async Task<IResult> TestPrintTemplateAsync(
        PreviewReceiptTemplateRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPrinterResolver resolver,
        PrintQueueService queue,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Validation is the same as for preview, so a config that previews will pass here too.
        var documentType = request.DocumentType?.Trim() ?? string.Empty;
        var invalid = ValidateDocumentType(documentType) ?? ValidateConfig(request.Config, documentType);
        if (invalid is not null)
            return invalid;

        var scope = AuthenticatedScope.From(user);
        var printer = await ResolvePreviewPrinterAsync(factory, resolver, scope, documentType, ct);
        // Unlike preview, there is no fallback 80 mm profile. A missing printer ends the request
        // with 404 before anything is rendered.
        if (printer is null)
            return Results.NotFound(new { message = "Bu kasada bu belge için tanımlı yazıcı yok.", code = "PRINTER_NOT_FOUND" });

        // The config is serialized with the stored camelCase options before it is handed to the
        // render callback.
        var configJson = JsonSerializer.Serialize(request.Config, ConfigJsonOptions);
        // Time and locale are captured before the queue call, so the callback renders with fixed
        // values whenever the queue invokes it. The profile argument comes from the queue.
        var nowLocal = ReceiptDisplayTime.ToLocal(clock.GetUtcNow());
        var locale = PrintLocale.Current();
        var result = await queue.SendRenderedAsync(
            printer,
            profile => RenderSample(documentType, configJson, profile, nowLocal, locale),
            ct);
        // A failed send maps to 409 with the queue error's user message and code. A success
        // returns the printer name.
        return result.IsSuccess
            ? Results.Ok(new { ok = true, printerName = printer.Name })
            : Results.Json(new { message = result.Error.UserMessage, code = result.Error.Code }, statusCode: 409);
    }

    // Hazırlama fişinde önce şubenin aktif ORDER/PACKING/KITCHEN yazıcısı denenir; diğer belgelerde
    // iade fişi RETURN, geri kalanlar SALE rolüyle çözülür.
    private static async Task<PrinterProfileRow?> ResolvePreviewPrinterAsync(
        IDbConnectionFactory factory,
        IPrinterResolver resolver,
        AuthenticatedScope scope,
        string documentType,
        CancellationToken ct)
    {
        // One connection serves both the station query and the resolver calls. It is opened here
        // and disposed on return.
        using var conn = factory.Create();
        conn.Open();
        // Only preparation tickets try a station printer first. Every other type goes straight to
        // the role-based lookup below.
        if (documentType == "HAZIRLAMA_FISI")
        {
            // Picks the first active, non-deleted ORDER, PACKING or KITCHEN printer in the
            // caller's branch in name order. Only that first id is used.
            var station = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM printer_profiles
                WHERE tenant_id = @TenantId AND branch_id = @BranchId AND deleted_at IS NULL
                  AND is_active = 1 AND role IN ('ORDER','PACKING','KITCHEN')
                ORDER BY name
                """,
                new { scope.TenantId, scope.BranchId },
                cancellationToken: ct));
            if (station is not null)
            {
                // The resolver is asked with type SALE and the station id. If that lookup fails,
                // control falls through to the default lookup, so a preparation preview can still
                // get a printer.
                var stationResolved = await resolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, "SALE", station, null, ct);
                if (stationResolved.Found)
                    return stationResolved.Printer;
            }
        }

        // IADE_FISI resolves with RETURN. All other types, including a preparation ticket whose
        // station lookup failed, resolve with SALE. The result may be null.
        var type = documentType == "IADE_FISI" ? "RETURN" : "SALE";
        var resolved = await resolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, type, null, null, ct);
        return resolved.Printer;
    }

    // Örnek veri (önizleme + test baskı aynı sette).
    private static PreparationTicketData SamplePreparationTicket(DateTimeOffset now) =>
        new(
            "ornek",
            "S-000123",
            "printer",
            "MUTFAK",
            now,
            "Ayşe Yılmaz",
            "Kasa 1",
            "Table",
            "5",
            null,
            "Çocuk menüsü önce gelsin",
            new[]
            {
                new PreparationTicketItem("l1", "p1", "Zırh Köfte", null, new QuantityScaled(2000), "ADET", "az pişmiş",
                    new[] { "Acı sos", "Soğansız" }, null, null),
                new PreparationTicketItem("l2", "p2", "Ayran", null, new QuantityScaled(1000), "ADET", null,
                    Array.Empty<string>(), null, null)
            },
            IsReprint: false);

    /// <summary>
    /// The parked sample adds a parked code and a grand total, and its second field holds the same
    /// code, so the parked layout has every field filled.
    /// </summary>
    private static PreparationTicketData SampleParkedTicket(DateTimeOffset now) =>
        new(
            "ornek",
            "MB1234567897",
            "printer",
            "KASA YAZICISI",
            now,
            "Ayşe Yılmaz",
            "Kasa 1",
            "Parked",
            null,
            "Ahmet Yılmaz",
            null,
            new[]
            {
                new PreparationTicketItem("l1", "p1", "Dana Kıyma", null, new QuantityScaled(750), "KG", null, Array.Empty<string>(), 60000, 45000),
                new PreparationTicketItem("l2", "p2", "Ayran", null, new QuantityScaled(2000), "ADET", null, Array.Empty<string>(), 2500, 5000)
            },
            IsReprint: false,
            DeliveryAddress: null,
            DeliveryPhone: null,
            DeliveryAmountMinor: null,
            CollectionMethodLabel: null,
            IsInfoOnly: false,
            GrandTotalMinor: 50000,
            ParkedCode: "MB1234567897");

    /// <summary>
    /// The courier sample fills address, phone, delivery amount and collection method, so every
    /// delivery field of the courier layout has a value.
    /// </summary>
    private static PreparationTicketData SampleCourierTicket(DateTimeOffset now) =>
        new(
            "ornek",
            "A-0042",
            "printer",
            "KURYE",
            now,
            "Ayşe Yılmaz",
            "Kasa 1",
            "Delivery",
            null,
            "Mehmet Kaya",
            "Zili çalmayın",
            new[]
            {
                new PreparationTicketItem("l1", "p1", "Zırh Köfte", null, new QuantityScaled(2000), "ADET", null, new[] { "Acı sos" }, 12500, 25000),
                new PreparationTicketItem("l2", "p2", "Ayran", null, new QuantityScaled(1000), "ADET", null, Array.Empty<string>(), 2500, 2500)
            },
            IsReprint: false,
            DeliveryAddress: "Yeni Mah. Gül Sk. No:27 Kat:3 Daire:9 Selçuklu/Konya",
            DeliveryPhone: "0532 111 22 33",
            DeliveryAmountMinor: 27500,
            CollectionMethodLabel: "CASH",
            IsInfoOnly: false);

    /// <summary>
    /// The account sample is marked info-only and carries a grand total. RenderSample uses it for
    /// HESAP_FISI.
    /// </summary>
    private static PreparationTicketData SampleInfoTicket(DateTimeOffset now) =>
        new(
            "ornek",
            "20261018143000",
            "printer",
            "KASA YAZICISI",
            now,
            "Ayşe Yılmaz",
            "Kasa 1",
            "Account",
            "5",
            null,
            null,
            new[]
            {
                new PreparationTicketItem("l1", "p1", "Zırh Köfte", null, new QuantityScaled(2000), "ADET", null, Array.Empty<string>(), 12500, 25000),
                new PreparationTicketItem("l2", "p2", "Ayran", null, new QuantityScaled(2000), "ADET", null, Array.Empty<string>(), 2500, 5000)
            },
            IsReprint: false,
            IsInfoOnly: true,
            GrandTotalMinor: 30000);

    // ---- Backoffice CRUD -------------------------------------------

    private static async Task<IResult> GetTemplatesAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // Lists every non-deleted template of the tenant, whatever branch or terminal the caller
        // is in.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Timestamps are read as text through the dialect helper. Rows are grouped by document
        // type, then tenant-wide rows (null branch) come first, then branch-wide rows (null
        // register), then register rows, oldest first. IS NULL is true for unscoped rows, and DESC
        // puts true first.
        var rows = await conn.QueryAsync<ReceiptTemplateRow>(new CommandDefinition(
            $"""
             SELECT id AS "Id",
                    branch_id AS "BranchId",
                    register_id AS "RegisterId",
                    document_type AS "DocumentType",
                    name AS "Name",
                    config AS "Config",
                    is_active AS "IsActive",
                    is_default AS "IsDefault",
                    {dialect.TimestampAsText("created_at")} AS "CreatedAt",
                    {dialect.TimestampAsText("updated_at")} AS "UpdatedAt",
                    row_version AS "RowVersion"
               FROM receipt_templates
              WHERE tenant_id=@TenantId
                AND deleted_at IS NULL
              ORDER BY document_type, branch_id IS NULL DESC, register_id IS NULL DESC, created_at
             """,
            new { scope.TenantId },
            cancellationToken: ct));
        // The rows are materialized once before they are projected into response objects.
        var rowList = rows.AsList();
        return Results.Ok(new
        {
            templates = rowList.Select(row => ToResponse(row, scope.TenantId))
        });
    }

    /// <summary>
    /// Creates a template. It validates in memory, then checks references and conflicts, inserts
    /// the row and writes an audit row, all in one transaction.
    /// </summary>
    private static async Task<IResult> CreateTemplateAsync(
        CreateReceiptTemplateRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Document type and name are trimmed, so " SATIS_FISI " is stored as "SATIS_FISI".
        var documentType = request.DocumentType?.Trim() ?? string.Empty;
        var name = request.Name?.Trim() ?? string.Empty;
        // Blank optional ids become null, so "" and "  " mean tenant-wide, the same as an omitted
        // id.
        var branchId = NormalizeOptional(request.BranchId);
        var registerId = NormalizeOptional(request.RegisterId);

        // Checks run in this order and the first error is returned. None of them touches the
        // database.
        var invalid = ValidateDocumentType(documentType)
            ?? ValidateName(name)
            ?? ValidateScopeShape(branchId, registerId)
            ?? ValidateConfig(request.Config, documentType);
        if (invalid is not null)
            return invalid;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The id is generated from the same timestamp written to created_at and updated_at.
        var templateId = Ulid.NewUlid(now);
        using var conn = factory.Create();
        conn.Open();
        // The reference checks, conflict check, insert and audit share this transaction. Early
        // errors go through Rollback, so the transaction is ended before the method returns.
        using var tx = conn.BeginTransaction();
        try
        {
            var scopeError = await ValidateScopeReferencesAsync(conn, tx, scope.TenantId, branchId, registerId, ct);
            if (scopeError is not null)
                return Rollback(tx, scopeError);

            // The conflict check runs only when the new template is active. Inactive templates may
            // share a scope and document type freely.
            if (request.IsActive && await ActiveConflictExistsAsync(
                    conn, tx, scope.TenantId, branchId, registerId, documentType, null, ct))
                return Rollback(tx, Conflict("Bu kapsam ve belge tipi için zaten aktif bir şablon var.", "ACTIVE_TEMPLATE_EXISTS"));

            // The config is serialized with camelCase names and stored as text in the config
            // column.
            var configJson = JsonSerializer.Serialize(request.Config, ConfigJsonOptions);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO receipt_templates
                 (id, tenant_id, branch_id, register_id, document_type, name, config,
                  is_active, is_default, created_at, updated_at, row_version)
                VALUES
                 (@Id, @TenantId, @BranchId, @RegisterId, @DocumentType, @Name, @Config,
                  @IsActive, @IsDefault, @Now, @Now, 1)
                """,
                new
                {
                    Id = templateId,
                    scope.TenantId,
                    BranchId = branchId,
                    RegisterId = registerId,
                    DocumentType = documentType,
                    Name = name,
                    Config = configJson,
                    request.IsActive,
                    request.IsDefault,
                    Now = now
                },
                tx,
                cancellationToken: ct));

            // The create audit has a null old value and a summary new value. The config itself is
            // not included.
            await InsertAuditAsync(conn, tx, dialect, scope, "receipt.template.create", "ReceiptTemplate", templateId,
                null,
                new { documentType, branchId, registerId, name, request.IsActive, request.IsDefault },
                now, ct);

            // Commit happens only after both the insert and the audit row succeed.
            tx.Commit();
            // The response echoes the request's config object rather than the stored string,
            // formats timestamps with "O" (round-trip ISO 8601), and reports rowVersion 1 to match
            // the insert.
            return Results.Created($"/backoffice/receipt-templates/{templateId}", new
            {
                id = templateId,
                tenantId = scope.TenantId,
                branchId,
                registerId,
                documentType,
                name,
                config = request.Config,
                request.IsActive,
                request.IsDefault,
                createdAt = now.ToString("O"),
                updatedAt = now.ToString("O"),
                rowVersion = 1
            });
        }
        catch
        {
            // Any exception rolls back and is rethrown, so neither the template nor its audit row
            // persists.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Updates name, config and flags under optimistic concurrency. Document type, branch and
    /// register come from the stored row and cannot change.
    /// </summary>
    private static async Task<IResult> UpdateTemplateAsync(
        string id,
        UpdateReceiptTemplateRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The id must have the persisted-id shape. Null, whitespace or a wrong length give 400
        // before the database is touched.
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId))
            return Invalid("Fiş şablonu kimliği geçersiz.", "INVALID_TEMPLATE_ID");
        // Stored versions start at 1, so a version of 0 or less can never match and is rejected
        // early.
        if (request.RowVersion < 1)
            return Invalid("Fiş şablonu sürümü geçersiz.", "INVALID_ROW_VERSION");

        var name = request.Name?.Trim() ?? string.Empty;
        // Belge tipi PUT ile değiştirilemez; bloklar aşağıda kayıttaki belge tipine göre doğrulanır.
        var invalid = ValidateName(name) ?? ValidateConfig(request.Config, null);
        if (invalid is not null)
            return invalid;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current row is read inside the transaction and filtered by tenant and
            // deleted_at. An id from another tenant therefore gets the same 404 as a missing one.
            var current = await conn.QuerySingleOrDefaultAsync<ReceiptTemplateRow>(new CommandDefinition(
                $"""
                 SELECT id AS "Id", branch_id AS "BranchId", register_id AS "RegisterId",
                        document_type AS "DocumentType", name AS "Name", config AS "Config",
                        is_active AS "IsActive", is_default AS "IsDefault",
                        {dialect.TimestampAsText("created_at")} AS "CreatedAt", {dialect.TimestampAsText("updated_at")} AS "UpdatedAt", row_version AS "RowVersion"
                   FROM receipt_templates
                  WHERE id=@TemplateId AND tenant_id=@TenantId AND deleted_at IS NULL
                 """,
                new { TemplateId = templateId, scope.TenantId },
                tx,
                cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Fiş şablonu bulunamadı.", code = "RECEIPT_TEMPLATE_NOT_FOUND" }));

            // Blocks are validated here against the stored document type, because ValidateConfig
            // above ran without one. Only a JSON array triggers this check.
            var savedBlocks = request.Config.Blocks;
            if (savedBlocks is JsonElement b && b.ValueKind == JsonValueKind.Array)
            {
                var blockError = ReceiptBlockValidator.Validate(b, current.DocumentType);
                if (blockError is not null)
                    return Rollback(tx, Invalid(blockError, "INVALID_CONFIG"));
            }

            // An early version compare returns a conflict before the conflict query and the write.
            // Example: the client sends 3 while the stored row is at 4.
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict(
                    "Fiş şablonu başka bir yerden güncellendi. Listeyi yenileyip tekrar deneyin.",
                    "ROW_VERSION_CONFLICT"));

            // The template's own id is excluded, so re-saving an already active template does not
            // conflict with itself. Scope and type come from the stored row.
            if (request.IsActive && await ActiveConflictExistsAsync(
                    conn, tx, scope.TenantId, current.BranchId, current.RegisterId, current.DocumentType, templateId, ct))
                return Rollback(tx, Conflict("Bu kapsam ve belge tipi için zaten aktif bir şablon var.", "ACTIVE_TEMPLATE_EXISTS"));

            var configJson = JsonSerializer.Serialize(request.Config, ConfigJsonOptions);
            // The WHERE repeats the row_version check, which catches a change committed between
            // the read above and this write. The version is incremented by one.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE receipt_templates
                   SET name=@Name,
                       config=@Config,
                       is_active=@IsActive,
                       is_default=@IsDefault,
                       updated_at=@Now,
                       row_version=row_version + 1
                 WHERE id=@TemplateId
                   AND tenant_id=@TenantId
                   AND row_version=@RowVersion
                   AND deleted_at IS NULL
                """,
                new
                {
                    TemplateId = templateId,
                    scope.TenantId,
                    Name = name,
                    Config = configJson,
                    request.IsActive,
                    request.IsDefault,
                    Now = now,
                    request.RowVersion
                },
                tx,
                cancellationToken: ct));
            // Zero affected rows means the version moved. Example: 3 was read, another writer
            // bumped it to 4 first, and WHERE row_version=3 then matches nothing.
            if (affected != 1)
                return Rollback(tx, Conflict(
                    "Fiş şablonu başka bir yerden güncellendi. Listeyi yenileyip tekrar deneyin.",
                    "ROW_VERSION_CONFLICT"));

            // The audit stores the stored name, flags and version as old values. The new version
            // is computed as request + 1, which equals the database value after a successful
            // update.
            await InsertAuditAsync(conn, tx, dialect, scope, "receipt.template.update", "ReceiptTemplate", templateId,
                new { current.Name, current.IsActive, current.IsDefault, current.RowVersion },
                new { name, request.IsActive, request.IsDefault, rowVersion = request.RowVersion + 1 },
                now, ct);

            tx.Commit();
            // createdAt keeps the stored text, while updatedAt and rowVersion reflect this write.
            // Branch, register and type are taken from the stored row.
            return Results.Ok(new
            {
                id = templateId,
                tenantId = scope.TenantId,
                branchId = current.BranchId,
                registerId = current.RegisterId,
                documentType = current.DocumentType,
                name,
                config = request.Config,
                request.IsActive,
                request.IsDefault,
                createdAt = current.CreatedAt,
                updatedAt = now.ToString("O"),
                rowVersion = request.RowVersion + 1
            });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes a template and audits it in one transaction. The id is validated as in update,
    /// but no row version is required.
    /// </summary>
    private static async Task<IResult> DeleteTemplateAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var templateId = id?.Trim();
        if (!IsPersistedId(templateId))
            return Invalid("Fiş şablonu kimliği geçersiz.", "INVALID_TEMPLATE_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Only id, type and name are read, since the audit needs only type and name.
            var current = await conn.QuerySingleOrDefaultAsync<ReceiptTemplateRow>(new CommandDefinition(
                """
                SELECT id AS "Id", document_type AS "DocumentType", name AS "Name"
                  FROM receipt_templates
                 WHERE id=@TemplateId AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { TemplateId = templateId, scope.TenantId },
                tx,
                cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Fiş şablonu bulunamadı.", code = "RECEIPT_TEMPLATE_NOT_FOUND" }));

            // Sets deleted_at, clears is_active and bumps row_version. List and conflict queries
            // then skip the row, and a pending update that still holds the old version gets a
            // conflict.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE receipt_templates
                   SET deleted_at=@Now,
                       is_active=0,
                       row_version=row_version + 1
                 WHERE id=@TemplateId AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { TemplateId = templateId, scope.TenantId, Now = now },
                tx,
                cancellationToken: ct));

            // The delete audit has old values only, and its new value is null.
            await InsertAuditAsync(conn, tx, dialect, scope, "receipt.template.delete", "ReceiptTemplate", templateId,
                new { current.DocumentType, current.Name }, null, now, ct);

            tx.Commit();
            // Returns 204 with no body once committed.
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The stored config text is parsed into a JsonElement, so clients receive a nested object and
    /// not an escaped string. The tenant id comes from the caller, since the list query does not
    /// select it.
    /// </summary>
    private static object ToResponse(ReceiptTemplateRow row, string tenantId) => new
    {
        id = row.Id,
        tenantId,
        branchId = row.BranchId,
        registerId = row.RegisterId,
        documentType = row.DocumentType,
        name = row.Name,
        config = JsonSerializer.Deserialize<JsonElement>(row.Config),
        row.IsActive,
        row.IsDefault,
        createdAt = row.CreatedAt,
        updatedAt = row.UpdatedAt,
        rowVersion = row.RowVersion
    };

    // Aktif şablon kapsam + belge tipi başına tektir.
    private static async Task<bool> ActiveConflictExistsAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, string? registerId,
        string documentType, string? excludeId, CancellationToken ct)
    {
        // COALESCE maps null branch and register to '' so that two unscoped rows compare equal,
        // because plain = against NULL is never true. Example: two tenant-wide SATIS_FISI
        // templates both become '' = '' and are counted. A null ExcludeId excludes nothing.
        const string sql = """
            SELECT COUNT(*) FROM receipt_templates
             WHERE tenant_id=@TenantId
               AND document_type=@DocumentType
               AND COALESCE(branch_id, '')=COALESCE(@BranchId, '')
               AND COALESCE(register_id, '')=COALESCE(@RegisterId, '')
               AND is_active=1
               AND deleted_at IS NULL
               AND (@ExcludeId IS NULL OR id<>@ExcludeId)
            """;
        // The count is read as long, and any value above zero is a conflict.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, DocumentType = documentType, BranchId = branchId, RegisterId = registerId, ExcludeId = excludeId },
            tx,
            cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Confirms that the referenced branch and register exist for the tenant and are not deleted,
    /// and that the register belongs to the given branch. Null ids skip their check. Returns a 404
    /// result or null.
    /// </summary>
    private static async Task<IResult?> ValidateScopeReferencesAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, string? registerId, CancellationToken ct)
    {
        if (branchId is not null)
        {
            var branchCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { BranchId = branchId, tenantId },
                tx,
                cancellationToken: ct));
            if (branchCount == 0)
                return Results.NotFound(new { message = "Şube bulunamadı.", code = "BRANCH_NOT_FOUND" });
        }

        if (registerId is not null)
        {
            // branch_id=@BranchId relies on ValidateScopeShape, which already made sure a branch
            // accompanies any register.
            var registerCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM terminals WHERE id=@RegisterId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { RegisterId = registerId, tenantId, BranchId = branchId },
                tx,
                cancellationToken: ct));
            if (registerCount == 0)
                return Results.NotFound(new { message = "Kasa bulunamadı.", code = "REGISTER_NOT_FOUND" });
        }

        return null;
    }

    /// <summary>
    /// Expects a trimmed value. Empty input is reported as missing, and anything else must be a
    /// built-in type or match the custom pattern.
    /// </summary>
    private static IResult? ValidateDocumentType(string documentType)
    {
        if (documentType.Length == 0)
            return Invalid("Belge tipi zorunludur.", "INVALID_DOCUMENT_TYPE");
        // Examples: "KAMPANYA_FISI" passes through the pattern, "Kampanya" fails on lowercase, and
        // "AB" fails as too short.
        if (!BaseDocumentTypes.Contains(documentType) && !CustomDocumentTypePattern.IsMatch(documentType))
            return Invalid("Belge tipi BÜYÜK_HARF_ALTÇİZGİ biçiminde, 3-40 karakter ve harfle başlamalıdır.",
                "INVALID_DOCUMENT_TYPE");
        return null;
    }

    private static IResult? ValidateName(string name)
    {
        // The name has already been trimmed and must be 1 to 160 characters.
        if (name.Length == 0 || name.Length > 160)
            return Invalid("Şablon adı zorunludur ve 160 karakteri geçemez.", "INVALID_TEMPLATE_NAME");
        return null;
    }

    /// <summary>
    /// Checks the scope shape without database access: a register needs a branch, and every id
    /// given must have the persisted-id shape.
    /// </summary>
    private static IResult? ValidateScopeShape(string? branchId, string? registerId)
    {
        if (registerId is not null && branchId is null)
            return Invalid("Kasa kapsamı için şube de belirtilmelidir.", "INVALID_SCOPE");
        if (branchId is not null && !IsPersistedId(branchId))
            return Invalid("Şube kimliği geçersiz.", "INVALID_BRANCH_ID");
        if (registerId is not null && !IsPersistedId(registerId))
            return Invalid("Kasa kimliği geçersiz.", "INVALID_REGISTER_ID");
        return null;
    }

    /// <summary>
    /// Checks run in order and the first failure is returned. A null documentType skips block
    /// validation; update relies on this and validates blocks itself later.
    /// </summary>
    private static IResult? ValidateConfig(ReceiptTemplateConfigDto config, string? documentType)
    {
        if (config is null)
            return Invalid("Fiş şablonu yapılandırması zorunludur.", "INVALID_CONFIG");
        // Belge tipi biliniyorsa bloklar sunucuda da doğrulanır.
        var blocks = config.Blocks;
        // Blocks are validated only when present, not JSON null, and the document type is known.
        if (blocks is JsonElement blocksElement && blocksElement.ValueKind != JsonValueKind.Null && documentType is not null)
        {
            var blockError = ReceiptBlockValidator.Validate(blocksElement, documentType);
            if (blockError is not null)
                return Invalid(blockError, "INVALID_CONFIG");
        }
        if (config.Baslik.Length > 120)
            return Invalid("Fiş başlığı 120 karakteri geçemez.", "INVALID_CONFIG");
        if (config.AltBilgi.Length > 200)
            return Invalid("Alt bilgi 200 karakteri geçemez.", "INVALID_CONFIG");
        if (config.AltBilgi2.Length > 200)
            return Invalid("İkinci alt bilgi 200 karakteri geçemez.", "INVALID_CONFIG");
        // The bounds are inclusive: 64 and 576 pass, 63 and 577 fail.
        if (config.LogoWidthPx is < 64 or > 576)
            return Invalid("Logo genişliği 64-576 piksel arasında olmalıdır.", "INVALID_CONFIG");
        // Only 58 and 80 are accepted, matching the two paper widths the preview profile uses.
        if (config.PaperWidth is not (58 or 80))
            return Invalid("Kağıt genişliği 58 veya 80 mm olmalıdır.", "INVALID_CONFIG");
        if (!FontDensities.Contains(config.FontDensity))
            return Invalid("Yazı yoğunluğu geçersiz.", "INVALID_CONFIG");
        if (config.QrContent.Length > 300)
            return Invalid("QR içeriği 300 karakteri geçemez.", "INVALID_CONFIG");
        // LineColumns must be present, even for document types that may not print line columns.
        if (config.LineColumns is null)
            return Invalid("Fiş kolonları zorunludur.", "INVALID_CONFIG");
        // A null list is rejected with the same message as a list that is too long. Exactly 10
        // sections pass, 11 fail.
        if (config.CustomSections is null || config.CustomSections.Count > 10)
            return Invalid("Fişe en fazla 10 özel bölüm eklenebilir.", "INVALID_CONFIG");
        foreach (var section in config.CustomSections)
        {
            if (section.Title.Length > 80)
                return Invalid("Özel bölüm başlığı 80 karakteri geçemez.", "INVALID_CONFIG");
            if (section.Body.Length > 2000)
                return Invalid("Özel bölüm içeriği 2000 karakteri geçemez.", "INVALID_CONFIG");
            if (!CustomSectionPositions.Contains(section.Position))
                return Invalid("Özel bölüm konumu geçersiz.", "INVALID_CONFIG");
        }
        // PrepFontSize is optional. When it is set, it must be one of the three allowed values.
        if (config.PrepFontSize is not null && !PrepFontSizes.Contains(config.PrepFontSize))
            return Invalid("Ürün yazı boyutu geçersiz.", "INVALID_CONFIG");
        return null;
    }

    /// <summary>
    /// Trims and maps empty results to null. Example: " abc " becomes "abc", and "  " becomes null.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Requires exactly 26 ASCII letters or digits, the length of the ULID text form that
    /// Ulid.NewUlid produces. Hyphens, spaces or non-ASCII letters fail.
    /// </summary>
    private static bool IsPersistedId(string? value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    private static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { message, code });

    private static IResult Conflict(string message, string code) =>
        Results.Conflict(new { message, code });

    /// <summary>
    /// Rolls back and passes the result through, so early returns end the transaction explicitly.
    /// The transaction must not be used afterwards.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Writes one audit row tied to the caller's tenant, branch, terminal and user, using the
    /// caller's connection and transaction.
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
        // Serialized with default options, so property names appear as written in the anonymous
        // objects. A null value stays SQL NULL.
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the text parameters are cast to jsonb. Other dialects insert the JSON text
        // as is.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The audit id comes from the same timestamp. Because it runs on the caller's transaction,
        // a later rollback removes it too.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldParam}, {newParam}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now
            },
            tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Body for preview and test print. Both fields are nullable, and the handlers reject a missing
    /// type or config through the validators.
    /// </summary>
    public sealed record PreviewReceiptTemplateRequest(
        string? DocumentType,
        ReceiptTemplateConfigDto? Config);

    /// Blok dizisi türetme isteği: yapılandırma gönderilmeyebilir.
    public sealed record LegacyBlocksRequest(
        string? DocumentType,
        ReceiptTemplateConfigDto? Config);
}
