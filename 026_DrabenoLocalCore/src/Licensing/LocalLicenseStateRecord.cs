/*
 * Holds one immutable snapshot of an installation's licensing state: its status and source, trial,
 * license and grace windows, a perpetual flag, a stored license document with its signature and
 * version, timestamps from validation and provider checks, server and local clock readings, and
 * offline limits. The constructor fills every property, and Deconstruct hands them back in the
 * same order. Changes are made by building a new instance, usually with a `with` expression, since
 * every property is init-only.
 */
namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// As a record, two instances are equal only when all 24 properties match. A snapshot that differs
/// only in RowVersion or UpdatedAtUtc therefore compares unequal.
/// </summary>
public sealed record LocalLicenseStateRecord
{
    /// <summary>
    /// The parameter order is positional and mirrors Deconstruct. The last four parameters have
    /// defaults, so a call with only the first 20 arguments gets null for the three dates and false
    /// for FirstValidationCompleted. Nothing is validated here, and nullable annotations on the
    /// strings only produce compiler warnings.
    /// </summary>
    public LocalLicenseStateRecord(
        string Id,
        string InstallationId,
        LicenseStatus Status,
        string Source,
        DateTimeOffset? TrialStartedAtUtc,
        DateTimeOffset? TrialEndsAtUtc,
        DateTimeOffset? LicenseStartedAtUtc,
        DateTimeOffset? LicenseEndsAtUtc,
        DateTimeOffset? GraceEndsAtUtc,
        bool IsPerpetual,
        string? LicenseDocumentJson,
        string? LicenseDocumentSignature,
        long LicenseDocumentVersion,
        DateTimeOffset? LastSuccessfulValidationAtUtc,
        DateTimeOffset? LastProviderCheckAtUtc,
        DateTimeOffset? LastKnownServerTimeUtc,
        DateTimeOffset? LastKnownLocalTimeUtc,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset UpdatedAtUtc,
        long RowVersion,
        DateTimeOffset? OfflineAllowedUntilUtc = null,
        DateTimeOffset? HighestObservedUtc = null,
        bool FirstValidationCompleted = false,
        DateTimeOffset? OfflineRestrictedAfterUtc = null)
    {
        // `this.` is required because each parameter has the same name as its property and would
        // otherwise assign to itself.
        this.Id = Id;
        this.InstallationId = InstallationId;
        this.Status = Status;
        this.Source = Source;
        this.TrialStartedAtUtc = TrialStartedAtUtc;
        this.TrialEndsAtUtc = TrialEndsAtUtc;
        this.LicenseStartedAtUtc = LicenseStartedAtUtc;
        this.LicenseEndsAtUtc = LicenseEndsAtUtc;
        this.GraceEndsAtUtc = GraceEndsAtUtc;
        this.IsPerpetual = IsPerpetual;
        this.LicenseDocumentJson = LicenseDocumentJson;
        this.LicenseDocumentSignature = LicenseDocumentSignature;
        this.LicenseDocumentVersion = LicenseDocumentVersion;
        this.LastSuccessfulValidationAtUtc = LastSuccessfulValidationAtUtc;
        this.LastProviderCheckAtUtc = LastProviderCheckAtUtc;
        this.LastKnownServerTimeUtc = LastKnownServerTimeUtc;
        this.LastKnownLocalTimeUtc = LastKnownLocalTimeUtc;
        this.CreatedAtUtc = CreatedAtUtc;
        this.UpdatedAtUtc = UpdatedAtUtc;
        this.RowVersion = RowVersion;
        // The defaulted values are stored as given, so null here means the caller supplied
        // nothing.
        this.OfflineAllowedUntilUtc = OfflineAllowedUntilUtc;
        this.HighestObservedUtc = HighestObservedUtc;
        this.FirstValidationCompleted = FirstValidationCompleted;
        this.OfflineRestrictedAfterUtc = OfflineRestrictedAfterUtc;
    }

