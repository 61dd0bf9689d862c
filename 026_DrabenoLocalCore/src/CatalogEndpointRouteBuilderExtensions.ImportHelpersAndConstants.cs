/*
 * Parses and validates a product-import spreadsheet, builds the matching template workbook, and
 * holds the constants, outcome record and admin-session checks the catalog endpoints share.
 * ReadRows checks the header row against ProductHeaders, then passes each data row's cells through
 * the small parsers below (Text, Scaled, YesNo, TaxMode, Barcodes, Expiry, CategoryPath). Each
 * parser throws FormatException on bad input. ReadRows catches these per row, so one call reports
 * every bad row together in a single ImportValidationException rather than stopping at the first.
 * NewProductWorkbook and FormatSheet lay out the same columns that ReadRows reads by fixed index,
 * so the two must change together.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Drabeno.Reporting;
using Drabeno.Reporting.Export;
using Microsoft.AspNetCore.StaticFiles;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns the parsed rows only when the whole file is valid. Header, row-count and per-row
    /// problems all collect into one error list, which is thrown at the end.
    /// </summary>
    private static IReadOnlyList<ImportRow> ReadRows(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using var workbook = new XLWorkbook(stream);
        // Prefers the sheet named like the template's and falls back to the first sheet, so
        // renamed single-sheet files still import.
        var sheet = workbook.Worksheets.FirstOrDefault(x => x.Name == "Ürünler") ?? workbook.Worksheets.First();
        var errors = new List<object>();
        // Header mismatches are recorded, but rows are still parsed so the caller also sees row
        // errors in the same response.
        for (var c = 1; c <= ProductHeaders.Length; c++)
        {
            var header = sheet.Cell(1, c).GetString().Trim();
            if (!HeaderMatches(header, c))
                errors.Add(new { row = 1, message = $"{c}. sütun başlığı '{ProductHeaders[c - 1]}' olmalıdır." });
        }
        var last = sheet.LastRowUsed()?.RowNumber() ?? 1;
        // Counts every row after the header up to the last used one, blanks included. For example,
        // last = 5 gives 4.
        var rawRowSpan = last - 1;
        if (rawRowSpan > MaxProductImportRows)
            errors.Add(new { row = 1, message = $"En fazla {MaxProductImportRows} ürün içe aktarılabilir." });
        var rows = new List<ImportRow>();
        var barcodes = new HashSet<string>();
        var plus = new HashSet<string>();
        // Parsing stops at MaxProductImportRows + 1, so an oversized file parses only the allowed
        // rows while still failing on the error added above.
        for (var r = 2; r <= Math.Min(last, MaxProductImportRows + 1); r++)
        {
            // A row whose template columns are all empty is skipped rather than reported, so blank
            // gaps are allowed.
            if (Enumerable.Range(1, ProductHeaders.Length).All(c => sheet.Cell(r, c).IsEmpty())) continue;
            try
            {
                var name = Text(sheet.Cell(r, 1), "Ürün adı", 240, required: true)!;
                var categoryText = Text(sheet.Cell(r, 2), "Kategori", 160, required: false);
                var (category, parentCategory) = CategoryPath(categoryText);
                var unit = Text(sheet.Cell(r, 3), "Birim", 10, required: true)!.ToUpperInvariant();
                if (!Units.Contains(unit)) throw new FormatException("Birim ADET, KG, LT, MT veya KOLI olmalıdır.");
                var weighted = YesNo(sheet.Cell(r, 4));
                var scale = Text(sheet.Cell(r, 5), "Terazi PLU", 32, required: false);
                var purchase = Scaled(sheet.Cell(r, 6), 100, "Alış fiyatı");
                var sale = Scaled(sheet.Cell(r, 7), 100, "Satış fiyatı", required: true);
                // An empty column 8 means no second price (null), unlike column 6, where empty
                // becomes 0.
                long? second = sheet.Cell(r, 8).IsEmpty() ? null : Scaled(sheet.Cell(r, 8), 100, "İkinci satış fiyatı", required: true);
                // VAT is stored as percent times 100, so 18 becomes 1800 and anything above 10000
                // (100%) is rejected. The checked cast turns an out-of-range value into
                // OverflowException, which the row catch reports.
                var vat = checked((int)Scaled(sheet.Cell(r, 9), 100, "KDV oranı", required: true));
                if (vat > 10000) throw new FormatException("KDV oranı 0-100 olmalıdır.");
                var taxMode = TaxMode(sheet.Cell(r, 10).GetString());
                var codes = Barcodes(sheet.Cell(r, 11));
                var critical = Scaled(sheet.Cell(r, 12), 1000, "Kritik stok");
                var openingStock = Scaled(sheet.Cell(r, 13), 1000, "Açılış stoku");
                var expiry = Expiry(sheet.Cell(r, 14));
                // Barcodes must be unique across the whole file (ordinal), not just within the row
                // that Barcodes already checks.
                foreach (var barcode in codes)
                    if (!barcodes.Add(barcode)) throw new FormatException("Barkod dosyada tekrarlanıyor.");
                // PLUs are compared without leading zeros, so "007" and "7" count as duplicates.
                if (scale is not null && !plus.Add(scale.TrimStart('0'))) throw new FormatException("Terazi PLU dosyada tekrarlanıyor.");
                if (!TryCalculateTotalCost(purchase, openingStock, out _))
                    throw new FormatException("Açılış stoğu maliyeti çok büyük.");
                rows.Add(new ImportRow(r, name, category, parentCategory, categoryText, unit, weighted, scale, purchase, sale, second, vat, taxMode, codes, critical, openingStock, expiry));
            }
            catch (CategoryPathException ex) { errors.Add(new { row = r, message = ex.Message, code = ex.Code }); }
            catch (Exception ex) when (ex is FormatException or OverflowException) { errors.Add(new { row = r, message = ex.Message }); }
        }
        // An empty or all-blank sheet still fails, with a message pinned to row 2.
        if (rows.Count == 0 && errors.Count == 0) errors.Add(new { row = 2, message = "İçe aktarılacak ürün bulunamadı." });
        if (errors.Count > 0) throw new ImportValidationException(errors);
        return rows;
    }
    private static XLWorkbook NewProductWorkbook()
    {
        var book = new XLWorkbook();
        var sheet = book.Worksheets.Add("Ürünler");
        // Writes headers from ProductHeaders so the template and ReadRows' header check always
        // agree.
        for (var i = 0; i < ProductHeaders.Length; i++) sheet.Cell(1, i + 1).Value = ProductHeaders[i];
        var header = sheet.Range(1, 1, 1, ProductHeaders.Length);
        header.Style.Font.Bold = true;
        header.Style.Font.FontColor = XLColor.FromHtml("#0F2942");
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCEEFF");
        sheet.Row(1).Height = 24;
        sheet.SheetView.FreezeRows(1);
        sheet.SetTabActive();
        // A last row of 2 gives the empty template one formatted data row and an autofilter over
        // the header.
        FormatSheet(sheet, 2);
        return book;
    }
    private static void FormatSheet(IXLWorksheet sheet, int last)
    {
        sheet.Columns(1, ProductHeaders.Length).Width = 18;
        sheet.Column(1).Width = 28;
        sheet.Column(2).Width = 22;
        // Columns 6–9 (prices and VAT) show two decimals; columns 12–13 (stock quantities) show up
        // to three.
        sheet.Range(2, 6, last, 9).Style.NumberFormat.Format = "0.00";
        sheet.Range(2, 12, last, 13).Style.NumberFormat.Format = "0.###";
        // Text format on columns 11–14 keeps values such as barcodes with leading zeros from being
        // turned into numbers by Excel.
        sheet.Columns(11, 14).Style.NumberFormat.Format = "@";
        sheet.Range(1, 1, last, ProductHeaders.Length).SetAutoFilter();
    }

    private static byte[] Save(XLWorkbook book)
    {
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }
    /// <summary>
    /// A null result from the sanitizer becomes an empty string, so callers always get a non-null
    /// value.
    /// </summary>
    private static string Safe(string? value) => ExcelFormulaGuard.SanitizeText(value) ?? "";

    private static bool IsDailySuperAdmin(System.Security.Claims.ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin" && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>
    /// The 403 response carries a stable code so clients can react without parsing the Turkish
    /// message.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult DailySuperAdminRequired() => Microsoft.AspNetCore.Http.Results.Json(new
    {
        error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
        code = "DAILY_SUPER_ADMIN_REQUIRED"
    }, statusCode: 403);
    /// <summary>
    /// Splits on ';' and trims each part. Empty parts such as a trailing ';' are ignored, and an
    /// empty cell gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Barcodes(IXLCell cell)
    {
        var text = cell.GetString().Trim();
        if (text.Length == 0) return [];
        var values = new List<string>();
        foreach (var raw in text.Split(';'))
        {
            var value = raw.Trim();
            if (value.Length == 0) continue;
            if (value.Length > MaxBarcodeLength) throw new FormatException("Barkod 128 karakteri geçemez.");
            // Within one row, duplicates are compared case-sensitively (ordinal).
            if (values.Contains(value, StringComparer.Ordinal)) throw new FormatException("Aynı barkod satırda tekrarlanıyor.");
            values.Add(value);
        }
        return values;
    }

    /// <summary>
    /// "Ana &gt; Alt" returns (Alt, Ana), with the child first. Text without '&gt;' is returned
    /// whole as the name with a null parent, and null stays null.
    /// </summary>
    private static (string? Name, string? Parent) CategoryPath(string? value)
    {
        if (value is null || value.IndexOf('>') < 0) return (value, null);
        var parts = value.Split('>').Select(x => x.Trim()).ToArray();
        // "A > B > C" gives three parts and the coded depth error. Empty sides such as "A >" give
        // a plain FormatException.
        if (parts.Length > 2)
            throw new CategoryPathException(CategoryDepthExceededCode, "Kategori en fazla iki seviye olabilir ('Ana > Alt').");
        if (parts.Any(x => x.Length == 0))
            throw new FormatException("Kategori 'Ana > Alt' biçiminde olmalıdır; ana ve alt kategori adı boş olamaz.");
        // Parent and child are compared after NormalizeCategoryName, so names that normalize the
        // same are rejected.
        if (string.Equals(NormalizeCategoryName(parts[0]), NormalizeCategoryName(parts[1]), StringComparison.Ordinal))
            throw new FormatException("Ana ve alt kategori adı aynı olamaz.");
        return (parts[1], parts[0]);
    }

    /// <summary>
    /// Trims first, so whitespace-only counts as empty and the max length applies to the trimmed
    /// text.
    /// </summary>
    private static string? Text(IXLCell cell, string label, int max, bool required)
    {
        var value = cell.GetString().Trim();
        if (value.Length == 0)
        {
            if (required) throw new FormatException(label + " zorunludur.");
            return null;
        }
        if (value.Length > max) throw new FormatException($"{label} {max} karakteri geçemez.");
        return value;
    }

    /// <summary>
    /// Converts a non-negative number to a long in units of 1/scale, rounding halves away from
    /// zero. With scale 100, "12,5" gives 1250 and "0,125" gives 13. With scale 1000, "1,5" gives
    /// 1500.
    /// </summary>
    private static long Scaled(IXLCell cell, int scale, string label, bool required = false)
    {
        // Numeric cells are read by value. Text cells are parsed, so only the typed digits are
        // seen.
        var text = cell.GetFormattedString().Trim();
        if (text.Length == 0)
        {
            if (required) throw new FormatException(label + " zorunludur.");
            return 0;
        }
        // Text with a dot and no comma is read with a dot decimal separator first; otherwise
        // Turkish format is tried first. The other culture applies only to text the first rejects.
        var dotDecimal = text.Contains('.') && !text.Contains(',');
        // Example: "12.5" parses invariant as 12.5. "1.234,5" contains a comma, so tr-TR is tried
        // first and reads it as 1234.5.
        var firstCulture = dotDecimal ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("tr-TR");
        var secondCulture = dotDecimal ? CultureInfo.GetCultureInfo("tr-TR") : CultureInfo.InvariantCulture;
        decimal value;
        if (cell.DataType == XLDataType.Number)
            value = (decimal)cell.GetDouble();
        else if (!decimal.TryParse(text, NumberStyles.Number, firstCulture, out value)
            && !decimal.TryParse(text, NumberStyles.Number, secondCulture, out value))
            throw new FormatException(label + " sayı olmalıdır.");
        // The (long) conversion below throws OverflowException for huge values, which ReadRows
        // reports as a row error.
        if (value < 0) throw new FormatException(label + " negatif olamaz.");
        return (long)decimal.Round(value * scale, 0, MidpointRounding.AwayFromZero);
    }

    private static bool YesNo(IXLCell cell)
    {
        // An empty cell means not weighted.
        if (cell.IsEmpty()) return false;
        return cell.GetString().Trim().ToUpperInvariant() switch
        {
            "EVET" or "TRUE" or "1" or "E" => true,
            "HAYIR" or "HAYıR" or "FALSE" or "0" or "H" => false,
            _ => throw new FormatException("Tartılı mı Evet/Hayır olmalıdır.")
        };
    }

    private static bool HeaderMatches(string value, int column)
        => value.Equals(ProductHeaders[column - 1], StringComparison.OrdinalIgnoreCase)
           || LegacyProductHeaders.TryGetValue(column, out var legacy) && value.Equals(legacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty cell defaults to inclusive. Both the dotted and the plain-ASCII spellings are
    /// accepted.
    /// </summary>
    private static string TaxMode(string value) => value.Trim().ToUpperInvariant() switch
    {
        "DAHİL" or "DAHIL" or "INCLUSIVE" or "" => "inclusive",
        "HARİÇ" or "HARIÇ" or "HARIC" or "EXCLUSIVE" => "exclusive",
        _ => throw new FormatException("Vergi modu Dahil/Hariç olmalıdır.")
    };

    /// <summary>
    /// Accepts a real date cell, or text in yyyy-MM-dd or dd.MM.yyyy form. It always returns
    /// yyyy-MM-dd text, or null when the cell is empty.
    /// </summary>
    private static string? Expiry(IXLCell cell)
    {
        if (cell.IsEmpty()) return null;
        if (cell.TryGetValue<DateTime>(out var date))
            return DateOnly.FromDateTime(date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (DateOnly.TryParseExact(cell.GetString().Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        throw new FormatException("SKT geçerli bir tarih olmalıdır.");
    }

    /// <summary>
    /// Returns 409 with the row number prefixed to the message and repeated as a field.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult ImportConflict(int row, string message, string code = "PRODUCT_IMPORT_CONFLICT")
        => Microsoft.AspNetCore.Http.Results.Conflict(new { error = $"{row}. satır: {message}", code, row });

    /// <summary>
    /// Ordinal comparison means unit text must already be upper-case; ReadRows upper-cases it
    /// before checking.
    /// </summary>
    internal static readonly HashSet<string> Units = new(["ADET", "KG", "LT", "MT", "KOLI"], StringComparer.Ordinal);
    private static readonly HashSet<string> PriceKinds = new(["sale", "second_sale", "purchase"], StringComparer.Ordinal);
    private static readonly HashSet<string> MovementTypes = new(["PURCHASE", "PURCHASE_RETURN", "WASTE", "LOSS", "MANUAL"], StringComparer.Ordinal);
    private static readonly HashSet<string> ProductSources = new(["MANUAL", "CENTRAL_CATALOG", "IMPORT", "SYNC"], StringComparer.Ordinal);
    /// <summary>
    /// Table names here are matched case-insensitively, unlike the ordinal sets above.
    /// </summary>
    private static readonly HashSet<string> ProductDeleteNullOutTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "sale_lines",
        "stock_movements",
        "return_lines",
        "branch_restaurant_settings"
    };
    /// <summary>
    /// Column order is fixed. ReadRows and FormatSheet address these columns by 1-based index, so
    /// reordering breaks both.
    /// </summary>
    private static readonly string[] ProductHeaders = ["Ürün Adı*", "Kategori", "Birim*", "Tartılı mı?", "Terazi PLU", "Alış Fiyatı", "Satış Fiyatı*", "İkinci Satış Fiyatı", "KDV Oranı (%)*", "Vergi Modu", "Barkod", "Kritik Stok", "Açılış Stoku", "SKT (YYYY-AA-GG)"];
    /// <summary>
    /// Keys are 1-based column numbers. Column 10 also accepts this older header text.
    /// </summary>
    private static readonly Dictionary<int, string> LegacyProductHeaders = new() { [10] = "Vergi Modu*" };

    public sealed record CatalogCoreOutcome(string Code, string? Message = null, string? Id = null, long? Version = null, IReadOnlyList<string>? ScaleJobIds = null, string? ScalePlu = null, string? Barcode = null, IReadOnlyList<BulkProductVatDocument>? Documents = null)
    {
        /// <summary>
        /// Success depends only on Code equalling CoreOk; the other fields are optional.
        /// </summary>
        public bool Success => Code == CoreOk;
        public static CatalogCoreOutcome Ok(string id, long? version = null, IReadOnlyList<string>? scaleJobIds = null)
            => new(CoreOk, Id: id, Version: version, ScaleJobIds: scaleJobIds);
    }
    private readonly partial record struct WeightedScaleFields(CatalogCoreOutcome? Failure, string? ScalePlu, string? Barcode, bool SequenceLocked);

    /// <summary>
    /// Keys are file extensions including the dot, matched case-insensitively, and each maps to the
    /// content type to use.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp"
    };

    private sealed class CategoryParentProbeRow
    {
        public string Id { get; set; } = string.Empty;
        public long LiveParentCount { get; set; }
    }
    /// <summary>
    /// A fixed set of VAT values, written in the same units as vat in ReadRows (percent times 100).
    /// </summary>
    internal static readonly IReadOnlySet<int> BulkVatRatesBp = new HashSet<int> { 0, 100, 1000, 2000 };
    internal static readonly TimeSpan BulkVatApplyDeviceBusyWait = TimeSpan.FromSeconds(3);
}
