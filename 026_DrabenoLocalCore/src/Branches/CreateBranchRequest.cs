/*
 * Input for a new branch: code, name, and optional address and phone.
 */
namespace Drabeno.LocalCore.Branches;

public sealed record CreateBranchRequest(
    string Code,
    string Name,
    string? Address,
    string? Phone);
