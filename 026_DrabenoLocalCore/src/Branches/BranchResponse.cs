/*
 * Immutable branch data with optional address and phone, a NegativeStockMode string and
 * RowVersion.
 */
namespace Drabeno.LocalCore.Branches;

public sealed record BranchResponse(
    string Id,
    string Code,
    string Name,
    string? Address,
    string? Phone,
    string Timezone,
    string NegativeStockMode,
    bool IsActive,
    long RowVersion);
