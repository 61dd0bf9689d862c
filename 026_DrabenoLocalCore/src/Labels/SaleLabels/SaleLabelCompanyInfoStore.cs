/*
 * Reads, merges, validates and upserts per-branch sale-label settings, and turns them into what a
 * printed label shows. LoadAsync gathers the settings row plus the tenant name and branch phone
 * used as fallbacks. Apply or Draft then lay a partial request over that result through Merge:
 * Apply rejects bad input with an error code and message, while Draft only drops an unusable
 * feedback link. SaveAsync writes the merged values back, and ResolveHeader and ResolveQr pick the
 * header texts and QR content for a sale, applying the fallbacks.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Labels.SaleLabels;

public static class SaleLabelCompanyInfoStore
{
    /// <summary>
    /// Limits are compared against trimmed values, because Merge passes request text through Blank
    /// before Apply measures it. The feedback URL limit is checked by SaleLabelFeedbackLink on the
    /// filled-in link instead.
    /// </summary>
    public const int MaxCompanyNameLength = 60;
    public const int MaxWebsiteLength = 60;
    public const int MaxPhoneLength = 30;
    public const int MaxFeedbackUrlLength = 100;
    public const int MaxFeedbackCaptionLength = 40;
    /// <summary>
    /// ResolveQr uses this when a feedback link is set but no caption is.
    /// </summary>
    public const string DefaultFeedbackCaption = "Dilek ve Şikâyet";

    /// <summary>
    /// All three queries run on the caller's connection and optional transaction. Stored texts and
    /// defaults pass through Blank, so whitespace-only values come back as null.
    /// </summary>
    public static async Task<SaleLabelCompanyInfo> LoadAsync(IDbConnection conn, string tenantId, string branchId,
        CancellationToken ct, IDbTransaction? tx = null)
    {
        var row = await conn.QueryFirstOrDefaultAsync<Row>(new CommandDefinition(@"
SELECT sale_label_show_company_name AS ""ShowCompanyName"", sale_label_company_name AS ""CompanyName"",
       sale_label_show_website AS ""ShowWebsite"", sale_label_website AS ""Website"",
       sale_label_show_phone AS ""ShowPhone"", sale_label_phone AS ""Phone"",
       sale_label_feedback_url AS ""FeedbackUrl"", sale_label_feedback_caption AS ""FeedbackCaption""
  FROM branch_sales_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // When the branch has no settings row yet, every flag reads false and every text null, so
        // ResolveHeader gets no texts until something is saved.
        row ??= new Row();

        // A missing tenant or blank name ends up as an empty-string default, and a missing branch
        // phone as null.
        var tenantName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM tenants WHERE id=@TenantId", new { TenantId = tenantId }, tx, cancellationToken: ct));
        var branchPhone = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT phone FROM branches WHERE id=@BranchId AND tenant_id=@TenantId",
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));

        return new SaleLabelCompanyInfo(
            row.ShowCompanyName, Blank(row.CompanyName),
            row.ShowWebsite, Blank(row.Website),
            row.ShowPhone, Blank(row.Phone),
            Blank(row.FeedbackUrl), Blank(row.FeedbackCaption),
            Blank(tenantName) ?? string.Empty, Blank(branchPhone));
    }

    /// <summary>
    /// The first failing check decides which error is reported when several fields are invalid. The
    /// merged info is returned only when all checks pass, with both error parts null.
    /// </summary>
    public static (SaleLabelCompanyInfo? Info, string? ErrorCode, string? ErrorMessage) Apply(
        SaleLabelCompanyInfo existing, SaveSaleLabelCompanyInfoRequest request)
    {
        var info = Merge(existing, request);
        // Lengths are of trimmed text: a 62-character name with one leading and one trailing space
        // is 60 after Blank and passes. DefaultCompanyName and DefaultPhone are not checked.
        if (info.CompanyName?.Length > MaxCompanyNameLength)
            return (null, "INVALID_SALE_LABEL_COMPANY_NAME", $"Etikette görünecek firma adı en fazla {MaxCompanyNameLength} karakter olabilir.");
        if (info.Website?.Length > MaxWebsiteLength)
            return (null, "INVALID_SALE_LABEL_WEBSITE", $"Web sitesi en fazla {MaxWebsiteLength} karakter olabilir.");
        if (info.Phone?.Length > MaxPhoneLength)
            return (null, "INVALID_SALE_LABEL_PHONE", $"Telefon en fazla {MaxPhoneLength} karakter olabilir.");
        if (info.FeedbackCaption?.Length > MaxFeedbackCaptionLength)
            return (null, "INVALID_SALE_LABEL_FEEDBACK_CAPTION", $"QR yazısı en fazla {MaxFeedbackCaptionLength} karakter olabilir.");
        // A null feedback URL means no feedback QR and needs no validation.
        if (info.FeedbackUrl is not null)
        {
            var linkError = SaleLabelFeedbackLink.Validate(info.FeedbackUrl);
            if (linkError is not null)
                return (null, "INVALID_SALE_LABEL_FEEDBACK_URL", linkError);
        }
        return (info, null, null);
    }

    /// <summary>
    /// Runs no length checks, and a feedback link that fails validation is set to null, so
    /// ResolveQr falls back to the sale code.
    /// </summary>
    public static SaleLabelCompanyInfo Draft(SaleLabelCompanyInfo existing, SaveSaleLabelCompanyInfoRequest request)
    {
        var info = Merge(existing, request);
        return info.FeedbackUrl is not null && SaleLabelFeedbackLink.Validate(info.FeedbackUrl) is not null
            ? info with { FeedbackUrl = null }
            : info;
    }

    /// <summary>
    /// For each field, a null request value keeps the existing one; otherwise the trimmed value is
    /// taken, and blank strings turn into null. For example, Phone "  " clears the saved phone,
    /// after which ResolveHeader falls back to DefaultPhone.
    /// </summary>
    private static SaleLabelCompanyInfo Merge(SaleLabelCompanyInfo existing, SaveSaleLabelCompanyInfoRequest request)
    {
        // DefaultCompanyName and DefaultPhone are copied from existing untouched, so a request
        // cannot change them.
        var info = existing with
        {
            ShowCompanyName = request.ShowCompanyName ?? existing.ShowCompanyName,
            CompanyName = request.CompanyName is null ? existing.CompanyName : Blank(request.CompanyName),
            ShowWebsite = request.ShowWebsite ?? existing.ShowWebsite,
            Website = request.Website is null ? existing.Website : Blank(request.Website),
            ShowPhone = request.ShowPhone ?? existing.ShowPhone,
            Phone = request.Phone is null ? existing.Phone : Blank(request.Phone),
            FeedbackUrl = request.FeedbackUrl is null ? existing.FeedbackUrl : Blank(request.FeedbackUrl),
            FeedbackCaption = request.FeedbackCaption is null ? existing.FeedbackCaption : Blank(request.FeedbackCaption),
        };
        return info;
    }

    /// <summary>
    /// Upserts on the (tenant_id, branch_id) pair and overwrites every label column, including
    /// those set to null. The defaults are not stored, because LoadAsync reads them from the
    /// tenants and branches tables.
    /// </summary>
    public static async Task SaveAsync(IDbConnection conn, string tenantId, string branchId,
        SaleLabelCompanyInfo info, DateTimeOffset now, CancellationToken ct)
    {
        // Flags are sent as the integers 1 and 0, and updated_at comes from the caller's now.
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO branch_sales_settings
 (tenant_id, branch_id, sale_label_show_company_name, sale_label_company_name, sale_label_show_website,
  sale_label_website, sale_label_show_phone, sale_label_phone, sale_label_feedback_url, sale_label_feedback_caption, updated_at)
VALUES
 (@TenantId, @BranchId, @ShowCompanyName, @CompanyName, @ShowWebsite,
  @Website, @ShowPhone, @Phone, @FeedbackUrl, @FeedbackCaption, @Now)
ON CONFLICT (tenant_id, branch_id) DO UPDATE SET
  sale_label_show_company_name=EXCLUDED.sale_label_show_company_name, sale_label_company_name=EXCLUDED.sale_label_company_name,
  sale_label_show_website=EXCLUDED.sale_label_show_website, sale_label_website=EXCLUDED.sale_label_website,
  sale_label_show_phone=EXCLUDED.sale_label_show_phone, sale_label_phone=EXCLUDED.sale_label_phone,
  sale_label_feedback_url=EXCLUDED.sale_label_feedback_url, sale_label_feedback_caption=EXCLUDED.sale_label_feedback_caption,
  updated_at=EXCLUDED.updated_at",
            new
            {
                TenantId = tenantId,
                BranchId = branchId,
                ShowCompanyName = info.ShowCompanyName ? 1 : 0,
                CompanyName = info.CompanyName,
                ShowWebsite = info.ShowWebsite ? 1 : 0,
                Website = info.Website,
                ShowPhone = info.ShowPhone ? 1 : 0,
                Phone = info.Phone,
                FeedbackUrl = info.FeedbackUrl,
                FeedbackCaption = info.FeedbackCaption,
                Now = now,
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// Each text is used only when its Show flag is set. The company name falls back to
    /// DefaultCompanyName and the phone to DefaultPhone, while the website has no fallback.
    /// </summary>
    public static SaleLabelHeader? ResolveHeader(SaleLabelCompanyInfo info)
    {
        // For example, ShowCompanyName true with no own name and an empty tenant name gives null,
        // since Blank turns the empty default into null.
        var company = info.ShowCompanyName
            ? Blank(info.CompanyName) ?? Blank(info.DefaultCompanyName)
            : null;
        var website = info.ShowWebsite ? Blank(info.Website) : null;
        var phone = info.ShowPhone ? Blank(info.Phone) ?? Blank(info.DefaultPhone) : null;
        var header = new SaleLabelHeader(company, website, phone);
        // Returns null instead of a header when SaleLabelHeader reports itself empty.
        return header.IsEmpty ? null : header;
    }

    /// <summary>
    /// The feedback link is used only when qrContent matches exactly and case-sensitively and a
    /// link is configured. Otherwise the QR carries the formatted sale id and no caption.
    /// </summary>
    public static (string QrContent, string? QrCaption) ResolveQr(string qrContent, SaleLabelCompanyInfo info,
        string saleId, string documentNo)
    {
        if (qrContent == "FEEDBACK_LINK" && info.FeedbackUrl is { } feedbackLink)
        {
            // The sale id and document number are substituted into the stored template, and a
            // blank caption falls back to DefaultFeedbackCaption.
            return (SaleLabelFeedbackLink.Build(feedbackLink, saleId, documentNo),
                Blank(info.FeedbackCaption) ?? DefaultFeedbackCaption);
        }

        return (SaleLabelCode.Format(saleId), null);
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Dapper target for the settings query, with property names matching the quoted column
    /// aliases. Its defaults of false and null stand in when no row exists.
    /// </summary>
    private sealed class Row
    {
        public bool ShowCompanyName { get; set; }
        public string? CompanyName { get; set; }
        public bool ShowWebsite { get; set; }
        public string? Website { get; set; }
        public bool ShowPhone { get; set; }
        public string? Phone { get; set; }
        public string? FeedbackUrl { get; set; }
        public string? FeedbackCaption { get; set; }
    }
}
