/*
 * Request records for creating and updating managed roles, validated by data annotations on their
 * properties.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Auth;

public sealed record CreateManagedRoleRequest(
    [property: Required]
    [property: StringLength(40)]
    string Code,
    [property: Required]
    [property: StringLength(64)]
    string Name,
    IReadOnlyList<string> Permissions);

/// <summary>
/// Has no Code, so an update can change only the name and permissions; RowVersion is sent with the
/// request.
/// </summary>
public sealed record UpdateManagedRoleRequest(
    [property: Required]
    [property: StringLength(64)]
    string Name,
    IReadOnlyList<string> Permissions,
    long RowVersion);
