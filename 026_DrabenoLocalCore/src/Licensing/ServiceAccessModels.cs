namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Servis erişimi isteği. <see cref="TokenJson"/> imzalı halde gelir — DEĞİŞTİRİLİRSE
/// imza doğrulaması başarısız olur ve istek REDDEDİLİR.
/// </summary>
public sealed record ServiceAccessValidateRequest(
    string TokenJson,
    string Signature,
    string RequestedPermission,
    string TechnicianIdentifier,
    string Reason);

/// <summary>
/// Same shape as the validate request: RequestedPermission must appear in the signed token's
/// Permissions (case-insensitive) for verification to pass.
/// </summary>
public sealed record ServiceAccessBackupRequest(
    string TokenJson,
    string Signature,
    string RequestedPermission,
    string TechnicianIdentifier,
    string Reason);
