/*
 * Turns the JSON text an LLM returns for an invoice into an InvoiceExtractionResult, scaling every
 * number to an integer: quantities ×1000, prices and totals ×100 minor units, and the KDV rate
 * rounded to a whole percent. TryParse reads the root object, then each element of "lines", and
 * drops lines that are not objects or have no name. Str and Num turn missing or mistyped fields
 * into null or 0. An unusable payload, including one with zero kept lines, comes back as null
 * rather than an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Parses the locked LLM JSON schema into an <see cref="InvoiceExtractionResult"/>. Tolerant:
/// tries decimal first then a comma-as-decimal fallback for quantity/unit_price/line_total. Returns
/// <c>null</c> when the payload is unusable (the provider then says "kalem çıkarılamadı").
/// </summary>
internal static class InvoiceLlmJsonParser
{
    public static InvoiceExtractionResult? TryParse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var r = new InvoiceExtractionResult
            {
                SupplierName = Str(doc.RootElement, "supplierName"),
                SupplierTaxId = Str(doc.RootElement, "supplierTaxId"),
                InvoiceNumber = Str(doc.RootElement, "invoiceNumber"),
                InvoiceDate = Str(doc.RootElement, "invoiceDate"),
            };
            // The header fields are read before this check, but without a "lines" array the whole
            // result is discarded.
            if (!doc.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            foreach (var l in lines.EnumerateArray())
            {
                if (l.ValueKind != JsonValueKind.Object)
                {
                    continue; // a line that is not an object carries no fields — skip it
                }
                var name = Str(l, "name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue; // a LLM line with no product name is unusable — skip it
                }
                // Rounding is half away from zero: quantity 2.5 becomes 2500, unitPrice 12.345
                // becomes 1235 minor units, and kdvRate 19.5 becomes 20. Missing numbers become 0,
                // so a kept line can carry a zero quantity or price.
                r.Lines.Add(new ExtractedLine
                {
                    RawName = name.Trim(),
                    QuantityScaled = (long)Math.Round(Num(l, "quantity") * 1000m, MidpointRounding.AwayFromZero),
                    UnitRaw = Str(l, "unit"),
                    UnitPriceMinor = (long)Math.Round(Num(l, "unitPrice") * 100m, MidpointRounding.AwayFromZero),
                    LineTotalMinor = (long)Math.Round(Num(l, "lineTotal") * 100m, MidpointRounding.AwayFromZero),
                    KdvRate = (int)Math.Round(Num(l, "kdvRate"), MidpointRounding.AwayFromZero),
                });
            }
            return r.Lines.Count == 0 ? null : r;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the value only when the property exists, is a JSON string and is not blank; numbers,
    /// nulls and blanks yield null.
    /// </summary>
    private static string? Str(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var s = v.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Accepts a number whether the model wrote it as a JSON number or as a string. A comma is
    /// always read as the decimal point, so "12,5" gives 12.5. Absent, null, boolean or unparsable
    /// values, and JSON numbers outside decimal range, give 0.
    /// </summary>
    private static decimal Num(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
        {
            return 0m;
        }
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                return v.TryGetDecimal(out var dec) ? dec : 0m;
            case JsonValueKind.String:
                var s = (v.GetString() ?? "").Replace(',', '.');
                return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0m;
            default:
                return 0m;
        }
    }
}
