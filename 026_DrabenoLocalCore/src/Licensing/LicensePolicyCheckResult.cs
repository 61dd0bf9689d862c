/*
 * Builds the result of a permission check inside a handler. An allowed result always has reason
 * LICENSE_ACTIVE, an empty message and HTTP 200. A denial maps the permission to a reason code,
 * copies status and message from the evaluation, and uses HTTP 403.
 */
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// In-handler policy check result. Lets handlers reuse the denial
/// response contract (reason code, user message, HTTP status).
/// </summary>
public sealed record LicensePolicyCheckResult(
    bool IsAllowed,
    LicenseStatus Status,
    string ReasonCode,
    string UserMessage,
    int HttpStatus)
{
    public static LicensePolicyCheckResult Allowed(LicenseStatus status) =>
        new(true, status, "LICENSE_ACTIVE", string.Empty, StatusCodes.Status200OK);

    public static LicensePolicyCheckResult Denied(LicensePermission permission, LicenseEvaluation evaluation)
    {
        // Only ExportData and CreateUserBackup have their own reason codes; every other permission
        // shares the generic operation-denied code.
        var reason = permission switch
        {
            LicensePermission.ExportData => "LICENSE_RESTRICTED_EXPORT_DENIED",
            LicensePermission.CreateUserBackup => "LICENSE_RESTRICTED_BACKUP_DENIED",
            _ => "LICENSE_RESTRICTED_OPERATION_DENIED"
        };

        return new LicensePolicyCheckResult(
            IsAllowed: false,
            Status: evaluation.Status,
            ReasonCode: reason,
            UserMessage: evaluation.UserMessage,
            HttpStatus: StatusCodes.Status403Forbidden);
    }
}
