/*
 * Turns a raw invoice-recipient request into a normalised FiscalInvoiceCustomer or a Turkish error
 * message, then writes it to, and reads it back from, sale_invoice_customers keyed by sale id.
 * Validate strips the tax number to digits, collapses whitespace in and truncates every text
 * field, applies either the individual or the company rules, and clears the fields the other kind
 * does not use. SaveAsync and LoadAsync translate the kind enum to and from the
 * KindIndividual/KindCompany strings, so those constants are the stored form of the kind.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Satışa bağlı e-fatura alıcısı — <c>sale_invoice_customers</c>.
///
/// İstemciden ham <see cref="InvoiceCustomerRequest"/> gelir; sınıflandırma ve alan doğrulaması burada, tek
/// sınırda yapılır. <b>Türündeki bütün zorunlu alanlar doldurulmalı</b>; aksi hâlde <see cref="Validate"/>
/// hata mesajı döndürür.
/// </summary>
public static class FiscalInvoiceCustomers
{
    /// <summary>
    /// The request's kind is matched against these strings after trimming and upper-casing, so "
    /// company " is accepted; they are also the exact values written to and read from
    /// customer_kind.
    /// </summary>
    public const string KindIndividual = "INDIVIDUAL";
    public const string KindCompany = "COMPANY";
    /// <summary>
    /// Used when the request's country is blank after cleaning, and as the Row default.
    /// </summary>
    public const string DefaultCountry = "Türkiye";

    /// <summary>
    /// Limits are enforced by truncation in Clean, not by rejection: a 130-character first name is
    /// silently cut to 100 characters.
    /// </summary>
    private const int MaxNameLength = 100;
    private const int MaxAddressLength = 500;

    /// <summary>
    /// Nihai tüketici TCKN sabiti; allowFinalConsumer ile kabul edilir.
    /// </summary>
    public const string FinalConsumerTaxNumber = "11111111111";

    /// <summary>
    /// İsteği doğrular ve kalıcı hâl üretir. <paramref name="request"/> null ⇒
    /// (null, null) — saf perakende yolu. Geçersiz ⇒ (null, mesaj).
    /// Bireyselde unvan/vergi dairesi, kurumsalda ad/soyad boşaltılır.
    /// <paramref name="allowFinalConsumer"/> verilirse nihai tüketici TCKN'si doğrulamasız kabul edilir; default false.
    /// </summary>
    public static (FiscalInvoiceCustomer? Customer, string? Error) Validate(InvoiceCustomerRequest? request, bool allowFinalConsumer = false)
    {
        // A null request means no recipient and is not an error, so it returns neither a customer
        // nor a message.
        if (request is null)
        {
            return (null, null);
        }

        // A null or unrecognised kind falls to null; the cast on the first arm gives the switch a
        // nullable result type so the discard arm can yield null.
        var kind = request.Kind?.Trim().ToUpperInvariant() switch
        {
            KindIndividual => (FiscalInvoiceCustomerKind?)FiscalInvoiceCustomerKind.Individual,
            KindCompany => FiscalInvoiceCustomerKind.Company,
            _ => null,
        };
        if (kind is null)
        {
            return (null, "Fatura alıcısının türü (bireysel / kurumsal) seçilmeli.");
        }

        // Digits keeps only ASCII digits, so "123 456 789 01" becomes "12345678901", and a null
        // number becomes an empty string that then fails every length check below.
        var tax = Digits(request.TaxNumber);
        var first = Clean(request.FirstName, MaxNameLength);
        var family = Clean(request.FamilyName, MaxNameLength);
        var company = Clean(request.CompanyName, 200);
        var office = Clean(request.TaxOfficeName, MaxNameLength);
        var country = Clean(request.Country, MaxNameLength) ?? DefaultCountry;
        var city = Clean(request.City, MaxNameLength);
        var district = Clean(request.District, MaxNameLength);
        var address = Clean(request.Address, MaxAddressLength);
        var email = Clean(request.Email, 200);
        var phone = Clean(request.Phone, 30);

        // The final-consumer number would fail IsValidTckn, because its first ten digits sum to 10
        // and so require an eleventh digit of 0, not 1; it is let through only when the caller
        // opts in, and this branch runs before the individual branch so the checksum is never
        // reached.
        if (kind == FiscalInvoiceCustomerKind.Individual && allowFinalConsumer && tax == FinalConsumerTaxNumber)
        {
            // Nihai tüketici: ad/soyad yoksa varsayılan yazılır; unvan/vergi dairesi gönderilmez.
            first ??= "Nihai";
            family ??= "Tüketici";
            company = null;
            office = null;
        }
        else if (kind == FiscalInvoiceCustomerKind.Individual)
        {
            // Checks run in a fixed order and the first failure wins, so a request that is missing
            // both the name and a valid TCKN reports only the name.
            if (first is null || family is null)
            {
                return (null, "Bireysel faturada ad ve soyad zorunludur.");
            }

            if (!IsValidTckn(tax))
            {
                return (null, "T.C. kimlik numarası geçersiz (11 hane).");
            }

            // Individual invoices never carry a company title or a tax office, even when the
            // client sent them.
            company = null;
            office = null;
        }
        else
        {
            if (company is null)
            {
                return (null, "Kurumsal faturada firma unvanı zorunludur.");
            }

            // The company tax number is checked only for length after digit stripping; no checksum
            // is applied.
            if (tax.Length != 10)
            {
                return (null, "Vergi kimlik numarası 10 hane olmalıdır.");
            }

            if (office is null)
            {
                return (null, "Kurumsal faturada vergi dairesi zorunludur.");
            }

            first = null;
            family = null;
        }

        // City and district are required for both kinds, and this check is reached only after the
        // kind-specific checks pass.
        if (city is null || district is null)
        {
            return (null, "Fatura adresinde il ve ilçe zorunludur.");
        }

        // Only the presence of '@' is checked; a blank email has already become null in Clean and
        // skips this check.
        if (email is not null && !email.Contains('@'))
        {
            return (null, "E-posta adresi geçersiz.");
        }

        return (
            new FiscalInvoiceCustomer(
                kind.Value,
                tax,
                first,
                family,
                company,
                office,
                country,
                city,
                district,
                address,
                email,
                phone),
            null);
    }

    /// <summary>
    /// Satışın mali alıcısını verilen bağlantı/işlem içinde yazar.
    /// </summary>
    public static Task SaveAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string saleId, FiscalInvoiceCustomer customer, DateTimeOffset now, CancellationToken ct)
    {
        // A plain INSERT with no conflict clause, so what happens on a second save for the same
        // sale is left to the table's constraints.
        const string sql = """
            INSERT INTO sale_invoice_customers
             (sale_id, tenant_id, customer_kind, tax_number, first_name, family_name, company_name, tax_office_name,
              country, city, district, address, email, phone, created_at)
            VALUES
             (@SaleId, @TenantId, @Kind, @TaxNumber, @FirstName, @FamilyName, @CompanyName, @TaxOfficeName,
              @Country, @City, @District, @Address, @Email, @Phone, @Now)
            """;
        var kind = customer.Kind == FiscalInvoiceCustomerKind.Individual ? KindIndividual : KindCompany;
        // Runs on the caller's connection and, when tx is given, inside the caller's transaction,
        // so committing is the caller's job; the affected-row count from Dapper is discarded.
        return conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            SaleId = saleId,
            TenantId = tenantId,
            Kind = kind,
            customer.TaxNumber,
            customer.FirstName,
            customer.FamilyName,
            customer.CompanyName,
            customer.TaxOfficeName,
            customer.Country,
            customer.City,
            customer.District,
            customer.Address,
            customer.Email,
            customer.Phone,
            Now = now,
        }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>Satışa bağlı kayıtlı alıcı; yoksa null.</summary>
    public static async Task<FiscalInvoiceCustomer?> LoadAsync(IDbConnection conn, string saleId, CancellationToken ct)
    {
        // The column aliases match the Row property names so that Dapper can map the columns onto
        // them.
        const string sql = """
            SELECT customer_kind AS CustomerKind, tax_number AS TaxNumber, first_name AS FirstName, family_name AS FamilyName,
                   company_name AS CompanyName, tax_office_name AS TaxOfficeName, country AS Country, city AS City,
                   district AS District, address AS Address, email AS Email, phone AS Phone
              FROM sale_invoice_customers WHERE sale_id=@SaleId
            """;
        // Dapper's QuerySingleOrDefaultAsync returns null when there is no row and throws if the
        // sale has more than one row.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { SaleId = saleId }, cancellationToken: ct));
        if (row is null)
        {
            return null;
        }

        // Any stored kind other than "COMPANY" is read back as Individual.
        var kind = row.CustomerKind == KindCompany ? FiscalInvoiceCustomerKind.Company : FiscalInvoiceCustomerKind.Individual;
        return new FiscalInvoiceCustomer(
            kind,
            row.TaxNumber,
            row.FirstName,
            row.FamilyName,
            row.CompanyName,
            row.TaxOfficeName,
            row.Country,
            row.City,
            row.District,
            row.Address,
            row.Email,
            row.Phone);
    }

    /// <summary>11 haneli TCKN geçerli mi? (10. hane = ((1,3,5,7,9. haneler toplamı ×7) − 2,4,6,8. haneler toplamı) mod 10,
    /// 11. hane = ilk 10 hanenin toplamı mod 10.)</summary>
    public static bool IsValidTckn(string digits)
    {
        // The caller must pass a non-null string, and Validate always passes Digits output. An
        // 11-digit value that starts with zero is rejected.
        if (digits.Length != 11 || digits[0] == '0')
        {
            return false;
        }

        // Converts each character to its digit value; this relies on every character already being
        // a digit.
        var value = digits.Select(c => c - '0').ToArray();
        int oddSum = value[0] + value[2] + value[4] + value[6] + value[8];
        int evenSum = value[1] + value[3] + value[5] + value[7];
        // Adding 10 before the last modulo keeps the result in 0..9 when 7×oddSum is smaller than
        // evenSum, e.g. oddSum 1 and evenSum 36 give (7 − 36) % 10 = −9, then (−9 + 10) % 10 = 1.
        // Worked example: for first nine digits 123456789, oddSum is 25 and evenSum is 20, so d10
        // is 155 % 10 = 5.
        int d10 = ((oddSum * 7 - evenSum) % 10 + 10) % 10;
        if (d10 != value[9])
        {
            return false;
        }

        // Continuing the example, 1+2+…+9+5 = 50, so the eleventh digit must be 0, and 12345678950
        // passes.
        int sum10 = value.Take(10).Sum();
        return sum10 % 10 == value[10];
    }

    private static string Digits(string? text) => new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    private static string? Clean(string? text, int maxLength)
    {
        // Null and whitespace-only input both become null, which is how the required-field checks
        // in Validate detect an absent value.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Çoklu boşlukları tek boşluğa indirip kırp; uzunluğu da sınırla.
        var normalized = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Splitting with a null separator splits on any whitespace, so "  Ali \t Veli " becomes
        // "Ali Veli"; the joined result is then cut to maxLength characters.
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    /// <summary>
    /// The Dapper target for LoadAsync; it carries the raw string kind until that is mapped to the
    /// enum.
    /// </summary>
    private sealed class Row
    {
        public string CustomerKind { get; set; } = KindIndividual;
        public string TaxNumber { get; set; } = string.Empty;
        public string? FirstName { get; set; }
        public string? FamilyName { get; set; }
        public string? CompanyName { get; set; }
        public string? TaxOfficeName { get; set; }
        public string Country { get; set; } = DefaultCountry;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string? Address { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
    }
}
