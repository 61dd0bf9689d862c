/*
 * Immutable record bundling username, full name, password, role id and branch id.
 */
namespace Drabeno.LocalCore.Auth;

public sealed record CreateManagedUserRequest(
    string Username,
    string FullName,
    string Password,
    string RoleId,
    string BranchId);
