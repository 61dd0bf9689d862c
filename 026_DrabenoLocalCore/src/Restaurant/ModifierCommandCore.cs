/*
 * Validates and writes tenant-scoped modifier groups and options, including each option's signed
 * recipe effects, then records a master-data event for the written row. Each upsert reads the
 * existing live row and checks the caller's expected version. It then merges the input over the
 * stored values: input wins, stored values fill gaps, and fixed defaults apply to new rows. After
 * validating, it inserts or updates and calls the matching Emit method with the same connection
 * and transaction. An option upsert first requires a live parent group and validates all effects,
 * including unit convertibility, before any write. The Emit methods re-read the row, deleted or
 * not, so the event reflects what was just stored.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Transactional core for modifier master-data commands. Connection/
/// transaction/scope are resolved and validated by the endpoint layer so this stays
/// pure and direct-testable on SQLite (catalog + master-data events co-reside here).
/// Commands are scope-safe: every UPDATE/INSERT carries tenant_id (relation existence
/// is validated first and reported as not-found).
/// </summary>
public static class ModifierCommandCore
{
    /// <summary>
    /// Allowed selection types. The input is trimmed and lowercased before the ordinal Contains
    /// check, so "Single " passes while "one" is rejected.
    /// </summary>
    private static readonly string[] SelectionTypes = ["single", "multiple"];

    /// <summary>
    /// Live group row as read before an upsert. Property names match the snake_case columns so
    /// Dapper can map them; integers and flags come back as long, and any nonzero flag is read as
    /// true.
    /// </summary>
    private sealed record GroupRow(
        string id, string name, string selection_type, long min_selection, long? max_selection,
        long tier, long is_global, long sort_order, long is_active, long row_version);

    /// <summary>
    /// Same shape as GroupRow plus is_deleted, which the event query computes from deleted_at (0
    /// live, 1 soft-deleted), so events can also be built for deleted groups.
    /// </summary>
    private sealed record GroupEventRow(
        string id, string name, string selection_type, long min_selection, long? max_selection,
        long tier, long is_global, long sort_order, long is_active, long row_version, long is_deleted);

    public static async Task<InventoryCoreResult<ModifierUpsertOutcome>> UpsertGroupAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string? groupId, ModifierGroupUpsertInput input, long? expectedVersion,
        DateTimeOffset now, CancellationToken ct)
    {
        // Label handed to CheckVersion together with the versions.
        const string group = "Modifiye grubu";
        // An empty groupId skips the lookup and means insert. A non-empty id that matches no live
        // row of this tenant also leaves r null, so the group is inserted under the caller's id.
        var r = string.IsNullOrEmpty(groupId) ? null : await conn.QuerySingleOrDefaultAsync<GroupRow>(new CommandDefinition(
            "SELECT id, name, selection_type, min_selection, max_selection, tier, is_global,\r\n       sort_order, is_active, row_version\r\n  FROM restaurant_modifier_groups\r\n WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = groupId, scope.TenantId }, tx, cancellationToken: ct));
        // A missing row is compared as version 0. A non-null result is a failure and is returned
        // as is, before any validation or write.
        var version = InventoryCoreHttp.CheckVersion(expectedVersion, r?.row_version ?? 0, group);
        if (version is not null) return version;

        // Input values override stored ones and stored ones fill gaps, so a partial update keeps
        // the old name. The merged name is trimmed before the required and 120-character checks.
        var name = (input.Name ?? r?.name)?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return InventoryCoreFailure.Invalid("Grup adı zorunludur.", "INVALID_NAME");
        if (name.Length > 120) return InventoryCoreFailure.Invalid("Grup adı 120 karakteri geçemez.", "INVALID_NAME");

        var selectionType = (input.SelectionType ?? r?.selection_type ?? "single").Trim().ToLowerInvariant();
        if (!SelectionTypes.Contains(selectionType))
            return InventoryCoreFailure.Invalid("Geçersiz seçim tipi.", "INVALID_SELECTION_TYPE");
        // Selection bounds merge the same way; a null max means no upper limit.
        var minSelect = input.MinSelect ?? (int)(r?.min_selection ?? 0);
        int? maxSelect = input.MaxSelect ?? (int?)r?.max_selection;
        // IsRequired, when set, overrides the merged minimum: true raises it to at least 1 (0
        // becomes 1, 2 stays 2), and false forces 0.
        if (input.IsRequired == true) minSelect = Math.Max(1, minSelect);
        else if (input.IsRequired == false) minSelect = 0;
        // Single selection stores max 1 and a min of 0 or 1, whatever was sent. Example: single
        // with min 3 and max 5 becomes min 1, max 1.
        if (selectionType == "single") { minSelect = minSelect >= 1 ? 1 : 0; maxSelect = 1; }
        if (minSelect < 0) return InventoryCoreFailure.Invalid("En az seçim negatif olamaz.", "INVALID_SELECTION");
        // A set max must be at least 1 and not below min. For example, multiple with min 3 and max
        // 2 is rejected, while min 3 with a null max passes.
        if (maxSelect is { } maxVal && (maxVal < 1 || minSelect > maxVal))
            return InventoryCoreFailure.Invalid("Seçim aralığı geçersiz.", "INVALID_SELECTION");
        // New groups default to tier 3; any merged value outside 1..3 is rejected.
        var tier = input.Tier ?? (int)(r?.tier ?? 3);
        if (tier is < 1 or > 3) return InventoryCoreFailure.Invalid("Katman 1, 2 veya 3 olmalıdır.", "INVALID_TIER");
        // For a new group (r null) the flag defaults to false.
        var isGlobal = input.IsGlobal ?? (r?.is_global ?? 0) != 0;
        var sortOrder = input.SortOrder ?? (int)(r?.sort_order ?? 0);
        // Without input.IsActive, != binds tighter than ??. A new group therefore compares null to
        // 0 and becomes active, while an existing group keeps its stored flag.
        var isActive = input.IsActive ?? r?.is_active != 0;

        // Insert versus update is decided only by whether a live row was found.
        var isInsert = r is null;
        var id = !string.IsNullOrEmpty(groupId) ? groupId! : Ulid.NewUlid(now);
        // The returned version predicts the stored one: 1 for an insert, matching the literal in
        // the INSERT, or the old version plus 1, matching row_version+1 in the UPDATE.
        var rowVersion = isInsert ? 1L : r!.row_version + 1;
        if (isInsert)
        {
            // Booleans are written as 0/1 integers, and created_at and updated_at both take now.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_modifier_groups\r\n (id, tenant_id, name, selection_type, min_selection, max_selection, tier, is_global,\r\n  sort_order, is_active, created_at, updated_at, row_version)\r\nVALUES\r\n (@Id, @TenantId, @Name, @SelectionType, @MinSelection, @MaxSelection, @Tier, @IsGlobal,\r\n  @SortOrder, @IsActive, @Now, @Now, 1)",
                new { Id = id, scope.TenantId, Name = name, SelectionType = selectionType, MinSelection = minSelect,
                    MaxSelection = maxSelect, Tier = tier, IsGlobal = isGlobal ? 1 : 0, SortOrder = sortOrder,
                    IsActive = isActive ? 1 : 0, Now = now }, tx, cancellationToken: ct));
        }
        else
        {
            // The UPDATE relies on the earlier read in this transaction for existence and version;
            // its WHERE matches only id and tenant.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_modifier_groups\r\n   SET name=@Name, selection_type=@SelectionType, min_selection=@MinSelection,\r\n       max_selection=@MaxSelection, tier=@Tier, is_global=@IsGlobal,\r\n       sort_order=@SortOrder, is_active=@IsActive, updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId, Name = name, SelectionType = selectionType, MinSelection = minSelect,
                    MaxSelection = maxSelect, Tier = tier, IsGlobal = isGlobal ? 1 : 0, SortOrder = sortOrder,
                    IsActive = isActive ? 1 : 0, Now = now }, tx, cancellationToken: ct));
        }
        // The event is emitted after the write with the same connection and transaction, so its
        // payload comes from the row as just stored.
        await EmitGroupEventAsync(conn, tx, dialect, scope, id, now, ct);
        // The second outcome value is null for groups; option upserts pass their group id there.
        return InventoryCoreResult<ModifierUpsertOutcome>.Ok(new ModifierUpsertOutcome(id, null, rowVersion, isInsert));
    }

    /// <summary>
    /// Publishes the current state of one group as a ModifierGroupUpserted event. The read ignores
    /// deleted_at, so it also serves soft-deleted groups, which are sent with is_deleted true and
    /// is_active false. An id with no row in this tenant emits nothing.
    /// </summary>
    public static async Task EmitGroupEventAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string groupId, DateTimeOffset now, CancellationToken ct)
    {
        var r = await conn.QuerySingleOrDefaultAsync<GroupEventRow>(new CommandDefinition(
            "SELECT id, name, selection_type, min_selection, max_selection, tier, is_global,\r\n       sort_order, is_active, row_version,\r\n       CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS is_deleted\r\n  FROM restaurant_modifier_groups WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = groupId, scope.TenantId }, tx, cancellationToken: ct));
        if (r is null) return;
        var deleted = r.is_deleted != 0;
        // The event version is the row's row_version. The payload's updated_at is the caller's
        // now, not the stored column.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "ModifierGroup", r.id, "ModifierGroupUpserted", r.row_version, new
            {
                id = r.id,
                name = r.name,
                selection_type = r.selection_type,
                min_selection = r.min_selection,
                max_selection = r.max_selection,
                // Compat for consumers that still read is_required only.
                is_required = r.min_selection >= 1,
                tier = r.tier,
                is_global = r.is_global != 0,
                sort_order = r.sort_order,
                is_active = r.is_active != 0 && !deleted,
                is_deleted = deleted,
                updated_at = now,
                updated_by_user_id = scope.UserId
            }, now, ct);
    }

    /// <summary>
    /// Option rows keep price_delta as a long, the minor-unit amount taken from PriceDeltaMinor;
    /// OptionEventRow adds the computed is_deleted flag.
    /// </summary>
    private sealed record OptionRow(string id, string group_id, string name, long price_delta, long is_default, long sort_order, long is_active, long row_version);
    private sealed record OptionEventRow(string id, string group_id, string name, long price_delta, long is_default, long sort_order, long is_active, long row_version, long is_deleted);
    /// <summary>
    /// One live recipe effect as sent in the option event: the signed quantity and the stored,
    /// uppercased unit.
    /// </summary>
    private sealed record EffectRow(string component_product_id, long quantity, string unit);

    public static async Task<InventoryCoreResult<ModifierUpsertOutcome>> UpsertOptionAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string groupId, string? optionId, ModifierOptionUpsertInput input, long? expectedVersion,
        DateTimeOffset now, CancellationToken ct)
    {
        // Label handed to CheckVersion.
        const string opt = "Modifiye opsiyonu";
        // The parent group must be live in this tenant; otherwise the call ends as not-found
        // before the option is read.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_modifier_groups WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = groupId, scope.TenantId }, tx, cancellationToken: ct));
        if (exists == 0) return InventoryCoreFailure.NotFound("Modifiye grubu bulunamadı.", "MODIFIER_GROUP_NOT_FOUND");

        // Same rule as for groups: a missing or unknown optionId leads to an insert, under the
        // caller's id when one is given.
        var r = string.IsNullOrEmpty(optionId) ? null : await conn.QuerySingleOrDefaultAsync<OptionRow>(new CommandDefinition(
            "SELECT id, group_id, name, price_delta, is_default, sort_order, is_active, row_version\r\n  FROM restaurant_modifier_options\r\n WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = optionId, scope.TenantId }, tx, cancellationToken: ct));
        // An existing option can't be edited through a different group, and the UPDATE below never
        // changes group_id.
        if (r is not null && !string.Equals(r.group_id, groupId, StringComparison.Ordinal))
            return InventoryCoreFailure.Invalid("Opsiyon başka bir gruba ait.", "MODIFIER_OPTION_GROUP_MISMATCH");
        // Checked after the group mismatch, so a wrong group is reported even when the version is
        // stale.
        var version = InventoryCoreHttp.CheckVersion(expectedVersion, r?.row_version ?? 0, opt);
        if (version is not null) return version;

        var name = (input.Name ?? r?.name)?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return InventoryCoreFailure.Invalid("Opsiyon adı zorunludur.", "INVALID_NAME");
        if (name.Length > 120) return InventoryCoreFailure.Invalid("Opsiyon adı 120 karakteri geçemez.", "INVALID_NAME");
        // New options default to a price delta of 0 and to not being the default. is_active falls
        // back the same way as for groups, so new options are active.
        var priceDelta = input.PriceDeltaMinor ?? r?.price_delta ?? 0L;
        var isDefault = input.IsDefault ?? (r?.is_default ?? 0) != 0;
        var sortOrder = input.SortOrder ?? (int)(r?.sort_order ?? 0);
        var isActive = input.IsActive ?? r?.is_active != 0;

        // Validate every effect and require that its unit converts onto the component's
        // stock base unit; otherwise reject with nothing persisted.
        var effects = input.RecipeEffects;
        if (effects is not null)
        {
            // Checks run in list order and stop at the first failure: valid ULID id, nonzero
            // signed quantity, non-blank unit, then a live product of this tenant.
            foreach (var e in effects)
            {
                if (!Ulid.IsValid(e.ComponentProductId))
                    return InventoryCoreFailure.Invalid("Malzeme kimliği geçersiz.", "INVALID_COMPONENT_ID");
                if (e.Quantity == 0)
                    return InventoryCoreFailure.Invalid("Etki miktarı 0 olamaz (işaretli: +ekle / −çıkar).", "INVALID_EFFECT_QTY");
                if (string.IsNullOrWhiteSpace(e.Unit))
                    return InventoryCoreFailure.Invalid("Etki birimi zorunludur.", "INVALID_EFFECT_UNIT");
                var exists2 = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM products WHERE id=@Cid AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Cid = e.ComponentProductId, scope.TenantId }, tx, cancellationToken: ct));
                if (exists2 == 0) return InventoryCoreFailure.NotFound("Malzeme (ürün) bulunamadı.", "COMPONENT_NOT_FOUND");
            }
            // Unit convertibility is checked only after every component is known to exist.
            var incompatible = await FindUnconvertibleEffectAsync(
                conn, tx, scope.TenantId,
                [.. effects.Select(e => (e.ComponentProductId, e.Unit))], ct);
            if (incompatible is not null)
                return InventoryCoreFailure.Invalid(incompatible, "UNIT_CONVERSION_UNSUPPORTED");
        }

        var isInsert = r is null;
        var id = !string.IsNullOrEmpty(optionId) ? optionId! : Ulid.NewUlid(now);
        var rowVersion = isInsert ? 1L : r!.row_version + 1;
        if (isInsert)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_modifier_options\r\n (id, tenant_id, group_id, name, price_delta, is_default, sort_order, is_active, created_at, updated_at, row_version)\r\nVALUES\r\n (@Id, @TenantId, @GroupId, @Name, @PriceDelta, @IsDefault, @SortOrder, @IsActive, @Now, @Now, 1)",
                new { Id = id, scope.TenantId, GroupId = groupId, Name = name, PriceDelta = priceDelta,
                    IsDefault = isDefault ? 1 : 0, SortOrder = sortOrder, IsActive = isActive ? 1 : 0, Now = now }, tx, cancellationToken: ct));
        }
        else
        {
            // Unlike the group UPDATE, this one also requires the option to be live.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_modifier_options\r\n   SET name=@Name, price_delta=@PriceDelta, is_default=@IsDefault, sort_order=@SortOrder,\r\n       is_active=@IsActive, updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = id, scope.TenantId, Name = name, PriceDelta = priceDelta, IsDefault = isDefault ? 1 : 0,
                    SortOrder = sortOrder, IsActive = isActive ? 1 : 0, Now = now }, tx, cancellationToken: ct));
        }
        // RecipeEffects null = no effect change; non-null = full replace
        // (soft-delete the option's effects, then insert the new ones).
        if (effects is not null)
        {
            // Full replace: all live effects of the option are soft-deleted first, then the new
            // list is inserted. An empty list therefore clears the effects, while a null list
            // skips this block.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_modifier_recipe_effects SET deleted_at=@Now, updated_at=@Now WHERE option_id=@OptionId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { OptionId = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
            foreach (var e in effects)
            {
                // Each effect gets its own new id and effect_type 'delta'. The unit is stored
                // trimmed and uppercased, and the quantity keeps its sign.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO restaurant_modifier_recipe_effects\r\n (id, tenant_id, option_id, component_product_id, quantity, unit, effect_type, created_at, updated_at)\r\nVALUES\r\n (@Id, @TenantId, @OptionId, @Cid, @Quantity, @Unit, 'delta', @Now, @Now)",
                    new { Id = Ulid.NewUlid(now), scope.TenantId, OptionId = id, Cid = e.ComponentProductId, e.Quantity, Unit = e.Unit.Trim().ToUpperInvariant(), Now = now }, tx, cancellationToken: ct));
            }
        }
        // Emitted after the effect rows are replaced, so the payload lists the new effects.
        await EmitOptionEventAsync(conn, tx, dialect, scope, id, now, ct);
        return InventoryCoreResult<ModifierUpsertOutcome>.Ok(new ModifierUpsertOutcome(id, groupId, rowVersion, isInsert));
    }

    /// <summary>
    /// Publishes one option's current state, including its live effects, as a
    /// ModifierOptionUpserted event. Like the group emitter, it reads soft-deleted rows too and
    /// marks them inactive and deleted; an unknown id emits nothing.
    /// </summary>
    public static async Task EmitOptionEventAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string optionId, DateTimeOffset now, CancellationToken ct)
    {
        var r = await conn.QuerySingleOrDefaultAsync<OptionEventRow>(new CommandDefinition(
            "SELECT id, group_id, name, price_delta, is_default, sort_order, is_active, row_version,\r\n       CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS is_deleted\r\n  FROM restaurant_modifier_options WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = optionId, scope.TenantId }, tx, cancellationToken: ct));
        if (r is null) return;
        var optionDeleted = r.is_deleted != 0;
        // Include the option's live recipe effects in the event payload.
        var effects = (await conn.QueryAsync<EffectRow>(new CommandDefinition(
            "SELECT component_product_id, quantity, unit\r\n  FROM restaurant_modifier_recipe_effects\r\n WHERE option_id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL\r\n ORDER BY component_product_id",
            new { Id = optionId, scope.TenantId }, tx, cancellationToken: ct))).ToList();
        // Effects were read ordered by component id, so the list order in the payload doesn't
        // depend on insert order.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "ModifierOption", r.id, "ModifierOptionUpserted", r.row_version, new
            {
                id = r.id,
                group_id = r.group_id,
                name = r.name,
                price_delta = r.price_delta,
                is_default = r.is_default != 0,
                sort_order = r.sort_order,
                is_active = r.is_active != 0 && !optionDeleted,
                is_deleted = optionDeleted,
                recipe_effects = effects.Select(e => new { component_product_id = e.component_product_id, quantity = e.quantity, unit = e.unit }).ToList(),
                updated_at = now,
                updated_by_user_id = scope.UserId
            }, now, ct);
    }

    /// <summary>
    /// First modifier effect the unit module cannot convert onto its component's stock
    /// base unit, as a user-facing message; null when all convert.
    /// </summary>
    internal static async Task<string?> FindUnconvertibleEffectAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId,
        IReadOnlyList<(string ComponentProductId, string Unit)> effects, CancellationToken ct)
    {
        // An empty list returns null without touching the database.
        if (effects.Count == 0) return null;
        // Stock info is loaded once for the distinct component ids, so a repeated component costs
        // a single lookup.
        var info = await RecipeService.LoadStockInfoAsync(conn, tx, tenantId,
            [.. effects.Select(e => e.ComponentProductId).Distinct(StringComparer.Ordinal)], ct);
        foreach (var (cid, unit) in effects)
        {
            if (!info.TryGetValue(cid, out var meta)) continue; // not-found is validated earlier
            // The effect unit is normalized and a fixed amount is converted onto the product's
            // stock unit using its unit bridges; only a null result matters. The first failing
            // effect in list order produces the message, and later ones are not checked.
            var amount = UnitConversion.Normalize(unit);
            if (UnitConversion.TryConvert(1000L, amount, meta.Unit, meta.Bridges) is null)
                return $"'{meta.Name}' için {amount} → {meta.Unit} birim dönüşümü tanımlı değil. " +
                    $"Etkiyi {meta.Unit} ile uyumlu bir birimle girin ya da ürün için birim köprüsü ekleyin.";
        }
        // Every effect either converted or was skipped as unknown.
        return null;
    }
}
