/*
 * Helpers for importing and exporting contact rows through Excel in both directions. On import,
 * DecodeFile turns the base64 upload into bytes, OpenSheet checks the header row, and IsRowEmpty
 * finds gaps. Text, Money and YesNo then read single cells and throw FormatException with a
 * Turkish message on bad input. On export, NewWorkbook builds a styled sheet, AddNotes can add a
 * notes sheet, Safe passes cell text through the formula guard, and Save serializes the workbook.
 * Error results use one {error, code} body, with the code built from a caller-supplied prefix so
 * different modules report distinct codes.
 */
using ClosedXML.Excel;
using System.Security.Claims;

namespace Drabeno.LocalCore.Customers;

/// <summary>
/// Excel iletişim içe aktarma POST gövdesi.
/// </summary>
public sealed record ContactSpreadsheetImportRequest(string Base64);

/// <summary>
/// Müşteri ve tedarikçi iletişim Excel içe/dışa aktarma ortak yardımcıları. Müşteri ve
/// tedarikçi iletişim satırları aynı tipte, aynı sütunlarda olduğu için şablon tanımı,
/// değer okuyucuları ve doğrulama iki modülde de aynı mantığı paylaşır.
/// </summary>
internal static class ContactSpreadsheet
{
    public const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    /// <summary>
    /// The limit applies to the decoded bytes, so it allows 8 * 1024 * 1024 = 8,388,608 bytes of
    /// file content, not that length of base64 text.
    /// </summary>
    public const int MaxImportBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Both conditions must hold: the first "amr" claim must equal "daily_admin", and at least one
    /// "role" claim must be SUPER_ADMIN. A missing amr claim gives null and therefore false.
    /// </summary>
    public static bool IsDailySuperAdmin(ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin"
           && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>Toplu içe/dışa aktarma gibi geri alınamaz işlemler için 403 taşıma.</summary>
    public static IResult DailySuperAdminRequired() => Results.Json(new
    {
        error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. " +
                "Lütfen günlük yönetici şifresiyle giriş yapın.",
        code = "DAILY_SUPER_ADMIN_REQUIRED",
    }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>ValidationProblem (alan -&gt; dizi) yerine {error, code} için tek biçim.</summary>
    public static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { error = message, code });

    /// <summary>
    /// Base64 -&gt; bytes; çözülemezse / boş / büyükse error dolar (HTTP gövdesiyle uyumlu).
    /// </summary>
    public static byte[]? DecodeFile(string? base64, string codePrefix, out IResult? error)
    {
        error = null;
        byte[] bytes;
        // A null input becomes "", which decodes to zero bytes and is then rejected by the size
        // check rather than the format check.
        try { bytes = Convert.FromBase64String(base64 ?? ""); }
        catch (FormatException)
        {
            error = Invalid("Excel dosyası okunamadı.", codePrefix + "_FILE_INVALID");
            return null;
        }
        // Empty and oversized files share one code, so a prefix X yields "X_FILE_INVALID" for
        // both.
        if (bytes.Length == 0 || bytes.Length > MaxImportBytes)
        {
            error = Invalid("Excel dosyası boş veya 8 MB sınırını aşıyor.", codePrefix + "_FILE_INVALID");
            return null;
        }
        return bytes;
    }

    /// <summary>
    /// Headers go into row 1, columns 1 to n. OpenSheet checks row 1 the same way, so a template
    /// built from a header list passes validation when OpenSheet is given that same list.
    /// </summary>
    public static XLWorkbook NewWorkbook(string sheetName, IReadOnlyList<string> headers)
    {
        var book = new XLWorkbook();
        var ws = book.Worksheets.Add(sheetName);
        for (var i = 0; i < headers.Count; i++) ws.Cell(1, i + 1).Value = headers[i];
        var range = ws.Range(1, 1, 1, headers.Count);
        range.Style.Font.Bold = true;
        range.Style.Font.FontColor = XLColor.FromHtml("#0F2942");
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCEEFF");
        ws.Row(1).Height = 24;
        // Freezing row 1 keeps the headers visible while scrolling. SetTabActive makes this data
        // sheet the one shown on open, even if a notes sheet is added later.
        ws.SheetView.FreezeRows(1);
        ws.SetTabActive();
        return book;
    }

    public static void AddNotes(XLWorkbook book, string title, IReadOnlyList<string> lines)
    {
        var ws = book.Worksheets.Add("Açıklamalar");
        ws.Cell(1, 1).Value = title;
        ws.Cell(1, 1).Style.Font.Bold = true;
        // Line i goes to row i + 3, which leaves row 2 blank under the bold title.
        for (var i = 0; i < lines.Count; i++) ws.Cell(i + 3, 1).Value = lines[i];
        ws.Column(1).Width = 110;
    }

    public static byte[] Save(XLWorkbook book)
    {
        using var ms = new MemoryStream();
        // The whole workbook is written into memory, and ToArray copies the buffer out before the
        // stream is disposed.
        book.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A null result from the guard becomes "", so export cells never receive null.
    /// </summary>
    public static string Safe(string value) =>
        Drabeno.Reporting.Export.ExcelFormulaGuard.SanitizeText(value) ?? "";

    /// <summary>Çalışma sayfası + başlık satırı kontrolü (ad eşleşmiyorsa ilk sayfa + hata).</summary>
    public static IXLWorksheet OpenSheet(XLWorkbook book, string sheetName,
        IReadOnlyList<string> headers, List<object> errors)
    {
        // When no sheet has the expected name, the first sheet is checked instead. A workbook with
        // no sheets makes First() throw.
        var sheet = book.Worksheets.FirstOrDefault(x => x.Name == sheetName) ?? book.Worksheets.First();
        for (var i = 1; i <= headers.Count; i++)
        {
            // The comparison is trimmed and case-insensitive. Each mismatched column adds one
            // row-1 error and the sheet is still returned, so all header problems are reported
            // together.
            if (!sheet.Cell(1, i).GetString().Trim().Equals(headers[i - 1], StringComparison.OrdinalIgnoreCase))
                errors.Add(new { row = 1, message = $"{i}. sütun başlığı '{headers[i - 1]}' olmalıdır." });
        }
        return sheet;
    }

    public static bool IsRowEmpty(IXLWorksheet sheet, int row, int columnCount)
        => Enumerable.Range(1, columnCount).All(c => sheet.Cell(row, c).GetString().Trim().Length == 0);

    public static string? Text(IXLCell cell, string label, int max, bool required)
    {
        var value = cell.GetString().Trim();
        // For example, "'=SUM(A1)" becomes "=SUM(A1)", while "'abc" keeps its apostrophe because
        // only = + - @ after it count as escaped.
        var hasEscaped = value.Length >= 2 && value[0] == '\''
                         && value[1] is '=' or '+' or '-' or '@';
        if (hasEscaped) value = value[1..];          // dışa aktarımın formül korumasını geri al
        // Blank optional cells return null rather than an empty string. The max length is checked
        // after trimming and unescaping.
        if (value.Length == 0)
        {
            if (required) throw new FormatException(label + " zorunludur.");
            return null;
        }
        if (value.Length > max) throw new FormatException($"{label} {max} karakteri geçemez.");
        return value;
    }

    /// <summary>
    /// Returns the amount in hundredths as a long. For example, 12.345 becomes 1234.5 and rounds
    /// away from zero to 1235. A blank cell gives null.
    /// </summary>
    public static long? Money(IXLCell cell, string label, bool allowNegative)
    {
        if (cell.GetString().Trim().Length == 0) return null;
        decimal amount;
        // Numeric cells skip text parsing, so culture only matters for values stored as text.
        if (cell.DataType == XLDataType.Number) amount = (decimal)cell.GetDouble();
        else
        {
            var raw = cell.GetString().Trim();
            // Text with a dot and no comma is read with a dot decimal separator first: "12.50"
            // gives 1250. Otherwise tr-TR is tried first, so "1.234,56" gives 123456. The other
            // culture is only the fallback.
            var dotDecimal = raw.Contains('.') && !raw.Contains(',');
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                    dotDecimal ? System.Globalization.CultureInfo.InvariantCulture : tr, out amount)
                && !decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                    dotDecimal ? tr : System.Globalization.CultureInfo.InvariantCulture, out amount))
                throw new FormatException(label + " sayı olmalıdır.");
        }
        if (!allowNegative && amount < 0) throw new FormatException(label + " negatif olamaz.");
        // Amounts that overflow after multiplying by 100 are rethrown as FormatException, so they
        // are reported like any other cell error.
        try { return decimal.ToInt64(decimal.Round(amount * 100, MidpointRounding.AwayFromZero)); }
        catch (OverflowException) { throw new FormatException(label + " çok büyük."); }
    }

    /// <summary>
    /// The input goes through MatchKey, so "Hayır", "HAYIR" and "ha yır" all become "hayir" and
    /// read as false. A blank cell gives null, and anything else throws.
    /// </summary>
    public static bool? YesNo(IXLCell cell, string label)
        => MatchKey(cell.GetString()) switch
        {
            "" => null,
            "evet" or "true" or "aktif" or "1" or "e" => true,
            "hayir" or "false" or "pasif" or "0" or "h" => false,
            _ => throw new FormatException(label + " Evet/Hayır olmalıdır.")
        };

    /// <summary>
    /// Başlık/kod eşleştirmesi için kanonik anahtar: küçük harf, ASCII'ye katlanmış
    /// Türkçe harfler, boşluk/ayırıcı yok.
    /// </summary>
    public static string MatchKey(string? value)
    {
        // tr-TR lowering maps "I" to "ı" and "İ" to "i". Both then fold to "i" below, so dotted
        // and dotless spellings match.
        var key = (value ?? "").Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        var buf = new List<char>(key.Length);
        foreach (var c in key)
        {
            switch (c)
            {
                // Spaces, hyphens and underscores are dropped, so "Vergi No" and "vergi_no" both
                // give "vergino".
                case ' ': case '-': case '_': break;
                case 'i' or 'î' or 'ı': buf.Add('i'); break;
                case 'ş': buf.Add('s'); break;
                case 'ç': buf.Add('c'); break;
                case 'ö': buf.Add('o'); break;
                case 'û' or 'ü': buf.Add('u'); break;
                case 'ğ': buf.Add('g'); break;
                case 'â': buf.Add('a'); break;
                default: buf.Add(c); break;
            }
        }
        return new string(buf.ToArray());
    }

    public static IResult ValidationFailed(string codePrefix, IReadOnlyList<object> errors) =>
        Results.BadRequest(new { error = "Excel dosyasındaki hataları düzeltin.", code = codePrefix + "_INVALID", errors });

    /// <summary>
    /// Row 5 with message m gives the error "5. satır: m" with status 409, and the row number is
    /// repeated in its own field.
    /// </summary>
    public static IResult RowConflict(string codePrefix, int row, string message) =>
        Results.Conflict(new { error = $"{row}. satır: {message}", code = codePrefix + "_CONFLICT", row });

    public sealed class ImportValidationException(IReadOnlyList<object> errors) : Exception
    {
        public IReadOnlyList<object> Errors { get; } = errors;
    }
}
