/*
 * Declares the records that carry a staged image's key, path and extension, and a resolved
 * template with its folder.
 */
namespace Drabeno.LocalCore.SectorTemplates
{
  public sealed record StagedTemplateImage(string ImageKey, string StagedFilePath, string Extension);

  /// <summary>
  /// Source and validated model describing a single template entry.
  /// </summary>
  public sealed record SectorTemplateResolved(
      SectorTemplateManifestEntry Entry,
      SectorTemplateDefinition Template,
      string TemplateDir);
}
