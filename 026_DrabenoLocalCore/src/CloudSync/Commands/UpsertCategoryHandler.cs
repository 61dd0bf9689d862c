/*
 * Creates a category or updates an existing one from a cloud command, choosing the path by whether
 * a live row with that id exists for the tenant. Fields are normalized and validated before any
 * database read. An update demands an expected version, and a create does not. Both paths use the
 * catalog core methods, and the outcome is mapped with ChangeProductPriceHandler.Map, including
 * whether the category was created.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Products;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Kategori oluşturma/güncelleme (<c>UpsertCategory</c>). Mevcut kategori varsa
/// <c>expectedVersion</c> zorunlu (kayıp güncelleme koruması); yoksa oluşturma.
/// Alanlar <see cref="CatalogEndpointRouteBuilderExtensions.ValidateCategoryFields"/> ile doğrulanır;
/// güncellemede sortOrder yoksa mevcut korunur.
/// id bulut aggregate ya da komut id'sinden <see cref="Ulid.Derive"/> ile türetilir.
/// </summary>
public sealed class UpsertCategoryHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public UpsertCategoryHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "UpsertCategory";
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var payload = ctx.Payload;
        // The id is taken from "id" or "categoryId". When both are absent, it is derived from the
        // command id. Either way it must pass the ULID check below.
        var categoryId = ctx.AggregateId("id", "categoryId") ?? Ulid.Derive("CMD-CATEGORY", ctx.Command.CommandId);
        if (!Ulid.IsValid(categoryId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Kategori kimliği geçerli bir ULID olmalı.", false);

        // Only the name is trimmed, without turning it into null, so a blank name reaches
        // ValidateCategoryFields as an empty string.
        var name = CommandPayload.Str(payload, "name")?.Trim();
        var parentId = Normalize(CommandPayload.Str(payload, "parentId"));
        var color = Normalize(CommandPayload.Str(payload, "color"));
        var sortOrder = CommandPayload.Long(payload, "sortOrder");
        var invalid = CatalogEndpointRouteBuilderExtensions.ValidateCategoryFields(name, parentId, color, sortOrder);
        if (invalid is { } badField)
            return CommandOutcome.Failed(badField.Code, badField.Message, false);

        // The query skips soft-deleted rows. A category whose deleted_at is set therefore counts
        // as absent and goes down the create path.
        var current = await ctx.Connection.QuerySingleOrDefaultAsync<(long RowVersion, long SortOrder)?>(new CommandDefinition(
            "SELECT row_version AS \"RowVersion\", sort_order AS \"SortOrder\" FROM categories WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = categoryId, ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));

        CatalogEndpointRouteBuilderExtensions.CatalogCoreOutcome outcome;
        if (current is not null)
        {
            // RequiresExpectedVersion is false because a create needs none. The version is
            // demanded here only once an existing row is found.
            if (ctx.ExpectedVersion is not { } expectedVersion)
                return CommandOutcome.Failed("MISSING_EXPECTED_VERSION", "Mevcut kategori güncellemesinde expectedVersion zorunlu.", false);
            // A missing sortOrder keeps the stored one. For example, if the row has sort_order 5
            // and the payload omits the field, 5 is written back. A create instead passes the
            // possibly null sortOrder on unchanged.
            outcome = await CatalogEndpointRouteBuilderExtensions.UpdateCategoryCoreAsync(
                ctx.Connection, ctx.Tx, _dialect, ctx.Scope, categoryId, name!, parentId, color,
                sortOrder ?? current.Value.SortOrder, expectedVersion, ctx.Now, ct);
        }
        else
        {
            outcome = await CatalogEndpointRouteBuilderExtensions.CreateCategoryCoreAsync(
                ctx.Connection, ctx.Tx, _dialect, ctx.Scope, categoryId, name!, parentId, color, sortOrder, ctx.Now, ct);
        }
        return ChangeProductPriceHandler.Map(outcome, new { categoryId, created = current is null });
    }

    /// <summary>Boş ya da yalnız boşluksa null, aksi halde kırpılmış değer.</summary>
    private static string? Normalize(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
