/*
 * Assembles printable ReceiptData from the local database alone. BuildForSaleAsync reads a sale,
 * its lines and its payments inside the caller's transaction, then resolves template settings for
 * the receipt's document type through ResolveTemplateSettingsAsync. It adds the optional customer
 * balance, ProCari, package or delivery details and e-document box before building the record.
 * BuildForInventoryDocumentAsync takes the same header, time and template steps for stock
 * documents but prints only names and quantities. The private row types are the Dapper targets of
 * these queries, so their parameters must follow the selected column names and types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Receipts;
using Drabeno.LocalCore.Sales;
using ReceiptPayment = Drabeno.DeviceSdk.Printing.ReceiptPayment;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Local'deki kendi verisinden bir satış fişi (<see cref="ReceiptData"/>) kurar —
/// Patron yanıtı GEREKMEZ; çevrimdışı/LAN fallback için. Şablon ayarları
/// <c>receipt_templates.config</c> içindeki <see cref="ReceiptTemplateSettings"/> JSON'undan okunur.
/// </summary>
public static partial class ReceiptDataBuilder
{
    /// <summary>
    /// Throws InvalidOperationException when no sale row is found. The kind picks the template
    /// document type, and only ReceiptKind.Sale gets credit detection, ProCari info and a queue
    /// number.
    /// </summary>
    public static async Task<ReceiptData> BuildForSaleAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect,
        string saleId, ReceiptKind kind, bool isReprint, DateTimeOffset? reprintedAtUtc,
        CancellationToken ct, bool gift = false)
    {
        // The gift flag overrides the passed kind, so a gift receipt never gets the Sale-only
        // parts.
        if (gift) kind = ReceiptKind.Gift;
        // The inner joins need the sale's tenant, branch, terminal and user rows; if any is
        // missing the query returns nothing and the same not-found exception is thrown. Only a
        // fiscal transaction in status FiscalCompleted and a restaurant check of type Delivery are
        // joined.
        var s = await conn.QuerySingleOrDefaultAsync<SaleRow>(new CommandDefinition(
            $"""
            SELECT s.id, s.tenant_id, s.branch_id, s.terminal_id, s.document_no, {dialect.TimestampAsText("s.completed_at")} AS completed_at,
                   s.subtotal_net, s.total_vat, s.total_discount, s.grand_total, s.customer_id,
                   t.name AS tenant_name, t.tax_number, t.vergi_dairesi AS tax_office,
                   b.name AS branch_name, b.address, b.phone,
                   te.name AS terminal_name, u.full_name AS cashier_name,
                   ft.id AS fiscal_transaction_id, ft.fiscal_receipt_no, ft.device_model AS fiscal_device_model, ch.unvan AS customer_name, s.note,
                   s.queue_no,
                   -- HAM sütunlar seçilir, birleştirme C#'ta yapılır: COALESCE/CASE gibi hesaplanan
                   -- sütunlar normal satışta NULL döndüğünde Microsoft.Data.Sqlite tipi kestiremeyip
                   -- Byte[]'e düşer ve Dapper pozisyonel record eşlemesi patlar (bkz. Data/SafeListQuery.cs).
                   rpo.customer_name_snapshot, rpo.customer_phone_snapshot, rpo.delivery_address_snapshot,
                   rc.customer_name_snapshot AS check_customer_name_snapshot,
                   rc.customer_phone_snapshot AS check_customer_phone_snapshot,
                   rc.delivery_address_snapshot AS check_delivery_address_snapshot,
                   rpo.id AS package_order_id, rc.id AS delivery_check_id,
                   s.order_note,
                   -- e-Belge (0525, satış başına en fazla bir; sale_id PK): ÖKC fişi yoksa fişin altındaki notu seçer.
                   ed.app_type AS einvoice_app_type, ed.status AS einvoice_status
            FROM sales s
            JOIN tenants t ON t.id = s.tenant_id
            JOIN branches b ON b.id = s.branch_id
            JOIN terminals te ON te.id = s.terminal_id
            JOIN users u ON u.id = s.user_id
            LEFT JOIN fiscal_transactions ft ON ft.sale_id = s.id AND ft.status = 'FiscalCompleted'
            LEFT JOIN cari_hesap ch ON ch.id = s.customer_id
            -- Market paket servis satışı ise (sales.id = retail_package_orders.id) müşteri/tel/adres snapshot'ı.
            LEFT JOIN retail_package_orders rpo ON rpo.id = s.id
            -- Restoran paket adisyonu kapanış satışı ise (restaurant_checks.sale_id) aynı snapshot'lar
            -- (2026-09-14: eskiden kapanış fişinde adres/telefon hiç yoktu).
            LEFT JOIN restaurant_checks rc ON rc.sale_id = s.id AND rc.check_type = 'Delivery'
            LEFT JOIN sale_einvoice_documents ed ON ed.sale_id = s.id
            WHERE s.id = @SaleId
            """, new { SaleId = saleId }, tx, cancellationToken: ct)).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Satış bulunamadı: {saleId}");

        // This tenant-level check decides whether variant names are printed on the lines.
        var showVariant = await VariantLineNaming.IsEnabledAsync(conn, tx, s.tenant_id, ct)
            .ConfigureAwait(false);
        // Lines keep their line_no order on the receipt, and the same rows also feed the VAT
        // buckets below.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT product_name, quantity, unit, unit_price, discount_amount, vat_rate_bp, vat_amount, line_total, variant_name, note,
                   source_barcode
            FROM sale_lines WHERE sale_id = @SaleId ORDER BY line_no
            """, new { SaleId = saleId }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // The label comes from the tenant's payment method matched on its code and is null when
        // none matches. okc_disi is returned as an integer through the dialect so that it can be
        // compared with 1.
        var payRows = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            $"""
            SELECT sp.method, sp.amount, sp.change_given, y.ad AS label, {dialect.BoolAsInt("sp.okc_disi")} AS okc_disi
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
              LEFT JOIN odeme_yontemleri y ON y.tenant_id = s.tenant_id AND y.kod = sp.payment_method_kod
             WHERE sp.sale_id = @SaleId
            """, new { SaleId = saleId }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // The stored basis-point VAT rate is narrowed to int; the variant name goes through
        // Normalize only when the tenant setting is on and is null otherwise.
        var receiptLines = lines.Select(l => new ReceiptLine(
            ProductName: l.product_name,
            Barcode: l.source_barcode,
            Quantity: new QuantityScaled(l.quantity),
            Unit: l.unit,
            UnitPrice: new MoneyMinor(l.unit_price),
            DiscountAmount: new MoneyMinor(l.discount_amount),
            VatRate: new VatRateBp((int)l.vat_rate_bp),
            LineTotal: new MoneyMinor(l.line_total),
            VariantName: showVariant ? VariantLineNaming.Normalize(l.variant_name) : null,
            Note: l.note)).ToList();
        var vatBuckets = lines.GroupBy(l => l.vat_rate_bp)
            .Select(g => new ReceiptVatBucket(
                new VatRateBp((int)g.Key),
                new MoneyMinor(g.Sum(x => x.line_total - x.vat_amount)),
                new MoneyMinor(g.Sum(x => x.vat_amount))))
            .OrderBy(b => b.Rate.BasisPoints).ToList();
        // A payment with okc_disi = 1 gets " (ÖKC dışı)" appended to its label, or to its method
        // code when the label is null; method "CASH" with no label prints "CASH (ÖKC dışı)". Other
        // payments keep their label as is, which may be null.
        var payments = payRows.Select(p => new ReceiptPayment(
            p.method, new MoneyMinor(p.amount), new MoneyMinor(p.change_given),
            p.okc_disi == 1 ? (p.label ?? p.method) + " (ÖKC dışı)" : p.label)).ToList();

        // A sale with no completion time is stamped with the current time. Stored text without an
        // offset is read as UTC before display conversion.
        var completedAt = s.completed_at is null ? DateTimeOffset.UtcNow
            : DateTimeOffset.Parse(s.completed_at, null, DateTimeStyles.AssumeUniversal);
        // IssuedAtLocal receives this ToLocal result, not the raw stored instant.
        var completedAtUtc = ReceiptDisplayTime.ToLocal(completedAt);
        // The name and tax fields come from the tenant row, the address and phone from the branch
        // row.
        var company = new ReceiptCompanyInfo(
            Name: s.tenant_name, LegalTitle: null, Address: s.address,
            Phone: s.phone, TaxOffice: s.tax_office, TaxNumber: s.tax_number, Website: null, SocialMedia: null);
        // On a reprint a missing reprint time falls back to now and is converted the same way as
        // the issue time; a first print gets null.
        var effectiveReprintedAtUtc = isReprint ? ReceiptDisplayTime.ToLocal(reprintedAtUtc ?? DateTimeOffset.UtcNow) : (DateTimeOffset?)null;

        // Counts as credit only for a Sale with at least one payment, all of them CREDIT. [CREDIT]
        // gives true, while [CREDIT, CASH] or no payments give false. The result picks the credit
        // variant of the template.
        var isCredit = kind == ReceiptKind.Sale && payments.Count > 0
                       && payments.All(p => p.Method == "CREDIT");
        // A completed fiscal transaction from a mock device counts as unsigned, so its receipt
        // number is dropped, the receipt is flagged non-fiscal and the e-document box can still
        // appear.
        var fiscalSigned = s.fiscal_transaction_id is not null
                           && !MockFiscalReceipt.IsMockDeviceModel(s.fiscal_device_model);
        var fiscalReceiptNo = fiscalSigned ? s.fiscal_receipt_no : null;
        // ÖKC fişi varken e-Belge kutusu GÖSTERİLMEZ (ÖKC fişinin kendi QR'ı/dipnotu var).
        var eDocumentKind = fiscalSigned
            ? null
            : EDocumentKindFor(s.einvoice_app_type, s.einvoice_status);
        // Template lookup uses the sale's own tenant, branch and terminal, so the most specific
        // active template for this register wins.
        var settings = await ResolveTemplateSettingsAsync(conn, tx, s.tenant_id, s.branch_id, s.terminal_id,
            ReceiptTemplateSettings.DocumentTypeFor(kind, isCredit), ct).ConfigureAwait(false);

        // Müşteri adı + (izin varsa) bakiye; paket/adisyon servisi ise snapshot adı
        // cari adının önüne geçer: ÖNCE paket siparişi, yoksa adisyon.
        string? customerLabel = null;
        MoneyMinor? customerBalance = null;
        // The name needs both ShowCari and a linked customer. The ledger balance is queried only
        // when ShowCariBakiye is also on.
        if (settings.ShowCari && s.customer_id is not null)
        {
            customerLabel = s.customer_name;
            if (settings.ShowCariBakiye)
            {
                var kurus = await CariLedger.GetBakiyeKurusAsync(conn, tx, s.customer_id, ct).ConfigureAwait(false);
                customerBalance = new MoneyMinor(kurus);
            }
        }

        ReceiptProCari? proCari = null;
        // ProCari details are gathered only for plain sales and get the reprint flag and the
        // current UTC time.
        if (kind == ReceiptKind.Sale)
        {
            proCari = await ProCariReceiptInfo.ForSaleAsync(conn, tx, dialect, s.tenant_id, s.id, s.customer_id,
                isReprint, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        }

        string? deliveryCustomerPhone = null;
        string? deliveryAddress = null;
        ReceiptCustomerBlock? customerBlock = null;
        // True when the sale id matched a package order or a delivery check that closed into this
        // sale.
        var isPackageOrDelivery = s.package_order_id is not null || s.delivery_check_id is not null;
        // Each snapshot field is picked on its own, package order first. If the package order has
        // a name but a null phone, the name comes from the order and the phone from the check.
        var packageCustomerName = s.customer_name_snapshot ?? s.check_customer_name_snapshot;
        var packageCustomerPhone = s.customer_phone_snapshot ?? s.check_customer_phone_snapshot;
        var packageAddress = s.delivery_address_snapshot ?? s.check_delivery_address_snapshot;
        // At least one non-empty snapshot value is needed. The name then falls back to the cari
        // label, which is null when ShowCari is off or no customer is linked. Phone and address
        // are taken as they are, and the customer block goes above the lines.
        if (isPackageOrDelivery && (packageAddress is { Length: > 0 } || packageCustomerPhone is { Length: > 0 } || packageCustomerName is { Length: > 0 }))
        {
            var packageLabel = packageCustomerName ?? customerLabel;
            customerLabel = packageLabel;
            deliveryCustomerPhone = packageCustomerPhone;
            deliveryAddress = packageAddress;
            customerBlock = new ReceiptCustomerBlock(
                Position: ReceiptCustomerBlockPosition.AboveLines);
        }

        // A queue number is printed only on Sale receipts whose row has one.
        var customQueueNo = kind == ReceiptKind.Sale && s.queue_no is { } qn ? (int?)qn : null;

        // The sale's own note is always offered; the order note is added only under ShowOrderNote,
        // and OrderNotes.Join merges what remains.
        var orderNote = OrderNotes.Join(new[] { s.note, settings.ShowOrderNote ? s.order_note : null });
        // HeaderText and Locale stay null here. IsNonFiscal is the inverse of fiscalSigned, and
        // the e-document kind is null whenever a signed fiscal receipt exists.
        return new ReceiptData(
            Kind: kind,
            Company: company,
            BranchName: s.branch_name,
            TerminalName: s.terminal_name,
            CashierName: s.cashier_name,
            DocumentNo: s.document_no,
            SaleId: s.id,
            IssuedAtLocal: completedAtUtc,
            CustomerName: customerLabel,
            CustomerPhone: deliveryCustomerPhone,
            CustomerBalance: customerBalance,
            Lines: receiptLines,
            SubtotalNet: new MoneyMinor(s.subtotal_net),
            TotalDiscount: new MoneyMinor(s.total_discount),
            VatBreakdown: vatBuckets,
            TotalVat: new MoneyMinor(s.total_vat),
            GrandTotal: new MoneyMinor(s.grand_total),
            Payments: payments,
            FiscalReceiptNo: fiscalReceiptNo,
            HeaderText: null,
            FooterText: settings.PrintFooterText,
            QrContent: settings.EffectiveQrContent,
            IsReprint: isReprint,
            ReprintedAtLocal: effectiveReprintedAtUtc,
            CompanyVisibility: settings.CompanyVisibility,
            Note: orderNote,
            CustomerAddress: deliveryAddress,
            Title: settings.Title,
            FooterText2: settings.FooterText2,
            CustomSections: settings.CustomSections,
            Layout: settings.Layout,
            CustomerBlock: customerBlock,
            QueueNo: customQueueNo,
            Locale: null,
            ProCari: proCari,
            Blocks: settings.Blocks,
            // e-Belge kutusu (0525): ÖKC fişi varken GÖSTERİLMEZ (ÖKC'nin kendi QR'ı/dipnotu var).
            IsNonFiscal: !fiscalSigned,
            NonFiscalEDocument: eDocumentKind);
    }

    /// <summary>
    /// e-Belge uygulama tipinden fiş altındaki e-Belge türünü seçer; durum yoksa ya da
    /// hata/iptal/elle işlem bekliyorsa kutu gösterilmez.
    /// </summary>
    internal static ReceiptEDocumentKind? EDocumentKindFor(long? appType, string? status)
    {
        // Any other non-null status shows a box. App type 1 gives EInvoice, 3 gives EAdisyon, and
        // every other value, including null, gives EArchive.
        if (status is null or "Error" or "Cancelled" or "ManualAction") return null;
        return appType switch
        {
            1 => ReceiptEDocumentKind.EInvoice,
            3 => ReceiptEDocumentKind.EAdisyon,
            _ => ReceiptEDocumentKind.EArchive,
        };
    }

    /// <summary>
    /// Etkin fiş şablonunu çözer: önce terminale, sonra şubeye, en son firmaya tanımlı olan.
    /// </summary>
    public static async Task<ReceiptTemplateSettings> ResolveTemplateSettingsAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string terminalId, string documentType, CancellationToken ct)
    {
        // Rows are ranked terminal-level, then branch-level without a register, then tenant-wide,
        // and the first is taken. A row for this terminal wins whatever its branch_id. The order
        // between rows of the same rank is not defined. When nothing matches, config is null and
        // that null is what FromJson receives along with the document type.
        var config = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            """
            SELECT config FROM receipt_templates
            WHERE tenant_id = @TenantId AND document_type = @DocumentType
              AND is_active = 1 AND deleted_at IS NULL
              AND (register_id = @TerminalId
                   OR (register_id IS NULL AND branch_id = @BranchId)
                   OR (register_id IS NULL AND branch_id IS NULL))
            ORDER BY
              CASE
                WHEN register_id = @TerminalId THEN 0
                WHEN register_id IS NULL AND branch_id = @BranchId THEN 1
                ELSE 2
              END
            LIMIT 1
            """, new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, DocumentType = documentType },
            tx, cancellationToken: ct)).ConfigureAwait(false);
        return ReceiptTemplateSettings.FromJson(config, documentType);
    }

    /// <summary>
    /// Firma + şube başlık bilgisini okur; firma yoksa <c>null</c>.
    /// </summary>
    public static async Task<ReceiptCompanyInfo?> LoadCompanyInfoAsync(IDbConnection conn, string tenantId, string branchId,
        CancellationToken ct)
    {
        // Runs without a transaction. The branch is joined by id alone, not checked against the
        // tenant; a missing branch leaves address and phone null, and a missing tenant returns
        // null.
        var row = await conn.QuerySingleOrDefaultAsync<CompanyRow>(new CommandDefinition(
            """
            SELECT t.name AS "TenantName", t.tax_number AS "TaxNumber", t.vergi_dairesi AS "TaxOffice",
                   b.address AS "Address", b.phone AS "Phone"
            FROM tenants t
            LEFT JOIN branches b ON b.id = @BranchId
            WHERE t.id = @TenantId
            """, new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct)).ConfigureAwait(false);
        // A null tenant name becomes an empty string, so Name is never null here.
        return row is null
            ? null
            : new ReceiptCompanyInfo(
                Name: row.TenantName ?? string.Empty, LegalTitle: null, Address: row.Address,
                Phone: row.Phone, TaxOffice: row.TaxOffice, TaxNumber: row.TaxNumber, Website: null, SocialMedia: null);
    }

    /// <summary>
    /// Mapped through the quoted aliases in the company query, which must match these property
    /// names exactly.
    /// </summary>
    private sealed class CompanyRow
    {
        public string? TenantName { get; set; }
        public string? TaxNumber { get; set; }
        public string? TaxOffice { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
    }

    /// <summary>
    /// Parameters mirror the sale query's aliases; the non-nullable ones belong to the sale row
    /// itself and to its inner-joined tenant, branch, terminal and user columns.
    /// </summary>
    private sealed record SaleRow(
        string id, string tenant_id, string branch_id, string terminal_id, string document_no, string? completed_at,
        long subtotal_net, long total_vat, long total_discount, long grand_total, string? customer_id,
        string tenant_name, string? tax_number, string? tax_office, string branch_name, string? address, string? phone,
        string terminal_name, string cashier_name, string? fiscal_transaction_id, string? fiscal_receipt_no,
        string? fiscal_device_model, string? customer_name, string? note, long? queue_no,
        string? customer_name_snapshot, string? customer_phone_snapshot, string? delivery_address_snapshot,
        string? check_customer_name_snapshot, string? check_customer_phone_snapshot,
        string? check_delivery_address_snapshot, string? package_order_id, string? delivery_check_id, string? order_note,
        // 0525: e-Belge (ÖKC fişi yoksa fiş altında gösterilir).
        long? einvoice_app_type, string? einvoice_status);
    /// <summary>
    /// The sale_lines columns arrive as longs, and vat_rate_bp is cast to int when mapped.
    /// </summary>
    private sealed record LineRow(string product_name, long quantity, string unit, long unit_price, long discount_amount,
        long vat_rate_bp, long vat_amount, long line_total, string? variant_name, string? note, string? source_barcode);
    /// <summary>
    /// okc_disi holds the dialect's integer form of the boolean; 1 means the payment was made
    /// outside the register.
    /// </summary>
    private sealed record PaymentRow(string method, long amount, long change_given, string? label, long okc_disi);
    /// <summary>
    /// Targets of the inventory document header and line queries below.
    /// </summary>
    private sealed record DocumentHeaderRow(string tenant_id, string branch_id, string terminal_id, string user_id,
        string? occurred_at, string tenant_name, string? tax_number, string? tax_office, string branch_name,
        string? address, string? phone, string terminal_name, string cashier_name, string? movement_type,
        string? supplier_name);
    private sealed record DocumentLineRow(long quantity, string unit, string product_name, long? sale_unit_price,
        long? sale_vat_rate_bp, string? sale_tax_mode, long? sale_discount_amount, long? sale_quantity,
        long? product_sale_price, long? product_vat_rate_bp, string? product_tax_mode, long? unit_cost, long? total_cost);

    /// <summary>
    /// Stok belgesinden yazdırılabilir fiş kurar.
    /// </summary>
    public static async Task<ReceiptData> BuildForInventoryDocumentAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect,
        string documentId, ReceiptKind kind, bool isReprint, DateTimeOffset? reprintedAtUtc,
        CancellationToken ct)
    {
        // Throws InvalidOperationException when no row is found. The document type, tenant,
        // branch, terminal and user are inner-joined; the supplier is optional.
        var h = await conn.QuerySingleOrDefaultAsync<DocumentHeaderRow>(new CommandDefinition(
            $"""
            SELECT d.tenant_id, d.branch_id, d.terminal_id, d.user_id, {dialect.TimestampAsText("d.occurred_at")} AS occurred_at,
                   t.name AS tenant_name, t.tax_number, t.vergi_dairesi AS tax_office,
                   b.name AS branch_name, b.address, b.phone,
                   te.name AS terminal_name, u.full_name AS cashier_name,
                   dt.movement_type, s.unvan AS supplier_name
            FROM documents d
            JOIN document_types dt ON dt.id = d.document_type_id
            JOIN tenants t ON t.id = d.tenant_id
            JOIN branches b ON b.id = d.branch_id
            JOIN terminals te ON te.id = d.terminal_id
            JOIN users u ON u.id = d.user_id
            LEFT JOIN cari_hesap s ON s.id = d.supplier_id
            WHERE d.id = @DocumentId
            """, new { DocumentId = documentId }, tx, cancellationToken: ct)).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Belge bulunamadı: {documentId}");

        // Ordering by created_at, then document_line_order, then id gives the lines a fixed print
        // order even when timestamps tie.
        var lines = (await conn.QueryAsync<DocumentLineRow>(new CommandDefinition(
            """
            SELECT dl.quantity, dl.unit, p.name AS product_name,
                   dl.sale_unit_price, dl.sale_vat_rate_bp, dl.sale_tax_mode, dl.sale_discount_amount, dl.sale_quantity,
                   p.sale_price AS product_sale_price, p.vat_rate_bp AS product_vat_rate_bp, p.tax_mode AS product_tax_mode,
                   dl.unit_cost, dl.total_cost
            FROM document_lines dl JOIN products p ON p.id = dl.product_id
            WHERE dl.document_id = @DocumentId ORDER BY dl.created_at, dl.document_line_order, dl.id
            """, new { DocumentId = documentId }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // Only the name, quantity and unit reach the receipt; price, discount, VAT and line total
        // are zero and there is no barcode.
        Drabeno.DeviceSdk.Printing.ReceiptLine MapLine(DocumentLineRow l) => new(
            ProductName: l.product_name,
            Barcode: null,
            Quantity: new QuantityScaled(l.quantity),
            Unit: l.unit,
            UnitPrice: new MoneyMinor(0L),
            DiscountAmount: new MoneyMinor(0L),
            VatRate: new VatRateBp(0),
            LineTotal: new MoneyMinor(0L));

        var occurredAtRaw = h.occurred_at;
        // A missing occurrence time is replaced with the current time as round-trip text, so the
        // parse below handles both cases.
        if (occurredAtRaw is null) occurredAtRaw = DateTimeOffset.UtcNow.ToString("O");
        var occurredAt = DateTimeOffset.Parse(occurredAtRaw, null, DateTimeStyles.AssumeUniversal);
        var occurredAtUtc = ReceiptDisplayTime.ToLocal(occurredAt);
        var company = new ReceiptCompanyInfo(
            Name: h.tenant_name, LegalTitle: null, Address: h.address,
            Phone: h.phone, TaxOffice: h.tax_office, TaxNumber: h.tax_number, Website: null, SocialMedia: null);

        // On a reprint, a missing reprint time defaults to now and is converted for display; a
        // first print gets null.
        var effectiveReprintedAtUtc = isReprint
            ? ReceiptDisplayTime.ToLocal(reprintedAtUtc ?? DateTimeOffset.UtcNow)
            : (DateTimeOffset?)null;

        // Stock documents are never treated as credit when the template is chosen.
        var settings = await ResolveTemplateSettingsAsync(conn, tx, h.tenant_id, h.branch_id, h.terminal_id,
            ReceiptTemplateSettings.DocumentTypeFor(kind, false), ct).ConfigureAwait(false);

        // DocumentNo and SaleId both carry the document id. All totals are zero and no payments are
        // listed.
        return new ReceiptData(
            Kind: kind,
            Company: company,
            BranchName: h.branch_name,
            TerminalName: h.terminal_name,
            CashierName: h.cashier_name,
            DocumentNo: documentId,
            SaleId: documentId,
            IssuedAtLocal: occurredAtUtc,
            CustomerName: null,
            CustomerPhone: null,
            CustomerBalance: null,
            Lines: lines.Select(MapLine).ToList(),
            SubtotalNet: MoneyMinor.Zero,
            TotalDiscount: MoneyMinor.Zero,
            VatBreakdown: new List<ReceiptVatBucket>(),
            TotalVat: MoneyMinor.Zero,
            GrandTotal: MoneyMinor.Zero,
            Payments: new List<ReceiptPayment>(),
            FiscalReceiptNo: null,
            HeaderText: null,
            FooterText: settings.PrintFooterText,
            QrContent: null,
            IsReprint: isReprint,
            ReprintedAtLocal: effectiveReprintedAtUtc,
            CompanyVisibility: settings.CompanyVisibility,
            Title: settings.Title,
            FooterText2: settings.FooterText2,
            CustomSections: settings.CustomSections,
            Layout: settings.Layout,
            ProCari: null,
            Blocks: settings.Blocks);
    }
}
