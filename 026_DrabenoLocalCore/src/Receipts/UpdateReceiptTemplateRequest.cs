/*
 * Changes to an existing receipt template, along with the RowVersion the client last read.
 */
namespace Drabeno.LocalCore.Receipts;

public sealed record UpdateReceiptTemplateRequest(
    string? Name,
    ReceiptTemplateConfigDto Config,
    bool IsActive,
    bool IsDefault,
    long RowVersion);
