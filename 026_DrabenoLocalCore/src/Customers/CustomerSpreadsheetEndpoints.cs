/*
 * Serves three back-office endpoints that exchange delivery customers and their addresses as an
 * XLSX sheet: a blank template, an export and an import, each refused unless
 * ContactSpreadsheet.IsDailySuperAdmin accepts the caller. Export reads the tenant's active
 * customers left-joined to their live addresses and writes one row per address, in the same column
 * layout the import reads. Import first decodes and fully validates the file in ReadRows, touching
 * no database rows until every row passes. It then opens one transaction, groups the rows by
 * normalized phone, finds or creates each customer, rewrites its fields, resolves its addresses,
 * resets the default address and writes one audit record before committing. The Headers array
 * fixes the column positions that all three paths share.
 */
using System.Data;
using System.Security.Claims;
using ClosedXML.Excel;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Contracts;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Customers;

/// <summary>
/// Paket servis müşterileri ve teslimat adresleri için Excel içe/dışa aktarma.
/// Paket servis müşterisi bir cari hesap DEĞİLDİR; burada bakiye, cari hareket ya da
/// muhasebe defteri üretilmez ve açılmaz.
///
/// İçe aktarma bir ÜST anahtardır: bir satır artık yalnız teslimat adresi değil, müşteri
/// kimliği de getirir. Kimlik telefon numarasıdır — telefondan eşleşen müşteri güncellenir,
/// eşleşmeyen yeni müşteri olarak açılır. Aynı adres ikinci kez kaydedilmez.
/// </summary>
public static class CustomerSpreadsheetEndpoints
{
    /// <summary>
    /// Limits data rows, not counting the header: ReadRows reads sheet rows 2 to MaxImportRows+1,
    /// so a last used row of 20_002 means 20_001 data rows and an error.
    /// </summary>
    private const int MaxImportRows = 20_000;

    private const string SheetName = "Müşteriler";
    /// <summary>
    /// Passed to DecodeFile, ValidationFailed and RowConflict, which build their error codes from
    /// it.
    /// </summary>
    private const string CodePrefix = "CUSTOMER_IMPORT";
    private const string XlsxContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    /// <summary>
    /// The position of each header is the 1-based column index that ReadRows and ExportAsync
    /// hard-code, and Headers.Length bounds every range and empty-row check, so reordering it means
    /// changing those indexes.
    /// </summary>
    private static readonly string[] Headers =
        ["Ad Soyad*", "Telefon*", "E-posta", "Not", "Adres Başlığı", "Adres", "Bölge", "Adres Tarifi"];

