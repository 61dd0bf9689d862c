/*
 * A stored receipt template row. Config is kept as a raw string that starts as "{}", branch and
 * register are optional, and RowVersion is the value that an UpdateReceiptTemplateRequest carries
 * back.
 */
namespace Drabeno.LocalCore.Receipts;

public sealed class ReceiptTemplateRow
{
    public string Id { get; init; } = "";
    public string? BranchId { get; init; }
    public string? RegisterId { get; init; }
    public string DocumentType { get; init; } = "";
    public string Name { get; init; } = "";
    public string Config { get; init; } = "{}";
    public bool IsActive { get; init; }
    public bool IsDefault { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    public long RowVersion { get; init; }
}
