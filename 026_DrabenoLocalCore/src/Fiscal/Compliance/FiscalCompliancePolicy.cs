namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>One block of server-controlled copy. <c>heading</c> blocks open a topic, <c>paragraph</c> / <c>bullet</c> are body, and <c>link</c> blocks are tappable URLs (<see cref="Text"/> is the label, <see cref="Url"/> the destination).</summary>
public sealed record PolicyBlock(string Type, string Text, string? Url = null)
{
    /// <summary>
    /// Type is expected to hold one of these lowercase strings, but the record accepts any string,
    /// so the constructor does not reject an unknown type.
    /// </summary>
    public const string Heading = "heading";
    public const string Paragraph = "paragraph";
    public const string Bullet = "bullet";

    /// <summary>Tappable reference. <see cref="Text"/> is the label; <see cref="Url"/> is the destination.</summary>
    public const string Link = "link";
}

/// <summary>
/// The two operator surfaces: the notice and the declaration.
/// </summary>
public sealed record PolicyNotice(
    string? Header,
    string? Title,
    string? Subtitle,
    IReadOnlyList<PolicyBlock> Blocks);

/// <summary>
/// Unlike PolicyNotice, this has no header, title or subtitle, and CheckboxText may be null.
/// </summary>
public sealed record PolicyDeclaration(
    IReadOnlyList<PolicyBlock> Blocks,
    string? CheckboxText);

/// <summary>
/// The server-generated compliance policy.
/// </summary>
public sealed record FiscalCompliancePolicy(
    string Id,
    string CountryCode,
    int PolicyVersion,
    int NoticeVersion,
    string EffectiveFromUtc,
    string ApprovalStatus,
    IReadOnlyList<string> SectorScope,
    bool UnknownSectorInScope,
    IReadOnlyList<string> SupportedProviders,
    bool IntegrationOffered,
    string Severity,
    PolicyNotice Notice,
    PolicyDeclaration Declaration,
    IReadOnlyList<PolicyBlock> RegulationLinks);
