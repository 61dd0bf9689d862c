/*
 * Builds a read-only preview of what applying a product template would do for the caller's scope.
 * It resolves the template through the catalog and validates it; only a valid template opens a
 * connection to read existing starter-pack mappings, same-name products and the tenant's industry
 * type. Categories, products and shortcuts are sorted into create or skip lists by whether a
 * mapping row exists for their type and key. Image files are checked on disk, and validation
 * messages are returned even when the lists stay empty.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Manifest satırı + içerik dosyasından preview DTO üretir. DB yalnız mevcut çakışma/mapping
/// öneri çıkarmak için salt-okunur okunur — mevcut ürün/kategori/image silinmez/değiştirilmez.
/// </summary>
public sealed class SectorTemplatePreviewService(
    SectorTemplateCatalog catalog,
    IDbConnectionFactory factory)
{
    public async Task<SectorTemplatePreviewResponse?> PreviewAsync(
        string templateId,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        // A null here means the catalog knows no such template, and the caller gets null rather
        // than an empty preview.
        var resolved = await catalog.GetTemplateAsync(templateId, ct);
        if (resolved is null) return null;
        var (entry, template, templateDir) = resolved;

        // Validation runs before any database access; an invalid template still yields a response
        // carrying its errors and warnings, with every list empty and both industry flags false.
        var validation = SectorTemplateValidator.Validate(template, templateDir, entry.Kind);

        var categoriesToCreate = new List<SectorTemplatePreviewItem>();
        var categoriesToSkip = new List<SectorTemplatePreviewItem>();
        var productsToCreate = new List<SectorTemplatePreviewItem>();
        var productsToSkip = new List<SectorTemplatePreviewItem>();
        var possibleConflicts = new List<SectorTemplateConflictItem>();
        var shortcutsToCreate = new List<SectorTemplatePreviewItem>();
        var imagesToCopy = new List<SectorTemplateImageItem>();
        var missingImages = new List<SectorTemplateImageItem>();

        bool sectorMismatch = false;
        bool hasMismatch = false;

        if (validation.IsValid)
        {
            using var conn = factory.Create();
            conn.Open();

            // Rows with a null branch or terminal apply to every branch or terminal, so a
            // tenant-wide mapping marks the item as already applied in any scope.
            var mappedRows = await conn.QueryAsync<(string ItemType, string ItemKey)>(
                new CommandDefinition(
                    """
                    SELECT item_type AS ItemType, item_key AS ItemKey FROM starter_pack_items
                     WHERE tenant_id=@TenantId AND template_id=@TemplateId
                       AND (branch_id IS NULL OR branch_id=@BranchId)
                       AND (terminal_id IS NULL OR terminal_id=@TerminalId)
                    """,
                    new { scope.TenantId, TemplateId = templateId, scope.BranchId, scope.TerminalId },
                    cancellationToken: ct));
            // Tuples compare by value, so lookups match on exact, case-sensitive type and key
            // strings, and duplicate mapping rows collapse.
            var mappedKeys = mappedRows.ToHashSet();

            bool IsMapped(string itemType, string key) => mappedKeys.Contains((itemType, key));

            foreach (var category in template.Categories)
            {
                if (IsMapped("CATEGORY", category.Key))
                {
                    categoriesToSkip.Add(new SectorTemplatePreviewItem(category.Key, category.Name));
                    continue;
                }
                categoriesToCreate.Add(new SectorTemplatePreviewItem(category.Key, category.Name));
            }

            foreach (var product in template.Products)
            {
                if (IsMapped("PRODUCT", product.Key))
                {
                    productsToSkip.Add(new SectorTemplatePreviewItem(product.Key, product.Name));
                }
                else
                {
                    // One count query runs per unmapped product; names match case-insensitively
                    // and soft-deleted products are ignored.
                    var conflictCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND LOWER(name)=LOWER(@Name) AND deleted_at IS NULL",
                        new { scope.TenantId, product.Name },
                        cancellationToken: ct));
                    if (conflictCount > 0)
                    {
                        possibleConflicts.Add(new SectorTemplateConflictItem(
                            product.Key, product.Name, "Aynı isimde mevcut ürün bulundu (template mapping'i yok)."));
                    }
                    // A name conflict does not block creation, so such a product appears in both
                    // the conflict list and the create list.
                    productsToCreate.Add(new SectorTemplatePreviewItem(product.Key, product.Name));
                }

                // Shortcuts are checked on their own mapping, so a product already mapped as
                // PRODUCT but lacking a SHORTCUT row still gets a shortcut entry.
                if (product.CreateShortcut && !IsMapped("SHORTCUT", product.Key))
                {
                    shortcutsToCreate.Add(new SectorTemplatePreviewItem(product.Key, product.Name));
                }
            }

            foreach (var image in template.Images ?? Array.Empty<SectorTemplateImage>())
            {
                // A path that TryResolveSafePath rejects is listed as missing, the same as a file
                // that does not exist.
                bool exists = SectorTemplateCatalog.TryResolveSafePath(templateDir, image.File, out var safe)
                              && File.Exists(safe);
                if (exists) imagesToCopy.Add(new SectorTemplateImageItem(image.Key, image.File));
                else missingImages.Add(new SectorTemplateImageItem(image.Key, image.File));
            }

            // Yields null when the tenant row is absent or its industry type is empty in the
            // database.
            var currentSector = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT industry_type FROM tenants WHERE id=@TenantId",
                new { scope.TenantId },
                cancellationToken: ct));
            // True only when the tenant's industry type equals the template sector exactly, case
            // included; it is returned as RecommendedForCurrentIndustry.
            sectorMismatch = string.Equals(currentSector, template.Sector, StringComparison.Ordinal);
            // A null industry type gives neither a recommendation nor a warning; tenant "cafe"
            // against template "Cafe" differs ordinally, so the warning is true and the
            // recommendation false.
            hasMismatch = currentSector is not null && !sectorMismatch;
        }

        return new SectorTemplatePreviewResponse(
            entry.TemplateId,
            entry.TemplateVersion,
            categoriesToCreate,
            categoriesToSkip,
            productsToCreate,
            productsToSkip,
            possibleConflicts,
            shortcutsToCreate,
            imagesToCopy,
            missingImages,
            validation.Warnings.Select(w => w.Message).ToList(),
            validation.Errors.Select(e => e.Message).ToList(),
            RecommendedForCurrentIndustry: sectorMismatch,
            IndustryMismatchWarning: hasMismatch);
    }
}
