/*
 * Seeds a fixed set of stock label templates into the label_templates table for one tenant or for
 * every non-deleted tenant. Each template is a record holding a name, a type, page size,
 * orientation, default flags and a JSON layout. EnsureForTenantAsync first reads which purposes
 * and types already have an active default and which system templates exist. It then inserts each
 * catalog entry whose (TemplateType, Name) pair is not yet present, deciding the default flags as
 * it goes. EnsureForAllTenantsAsync simply runs that per-tenant pass over every live tenant and
 * adds up the insert counts.
 */
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Labels.SaleLabels;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Stock system template seed. Source of truth: the catalog design pack — 13 production
/// templates. Kept in code (not a SQL migration) so the stock set can evolve at runtime exactly
/// like the reference catalogs (tax rates, laws); <see cref="EnsureForTenantAsync"/> runs at
/// tenant setup and on server start for existing tenants. Matching is by (TemplateType, Name),
/// so a template the tenant deleted checkbox-style stays deleted on the next start — no
/// resurrection, and idempotent otherwise.
///
/// A template becomes the type default only if the type has no active default at insert time —
/// re-seeding never steals the default from a template the tenant has promoted.
/// </summary>
public static class SystemLabelTemplateCatalog
{
    /// <summary>
    /// One stock template as written into a row. WidthMm, HeightMm and Orientation go straight into
    /// the matching columns. IsDefault is only a request: the insert grants it only when nothing
    /// else already holds that default. Purpose selects which default the request applies to. With
    /// Purpose null, IsDefault targets the type-level is_default column. Otherwise it targets
    /// purpose_default for that purpose, and is_default is written as 0.
    /// </summary>
    public sealed record SystemLabelTemplate(
        string Name,
        string TemplateType,
        decimal WidthMm,
        decimal HeightMm,
        string Orientation,
        bool IsDefault,
        string DesignJson,
        string? Purpose = null); // non-null → Bekletme template (purpose column)

    /// <summary>
    /// Dapper target for the existing-system-template query. Only Name and TemplateType feed the
    /// skip check in EnsureForTenantAsync.
    /// </summary>
    private sealed class ExistingRow
    {
        public string Name { get; set; } = "";
        public string TemplateType { get; set; } = "";
        /// <summary>
        /// Held as long so Dapper can map the 0/1 integer columns selected alongside the name and
        /// type.
        /// </summary>
        public long IsDefault { get; set; }
        public long IsActive { get; set; }
    }

