using System.Text.Json;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// One template listed in the root's manifest.json; its files are in the folder named by TemplateId.
/// </summary>
public sealed record SectorTemplateManifestEntry(
    string TemplateId,
    string? DisplayName = null,
    string? Sector = null,
    string? TemplateVersion = null,
    bool Deprecated = false,
    string? Kind = null)
{
    /// <summary>Kind yazılmamış eski manifest kayıtları başlangıç paketi sayılır.</summary>
    public string ResolvedKind => string.IsNullOrWhiteSpace(Kind) ? SectorTemplateKind.Starter : Kind;
}

public sealed record SectorTemplateManifest(IReadOnlyList<SectorTemplateManifestEntry> Templates);

/// <summary>
/// A template's template.json: its categories, products and images.
/// </summary>
public sealed record SectorTemplateDefinition(
    IReadOnlyList<SectorTemplateCategory> Categories,
    IReadOnlyList<SectorTemplateProduct> Products,
    IReadOnlyList<SectorTemplateImage>? Images,
    int SchemaVersion = 0,
    string? TemplateId = null,
    string? TemplateVersion = null,
    string? Sector = null);

/// <summary>
/// Reads the product templates under the templates root (see <see cref="SectorTemplateOptions"/>).
/// </summary>
public sealed class SectorTemplateCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SectorTemplateCatalog(SectorTemplateOptions options) => Root = options.TemplatesRoot;

    public string Root { get; }

    /// <summary>Null when the root has no manifest.json.</summary>
    public async Task<SectorTemplateManifest?> ReadManifestAsync(CancellationToken ct)
    {
        var path = Path.Combine(Root, "manifest.json");
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<SectorTemplateManifest>(stream, Json, ct);
    }

    /// <summary>Every manifest entry whose template.json resolves, in manifest order.</summary>
    public async Task<IReadOnlyList<SectorTemplateResolved>> ListAsync(CancellationToken ct)
    {
        var list = new List<SectorTemplateResolved>();
        foreach (var entry in (await ReadManifestAsync(ct))?.Templates ?? [])
        {
            if (await GetTemplateAsync(entry.TemplateId, ct) is { } resolved) list.Add(resolved);
        }
        return list;
    }

    /// <summary>Null when the manifest does not list the template or its template.json is missing.</summary>
    public async Task<SectorTemplateResolved?> GetTemplateAsync(string templateId, CancellationToken ct)
    {
        var entry = (await ReadManifestAsync(ct))?.Templates
            .FirstOrDefault(t => string.Equals(t.TemplateId, templateId, StringComparison.Ordinal));
        if (entry is null || !TryResolveSafePath(Root, templateId, out var dir)) return null;
        var file = Path.Combine(dir, "template.json");
        if (!File.Exists(file)) return null;
        await using var stream = File.OpenRead(file);
        var template = await JsonSerializer.DeserializeAsync<SectorTemplateDefinition>(stream, Json, ct);
        return template is null ? null : new SectorTemplateResolved(entry, template, dir);
    }

    /// <summary>
    /// Joins a relative path to a base folder; false when the path is rooted or leaves the folder.
    /// </summary>
    public static bool TryResolveSafePath(string baseDir, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
        var root = Path.GetFullPath(baseDir);
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!candidate.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return false;
        fullPath = candidate;
        return true;
    }
}
