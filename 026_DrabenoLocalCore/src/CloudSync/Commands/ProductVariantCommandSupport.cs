/*
 * Reconciles the variants list of a product create or update command against the product's stored,
 * non-deleted variant rows, inside the command's transaction. Incoming entries are normalized,
 * then matched to a stored row by variantId or else by their color/size pair. Matched rows are
 * updated only when a field differs, unmatched entries go together to the writer's insert, and
 * stored rows left unmatched are deactivated. Writer errors and detected conflicts come back as a
 * failed outcome, and when anything changed a parent product update is emitted under a key built
 * from the command id and the change count.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// product.create/update paylarındaki opsiyonel `variants` dizisini, ürünle aynı transaction içinde
/// uzlaştırır.
/// </summary>
internal static class ProductVariantCommandSupport
{
    /// <summary>
    /// Only checks that the payload carries a variants property, which decides whether
    /// reconciliation is worth running.
    /// </summary>
    internal static bool HasVariants(JsonElement payload) =>
        CommandPayload.TryProp(payload, "variants", out _);

    /// <summary>
    /// Returns null when reconciliation went through, or a failed outcome with a code and message
    /// for the first conflict found.
    /// </summary>
    internal static async Task<CommandOutcome?> ReconcileAsync(
        CommandContext ctx, SqlDialect dialect, string productId, CancellationToken ct)
    {
        var lines = new List<ProductVariantWriter.Line>();
        // Kept parallel to lines so index i of the normalized list can be paired with its incoming
        // variantId; this relies on Normalize keeping count and order.
        var lineIds = new List<string?>();
        foreach (var v in CommandPayload.Objects(ctx.Payload, "variants"))
        {
            // A missing color or size becomes an empty string, a missing isActive means active,
            // and an empty array is passed as the last argument.
            lines.Add(new ProductVariantWriter.Line(
                CommandPayload.Str(v, "color") ?? string.Empty,
                CommandPayload.Str(v, "size") ?? string.Empty,
                CommandPayload.Str(v, "sku"),
                CommandPayload.Long(v, "salePrice"),
                CommandPayload.Long(v, "purchasePrice"),
                CommandPayload.Bool(v, "isActive") ?? true,
                Array.Empty<string>()));
            lineIds.Add(CommandPayload.Str(v, "variantId"));
        }

        IReadOnlyList<ProductVariantWriter.Line> prepared;
        // Normalization errors turn into a failed outcome carrying the writer's own code and
        // message.
        try { prepared = ProductVariantWriter.Normalize(lines); }
        catch (ProductVariantWriteException ex) { return CommandOutcome.Failed(ex.Code, ex.Message); }

        var existing = (await ctx.Connection.QueryAsync<ExistingVariant>(new CommandDefinition(
            """
            SELECT id AS Id, color AS Color, size AS Size, variant_sku AS Sku, sale_price AS SalePrice,
                   purchase_price AS PurchasePrice, is_active AS IsActive
              FROM product_variants
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
            """,
            new { ctx.Scope.TenantId, ProductId = productId },
            transaction: ctx.Tx, cancellationToken: ct))).ToList();
        // ToDictionary throws on duplicate keys, so both maps assume stored non-deleted rows have
        // unique ids and unique color/size pairs.
        var byId = existing.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var byCombo = existing.ToDictionary(e => e.Color + "\u0001" + e.Size, StringComparer.Ordinal);

        var referenced = new HashSet<string>(StringComparer.Ordinal);
        var toCreate = new List<ProductVariantWriter.Line>();
        var changed = 0;

        try
        {
            for (var i = 0; i < prepared.Count; i++)
            {
                var line = prepared[i];
                var incomingId = lineIds[i];

                ExistingVariant? match = null;
                // An explicit id wins over the color/size pair; an id that matches no stored row
                // falls back to the pair lookup.
                if (!string.IsNullOrWhiteSpace(incomingId) && byId.TryGetValue(incomingId.Trim(), out var byIdMatch))
                {
                    match = byIdMatch;
                }
                else if (byCombo.TryGetValue(line.Color + "\u0001" + line.Size, out var byComboMatch))
                {
                    match = byComboMatch;
                }

                if (match is null)
                {
                    toCreate.Add(line);
                    continue;
                }

                // Two incoming entries resolving to the same stored row, for example one by id and
                // another by that row's pair, fail the whole command.
                if (!referenced.Add(match.Id))
                    return CommandOutcome.Failed("VARIANT_COMBINATION_DUPLICATE",
                        "Aynı varyant istekte birden fazla kez geçiyor: " + ProductVariantWriter.Format(line.Color, line.Size) + ".");

                var combo = line.Color + "\u0001" + line.Size;
                // Catches an entry matched by id whose new color/size pair is already held by a
                // different stored row.
                if (byCombo.TryGetValue(combo, out var sameCombo) && !string.Equals(sameCombo.Id, match.Id, StringComparison.Ordinal))
                    return CommandOutcome.Failed("VARIANT_ALREADY_EXISTS",
                        "Bu renk/beden kombinasyonu zaten tanımlı: " + ProductVariantWriter.Format(line.Color, line.Size) + ".");

                // A null SKU skips the check, and an unchanged SKU needs no query; otherwise any
                // other non-deleted variant of the tenant holding that SKU blocks the change.
                if (line.Sku is not null && !string.Equals(line.Sku, match.Sku, StringComparison.Ordinal))
                {
                    var skuConflict = await ctx.Connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM product_variants WHERE tenant_id=@TenantId AND variant_sku=@Sku AND id<>@Id AND deleted_at IS NULL",
                        new { ctx.Scope.TenantId, Sku = line.Sku, match.Id },
                        transaction: ctx.Tx, cancellationToken: ct));
                    if (skuConflict > 0)
                        return CommandOutcome.Failed("SKU_ALREADY_EXISTS", line.Sku + " SKU'su zaten kullanılıyor.");
                }

                // Stored is_active is an integer where any nonzero value counts as active.
                var same = string.Equals(match.Color, line.Color, StringComparison.Ordinal)
                    && string.Equals(match.Size, line.Size, StringComparison.Ordinal)
                    && string.Equals(match.Sku, line.Sku, StringComparison.Ordinal)
                    && match.SalePrice == line.SalePrice
                    && match.PurchasePrice == line.PurchasePrice
                    && (match.IsActive != 0) == line.Active;
                // Unchanged rows are left alone, so their updated_at and row_version stay put and
                // they add nothing to the change count.
                if (!same)
                {
                    await ctx.Connection.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE product_variants
                           SET color=@Color, size=@Size, variant_sku=@Sku, sale_price=@SalePrice, purchase_price=@PurchasePrice,
                               is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                         WHERE id=@Id AND tenant_id=@TenantId
                        """,
                        new
                        {
                            match.Id, ctx.Scope.TenantId, line.Color, line.Size, line.Sku,
                            line.SalePrice, line.PurchasePrice, IsActive = line.Active ? 1 : 0, ctx.Now,
                        },
                        transaction: ctx.Tx, cancellationToken: ct));
                    changed++;
                }
            }

            // New variants are inserted only after every matched entry has passed its checks.
            var created = await ProductVariantWriter.InsertAsync(ctx.Connection, ctx.Tx,
                ctx.Scope.TenantId, productId, toCreate, ctx.Now, ct);
            changed += created.Count;
        }
        catch (ProductVariantWriteException ex)
        {
            return CommandOutcome.Failed(ex.Code, ex.Message);
        }

        // İstekte geçmeyen mevcut varyantlar silinmez, kapatılır (soft; geçmiş satış referansı korunur).
        var toDeactivate = existing
            .Where(e => !referenced.Contains(e.Id) && e.IsActive != 0)
            .Select(e => e.Id)
            .ToList();
        // Only rows that were active and unreferenced are collected, so already inactive rows are
        // neither rewritten nor counted.
        if (toDeactivate.Count > 0)
        {
            await ctx.Connection.ExecuteAsync(new CommandDefinition(
                "UPDATE product_variants SET is_active=0, updated_at=@Now, row_version=row_version + 1 WHERE tenant_id=@TenantId AND id IN @Ids",
                new { ctx.Scope.TenantId, Ids = toDeactivate, ctx.Now },
                transaction: ctx.Tx, cancellationToken: ct));
            changed += toDeactivate.Count;
        }

        if (changed > 0)
        {
            // The key encodes command id and change count; for command "abc" with two updates, one
            // insert and one deactivation it is "CMD:abc:4".
            await ProductVariantEndpointRouteBuilderExtensions.EmitParentProductUpdatedAsync(
                ctx.Connection, ctx.Tx, dialect, ctx.Scope, productId,
                $"CMD:{ctx.Command.CommandId}:{changed}", ctx.Now, ct);
        }

        return null;
    }

    /// <summary>
    /// IsActive is read as long to match the integer column.
    /// </summary>
    private sealed record ExistingVariant(string Id, string Color, string Size, string? Sku,
        long? SalePrice, long? PurchasePrice, long IsActive);
}
