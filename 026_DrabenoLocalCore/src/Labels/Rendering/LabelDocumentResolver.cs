/*
 * Turns a label template's design JSON into a ResolvedLabelDocument, producing one resolved
 * element per entry in the design's elements array. The entry points work in layers. The
 * ResolveByTemplateIdAsync overloads load the template row scoped to the caller's tenant and
 * branch, then call ResolveAsync. ResolveAsync fetches the product's field dictionary from
 * ProductDataResolver and hands it to the database-free Resolve. For each element, Resolve works
 * out visibility, picks bound or static text, and for barcode and QR elements encodes the symbol
 * or records an encoding error.
 */
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Products;
using System.Data;

namespace Drabeno.LocalCore.Labels.Rendering;

/// <summary>
/// Resolves a template's <c>design_json</c> into a <see cref="ResolvedLabelDocument"/> for the SDK's shared label
/// rasterizer: element conditional-visibility evaluation, binding/static text selection, and barcode/QR symbol
/// generation are all done here, at resolve time, so the device only rasterizes.
/// </summary>
public static class LabelDocumentResolver
{
    /// <summary>
    /// Loads an active <c>label_templates</c> row by id, parses its design, resolves it against live product data.
    /// Returns <c>null</c> if the row doesn't exist for this tenant/branch.
    /// </summary>
    public static Task<ResolvedLabelDocument?> ResolveByTemplateIdAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string templateId,
        string productId,
        DateTimeOffset now,
        CancellationToken ct)
        => ResolveByTemplateIdAsync(conn, tx, scope, templateId, productId, variantId: null, now, ct);

    /// <summary>
    /// Variant-aware overload — <paramref name="variantId"/> is passed on to <see cref="ProductDataResolver"/>.
    /// </summary>
    public static async Task<ResolvedLabelDocument?> ResolveByTemplateIdAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string templateId,
        string productId,
        string? variantId,
        DateTimeOffset now,
        CancellationToken ct,
        IAppDataPaths? appDataPaths = null)
    {
        // A row whose branch_id is NULL matches every branch of the tenant, and rows with
        // deleted_at set are excluded.
        const string selectSql = """
            SELECT design_json AS "DesignJson", width_mm AS "WidthMm", height_mm AS "HeightMm", dpi AS "Dpi"
              FROM label_templates
             WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL
            """;

        // The nullable tuple makes a missing row come back as null. Dapper's QuerySingleOrDefault
        // throws if more than one row matches.
        var row = await conn.QuerySingleOrDefaultAsync<(string DesignJson, decimal WidthMm, decimal HeightMm, int Dpi)?>(new CommandDefinition(
            selectSql,
            new { Id = templateId, scope.TenantId, scope.BranchId },
            tx,
            cancellationToken: ct));

        if (row is null)
        {
            return null;
        }

        var config = JsonSerializer.Deserialize<JsonElement>(row.Value.DesignJson);
        return await ResolveAsync(conn, tx, scope, config, row.Value.WidthMm, row.Value.HeightMm, row.Value.Dpi, productId, variantId, now, ct, appDataPaths);
    }

    /// <summary>
    /// Resolves an already-parsed design configuration against live product data, without requiring the design
    /// to have been saved first.
    /// </summary>
    public static Task<ResolvedLabelDocument> ResolveAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        JsonElement config,
        decimal widthMm,
        decimal heightMm,
        int dpi,
        string productId,
        DateTimeOffset now,
        CancellationToken ct)
        => ResolveAsync(conn, tx, scope, config, widthMm, heightMm, dpi, productId, variantId: null, now, ct);

    /// <summary>
    /// Variant-aware overload — <paramref name="variantId"/> is passed on to <see cref="ProductDataResolver"/>.
    /// </summary>
    public static async Task<ResolvedLabelDocument> ResolveAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        JsonElement config,
        decimal widthMm,
        decimal heightMm,
        int dpi,
        string productId,
        string? variantId,
        DateTimeOffset now,
        CancellationToken ct,
        IAppDataPaths? appDataPaths = null)
    {
        // Fields are loaded before Resolve runs, so Resolve itself needs no connection.
        var fields = await ProductDataResolver.ResolveAsync(conn, tx, scope, productId, variantId, now, ct, appDataPaths);
        return Resolve(config, widthMm, heightMm, dpi, fields);
    }

    /// <summary>
    /// Pure-transform core (no DB) — exposed separately so it's usable against a raw field dictionary
    /// directly. <c>elements[]</c> entries are read as camelCase properties (<c>id</c>, <c>type</c>, <c>hidden</c>,
    /// <c>condition</c>, <c>bindingKey</c>, <c>staticContent</c>, <c>symbology</c>, <c>errorCorrection</c>).
    /// </summary>
    public static ResolvedLabelDocument Resolve(JsonElement config, decimal widthMm, decimal heightMm, int dpi, IReadOnlyDictionary<string, object?> fields)
    {
        var resolvedElements = new List<ResolvedLabelElement>();

        // A missing or non-array elements property yields a document with no elements rather than
        // failing.
        if (config.TryGetProperty("elements", out var elementsArray) && elementsArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in elementsArray.EnumerateArray())
            {
                // Elements keep the order of the design array.
                resolvedElements.Add(ResolveElement(element, fields));
            }
        }

        return new ResolvedLabelDocument(widthMm, heightMm, dpi, fields, resolvedElements);
    }

    private static ResolvedLabelElement ResolveElement(JsonElement element, IReadOnlyDictionary<string, object?> fields)
    {
        // A missing id or type becomes an empty string; an empty type takes the plain non-symbol
        // path below.
        var id = element.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? string.Empty) : string.Empty;
        var type = element.TryGetProperty("type", out var typeEl) ? (typeEl.GetString() ?? string.Empty) : string.Empty;

        // Only a JSON true hides the element; a string "true" or any other value does not.
        var hidden = element.TryGetProperty("hidden", out var hiddenEl) && hiddenEl.ValueKind == JsonValueKind.True;
        var condition = element.TryGetProperty("condition", out var condEl) ? (JsonElement?)condEl : null;
        // Invisible elements are still fully resolved, including text and encoded symbols; only
        // the Visible flag records the result.
        var visible = !hidden && ConditionalVisibilityResolver.IsVisible(condition, fields);

        var text = ResolveBindingValue(element, fields);

        if (type is not ("barcode" or "qr"))
        {
            return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: null, BarcodeError: null, QrMatrix: null);
        }

        // A barcode or QR element with no text gets neither modules nor an error.
        if (text is null or { Length: 0 })
        {
            return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: null, BarcodeError: null, QrMatrix: null);
        }

        if (type == "barcode")
        {
            // Without a symbology property the barcode defaults to EAN13. A name TryParseSymbology
            // does not know produces the fixed error message instead of modules.
            var symbologyName = element.TryGetProperty("symbology", out var sg) ? sg.GetString() : "EAN13";
            if (!TryParseSymbology(symbologyName, out var symbology))
            {
                return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: null, BarcodeError: $"Geçersiz barkod türü.", QrMatrix: null);
            }

            // Weighted-product barcodes bound to an EAN element are encoded as CODE128.
            if (symbology is LabelBarcodeSymbology.Ean13 or LabelBarcodeSymbology.Ean8 &&
                WeightedProductBarcode.TryParseProductBarcode(text, out _))
            {
                symbology = LabelBarcodeSymbology.Code128;
            }

            try
            {
                // Only ArgumentException from the encoder is turned into BarcodeError, carrying
                // the encoder's message; other exceptions propagate to the caller.
                var bits = BarcodeRasterizer.Encode(symbology, text);
                return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: bits.ToArray(), BarcodeError: null, QrMatrix: null);
            }
            catch (ArgumentException ex)
            {
                return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: null, BarcodeError: ex.Message, QrMatrix: null);
            }
        }

        // A missing or unrecognised errorCorrection value gives Medium. For example, "H" gives
        // High, while "h" or "X" gives Medium.
        var ecName = element.TryGetProperty("errorCorrection", out var ecEl) ? ecEl.GetString() : "M";
        var level = ecName switch
        {
            "L" => QrErrorCorrectionLevel.Low,
            "Q" => QrErrorCorrectionLevel.Quartile,
            "H" => QrErrorCorrectionLevel.High,
            _ => QrErrorCorrectionLevel.Medium,
        };
        // QR encoding has no try/catch here, so any exception it throws reaches the caller.
        var modules = QrCodeRasterizer.Encode(text, level);
        return new ResolvedLabelElement(element, id, type, visible, text, BarcodeModules: null, BarcodeError: null, QrMatrix: modules);
    }

    /// <summary>
    /// Picks the element's text. A string bindingKey takes precedence over staticContent even when
    /// the key is missing from fields. For example, bindingKey "price" with no price field and
    /// staticContent "N/A" returns null, not "N/A".
    /// </summary>
    private static string? ResolveBindingValue(JsonElement element, IReadOnlyDictionary<string, object?> fields)
    {
        if (element.TryGetProperty("bindingKey", out var bk) && bk.ValueKind == JsonValueKind.String)
        {
            var key = bk.GetString();
            // Bound values are turned into text with ToString.
            return key is not null && fields.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        if (element.TryGetProperty("staticContent", out var sc) && sc.ValueKind == JsonValueKind.String)
        {
            return sc.GetString();
        }

        return null;
    }

    /// <summary>
    /// Matches symbology names exactly and case-sensitively. On failure the out value is still set
    /// to Ean13, but the false return is what callers must check.
    /// </summary>
    private static bool TryParseSymbology(string? name, out LabelBarcodeSymbology symbology)
    {
        switch (name)
        {
            case "EAN13": symbology = LabelBarcodeSymbology.Ean13; return true;
            case "EAN8": symbology = LabelBarcodeSymbology.Ean8; return true;
            case "UPCA": symbology = LabelBarcodeSymbology.Upca; return true;
            case "CODE128": symbology = LabelBarcodeSymbology.Code128; return true;
            case "CODE39": symbology = LabelBarcodeSymbology.Code39; return true;
            case "ITF14": symbology = LabelBarcodeSymbology.Itf14; return true;
            default: symbology = LabelBarcodeSymbology.Ean13; return false;
        }
    }
}