    /// <summary>
    /// Init-only setters allow values only during construction or in a `with` expression. Any state
    /// change must produce a new record.
    /// </summary>
    public string Id { get; init; }
    public string InstallationId { get; init; }
    public LicenseStatus Status { get; init; }
    public string Source { get; init; }
    public DateTimeOffset? TrialStartedAtUtc { get; init; }
    public DateTimeOffset? TrialEndsAtUtc { get; init; }
    public DateTimeOffset? LicenseStartedAtUtc { get; init; }
    public DateTimeOffset? LicenseEndsAtUtc { get; init; }
    public DateTimeOffset? GraceEndsAtUtc { get; init; }
    public bool IsPerpetual { get; init; }
    /// <summary>
    /// The document and its signature are kept as raw strings, and no parsing or signature check
    /// happens in this type.
    /// </summary>
    public string? LicenseDocumentJson { get; init; }
    public string? LicenseDocumentSignature { get; init; }
    public long LicenseDocumentVersion { get; init; }
    public DateTimeOffset? LastSuccessfulValidationAtUtc { get; init; }
    public DateTimeOffset? LastProviderCheckAtUtc { get; init; }
    public DateTimeOffset? LastKnownServerTimeUtc { get; init; }
    public DateTimeOffset? LastKnownLocalTimeUtc { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// A `with` expression copies RowVersion unchanged, so code that derives a new snapshot must
    /// set it explicitly if it should differ.
    /// </summary>
    public long RowVersion { get; init; }
    public DateTimeOffset? OfflineAllowedUntilUtc { get; init; }
    public DateTimeOffset? HighestObservedUtc { get; init; }
    public bool FirstValidationCompleted { get; init; }
    public DateTimeOffset? OfflineRestrictedAfterUtc { get; init; }

    /// <summary>
    /// This enables positional deconstruction into 24 variables in constructor order. When adding a
    /// property, insert it at the same position here, in the constructor and in the assignments, or
    /// positional callers will bind the wrong values.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string InstallationId,
        out LicenseStatus Status,
        out string Source,
        out DateTimeOffset? TrialStartedAtUtc,
        out DateTimeOffset? TrialEndsAtUtc,
        out DateTimeOffset? LicenseStartedAtUtc,
        out DateTimeOffset? LicenseEndsAtUtc,
        out DateTimeOffset? GraceEndsAtUtc,
        out bool IsPerpetual,
        out string? LicenseDocumentJson,
        out string? LicenseDocumentSignature,
        out long LicenseDocumentVersion,
        out DateTimeOffset? LastSuccessfulValidationAtUtc,
        out DateTimeOffset? LastProviderCheckAtUtc,
        out DateTimeOffset? LastKnownServerTimeUtc,
        out DateTimeOffset? LastKnownLocalTimeUtc,
        out DateTimeOffset CreatedAtUtc,
        out DateTimeOffset UpdatedAtUtc,
        out long RowVersion,
        out DateTimeOffset? OfflineAllowedUntilUtc,
        out DateTimeOffset? HighestObservedUtc,
        out bool FirstValidationCompleted,
        out DateTimeOffset? OfflineRestrictedAfterUtc)
    {
        Id = this.Id;
        InstallationId = this.InstallationId;
        Status = this.Status;
        Source = this.Source;
        TrialStartedAtUtc = this.TrialStartedAtUtc;
        TrialEndsAtUtc = this.TrialEndsAtUtc;
        LicenseStartedAtUtc = this.LicenseStartedAtUtc;
        LicenseEndsAtUtc = this.LicenseEndsAtUtc;
        GraceEndsAtUtc = this.GraceEndsAtUtc;
        IsPerpetual = this.IsPerpetual;
        LicenseDocumentJson = this.LicenseDocumentJson;
        LicenseDocumentSignature = this.LicenseDocumentSignature;
        LicenseDocumentVersion = this.LicenseDocumentVersion;
        LastSuccessfulValidationAtUtc = this.LastSuccessfulValidationAtUtc;
        LastProviderCheckAtUtc = this.LastProviderCheckAtUtc;
        LastKnownServerTimeUtc = this.LastKnownServerTimeUtc;
        LastKnownLocalTimeUtc = this.LastKnownLocalTimeUtc;
        CreatedAtUtc = this.CreatedAtUtc;
        UpdatedAtUtc = this.UpdatedAtUtc;
        RowVersion = this.RowVersion;
        // These four outputs are always assigned, so deconstructing a record built with defaults
        // yields nulls and false rather than leaving the variables unset.
        OfflineAllowedUntilUtc = this.OfflineAllowedUntilUtc;
        HighestObservedUtc = this.HighestObservedUtc;
        FirstValidationCompleted = this.FirstValidationCompleted;
        OfflineRestrictedAfterUtc = this.OfflineRestrictedAfterUtc;
    }
}
