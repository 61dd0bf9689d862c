/*
 * An immutable summary of one starter pack, including its product and category counts.
 */
namespace Drabeno.LocalCore.SectorTemplates;

public sealed record StarterPackSummary(
    string TemplateId,
    string DisplayName,
    string Kind,
    string Sector,
    string TemplateVersion,
    int ProductCount,
    int CategoryCount);
