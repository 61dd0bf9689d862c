/*
 * Command handlers that turn synced catalog commands into catalog changes. Each one reads its JSON
 * payload, checks the required fields and then calls the static core methods on
 * CatalogEndpointRouteBuilderExtensions, using the connection and transaction carried by the
 * CommandContext. ChangeProductPriceHandler.Map turns each core outcome code into an Applied,
 * Conflict or Failed CommandOutcome, and all four handlers here use it. A price change whose
 * effective time lies in the future is not applied. It is stored as a price_schedules row after a
 * row_version check. Product creation can be repeated safely: without a payload id, the product id
 * comes from the command id, and an existing row counts as already applied.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Services.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class AddProductBarcodeHandler(SqlDialect dialect) : ICommandHandler
{
    public string CommandType => "AddProductBarcode";
    /// <summary>
    /// No expected version is needed here, and none is handed to the core call.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        var productId = ctx.AggregateId("productId", "id");
        // A blank or missing product id fails before any database work.
        if (string.IsNullOrWhiteSpace(productId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "productId zorunlu.");

        // barcode, isPrimary and packSize are passed through as read and may be null. origin falls
        // back to SYNC when the payload omits it.
        var (outcome, added) = await CatalogEndpointRouteBuilderExtensions.AddProductBarcodeCoreAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, productId,
            CommandPayload.Str(p, "barcode"),
            CommandPayload.Bool(p, "isPrimary"),
            CommandPayload.Long(p, "packSize"),
            ctx.Now, ct,
            CommandPayload.Str(p, "origin") ?? "SYNC");

        // added may be null, so its fields are read with null-conditional access. Map uses this
        // object only when the code is OK.
        return ChangeProductPriceHandler.Map(outcome,
            new { productId, id = added?.Id, barcode = added?.Barcode, isPrimary = added?.IsPrimary, packSizeUnits = added?.PackSizeUnits });
    }
}

public sealed class RemoveProductBarcodeHandler(SqlDialect dialect) : ICommandHandler
{
    public string CommandType => "RemoveProductBarcode";
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        var productId = ctx.AggregateId("productId", "id");
        if (string.IsNullOrWhiteSpace(productId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "productId zorunlu.");

        // The value is trimmed before the blank check, so a barcodeId made only of spaces is
        // rejected as missing.
        var barcodeId = CommandPayload.Str(p, "barcodeId")?.Trim();
        if (string.IsNullOrWhiteSpace(barcodeId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "barcodeId zorunlu.");

        var outcome = await CatalogEndpointRouteBuilderExtensions.RemoveProductBarcodeCoreAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, productId, barcodeId, ctx.Now, ct);

        return ChangeProductPriceHandler.Map(outcome, new { productId, barcodeId });
    }
}

public sealed class ChangeProductPriceHandler(SqlDialect dialect) : ICommandHandler
{
    public string CommandType => "ChangeProductPrice";
    /// <summary>
    /// The price change is compared against the product's row_version, so a version is required.
    /// </summary>
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        var productId = ctx.AggregateId("productId", "id");
        if (string.IsNullOrWhiteSpace(productId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "productId zorunlu.");

        // Either newPrice or newPriceMinor is accepted, and newPrice wins when both are present.
        // If neither is present, the command fails.
        var newPrice = CommandPayload.Long(p, "newPrice") ?? CommandPayload.Long(p, "newPriceMinor");
        if (newPrice is null)
            return CommandOutcome.Failed("INVALID_PAYLOAD", "newPrice zorunlu.");

        // Kind is lowercased and scope is uppercased, so " Sale " matches "sale". The defaults are
        // sale and CENTRAL. A missing variantId becomes the empty string rather than null.
        var priceKind = (CommandPayload.Str(p, "priceKind") ?? "sale").Trim().ToLowerInvariant();
        var priceScope = (CommandPayload.Str(p, "scope") ?? "CENTRAL").Trim().ToUpperInvariant();
        var variantId = CommandPayload.Str(p, "variantId")?.Trim() ?? string.Empty;
        // The value is read without a null check; this handler declares RequiresExpectedVersion as
        // true.
        var expected = ctx.ExpectedVersion!.Value;

        // Zaman damgalı iş emri: yürürlük zamanı gelecekteyse programlanır.
        var effectiveAt = ctx.Command.EffectiveAt ?? CommandPayload.Time(p, "effectiveAt");
        // The command's own EffectiveAt takes precedence over the payload field. Only a strictly
        // later time is scheduled: with now at 12:00, 12:05 goes to ScheduleAsync, while 12:00 or
        // 11:59 is applied at once.
        if (effectiveAt is { } at && at > ctx.Now)
            return await ScheduleAsync(ctx, productId, variantId, priceScope, priceKind,
                newPrice.Value, expected, at, ct);

        var outcome = await CatalogEndpointRouteBuilderExtensions.ChangeProductPriceCoreAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, productId, variantId, priceScope, priceKind,
            newPrice.Value, expected, "BACKOFFICE_COMMAND", ctx.Now, ct);

        // scheduled=false marks an immediate change and sets it apart from the result built in
        // ScheduleAsync.
        return Map(outcome, new { productId, variantId, priceKind, priceScope, newPrice, scheduled = false });
    }

    /// <summary>Zaman damgalı fiyat komutu: price_schedules tablosuna programlanır.</summary>
    private async Task<CommandOutcome> ScheduleAsync(CommandContext ctx, string productId, string variantId,
        string priceScope, string priceKind, long newPrice, long expected, DateTimeOffset effectiveAt,
        CancellationToken ct)
    {
        // Kind and scope are checked only on this path; the immediate path passes them to the core
        // without checking them here. Allowed kinds are sale, second_sale and purchase. Allowed
        // scopes are CENTRAL and BRANCH.
        if (priceKind is not ("sale" or "second_sale" or "purchase")
            || priceScope is not ("CENTRAL" or "BRANCH"))
            return CommandOutcome.Failed("UNSUPPORTED_PRICE_KIND",
                $"Desteklenmeyen fiyat türü/kapsamı: {priceKind}/{priceScope}");

        // Soft-deleted products, where deleted_at is set, count as not found. The expected version
        // is checked against the current row at scheduling time.
        var current = await ctx.Connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT row_version FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = productId, ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));
        if (current is null)
            return CommandOutcome.Failed("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
        // A mismatch returns a conflict that carries the current stored version.
        if (current != expected)
            return CommandOutcome.Conflict(
                "ROW_VERSION_CONFLICT", "Ürün sürümü değişti; programlama reddedildi.", current);

        // Kimlik komuttan türeyen deterministiktir: tekrar gönderilirse farklı bir kayıt üretmez.
        var scheduleId = Ulid.Derive("PRICE-SCHEDULE", ctx.Command.CommandId);
        // Only the schedule row is written, and the products row and its row_version are left
        // alone. The version reported back is therefore the one just read. Both times are stored
        // in UTC.
        await ctx.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO price_schedules
             (id, tenant_id, branch_id, product_id, variant_id, price_kind, price_scope, new_price, effective_at, command_id, status, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @ProductId, @VariantId, @PriceKind, @PriceScope, @NewPrice, @EffectiveAt, @CommandId, 'SCHEDULED', @Now)
            """,
            new
            {
                Id = scheduleId, ctx.Scope.TenantId, ctx.Scope.BranchId, ProductId = productId,
                VariantId = variantId, PriceKind = priceKind, PriceScope = priceScope, NewPrice = newPrice,
                EffectiveAt = effectiveAt.ToUniversalTime(), CommandId = ctx.Command.CommandId,
                Now = ctx.Now.ToUniversalTime()
            }, ctx.Tx, cancellationToken: ct));

        return CommandOutcome.Applied(
            new { productId, variantId, priceKind, priceScope, newPrice = newPrice, scheduled = true,
                  scheduleId, effectiveAt }, current);
    }

    /// <summary>
    /// Shared translation of core outcomes. OK becomes Applied with the core's version and the
    /// given result. ROW_VERSION_CONFLICT becomes Conflict. Any other code becomes a failure that
    /// carries the core's code and message unchanged.
    /// </summary>
    internal static CommandOutcome Map(CatalogEndpointRouteBuilderExtensions.CatalogCoreOutcome outcome,
        object? appliedResult) => outcome.Code switch
        {
            "OK" => CommandOutcome.Applied(appliedResult, outcome.Version),
            "ROW_VERSION_CONFLICT" => CommandOutcome.Conflict("ROW_VERSION_CONFLICT", outcome.Message, outcome.Version),
            _ => CommandOutcome.Failed(outcome.Code, outcome.Message)
        };
}

/// <summary>Merkezden (Backoffice) gelen ürün kaydı komutu.</summary>
public sealed class CreateProductHandler(SqlDialect dialect) : ICommandHandler
{
    public string CommandType => "CreateProduct";
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        // Without an id in the payload, the product id is derived from the command id, so
        // resending the same command targets the same product.
        var productId = ctx.AggregateId("id", "productId") ?? Ulid.Derive("CMD-PRODUCT", ctx.Command.CommandId);
        // This covers both an id given in the payload and the derived one.
        if (!Ulid.IsValid(productId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Ürün kimliği geçerli bir ULID olmalı.");

        // Tekrar: aynı ürün zaten oluşturulmuşsa komut uygulanmış demektir.
        var existing = await ctx.Connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT row_version FROM products WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = productId, ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));
        // The lookup ignores deleted_at, so a soft-deleted product with this id also counts as
        // already created. It is reported as Applied with its stored version.
        if (existing is not null)
            return CommandOutcome.Applied(new { productId, existed = true }, existing);

        // Barkodlar: nesne listesi ya da eski sözleşmedeki metin listesi.
        var (primary, extraBarcodes) = ReadBarcodes(p);

        // CENTRAL_CATALOG is rewritten to MANUAL. A missing source stays null in the request but
        // is passed as MANUAL to the core call.
        var source = CommandPayload.Str(p, "productSource")?.Trim().ToUpperInvariant();
        if (source == "CENTRAL_CATALOG") source = "MANUAL";

        // Missing numeric fields default to zero and unit defaults to ADET. Barcodes is left null
        // because the extra barcodes are passed separately as extraBarcodes.
        var request = new CreateCatalogProductRequest(
            Name: CommandPayload.Str(p, "name") ?? string.Empty,
            CategoryId: CommandPayload.Str(p, "categoryId"),
            Unit: CommandPayload.Str(p, "unit") ?? "ADET",
            IsWeighted: CommandPayload.Bool(p, "isWeighted") ?? false,
            ScalePlu: CommandPayload.Str(p, "scalePlu"),
            PurchasePrice: CommandPayload.Long(p, "purchasePrice") ?? 0,
            SalePrice: CommandPayload.Long(p, "salePrice") ?? 0,
            VatRateBp: CommandPayload.Int(p, "vatRateBp") ?? 0,
            TaxMode: CommandPayload.Str(p, "taxMode") ?? "inclusive",
            Barcode: primary,
            CriticalStock: CommandPayload.Long(p, "criticalStock") ?? 0,
            OpeningStock: CommandPayload.Long(p, "openingStock") ?? 0,
            SecondSalePrice: CommandPayload.Long(p, "secondSalePrice"),
            ExpiryDate: CommandPayload.Str(p, "expiryDate"),
            "BACKOFFICE_COMMAND",
            StockCode: CommandPayload.Str(p, "stockCode"),
            ProductSource: source,
            IsDomestic: CommandPayload.Bool(p, "isDomestic") ?? false,
            Barcodes: null,
            BarcodeOrigin: CommandPayload.Str(p, "barcodeOrigin") ?? "SYNC",
            ScalePrefix: CommandPayload.Str(p, "scalePrefix"),
            ScalePluAuto: CommandPayload.Bool(p, "scalePluAuto") ?? false);

        // Validation runs before any write. A non-null result ends the command with its code and
        // message.
        var validation = CatalogEndpointRouteBuilderExtensions.ValidateProductForCommand(request);
        if (validation is { } v)
            return CommandOutcome.Failed(v.Code, v.Message);

        var outcome = await CatalogEndpointRouteBuilderExtensions.CreateProductCoreAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, productId, request,
            source ?? "MANUAL",
            verifiedCentralProductId: null, ctx.Now, ct, extraBarcodes: extraBarcodes);

        // A core result of BARCODE_RACE_EXISTING is reported as a BARCODE_ALREADY_EXISTS failure.
        if (outcome.Code == "BARCODE_RACE_EXISTING")
            return CommandOutcome.Failed("BARCODE_ALREADY_EXISTS", "Bu barkod zaten kullanılıyor.");

        // Varyantlı ürünlerde varyantlar da uzlaştırılır.
        if (outcome.Success && ProductVariantCommandSupport.HasVariants(p))
        {
            // Variants are reconciled only after a successful create. A non-null result from
            // reconciliation is returned in place of the normal outcome.
            var variantFail = await ProductVariantCommandSupport.ReconcileAsync(ctx, dialect, productId, ct);
            if (variantFail is not null) return variantFail;
        }
        return ChangeProductPriceHandler.Map(outcome, new { productId, existed = false });
    }

    /// <summary>
    /// Merkez iki sözleşme de gönderir: <c>barcodes</c> nesne listesi ya da
    /// eski <c>barcode</c> + <c>barcodes</c> metin listesi (birincil + ek).
    /// </summary>
    internal static (string? Primary, IReadOnlyList<CatalogBarcodeInput> Extra) ReadBarcodes(JsonElement p)
    {
        // A top-level barcode is taken as primary first, so object entries flagged isPrimary then
        // go to the extras.
        string? primary = CommandPayload.Str(p, "barcode")?.Trim();
        var extra = new List<CatalogBarcodeInput>();

        var objects = CommandPayload.Objects(p, "barcodes");
        // A non-empty object list wins. Otherwise barcodes is read as the legacy string list, and
        // each entry gets no pack size and origin SYNC.
        if (objects.Count > 0)
        {
            foreach (var el in objects)
            {
                var bc = CommandPayload.Str(el, "barcode")?.Trim();
                if (string.IsNullOrEmpty(bc)) continue;
                // Only the first flagged entry becomes primary, and later flagged entries are kept
                // as extras.
                if (primary is null && CommandPayload.Bool(el, "isPrimary") == true) { primary = bc; continue; }
                extra.Add(new CatalogBarcodeInput(bc,
                    CommandPayload.Long(el, "packSize"),
                    CommandPayload.Str(el, "origin") ?? "SYNC"));
            }
        }
        else
            extra.AddRange(CommandPayload.StrList(p, "barcodes").Select(
                s => new CatalogBarcodeInput(s.Trim(), null, "SYNC")));

        // If there is still no primary, the first extra is promoted. For example, unflagged
        // objects A and B with no top-level barcode give primary A and extras [B].
        if (primary is null && extra.Count > 0)
        {
            primary = extra[0].Barcode;
            extra.RemoveAt(0);
        }
        // This drops copies of the primary and blank entries, which the legacy list can hold after
        // trimming. For example, barcode X with the list [X, Y] leaves the extras as [Y].
        extra.RemoveAll(e => e.Barcode == primary || string.IsNullOrEmpty(e.Barcode));
        // An empty primary is returned as null.
        return (string.IsNullOrEmpty(primary) ? null : primary, extra);
    }
}
