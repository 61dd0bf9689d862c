/*
 * Holds the compliance event type names as string constants, each set by nameof so the stored
 * value equals its identifier exactly. ClientWritable is an ordinal, case-sensitive set holding
 * four of these types, so a differently cased value never matches.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Canonical <c>FiscalComplianceEvents.EventType</c> values. <c>PolicyUpdated</c> and
/// <c>PolicyVerificationFailed</c> are server-generated and never client-writable.
/// </summary>
public static class ComplianceEventTypes
{
    // Server-generated.
    public const string FiscalComplianceChecked = nameof(FiscalComplianceChecked);

    // Client-writable UI events.
    public const string NoticePresented = nameof(NoticePresented);
    public const string NoticeAcknowledged = nameof(NoticeAcknowledged);

    // Declaration lifecycle.
    public const string DeclarationStarted = nameof(DeclarationStarted);
    public const string DeclarationAccepted = nameof(DeclarationAccepted);
    public const string DeclarationRejected = nameof(DeclarationRejected);
    /// <summary>
    /// None of the four declaration lifecycle types is in ClientWritable.
    /// </summary>
    public const string DeclarationRevoked = nameof(DeclarationRevoked);

    // Integration lifecycle.
    public const string IntegrationRequested = nameof(IntegrationRequested);
    public const string IntegrationConfigured = nameof(IntegrationConfigured);

    /// <summary>Records a device-mode transition.</summary>
    public const string IntegrationDisabled = nameof(IntegrationDisabled);
    public const string IntegrationEnabled = nameof(IntegrationEnabled);
    /// <summary>
    /// No integration lifecycle type, including this one, is in ClientWritable.
    /// </summary>
    public const string IntegrationIntentChanged = nameof(IntegrationIntentChanged);

    // Device continuity.
    public const string DeviceDisconnected = nameof(DeviceDisconnected);
    /// <summary>
    /// Both device continuity types are left out of ClientWritable.
    /// </summary>
    public const string DeviceReconnected = nameof(DeviceReconnected);

    // Exemptions & support.
    public const string ExemptionRequested = nameof(ExemptionRequested);
    /// <summary>
    /// SupportRequested and RegulationViewed are in ClientWritable, but ExemptionRequested in the
    /// same group is not.
    /// </summary>
    public const string SupportRequested = nameof(SupportRequested);
    public const string RegulationViewed = nameof(RegulationViewed);

    // Server-only.
    public const string PolicyUpdated = nameof(PolicyUpdated);
    public const string PolicyVerificationFailed = nameof(PolicyVerificationFailed);
    /// <summary>
    /// Grouped with the server-only types and absent from ClientWritable.
    /// </summary>
    public const string ExemptionReviewed = nameof(ExemptionReviewed);

    /// <summary>The only event types a client may write.</summary>
    public static readonly IReadOnlySet<string> ClientWritable = new HashSet<string>(StringComparer.Ordinal)
    {
        NoticePresented,
        NoticeAcknowledged,
        SupportRequested,
        RegulationViewed,
    };
}
