/*
 * Builds and reads XLSX workbooks of the tenant's cari accounts through three back-office
 * endpoints: a blank template with notes, an export of every account with its computed balance,
 * and an import. Each handler first requires ContactSpreadsheet.IsDailySuperAdmin on top of its
 * route policy. The import runs in two phases. ReadRows parses and validates the whole sheet and
 * collects every row error before any database work. Then one transaction updates accounts whose
 * code already exists and creates the rest, writes a single audit entry and commits, so one
 * failing row leaves nothing saved.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Cari;

public static class CariSpreadsheetEndpoints
{
    /// <summary>
    /// The cap is on data rows, excluding the header row; a file over it is rejected as a whole,
    /// not truncated.
    /// </summary>
    private const int MaxImportRows = 5_000;
    private const string SheetName = "Cariler";
    private const string CodePrefix = "CARI_IMPORT";
    /// <summary>
    /// Column order here fixes the cell indexes used by export, import and formatting. For example,
    /// index 9 is the balance and 10 the credit limit; reordering means updating all of them.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Cari Kodu",
        "Ünvan*",
        "Tip*",
        "Vergi No",
        "TCKN",
        "Telefon",
        "E-posta",
        "Adres",
        "Bakiye (TL)",
        "Kredi Limiti (TL)",
        "Aktif mi?",
    ];

    /// <summary>
    /// Reading needs cari.view, while import needs cari.manage. Export additionally passes the
    /// license filter for ExportData.
    /// </summary>
    public static IEndpointRouteBuilder MapCariSpreadsheetEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/cari/import-template", (Delegate)DownloadTemplate)
            .RequireAuthorization("cari.view");
        app.MapGet("/backoffice/cari/export", (Delegate)ExportAsync)
            .RequireAuthorization("cari.view")
            .AddEndpointFilter(new Licensing.LicenseGuardFilter(Licensing.LicensePermission.ExportData));
        app.MapPost("/backoffice/cari/import", (Delegate)ImportAsync)
            .RequireAuthorization("cari.manage");
        return app;
    }

    private static IResult DownloadTemplate(System.Security.Claims.ClaimsPrincipal user)
    {
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        // Passing 2 formats only the first data row's money cells, since the template has no data.
        using var workbook = NewWorkbook(2);
        ContactSpreadsheet.AddNotes(workbook, "Drabeno cari içe aktarma şablonu",
        [
            "Carileri Cariler sayfasına ikinci satırdan başlayarak ekleyin. Yıldızlı sütunlar zorunludur.",
            "Tip: Müşteri, Tedarikçi veya Her İkisi.",
            "Cari Kodu sistemde varsa o cari GÜNCELLENİR; yoksa bu kodla yeni cari açılır. Kod boşsa sistem otomatik kod verir (her içe aktarmada yeni cari açılır).",
            "Güncellemede boş bırakılan hücreler mevcut değeri SİLMEZ.",
            "Bakiye (TL): yalnızca YENİ açılan carilerde açılış bakiyesi olarak yazılır. Artı = cari size borçlu, eksi = siz cariye borçlusunuz. Var olan carinin bakiyesi değişmez.",
            "Kredi Limiti boşsa veresiye limiti yoktur. Aktif mi? boşsa yeni cari aktif açılır.",
            $"Tek dosyada en fazla {MaxImportRows} cari içe aktarılır. Dosyada bir hata varsa hiçbir satır kaydedilmez.",
        ]);
        // Notes are added as another sheet, so the data sheet is made the active tab for the file
        // to open on it.
        workbook.Worksheet(SheetName).SetTabActive();
        return Results.File(ContactSpreadsheet.Save(workbook),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "drabeno-cari-sablonu.xlsx");
    }

    private static async Task<IResult> ExportAsync(
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The balance is not a stored column. It sums movements as borc plus and any other
        // direction minus, and COALESCE turns an account with no movements into 0.
        var rows = await conn.QueryListSafeAsync<CariRow>(new CommandDefinition(
            $$"""
            SELECT c.id AS "Id", c.kod AS "Kod", c.unvan AS "Unvan", c.tip AS "Tip",
                   c.vergi_no AS "VergiNo", c.tckn AS "Tckn", c.telefon AS "Telefon",
                   c.eposta AS "Eposta", c.adres AS "Adres",
                   c.credit_limit_kurus AS "CreditLimitKurus",
                   c.is_active AS "IsActive",
                   COALESCE((SELECT {{dialect.AsLong("SUM(CASE WHEN h.yon='borc' THEN h.tutar_kurus ELSE -h.tutar_kurus END)")}}
                               FROM cari_hareket h WHERE h.tenant_id=c.tenant_id AND h.cari_id=c.id), 0) AS "BakiyeKurus",
                   c.row_version AS "RowVersion"
              FROM cari_hesap c
             WHERE c.tenant_id=@TenantId
             ORDER BY c.unvan, c.kod
            """, new { scope.TenantId }, cancellationToken: ct));
        // At least row 2 is formatted even when the tenant has no accounts, so the money range
        // never becomes inverted.
        using var workbook = NewWorkbook(System.Math.Max(2, rows.Count + 1));
        var sheet = workbook.Worksheet(SheetName);
        var row = 2;
        foreach (var item in rows)
        {
            sheet.Cell(row, 1).Value = ContactSpreadsheet.Safe(item.Kod);
            sheet.Cell(row, 2).Value = ContactSpreadsheet.Safe(item.Unvan);
            sheet.Cell(row, 3).Value = TipLabel(item.Tip);
            sheet.Cell(row, 4).Value = ContactSpreadsheet.Safe(item.VergiNo);
            sheet.Cell(row, 5).Value = ContactSpreadsheet.Safe(item.Tckn);
            sheet.Cell(row, 6).Value = ContactSpreadsheet.Safe(item.Telefon);
            sheet.Cell(row, 7).Value = ContactSpreadsheet.Safe(item.Eposta);
            sheet.Cell(row, 8).Value = ContactSpreadsheet.Safe(item.Adres);
            // Amounts are stored in kuruş and written in TL, for example 12345 becomes 123.45; the
            // decimal divisor keeps the fraction.
            sheet.Cell(row, 9).Value = item.BakiyeKurus / 100m;
            // A null limit leaves the cell blank, which on import reads back as no credit limit.
            if (item.CreditLimitKurus is { } limit) sheet.Cell(row, 10).Value = limit / 100m;
            sheet.Cell(row, 11).Value = item.IsActive ? "Evet" : "Hayır";
            row++;
        }
        // The filter spans the header through the last written row, clamped to row 2 for an empty
        // export.
        sheet.Range(1, 1, System.Math.Max(2, row - 1), Headers.Length).SetAutoFilter();
        return Results.File(ContactSpreadsheet.Save(workbook),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"drabeno-cariler-{clock.GetUtcNow():yyyyMMdd-HHmm}.xlsx");
    }

    private static async Task<IResult> ImportAsync(ContactSpreadsheetImportRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        // On failure the decode returns null and hands back the ready error result through
        // decodeError.
        var bytes = ContactSpreadsheet.DecodeFile(request.Base64, CodePrefix, out var decodeError);
        if (bytes is null) return decodeError!;
        IReadOnlyList<ImportRow> rows;
        try
        {
            rows = ReadRows(bytes);
        }
        catch (ContactSpreadsheet.ImportValidationException ex)
        {
            // Validation errors from every row are returned together; nothing has touched the
            // database yet.
            return ContactSpreadsheet.ValidationFailed(CodePrefix, ex.Errors);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // These exception types come from opening bytes that are not a readable workbook; any
            // other exception propagates.
            return ContactSpreadsheet.Invalid("Dosya geçerli bir XLSX çalışma kitabı değil.", "CARI_IMPORT_FILE_INVALID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Existing accounts are keyed by upper-cased code to match the upper-casing in
            // ReadRows, which makes lookups case-insensitive. If two stored codes differ only in
            // case, the first returned wins.
            var existing = (await conn.QueryListSafeAsync<CariUpdateRow>(new CommandDefinition(
                """
                SELECT id AS "Id", kod AS "Kod", unvan AS "Unvan", tip AS "Tip",
                       vergi_no AS "VergiNo", tckn AS "Tckn", telefon AS "Telefon",
                       eposta AS "Eposta", adres AS "Adres", credit_limit_kurus AS "CreditLimitKurus",
                       is_active AS "IsActive", row_version AS "RowVersion"
                  FROM cari_hesap WHERE tenant_id=@TenantId
                """, new { scope.TenantId }, tx, cancellationToken: ct))).GroupBy(x => x.Kod.ToUpperInvariant(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var created = 0;
            var updated = 0;
            var openingBalances = 0;
            foreach (var row in rows)
            {
                // A row with a code matching an existing account updates it; a row without a code,
                // or with an unknown one, creates a new account.
                if (row.Kod is not null && existing.TryGetValue(row.Kod, out var current))
                {
                    // Blank optional cells fall back to the stored values, so they never clear
                    // data. Ünvan and Tip are required and always overwrite. The stored RowVersion
                    // is passed through, and the balance column is ignored for updates.
                    var update = new UpdateCariRequest(current.Kod, row.Unvan, row.Tip,
                        row.VergiNo ?? current.VergiNo, row.Tckn ?? current.Tckn,
                        row.Telefon ?? current.Telefon, row.Eposta ?? current.Eposta,
                        row.Adres ?? current.Adres, row.IsActive ?? current.IsActive,
                        current.RowVersion, row.CreditLimitKurus ?? current.CreditLimitKurus);
                    var outcome = await CariEndpointRouteBuilderExtensions.UpdateCariCoreAsync(conn, tx, dialect, scope, current.Id, update, now, ct);
                    // Returning here still rolls back explicitly, so rows already written in this
                    // loop are discarded.
                    if (!outcome.Success) return Rollback(tx, ContactSpreadsheet.RowConflict(CodePrefix, row.Row, outcome.Message ?? outcome.Code!));
                    updated++;
                }
                else
                {
                    var cariId = Ulid.NewUlid(now);
                    // The balance becomes the opening balance, with a blank cell meaning 0. A
                    // missing code is passed as an empty string.
                    var create = new CreateCariRequest(row.Kod ?? "", row.Unvan, row.Tip,
                        row.VergiNo, row.Tckn, row.Telefon, row.Eposta, row.Adres,
                        row.BakiyeKurus ?? 0, row.CreditLimitKurus);
                    var created_ = await CariEndpointRouteBuilderExtensions.CreateCariCoreAsync(conn, tx, dialect, scope, cariId, create, now, ct);
                    if (!created_.Success) return Rollback(tx, ContactSpreadsheet.RowConflict(CodePrefix, row.Row, created_.Message ?? created_.Code!));
                    // The create request carries no active flag, so a row marked Hayır is created
                    // active and then deactivated. The version from the create is used as the
                    // expected row version, or 1 if none is returned.
                    if (row.IsActive is false)
                    {
                        // For a row without a code, the update is given the code built from the
                        // new id by BuildInternalKod.
                        var kod = row.Kod ?? CariEndpointRouteBuilderExtensions.BuildInternalKod(cariId);
                        var deactivate = new UpdateCariRequest(kod, row.Unvan, row.Tip,
                            row.VergiNo, row.Tckn, row.Telefon, row.Eposta, row.Adres,
                            false, created_.Version ?? 1, row.CreditLimitKurus);
                        var deactive = await CariEndpointRouteBuilderExtensions.UpdateCariCoreAsync(conn, tx, dialect, scope, cariId, deactivate, now, ct);
                        if (!deactive.Success) return Rollback(tx, ContactSpreadsheet.RowConflict(CodePrefix, row.Row, deactive.Message ?? deactive.Code!));
                    }
                    if (row.Kod is not null) existing[row.Kod] = new CariUpdateRow { Id = cariId, Kod = row.Kod };
                    created++;
                    // Only created rows with a non-zero balance count as opening balances; null
                    // and 0 are both excluded.
                    if (row.BakiyeKurus is not 0 and not null) openingBalances++;
                }
            }
            // One audit record summarizes the whole import inside the same transaction, so it
            // commits or rolls back with the data.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "cari.import", "Cari", scope.TenantId,
                null, new { created, updated, openingBalances, rows = rows.Count }, now, ct);
            tx.Commit();
            return Results.Ok(new { created, updated, openingBalances });
        }
        catch
        {
            // Unexpected exceptions undo all rows before being rethrown.
            tx.Rollback();
            throw;
        }
    }

    private static IReadOnlyList<ImportRow> ReadRows(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using var workbook = new ClosedXML.Excel.XLWorkbook(stream);
        var errors = new List<object>();
        // Sheet and header problems are thrown at once, since column positions cannot be trusted
        // after them.
        var sheet = ContactSpreadsheet.OpenSheet(workbook, SheetName, Headers, errors);
        if (errors.Count > 0) throw new ContactSpreadsheet.ImportValidationException(errors);
        // An empty sheet yields 1, so the loop does not run and the no-rows error below is
        // reported.
        var lastUsed = sheet.LastRowUsed()?.RowNumber() ?? 1;
        // For example, a last used row of 5002 means 5001 data rows, which exceeds 5000. The loop
        // still reads rows 2 through 5001, so their errors are reported alongside this one.
        if (lastUsed - 1 > MaxImportRows)
            errors.Add(new { row = 1, error = $"En fazla {MaxImportRows} cari içe aktarılabilir." });
        var rows = new List<ImportRow>();
        var codes = new HashSet<string>(StringComparer.Ordinal);
        for (var row = 2; row <= System.Math.Min(lastUsed, MaxImportRows + 1); row++)
        {
            // Blank rows inside the range are skipped rather than reported as missing Ünvan or
            // Tip.
            if (ContactSpreadsheet.IsRowEmpty(sheet, row, Headers.Length)) continue;
            try
            {
                var kod = ContactSpreadsheet.Text(sheet.Cell(row, 1), "Cari kodu", 64,
                    false)?.ToUpperInvariant();
                var unvan = ContactSpreadsheet.Text(sheet.Cell(row, 2), "Ünvan", 200, true)!;
                var tip = ParseTip(sheet.Cell(row, 3).GetString());
                var vergiNo = ContactSpreadsheet.Text(sheet.Cell(row, 4), "Vergi no", 20, false);
                var tckn = ContactSpreadsheet.Text(sheet.Cell(row, 5), "TCKN", 11, false);
                var telefon = ContactSpreadsheet.Text(sheet.Cell(row, 6), "Telefon", 30, false);
                var eposta = ContactSpreadsheet.Text(sheet.Cell(row, 7), "E-posta", 200, false);
                var adres = ContactSpreadsheet.Text(sheet.Cell(row, 8), "Adres", 500, false);
                // The balance may be negative (the business owes the account); the limit may not.
                var bakiye = ContactSpreadsheet.Money(sheet.Cell(row, 9), "Bakiye", allowNegative: true);
                var limit = ContactSpreadsheet.Money(sheet.Cell(row, 10), "Kredi limiti", allowNegative: false);
                var active = ContactSpreadsheet.YesNo(sheet.Cell(row, 11), "Aktif mi?");
                // Codes are compared after upper-casing, so two spellings that differ only in case
                // also count as a repeat within the file.
                if (kod is not null && codes.Add(kod) == false) throw new FormatException("Cari kodu dosyada tekrarlanıyor.");
                // A blank balance is validated as 0.
                var validation = CariEndpointRouteBuilderExtensions.ValidateCariForCommand(unvan, tip, vergiNo,
                    tckn, telefon, eposta, adres, bakiye.GetValueOrDefault(), limit);
                if (validation is not null) throw new FormatException(validation.Value.Item2);
                rows.Add(new ImportRow(row, kod, unvan, tip, vergiNo, tckn, telefon, eposta, adres,
                    bakiye, limit, active));
            }
            catch (FormatException ex)
            {
                // Each bad row is recorded with its sheet row number, and reading continues so
                // every row's errors come back in one response.
                errors.Add(new { row, error = ex.Message });
            }
        }
        if (rows.Count == 0 && errors.Count == 0) errors.Add(new { row = 2, error = "İçe aktarılacak cari bulunamadı." });
        // Any single error rejects the whole file, even when other rows are valid.
        if (errors.Count > 0) throw new ContactSpreadsheet.ImportValidationException(errors);
        return rows;
    }

    /// <summary>
    /// The cell text is reduced with MatchKey and compared to fixed keys; herikisi maps to the
    /// stored value her_ikisi. An empty key gets its own required-field message.
    /// </summary>
    private static string ParseTip(string value) => ContactSpreadsheet.MatchKey(value) switch
    {
        "musteri" => "musteri",
        "tedarikci" => "tedarikci",
        "herikisi" => "her_ikisi",
        "" => throw new FormatException("Tip zorunludur."),
        _ => throw new FormatException("Tip Müşteri, Tedarikçi veya Her İkisi olmalıdır."),
    };

    /// <summary>
    /// Any stored value other than the two listed is shown as Müşteri.
    /// </summary>
    private static string TipLabel(string tip) => tip switch
    {
        "tedarikci" => "Tedarikçi",
        "her_ikisi" => "Her İkisi",
        _ => "Müşteri",
    };

    private static ClosedXML.Excel.XLWorkbook NewWorkbook(int lastRow)
    {
        var workbook = ContactSpreadsheet.NewWorkbook(SheetName, Headers);
        var sheet = workbook.Worksheet(SheetName);
        sheet.Columns(1, Headers.Length).Width = 16;
        sheet.Column(2).Width = 32;
        sheet.Column(8).Width = 40;
        foreach (var column in new[] { 1, 4, 5, 6 })
            sheet.Column(column).Style.NumberFormat.Format = "@";
        // The money format covers balance and limit from row 2 to lastRow, which is why callers
        // pass the last data row.
        sheet.Range(2, 9, lastRow, 10).Style.NumberFormat.Format = "#,##0.00";
        return workbook;
    }

    /// <summary>
    /// Rolls back the transaction and passes the given error result through, so a failing row
    /// returns its conflict in one expression.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Row holds the sheet row number used in conflict messages. Kod is already upper-cased, and
    /// null optional fields mean the cell was blank.
    /// </summary>
    private sealed record ImportRow(int Row, string? Kod, string Unvan, string Tip, string? VergiNo, string? Tckn,
        string? Telefon, string? Eposta, string? Adres, long? BakiyeKurus, long? CreditLimitKurus, bool? IsActive);
}
