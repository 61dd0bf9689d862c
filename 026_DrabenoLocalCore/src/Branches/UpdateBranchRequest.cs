/*
 * Update input without Code, carrying a RowVersion alongside the editable branch fields.
 */
namespace Drabeno.LocalCore.Branches;

public sealed record UpdateBranchRequest(
    string Name,
    string? Address,
    string? Phone,
    string NegativeStockMode,
    long RowVersion);
