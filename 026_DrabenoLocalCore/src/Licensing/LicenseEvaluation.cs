/*
 * Holds the result of one license check: a status (written to JSON as the enum name), one flag per
 * gated capability, trial, license and grace end dates, and optional offline-usage fields. Has
 * turns a requested permission into one of those flags.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// The three offline fields default to null, so they can be left out when the record is built.
/// </summary>
public sealed record LicenseEvaluation(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] LicenseStatus Status,
    bool IsOperational,
    bool CanStartSale,
    bool CanCreateReturn,
    bool CanModifyProducts,
    bool CanModifyStock,
    bool CanViewReports,
    bool CanExportData,
    bool CanCreateUserBackup,
    bool CanUsePatronApp,
    DateTimeOffset? TrialEndsAt,
    DateTimeOffset? LicenseEndsAt,
    DateTimeOffset? GraceEndsAt,
    int? RemainingDays,
    string? ReasonCode,
    string? UserMessage,
    DateTimeOffset EvaluatedAtUtc,
    int? OfflineDays = null,
    int? OfflineWarningDaysLeft = null,
    string? OfflineNotice = null)
{
    /// <summary>
    /// Some permissions reuse a flag. ModifyPrices and ManageUsers follow CanModifyProducts,
    /// AccessSettings and RefreshLicense are granted in every status, and any unlisted value is
    /// denied.
    /// </summary>
    public bool Has(LicensePermission permission) => permission switch
    {
        LicensePermission.StartSale => CanStartSale,
        LicensePermission.CreateReturn => CanCreateReturn,
        LicensePermission.ModifyProducts => CanModifyProducts,
        LicensePermission.ModifyStock => CanModifyStock,
        LicensePermission.ModifyPrices => CanModifyProducts,
        LicensePermission.ViewReports => CanViewReports,
        LicensePermission.ExportData => CanExportData,
        LicensePermission.CreateUserBackup => CanCreateUserBackup,
        LicensePermission.UsePatronApp => CanUsePatronApp,
        LicensePermission.ManageUsers => CanModifyProducts,
        LicensePermission.AccessSettings => true,
        LicensePermission.RefreshLicense => true,
        // Physische Recovery-Sicherung ist Service/Techniker-Daten, keine
        // Laden-Vollversion.
        LicensePermission.PhysicalServiceBackup => false,
        _ => false
    };
}
