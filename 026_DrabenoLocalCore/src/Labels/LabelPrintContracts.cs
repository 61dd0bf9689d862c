/*
 * Carries label print jobs from request to storage: a job request names a template, printer
 * profile and job type, plus items that each give a product, a copy count and optional batch
 * fields. The two internal row classes are the flat shapes Dapper maps for a stored job and its
 * items, linked by JobId. Dates and timestamps are strings in the rows rather than DateOnly.
 */
namespace Drabeno.LocalCore.Labels;

/// <summary>
/// 批次欄位範本：根單與所有 items 共用的可選欄位集合。
/// 對應 POST HTTP request body 的 `batch` 區塊。
/// </summary>
public sealed record LabelPrintBatchFields(
    DateOnly? ProductionDate,
    DateOnly? PackagingDate,
    DateOnly? ManualExpiryDate,
    string? ExpiryCalcMode,
    int? ShelfLifeDaysOverride,
    string? LotNumber,
    string? BatchNumber,
    long? NetWeightScaled,
    long? TareWeightScaled,
    string? OperatorName,
    string? BatchNote);

/// <summary>
/// Batch and VariantId default to null, so a caller can send only the product and copy count.
/// </summary>
public sealed record CreateLabelPrintJobItemRequest(
    string ProductId,
    int RequestedCopies,
    LabelPrintBatchFields? Batch = null,
    string? VariantId = null);

/// <summary>
/// Only the first four values are required; the A4 fields default to null and PrinterKind to LABEL,
/// the same default as on LabelPrintJobRow.
/// </summary>
public sealed record CreateLabelPrintJobRequest(
    string TemplateId,
    string PrinterProfileId,
    string JobType,
    IReadOnlyList<CreateLabelPrintJobItemRequest> Items,
    string? A4LayoutProfileId = null,
    int? A4StartIndex = null,
    // 印表機類型，值對齊 v2 sync PrinterKind（"LABEL" / "RECEIPT" / "A4"）
    string PrinterKind = "LABEL");

/// <summary>
/// Print job 頂層資料列，透過 Dapper 映射。
/// </summary>
internal sealed class LabelPrintJobRow
{
    public string      Id                    { get; set; } = string.Empty;
    public string      BranchId              { get; set; } = string.Empty;
    public string      JobType               { get; set; } = string.Empty;
    public string      TemplateId            { get; set; } = string.Empty;
    public string      PrinterProfileId      { get; set; } = string.Empty;
    /// <summary>印表機類型，值對齊 v2 sync PrinterKind（"LABEL" / "RECEIPT" / "A4"）</summary>
    public string      PrinterKind           { get; set; } = "LABEL";
    public string      Status                { get; set; } = string.Empty;
    /// <summary>
    /// These counts sit beside Status, and nothing in this class keeps them in step with the item
    /// rows.
    /// </summary>
    public int         RequestedItemCount    { get; set; }
    public int         CompletedCount        { get; set; }
    public int         FailedCount           { get; set; }
    public string      CreatedBy             { get; set; } = string.Empty;
    /// <summary>
    /// StartedAt and CompletedAt have no default, so they stay null until set.
    /// </summary>
    public string      CreatedAt             { get; set; } = string.Empty;
    public string?     StartedAt             { get; set; }
    public string?     CompletedAt           { get; set; }
    public string?     ErrorSummary          { get; set; }
    public long        RowVersion            { get; set; }
    public string?     A4LayoutProfileId     { get; set; }
    public int?        A4StartIndex          { get; set; }
}

/// <summary>
/// Print job 單筆項目資料列，透過 Dapper 映射。
/// </summary>
internal sealed class LabelPrintJobItemRow
{
    public string   Id             { get; set; } = string.Empty;
    public string   JobId          { get; set; } = string.Empty;
    /// <summary>
    /// ProductId is nullable here even though the request requires it.
    /// </summary>
    public string?  ProductId      { get; set; }
    public string?  VariantId      { get; set; }
    public int      RequestedCopies { get; set; }
    public int      PrintedCopies   { get; set; }
    public int      FailedCopies    { get; set; }
    public string   Status          { get; set; } = string.Empty;
    public string?  Error           { get; set; }
    // 批次欄位（全 nullable）
    public string?  ProductionDate       { get; set; }
    public string?  PackagingDate        { get; set; }
    /// <summary>
    /// The row keeps one expiry string; it has no column for the request's ManualExpiryDate or
    /// ShelfLifeDaysOverride.
    /// </summary>
    public string?  ExpiryDate           { get; set; }
    public string?  ExpiryCalcMode       { get; set; }
    public string?  LotNumber            { get; set; }
    public string?  BatchNumber          { get; set; }
    public long?    NetWeightScaled      { get; set; }
    public long?    TareWeightScaled     { get; set; }
    public string?  OperatorName         { get; set; }
    public string?  BatchNote            { get; set; }
}