    public static IEndpointRouteBuilder MapCustomerSpreadsheetEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/customers/import-template", (ClaimsPrincipal user) => DownloadTemplate(user))
            .RequireAuthorization();
        // Only the export endpoint carries the ExportData license filter; the template and import
        // endpoints rely on authorization plus the in-handler admin check.
        app.MapGet("/backoffice/customers/export",
                (ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct) =>
                    ExportAsync(user, factory, clock, ct))
            .RequireAuthorization()
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ExportData));
        app.MapPost("/backoffice/customers/import",
                (ContactSpreadsheetImportRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
                 SqlDialect dialect, TimeProvider clock, CancellationToken ct) =>
                    ImportAsync(request, user, factory, dialect, clock, ct))
            .RequireAuthorization();
        return app;
    }

    // -------------------------------------------------------------------------
    // Şablon
    // -------------------------------------------------------------------------

    private static IResult DownloadTemplate(ClaimsPrincipal user)
    {
        // The role check runs before any workbook is built.
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        using var workbook = NewWorkbook();
        ContactSpreadsheet.AddNotes(workbook, "Drabeno paket servis müşterisi içe aktarma şablonu",
        [
            "Müşterileri Müşteriler sayfasına ikinci satırdan başlayarak ekleyin. Yıldızlı sütunlar zorunludur.",
            "Telefon 10 haneli Türkiye numarası olmalıdır (0532 123 45 67, 5321234567, +90 532… hepsi kabul edilir).",
            "Her satır bir adrestir. Bir müşterinin birden çok adresi varsa aynı telefonla birden çok satır yazın; ilk satırdaki adres birincil olur.",
            "Telefon sistemde kayıtlıysa müşteri GÜNCELLENİR (ad; doluysa e-posta ve not), adresleri adres defterine eklenir. Aynı adres ikinci kez eklenmez.",
            "Boş bırakılan e-posta, not, bölge ve tarif hücreleri mevcut değeri SİLMEZ.",
            "Paket servis müşterisi cari hesap değildir; içe aktarma cari açmaz.",
            $"Tek dosyada en fazla {MaxImportRows} satır içe aktarılır. Dosyada bir hata varsa hiçbir satır kaydedilmez."]);
        // Makes the customer sheet the tab shown when the file is opened.
        workbook.Worksheet(SheetName).SetTabActive();
        return Results.File(
            ContactSpreadsheet.Save(workbook),
            XlsxContentType,
            "drabeno-paket-musteri-sablonu.xlsx");
    }

    // -------------------------------------------------------------------------
    // Dışa aktarma — içe aktarmanın olduğu biçimde geri verilir (her satır bir adres)
    // -------------------------------------------------------------------------

    private static async Task<IResult> ExportAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        // The scope's TenantId confines the query to the caller's tenant.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // Adresi olmayan müşteri de satır olarak dönsün (boş Adres hücresi) — sessizce
        // kütükten düşürmek dışa aktarmayı yedekten kaldırır. Sıra: her müşteri kendi
        // adreslerini birincil önce alacak biçimde ayrı tutulur.
        const string sql = """
            SELECT c.id AS "CustomerId", c.name AS "Name", c.phone AS "Phone", c.phone_normalized AS "PhoneNormalized",
                   c.email AS "Email", c.notes AS "Notes",
                   a.title AS "Title", a.address AS "Address", a.region AS "Region", a.description AS "Description"
              FROM customers c
              LEFT JOIN customer_addresses a
                ON a.customer_id=c.id AND a.tenant_id=c.tenant_id AND a.deleted_at IS NULL
             WHERE c.tenant_id=@TenantId AND c.is_active=1 AND c.phone_normalized IS NOT NULL
             ORDER BY c.name, c.id, a.is_default DESC, a.created_at, a.id
            """;
        // The ORDER BY keeps all rows of one customer next to each other, which the border logic
        // below depends on.
        var rows = await conn.QueryListSafeAsync<ExportRow>(new CommandDefinition(sql, new { scope.TenantId }, cancellationToken: ct));

        using var workbook = NewWorkbook();
        var sheet = workbook.Worksheet(SheetName);
        // Row 1 holds the headers written by NewWorkbook, so data starts on row 2.
        var row = 2;
        // Holds the previous row's customer id; it starts null so the first data row gets no top
        // border.
        string? lastCustomer = null;
        foreach (var item in rows)
        {
            sheet.Cell(row, 1).Value = ContactSpreadsheet.Safe(item.Name);
            sheet.Cell(row, 2).Value = ContactSpreadsheet.Safe(item.Phone ?? item.PhoneNormalized);
            sheet.Cell(row, 3).Value = ContactSpreadsheet.Safe(item.Email);
            sheet.Cell(row, 4).Value = ContactSpreadsheet.Safe(item.Notes);
            sheet.Cell(row, 5).Value = ContactSpreadsheet.Safe(item.Title);
            sheet.Cell(row, 6).Value = ContactSpreadsheet.Safe(item.Address);
            sheet.Cell(row, 7).Value = ContactSpreadsheet.Safe(item.Region);
            sheet.Cell(row, 8).Value = ContactSpreadsheet.Safe(item.Description);
            // Aynı müşterinin birden çok teslimat adresi okunduğu gibi gelsin diye müşteri
            // değiştiğinde tek satırlık ayraç çizilir.
            if (lastCustomer != null && lastCustomer != item.CustomerId)
            {
                sheet.Range(row, 1, row, Headers.Length).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            }

            // Updated after the comparison so each row is compared with the one above it.
            lastCustomer = item.CustomerId;
            row++;
        }

        // With no rows, row stays 2 and row-1 would be 1, so Max keeps the filter range at least
        // two rows; with 3 data rows row ends at 5 and the range is rows 1 to 4.
        sheet.Range(1, 1, System.Math.Max(2, row - 1), Headers.Length).SetAutoFilter();
        return Results.File(
            ContactSpreadsheet.Save(workbook),
            XlsxContentType,
            $"drabeno-paket-musterileri-{clock.GetUtcNow():yyyyMMdd-HHmm}.xlsx");
    }

    // -------------------------------------------------------------------------
    // İçe aktarma — tüm satırlar önce doğrulanır, sonra tek işlemde kaydedilir
    // -------------------------------------------------------------------------

    private static async Task<IResult> ImportAsync(
        ContactSpreadsheetImportRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!ContactSpreadsheet.IsDailySuperAdmin(user)) return ContactSpreadsheet.DailySuperAdminRequired();
        var bytes = ContactSpreadsheet.DecodeFile(request.Base64, CodePrefix, out var failure);
        // A null result means the Base64 payload was rejected, and failure then holds the response
        // to return.
        if (bytes == null) return failure!;

        IReadOnlyList<ImportRow> rows;
        try
        {
            // Parsing happens before the connection opens, so an invalid file never starts a
            // transaction.
            rows = ReadRows(bytes);
        }
        catch (ContactSpreadsheet.ImportValidationException ex)
        {
            return ContactSpreadsheet.ValidationFailed(CodePrefix, ex.Errors);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            return ContactSpreadsheet.Invalid("Dosya geçerli bir XLSX çalışma kitabı değil.", "CUSTOMER_IMPORT_FILE_INVALID");
        }

        var scope = AuthenticatedScope.From(user);
        // One timestamp is used for every update and the audit record in this import.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Every statement below runs in this transaction, so a failure in any group undoes the
        // groups already written.
        using var tx = conn.BeginTransaction();
        try
        {
            var created = 0;
            var updated = 0;
            var addresses = 0;
            // Rows whose phones normalize to the same string become one customer; GroupBy keeps
            // the order in which each key first appears in the file, and the first row supplies
            // the name and raw phone.
            foreach (var group in rows.GroupBy(x => x.PhoneNormalized, System.StringComparer.Ordinal))
            {
                var first = group.First();
                var name = first.Name;
                // Email and notes come from the first row in the group that has them; differing
                // values on later rows are ignored.
                var email = group.Select(x => x.Email).FirstOrDefault(x => x != null);
                var notes = group.Select(x => x.Notes).FirstOrDefault(x => x != null);
                // The lookup has no is_active filter, so an inactive customer with this phone is
                // found and reactivated by the UPDATE below.
                var customerId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM customers WHERE tenant_id=@TenantId AND phone_normalized=@Norm",
                    new { TenantId = scope.TenantId, Norm = group.Key }, transaction: tx, cancellationToken: ct));
                if (customerId == null)
                {
                    customerId = await CustomerResolver.ResolveOrCreateByPhoneAsync(
                        conn, tx, scope.TenantId, first.Phone, name, "IMPORT", now, ct);
                    // A null id rolls back everything and reports the group's first sheet row;
                    // returning here skips the catch block, hence the explicit Rollback.
                    if (customerId == null)
                    {
                        return Rollback(tx, ContactSpreadsheet.RowConflict(CodePrefix, first.Row, "Telefon numarası geçersiz."));
                    }
                    // created and updated count customer groups, not sheet rows.
                    created++;
                }
                else
                {
                    updated++;
                }

                // Name and phone are always overwritten, while COALESCE keeps the stored email and
                // notes when the file left them empty; row_version is bumped on every imported
                // customer.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE customers
                       SET name=@Name, phone=@Phone, email=COALESCE(@Email, email), notes=COALESCE(@Notes, notes),
                           is_active=1, updated_at=@Now, row_version=row_version+1
                     WHERE id=@Id AND tenant_id=@TenantId
                    """,
                    new { Id = customerId, TenantId = scope.TenantId, Name = name, Phone = first.Phone, Email = email, Notes = notes, Now = now },
                    transaction: tx, cancellationToken: ct));

                string? primaryAddressId = null;
                var addressCountInGroup = 0;
                // Rows without an address only contribute customer fields.
                foreach (var row in group.Where(x => x.Address != null))
                {
                    var addressId = await CustomerResolver.ResolveAddressAsync(
                        conn, tx, scope.TenantId, customerId, row.Address, row.Region, null, now, ct);
                    // A row whose address does not resolve is skipped and not counted.
                    if (addressId == null) continue;
                    // Title and description are written only when given, and COALESCE keeps a
                    // stored value for whichever one is empty.
                    if (row.Title != null || row.Description != null)
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
                            UPDATE customer_addresses
                               SET title=COALESCE(@Title, title), description=COALESCE(@Description, description), updated_at=@Now
                             WHERE id=@Id AND tenant_id=@TenantId
                            """,
                            new { Id = addressId, TenantId = scope.TenantId, Title = row.Title, Description = row.Description, Now = now },
                            transaction: tx, cancellationToken: ct));
                    }

                    // The first resolved address in file order becomes the primary one.
                    primaryAddressId ??= addressId;
                    addressCountInGroup++;
                    addresses++;
                }

                // With one or no resolved address the stored default flags are left untouched.
                // With more, every live address of the customer is reset, including addresses that
                // existed before: if A was the default and the file lists B then C, B becomes the
                // default and A and C do not.
                if (addressCountInGroup > 1)
                {
                    // Birincil, dosyada önce gelen oldu; bayrağı yeniden kur.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE customer_addresses
                           SET is_default=CASE WHEN id=@PrimaryId THEN 1 ELSE 0 END, updated_at=@Now
                         WHERE tenant_id=@TenantId AND customer_id=@CustomerId AND deleted_at IS NULL
                        """,
                        new { TenantId = scope.TenantId, CustomerId = customerId, PrimaryId = primaryAddressId, Now = now },
                        transaction: tx, cancellationToken: ct));
                }
            }

            // The audit payload records the counts, and rowCount is the number of validated,
            // non-empty rows.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "customer.import", "Customer", scope.TenantId, null,
                new { created, updated, addresses, rowCount = rows.Count }, now, ct);
            // The commit happens only after all groups and the audit insert have succeeded.
            tx.Commit();
            return Results.Ok(new { created, updated, addresses });
        }
        catch
        {
            // Any exception, including cancellation, undoes the whole import before being
            // rethrown.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Opens the workbook read-only from memory and collects every row error before throwing, so
    /// one response lists all problems. Only rows that pass all checks are returned.
    /// </summary>
    private static IReadOnlyList<ImportRow> ReadRows(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var workbook = new XLWorkbook(stream);
        var errors = new List<object>();
        var sheet = ContactSpreadsheet.OpenSheet(workbook, SheetName, Headers, errors);
        // Header or sheet problems stop reading before any data row is looked at.
        if (errors.Count > 0) throw new ContactSpreadsheet.ImportValidationException(errors);
        // A sheet with no used rows yields 1, so the loop below does not run.
        var last = sheet.LastRowUsed()?.RowNumber() ?? 1;
        // An oversized file still has its first MaxImportRows rows validated, so their errors are
        // reported together with the row limit.
        if (last - 1 > MaxImportRows) errors.Add(new { row = 1, message = $"En fazla {MaxImportRows} satır içe aktarılabilir." });

        var rows = new List<ImportRow>();
        for (var rowNumber = 2; rowNumber <= System.Math.Min(last, MaxImportRows + 1); rowNumber++)
        {
            // Fully empty rows are skipped silently and are not errors.
            if (ContactSpreadsheet.IsRowEmpty(sheet, rowNumber, Headers.Length)) continue;
            // Any FormatException in this block, from the required or optional text reads, the
            // phone normalization or the address rule, becomes an error for this row and the loop
            // continues.
            try
            {
                var name = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 1), "Ad soyad", 200, required: true)!;
                var phone = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 2), "Telefon", 30, required: true)!;
                var normalized = PhoneNormalization.Normalize(phone)
                    ?? throw new System.FormatException("Telefon 10 haneli bir Türkiye numarası olmalıdır.");
                var email = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 3), "E-posta", 200, required: false);
                var notes = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 4), "Not", 1000, required: false);
                var title = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 5), "Adres başlığı", 100, required: false);
                var address = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 6), "Adres", 500, required: false);
                var region = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 7), "Bölge", 100, required: false);
                var description = ContactSpreadsheet.Text(sheet.Cell(rowNumber, 8), "Adres tarifi", 500, required: false);
                // Title, region or description without an address would have nothing to attach to,
                // so the row is rejected.
                if (address == null && (title != null || region != null || description != null))
                {
                    throw new System.FormatException("Adres başlığı, bölge veya tarif yazıldıysa Adres de yazılmalıdır.");
                }

                rows.Add(new ImportRow(rowNumber, name, phone, normalized, email, notes, title, address, region, description));
            }
            catch (System.FormatException ex)
            {
                errors.Add(new { row = rowNumber, message = ex.Message });
            }
        }

        // A sheet whose data rows are all empty is reported as an error on row 2 rather than
        // committing an empty import.
        if (rows.Count == 0 && errors.Count == 0) errors.Add(new { row = 2, message = "İçe aktarılacak müşteri bulunamadı." });
        if (errors.Count > 0) throw new ContactSpreadsheet.ImportValidationException(errors);
        return rows;
    }

    // -------------------------------------------------------------------------
    // Çalışma kitabı / ortak küçük yardımcılar
    // -------------------------------------------------------------------------

    private static XLWorkbook NewWorkbook()
    {
        // The column indexes follow Headers: 1 is the name, 6 the address and 8 the address
        // description, which get wider columns.
        var workbook = ContactSpreadsheet.NewWorkbook(SheetName, Headers);
        var sheet = workbook.Worksheet(SheetName);
        sheet.Columns(1, Headers.Length).Width = 18;
        sheet.Column(1).Width = 28;
        sheet.Column(6).Width = 48;
        sheet.Column(8).Width = 32;
        // Telefon metin olarak yazılır — 0532… sıfırı ve "+" biçimi korunsun.
        sheet.Column(2).Style.NumberFormat.Format = "@";
        return workbook;
    }

    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // Used for early returns inside the import's try block, which do not reach its catch.
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Property names match the SQL column aliases in ExportAsync, which Dapper uses to fill each
    /// row.
    /// </summary>
    private sealed class ExportRow
    {
        public string CustomerId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? PhoneNormalized { get; set; }
        public string? Email { get; set; }
        public string? Notes { get; set; }
        public string? Title { get; set; }
        public string? Address { get; set; }
        public string? Region { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Row is the sheet row number used in error messages; Phone keeps the text as written and is
    /// stored on the customer, while PhoneNormalized is the grouping and lookup key.
    /// </summary>
    private sealed record ImportRow(int Row, string Name, string Phone, string PhoneNormalized, string? Email, string? Notes,
        string? Title, string? Address, string? Region, string? Description);
}
