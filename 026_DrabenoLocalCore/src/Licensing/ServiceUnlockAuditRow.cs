/*
 * Holds one unlock audit entry as plain data, with its token, permission, technician, backup hash,
 * result and creation time.
 */
namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Record equality compares all ten values, so two rows that differ only in Id are unequal.
/// </summary>
public sealed record ServiceUnlockAuditRow(
    string Id,
    string InstallationId,
    string TokenId,
    string RequestedPermission,
    string TechnicianIdentifier,
    string Reason,
    string BackupFileHash,
    string Result,
    string MetadataJson,
    DateTimeOffset CreatedAtUtc);
