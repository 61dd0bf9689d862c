/*
 * Input for a new receipt template, which is active and not the default unless the caller sets
 * otherwise.
 */
namespace Drabeno.LocalCore.Receipts;

public sealed record CreateReceiptTemplateRequest(
    string? DocumentType,
    string? Name,
    string? BranchId,
    string? RegisterId,
    ReceiptTemplateConfigDto Config,
    bool IsActive = true,
    bool IsDefault = false);
