/*
 * Holds the request body types for sending invoices and the provider's document status record. The
 * sending client serializes them with its own camelCase options, which write nulls. EConnectJson
 * has no naming policy, so it keeps the property names as declared, and it skips nulls. Nullable
 * header amounts and party fields therefore vanish from JSON written with it, while non-nullable
 * line amounts are always written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

/// <summary>eConnect fatura gönderim gövdesinin tek belgesi (sendinvoice). Yalnız kodun kullandığı alanlar.</summary>
public sealed class InputInvoiceModel
{
    /// <summary>
    /// The mapper copies this from the plan.
    /// </summary>
    public int AppType { get; set; }
    public string? SourceUrn { get; set; }
    public string? DestinationUrn { get; set; }
    public string? LocalId { get; set; }
    public string? SendType { get; set; }
    /// <summary>
    /// Null means no branch code is sent, and EConnectJson omits the property.
    /// </summary>
    public int? BranchCode { get; set; }
    /// <summary>
    /// ApplyNumber creates this if it is missing.
    /// </summary>
    public InvoiceModel? InvoiceModel { get; set; }
}

public sealed class InvoiceModel
{
    public InvoiceHeader? InvoiceHeader { get; set; }
    public InvoiceParty? Customer { get; set; }
    public List<InvoiceLine>? InvoiceLines { get; set; }
}

public sealed class InvoiceHeader
{
    /// <summary>
    /// The mapper copies ProfileId from the plan.
    /// </summary>
    public string? ProfileId { get; set; }
    /// <summary>
    /// The mapper sets this to the same value as LocalId.
    /// </summary>
    public string? Uuid { get; set; }
    public string? InvoiceId { get; set; }
    /// <summary>
    /// IssueDate and IssueTime are written by ApplyNumber as "yyyy-MM-dd" and "HH:mm:ss".
    /// </summary>
    public string? IssueDate { get; set; }
    public string? IssueTime { get; set; }
    /// <summary>
    /// Header amounts are TL decimals. The mapper fills every one except PayableRoundingAmount, so
    /// that field is omitted by EConnectJson.
    /// </summary>
    public decimal? LineExtensionAmount { get; set; }
    public decimal? AllowanceTotalAmount { get; set; }
    public decimal? ChargeTotalAmount { get; set; }
    public decimal? TaxInclusiveAmount { get; set; }
    public decimal? PayableRoundingAmount { get; set; }
    public decimal? PayableAmount { get; set; }
}

public sealed class InvoiceParty
{
    public string? IdentificationId { get; set; }
    public string? PartyName { get; set; }
    public string? PersonFirstName { get; set; }
    public string? PersonFamilyName { get; set; }
    public string? TaxOffice { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Address { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
}

public sealed class InvoiceLine
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// The mapper passes quantity in units, converted from thousandths.
    /// </summary>
    public decimal QuantityAmount { get; set; }
    public decimal PriceAmount { get; set; }
    public decimal? AllowanceAmount { get; set; }
    /// <summary>
    /// The line net excludes VAT, with the discount already deducted.
    /// </summary>
    public decimal PriceTotal { get; set; }
    public List<LineTax>? LineTaxes { get; set; }
}

public sealed class LineTax
{
    public string? TaxCode { get; set; }
    public decimal TaxBase { get; set; }
    public decimal TaxPerc { get; set; }
    /// <summary>
    /// TaxAmnt is in TL, converted from kuruş by the mapper.
    /// </summary>
    public decimal TaxAmnt { get; set; }
    public string? TaxExemCode { get; set; }
}

/// <summary>Sağlayıcının belge durum kaydı (durum takibi).</summary>
public sealed class EConnectDocument
{
    public string? Uuid { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Status and EnvelopeStatus are numeric codes, and the *Exp fields carry their text.
    /// </summary>
    public int? Status { get; set; }
    public string? StatusExp { get; set; }
    public int? EnvelopeStatus { get; set; }
    public string? EnvelopeExp { get; set; }
    public string? ReportNo { get; set; }
}

/// <summary>eConnect gövdeleri ve saklanan PAYLOAD JSON'u için tek serileştirme ayarı.</summary>
public static class EConnectJson
{
    /// <summary>
    /// No naming policy is set, so property names keep their declared PascalCase.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
