/*
 * Request records for managing users and for a user changing their own password, with required
 * fields and lengths checked by data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// RoleId and BranchId may be null, and when given they are limited to 64 characters.
/// </summary>
public sealed record UpdateManagedUserRequest(
    [property: Required]
    [property: StringLength(64)]
    string Username,
    [property: Required]
    [property: StringLength(128)]
    string FullName,
    bool IsActive,
    [property: StringLength(64)]
    string? RoleId,
    [property: StringLength(64)]
    string? BranchId,
    long RowVersion);

public sealed record ResetManagedUserPasswordRequest(
    [property: Required]
    [property: StringLength(256, MinimumLength = 4)]
    string Password,
    long RowVersion);

public sealed record UnlockManagedUserRequest(
    long RowVersion);

/// <summary>
/// Both passwords must be 4 to 256 characters long, the same range as the reset request.
/// </summary>
public sealed record ChangeOwnPasswordRequest(
    [property: Required]
    [property: StringLength(256, MinimumLength = 4)]
    string CurrentPassword,
    [property: Required]
    [property: StringLength(256, MinimumLength = 4)]
    string NewPassword);
