/*
 * Response bodies from the central policy and exemptions endpoints, read with web JSON defaults.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

public sealed record CompliancePolicyResponseIn(
    string CountryCode,
    int PolicyVersion,
    int NoticeVersion,
    string ContentHash,
    string KeyId,
    string Envelope);

public sealed record ComplianceExemptionsResponseIn(string ServerTimeUtc, string Signature, string KeyId);
