namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Dağıtım türü sabitleri. <see cref="CourierExternalStatuses"/>
/// hizası: migration CHECK ve DTO/test hizası burada tek sözleşme.
/// </summary>
public static class CourierKinds
{
    public const string Internal = "INTERNAL";
    public const string ExternalCompany = "EXTERNAL_COMPANY";

    /// <summary>
    /// The comparison is exact and case-sensitive. Null is invalid.
    /// </summary>
    public static bool IsValid(string? v) => v == Internal || v == ExternalCompany;
}

/// <summary>
/// Dış iş durum sekanı:
/// Pending → Requested → Accepted → Assigned → PickedUp → (Delivered|Failed)
/// sol çıkış: Cancelled (kabulden önce) / Rejected / SendFailed (kuyruk bitti).
/// </summary>
public static class CourierExternalStatuses
{
    /// <summary>
    /// The status EnqueueCreateAsync writes for a new job.
    /// </summary>
    public const string Pending = "Pending";
    public const string Requested = "Requested";
    public const string Accepted = "Accepted";
    public const string Assigned = "Assigned";
    public const string PickedUp = "PickedUp";
    public const string Delivered = "Delivered";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
    public const string Rejected = "Rejected";
    public const string SendFailed = "SendFailed";

    /// <summary>
    /// Must list the same statuses as the NOT IN filter in GetLatestOpenJobAsync, or jobs will
    /// count as open there but terminal here.
    /// </summary>
    public static bool IsTerminal(string s) =>
        s is Delivered or Failed or Cancelled or Rejected or SendFailed;
}

/// <summary>courier_external_jobs satırı — ortak şekil.</summary>
public sealed record ExternalJobRow(string Id, string TenantId, string BranchId, string DispatchId, string? CompanyCode, string? HubJobId, string ExternalStatus, long LastRevision, string? CourierName, string? CourierPhone, string? CourierExternalId, string? LastError);
