/*
 * Describes one shown notification per installation and key, with show counts, first and last
 * times, dismissal and acknowledgement.
 */
namespace Drabeno.LocalCore.Licensing;

public sealed record NotificationHistoryRow(
    string Id,
    string InstallationId,
    string NotificationKey,
    string LicenseStatus,
    int? RemainingDays,
    DateTimeOffset FirstShownAtUtc,
    DateTimeOffset LastShownAtUtc,
    int ShowCount,
    DateTimeOffset? DismissedUntilUtc,
    DateTimeOffset? AcknowledgedAtUtc);