    /// <summary>
    /// The catalog, in insertion order; this order decides which entry claims a type default when
    /// several ask for it. Each DesignJson lists positioned elements (text, price, barcode) whose x
    /// plus width stays inside the label width, e.g. 2 + 36 = 38 within the 40 mm shelf label. Some
    /// elements carry a condition. Where a variant.barcode element (HAS_VALUE) and a
    /// product.primaryBarcode fallback (EMPTY) share a position, at most one of them applies for a
    /// given variant. The last entry takes its layout from ParkedSaleLabelTemplate instead of an
    /// inline string.
    /// </summary>
    public static readonly IReadOnlyList<SystemLabelTemplate> All = new[]
    {
        new SystemLabelTemplate("Küçük Raf Etiketi", "SHELF_LABEL", 40m, 30m, "LANDSCAPE", true,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":2,"y":2,"width":36,"height":10,"fontSizePt":8,"maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":2,"y":13,"width":36,"height":15,"fontSizePt":16,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":2,"y":28,"width":36,"height":0}]}
            """),
        new SystemLabelTemplate("Büyük Fiyat Etiketi", "SHELF_LABEL", 70m, 40m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":3,"y":3,"width":64,"height":12,"fontSizePt":10,"maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":3,"y":16,"width":64,"height":20,"fontSizePt":22,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":3,"y":36,"width":40,"height":0}]}
            """),
        new SystemLabelTemplate("İndirimli Raf Etiketi", "SHELF_LABEL", 58m, 40m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":2,"y":2,"width":54,"height":10,"fontSizePt":9,"maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":2,"y":13,"width":54,"height":25,"fontSizePt":18,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small","showOldPriceStrikethrough":true,"autoDiscountPercent":true},{"id":"barcode","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":2,"y":38,"width":40,"height":0}]}
            """),
        new SystemLabelTemplate("Barkodlu Standart Ürün Etiketi", "PRODUCT_LABEL", 50m, 30m, "LANDSCAPE", true,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":2,"y":2,"width":46,"height":8,"fontSizePt":7,"maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":2,"y":11,"width":46,"height":8,"fontSizePt":10,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":2,"y":19,"width":46,"height":0,"showHumanReadable":true}]}
            """),
        new SystemLabelTemplate("Kilogram Fiyatlı Ürün Etiketi", "PRODUCT_LABEL", 58m, 40m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":2,"y":2,"width":54,"height":10,"fontSizePt":9,"maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":2,"y":13,"width":54,"height":16,"fontSizePt":16,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small","unitSuffix":"kg fiyatı"},{"id":"barcode","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":2,"y":30,"width":50,"height":0,"condition":{"kind":"single","field":"product.primaryBarcode","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("Standart Giyim Kartonu", "GARMENT_LABEL", 60m, 90m, "PORTRAIT", true,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":3,"y":4,"width":54,"height":14,"fontSizePt":11,"maxLines":2,"overflow":"shrink"},{"id":"colorSize","type":"text","bindingKey":"variant.color","x":3,"y":20,"width":54,"height":8,"fontSizePt":9,"condition":{"kind":"single","field":"variant.color","operator":"HAS_VALUE"}},{"id":"size","type":"text","bindingKey":"variant.size","x":3,"y":29,"width":54,"height":10,"fontSizePt":12,"bold":true,"condition":{"kind":"single","field":"variant.size","operator":"HAS_VALUE"}},{"id":"price","type":"price","x":3,"y":42,"width":54,"height":18,"fontSizePt":18,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":3,"y":64,"width":54,"height":0,"showHumanReadable":true,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}},{"id":"barcodeFallback","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":3,"y":64,"width":54,"height":0,"showHumanReadable":true,"condition":{"kind":"single","field":"variant.barcode","operator":"EMPTY"}}]}
            """),
        new SystemLabelTemplate("Beden/Renk Ağırlıklı Karton", "GARMENT_LABEL", 60m, 90m, "PORTRAIT", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":3,"y":3,"width":54,"height":10,"fontSizePt":8,"maxLines":1,"overflow":"shrink"},{"id":"size","type":"text","bindingKey":"variant.size","x":3,"y":14,"width":54,"height":26,"fontSizePt":28,"bold":true,"align":"center"},{"id":"color","type":"text","bindingKey":"variant.color","x":3,"y":42,"width":54,"height":10,"fontSizePt":11,"align":"center","condition":{"kind":"single","field":"variant.color","operator":"HAS_VALUE"}},{"id":"price","type":"price","x":3,"y":55,"width":54,"height":16,"fontSizePt":15,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":3,"y":74,"width":54,"height":0,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("İndirimli Giyim Etiketi", "GARMENT_LABEL", 60m, 90m, "PORTRAIT", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":3,"y":3,"width":54,"height":12,"fontSizePt":9,"maxLines":2,"overflow":"shrink"},{"id":"size","type":"text","bindingKey":"variant.size","x":3,"y":17,"width":26,"height":9,"fontSizePt":11,"bold":true,"condition":{"kind":"single","field":"variant.size","operator":"HAS_VALUE"}},{"id":"color","type":"text","bindingKey":"variant.color","x":31,"y":17,"width":26,"height":9,"fontSizePt":9,"condition":{"kind":"single","field":"variant.color","operator":"HAS_VALUE"}},{"id":"price","type":"price","x":3,"y":30,"width":54,"height":36,"fontSizePt":18,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small","showOldPriceStrikethrough":true,"autoDiscountPercent":true},{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":3,"y":70,"width":54,"height":0,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("Minimal Premium Karton", "GARMENT_LABEL", 50m, 80m, "PORTRAIT", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":4,"y":30,"width":42,"height":14,"fontSizePt":10,"align":"center","maxLines":2,"overflow":"shrink"},{"id":"price","type":"price","x":4,"y":48,"width":42,"height":14,"fontSizePt":13,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small","align":"center"},{"id":"size","type":"text","bindingKey":"variant.size","x":4,"y":64,"width":42,"height":8,"fontSizePt":8,"align":"center","condition":{"kind":"single","field":"variant.size","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("Barkod Ağırlıklı Küçük Etiket", "GARMENT_LABEL", 40m, 25m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":1,"y":1,"width":38,"height":16,"showHumanReadable":true,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}},{"id":"barcodeFallback","type":"barcode","bindingKey":"product.primaryBarcode","symbology":"EAN13","x":1,"y":1,"width":38,"height":16,"showHumanReadable":true,"condition":{"kind":"single","field":"variant.barcode","operator":"EMPTY"}},{"id":"sizeColor","type":"text","bindingKey":"variant.size","x":1,"y":18,"width":38,"height":6,"fontSizePt":6}]}
            """),
        new SystemLabelTemplate("Ayakkabı Kutusu Etiketi", "GARMENT_LABEL", 80m, 50m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"name","type":"text","bindingKey":"product.name","x":3,"y":3,"width":74,"height":10,"fontSizePt":9,"maxLines":1,"overflow":"shrink"},{"id":"size","type":"text","bindingKey":"variant.size","x":3,"y":14,"width":30,"height":22,"fontSizePt":24,"bold":true,"condition":{"kind":"single","field":"variant.size","operator":"HAS_VALUE"}},{"id":"color","type":"text","bindingKey":"variant.color","x":35,"y":14,"width":42,"height":10,"fontSizePt":10,"condition":{"kind":"single","field":"variant.color","operator":"HAS_VALUE"}},{"id":"sku","type":"text","bindingKey":"variant.sku","x":35,"y":25,"width":42,"height":8,"fontSizePt":8,"condition":{"kind":"single","field":"variant.sku","operator":"HAS_VALUE"}},{"id":"price","type":"price","x":35,"y":34,"width":42,"height":12,"fontSizePt":12,"currencySymbol":"₺","symbolPosition":"after","minorDisplay":"small"},{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":3,"y":37,"width":30,"height":0,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("Varyant Etiketi", "GARMENT_LABEL", 40m, 30m, "LANDSCAPE", false,
            """
            {"schemaVersion":1,"elements":[{"id":"sku","type":"text","bindingKey":"variant.sku","x":2,"y":2,"width":36,"height":7,"fontSizePt":7,"condition":{"kind":"single","field":"variant.sku","operator":"HAS_VALUE"}},{"id":"colorSize","type":"text","bindingKey":"variant.color","x":2,"y":10,"width":36,"height":7,"fontSizePt":7},{"id":"size","type":"text","bindingKey":"variant.size","x":2,"y":17,"width":36,"height":7,"fontSizePt":9,"bold":true},{"id":"barcode","type":"barcode","bindingKey":"variant.barcode","symbology":"EAN13","x":2,"y":25,"width":36,"height":0,"condition":{"kind":"single","field":"variant.barcode","operator":"HAS_VALUE"}}]}
            """),
        new SystemLabelTemplate("Bekletme Etiketi 58x40", "PRODUCT_LABEL", 58m, 40m, "LANDSCAPE", true,
            ParkedSaleLabelTemplate.SystemDesignJson,
            Purpose: "PARKED_SALE")
    };

    /// <summary>Inserts any missing catalog template for <paramref name="tenantId"/>; returns the count inserted.</summary>
    public static async Task<int> EnsureForTenantAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // Purposes that already have an active default (parked = Bekletme) — never steal one on re-seed.
        var purposesWithActiveDefault = (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT DISTINCT purpose FROM label_templates
            WHERE tenant_id=@TenantId AND purpose IS NOT NULL AND deleted_at IS NULL AND is_active=1 AND purpose_default=1
            """, new { TenantId = tenantId }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        // Loads the system templates this tenant already has at tenant level (branch_id NULL). The
        // insert below writes exactly these values: is_system 1, branch_id NULL. A row seeded here
        // therefore matches this filter on the next run and is not inserted twice.
        var existing = (await conn.QueryAsync<ExistingRow>(new CommandDefinition("""
            SELECT name AS Name, template_type AS TemplateType, is_default AS IsDefault, is_active AS IsActive
            FROM label_templates
            WHERE tenant_id=@TenantId AND branch_id IS NULL AND is_system=1 AND deleted_at IS NULL
            """, new { TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        // Tuple keys compare both strings ordinally. A template is treated as present only when
        // both its type and its exact name match; renaming a stock row makes the catalog entry
        // count as missing.
        var existingKeys = existing
            .Select(r => (r.TemplateType, r.Name))
            .ToHashSet();

        // Type-level defaults only — purpose defaults (parked default for its purpose) are not types.
        var typesWithActiveDefault = (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT DISTINCT template_type FROM label_templates
            WHERE tenant_id=@TenantId AND branch_id IS NULL AND deleted_at IS NULL AND is_active=1 AND is_default=1
            """, new { TenantId = tenantId }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        // Counts only rows actually inserted in this call. Existing matches are skipped and do not
        // add to it, so a fully seeded tenant returns 0.
        var inserted = 0;
        // On an empty tenant all 13 entries are inserted. Three type defaults are granted
        // (SHELF_LABEL, PRODUCT_LABEL, GARMENT_LABEL), plus one purpose default for PARKED_SALE.
        foreach (var template in All)
        {
            // Skip rule: a catalog entry already present for this tenant is left untouched. Its
            // flags, size and layout are not refreshed from the catalog.
            if (existingKeys.Contains((template.TemplateType, template.Name)))
                continue;

            // Type default is granted only for a purpose-less entry that asks for it, and only
            // when its type has no active default yet. The typesWithActiveDefault query does not
            // filter on is_system, so a tenant-made default also blocks it. Example: the Bekletme
            // entry has IsDefault true but a Purpose, so this is false. The PRODUCT_LABEL default
            // goes to "Barkodlu Standart Ürün Etiketi" instead.
            var isDefault = template.Purpose is null && template.IsDefault && !typesWithActiveDefault.Contains(template.TemplateType);
            // Same test on the purpose axis. A purpose entry becomes its purpose's default only if
            // no active, non-deleted row already has purpose_default=1 for that purpose. That
            // purpose query does not restrict branch_id.
            var isPurposeDefault = template.Purpose is not null && template.IsDefault && !purposesWithActiveDefault.Contains(template.Purpose);
            // Fixed values are written for every seeded row: schema_version 1, dpi 203, is_active
            // 1, and created_at and updated_at both set to now. The id is a ULID generated from
            // now. Each insert goes through tx, so with a transaction the whole seed commits or
            // rolls back together.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO label_templates
                 (id, tenant_id, branch_id, name, template_type, schema_version, width_mm, height_mm,
                  orientation, dpi, design_json, is_system, is_default, is_active, created_at, updated_at, purpose, purpose_default)
                VALUES
                 (@Id, @TenantId, NULL, @Name, @TemplateType, 1, @WidthMm, @HeightMm,
                  @Orientation, 203, @DesignJson, 1, @IsDefault, 1, @Now, @Now, @Purpose, @PurposeDefault)
                """, new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                template.Name,
                template.TemplateType,
                template.WidthMm,
                template.HeightMm,
                template.Orientation,
                template.DesignJson,
                IsDefault = isDefault ? 1 : 0,
                template.Purpose,
                PurposeDefault = isPurposeDefault ? 1 : 0,
                Now = now
            }, tx, cancellationToken: ct));
            // Records the grant at once so a later catalog entry of the same type cannot also
            // become default in this run. This keeps at most one new type default per type.
            if (isDefault) typesWithActiveDefault.Add(template.TemplateType);
            // Same bookkeeping for purpose defaults, keeping at most one new purpose default per
            // purpose within one call.
            if (isPurposeDefault && template.Purpose is not null) purposesWithActiveDefault.Add(template.Purpose);
            inserted++;
        }

        // The caller gets the number of new rows; 0 means every catalog entry was already present.
        return inserted;
    }

    /// <summary>
    /// Seeds every live tenant on one connection and returns the sum of the per-tenant insert
    /// counts. It returns 0 when there are no tenants or nothing was missing.
    /// </summary>
    public static async Task<int> EnsureForAllTenantsAsync(IDbConnection conn, DateTimeOffset now, CancellationToken ct)
    {
        // Tenants whose deleted_at is set are excluded. The full id list is read before seeding
        // starts, so the reader is finished before the insert commands run.
        var tenants = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM tenants WHERE deleted_at IS NULL", cancellationToken: ct))).ToList();
        var total = 0;
        // No transaction is passed, so each insert stands alone. If a tenant fails partway,
        // earlier rows stay and the exception ends the loop. A later run fills in only what is
        // still missing, because of the (TemplateType, Name) skip.
        foreach (var t in tenants)
            total += await EnsureForTenantAsync(conn, null, t, now, ct);
        // Total across all tenants, useful for logging how much a start-up pass actually added.
        return total;
    }
}
