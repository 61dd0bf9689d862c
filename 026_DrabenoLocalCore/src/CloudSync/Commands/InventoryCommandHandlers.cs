/*
 * Turns cloud inventory commands into local inventory writes on the command context's connection
 * and transaction. RecordStockEntryHandler checks its payload field by field and stops at the
 * first error. It then updates purchase prices and records a PURCHASE document.
 * CreateStockTransferHandler passes the payload to the stock-transfer core and lets
 * InventoryCommandMapping turn the core result into a CommandOutcome. Both handlers read ctx.Tx,
 * which throws InvalidOperationException when the context carries no transaction.
 */
namespace Drabeno.LocalCore.CloudSync.Commands;

using System.Data;
using System.Text.Json;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Warehouses;

internal static class InventoryCommandMapping
{
    public static readonly IReadOnlyList<string> StockCountModules = ["stok_sayim"];

    /// <summary>Çekirdek hatayı komut sonucuna çevirir: sürüm çakışması Conflict, NOT_FOUND
    /// içermeyen doğrulama hataları VALIDATION_ önekiyle, diğerleri kendi koduyla döner.</summary>
    public static CommandOutcome Fail(InventoryCoreFailure failure) => failure.Kind switch
    {
        InventoryCoreFailureKind.VersionConflict =>
            CommandOutcome.Conflict("ROW_VERSION_CONFLICT", failure.Message, failure.CurrentVersion),
        InventoryCoreFailureKind.Invalid when !failure.Code.Contains("NOT_FOUND", StringComparison.Ordinal) =>
            CommandOutcome.Failed("VALIDATION_" + failure.Code, failure.Message),
        _ => CommandOutcome.Failed(failure.Code, failure.Message),
    };

    /// <summary>
    /// Success is decided only by result.Failure. When it is null, Value is taken as present and
    /// passed to both projections: one gives the response body and the other the row version
    /// returned with Applied.
    /// </summary>
    public static CommandOutcome Map<T>(
        InventoryCoreResult<T> result,
        Func<T, object> applied,
        Func<T, long> version)
        where T : class
        => result.Failure is { } failure
            ? Fail(failure)
            : CommandOutcome.Applied(applied(result.Value!), version(result.Value!));

    /// <summary>
    /// Looks for the target id in the envelope first, then in the payload fields in the order
    /// given. The result comes back through out parameters, so a caller can return error as it is.
    /// </summary>
    public static bool TryAggregateId(CommandContext ctx, out string id, out CommandOutcome? error,
        params string[] payloadNames)
    {
        // A missing id becomes an empty string, so id is never null after the call; the value is
        // then judged only by Ulid.IsValid.
        id = ctx.AggregateId(payloadNames) ?? string.Empty;
        if (!Ulid.IsValid(id))
        {
            error = CommandOutcome.Failed("INVALID_PAYLOAD", "Hedef kimlik geçerli bir ULID olmalı.");
            return false;
        }

        error = null;
        return true;
    }
}

public sealed class RecordStockEntryHandler : ICommandHandler
{
    /// <summary>
    /// Used when the payload has no paymentMethod. It is passed to the document as it is, unlike
    /// BANK, which is renamed.
    /// </summary>
    private const string PaymentNone = "NONE";

    private readonly SqlDialect _dialect;

    public RecordStockEntryHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "RecordStockEntry";

    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var payload = ctx.Payload;
        // The value is normalised before the check, so " bank " becomes BANK and an absent field
        // becomes NONE.
        var paymentMethod = (CommandPayload.Str(payload, "paymentMethod") ?? PaymentNone).Trim().ToUpperInvariant();
        if (paymentMethod is not (PaymentNone or "CASH" or "BANK" or "CREDIT"))
            return CommandOutcome.Failed("VALIDATION_INVALID_PAYMENT_METHOD",
                "Desteklenmeyen ödeme yöntemi: " + paymentMethod);

        // A whitespace-only supplierId trims to empty, skips the ULID check and is turned into
        // null below, so it counts as no supplier.
        var supplierId = CommandPayload.Str(payload, "supplierId")?.Trim();
        if (supplierId is { Length: > 0 } && !Ulid.IsValid(supplierId))
            return CommandOutcome.Failed("VALIDATION_INVALID_SUPPLIER_ID", "Geçersiz tedarikçi kimliği.");
        if (string.IsNullOrEmpty(supplierId)) supplierId = null;
        // CREDIT is the only payment method that needs a supplier; the others accept a null
        // supplierId.
        if (paymentMethod == "CREDIT" && supplierId is null)
            return CommandOutcome.Failed("VALIDATION_SUPPLIER_REQUIRED",
                "Tedarikçiye açık girişte tedarikçi seçimi zorunludur.");

        // Unlike supplierId, an empty warehouseId stays an empty string. The scope step below
        // treats it as absent and keeps the caller's warehouse.
        var warehouseId = CommandPayload.Str(payload, "warehouseId")?.Trim();
        if (warehouseId is { Length: > 0 } && !Ulid.IsValid(warehouseId))
            return CommandOutcome.Failed("VALIDATION_INVALID_WAREHOUSE_ID", "Geçersiz depo kimliği.");

        // A blank note becomes null and later falls back to the default document note. Length is
        // checked after trimming, so 500 characters with spaces around them still pass.
        var note = CommandPayload.Str(payload, "note")?.Trim();
        if (note is { Length: 0 }) note = null;
        if (note?.Length > 500)
            return CommandOutcome.Failed("VALIDATION_INVALID_NOTE", "Not 500 karakteri geçemez.");

        // Every line is checked before anything is written. One bad line therefore rejects the
        // whole command with no price or document change.
        var lines = new List<CreatePosInventoryDocumentLineRequest>();
        var purchasePrices = new List<(string ProductId, long Price)>();
        foreach (var line in CommandPayload.Objects(payload, "lines"))
        {
            var productId = CommandPayload.Str(line, "productId")?.Trim();
            if (!Ulid.IsValid(productId))
                return CommandOutcome.Failed("VALIDATION_INVALID_PRODUCT_ID", "Satırda geçerli bir ürün kimliği zorunludur.");

            // Missing, zero and negative quantities are all rejected. The error text describes the
            // quantity as scaled by 1000.
            var quantity = CommandPayload.Long(line, "quantity");
            if (!quantity.HasValue || quantity.Value <= 0)
                return CommandOutcome.Failed("VALIDATION_INVALID_QUANTITY", "Satır miktarı pozitif olmalıdır (x1000).");

            // unitCost wins over unitCostMinor when both are present. A cost of zero is allowed,
            // and a line with no cost leaves that product's purchase price alone.
            var unitCost = CommandPayload.Long(line, "unitCost") ?? CommandPayload.Long(line, "unitCostMinor");
            if (unitCost.HasValue && unitCost.Value < 0)
                return CommandOutcome.Failed("VALIDATION_INVALID_UNIT_COST", "Alış fiyatı negatif olamaz.");

            // Lot/SKT taşıyan satırlar bu komutla kabul edilmez; lotlu mal kabulü
            // şubedeki lot kabul yolundan yapılır.
            if (!string.IsNullOrEmpty(CommandPayload.Str(line, "lotNo"))
                || !string.IsNullOrEmpty(CommandPayload.Str(line, "expiryDate")))
                return CommandOutcome.Failed("VALIDATION_LOT_NOT_SUPPORTED",
                    "Lot/SKT taşıyan satırlar RecordStockEntry ile kabul edilemez; " +
                    "lotlu mal kabulü şubedeki lot kabul yolundan yapılır.");

            // A missing variant is sent to the document as an empty string, not null.
            var variantId = CommandPayload.Str(line, "variantId")?.Trim() ?? string.Empty;
            lines.Add(new CreatePosInventoryDocumentLineRequest(productId!, quantity.Value, null, null, variantId));

            // Each costed line adds its own entry, so a product that appears on two lines gives
            // two price entries.
            if (unitCost.HasValue)
                purchasePrices.Add((productId!, unitCost.Value));
        }
        // A missing or empty lines array ends the command here, before any write.
        if (lines.Count == 0)
            return CommandOutcome.Failed("VALIDATION_DOCUMENT_EMPTY", "Stok girişi en az bir satır içermelidir.");

        // The with-expression copies the scope with the payload's warehouse, so both prices and
        // the document go to that warehouse. branchId in the result reports the same value.
        var accountScope = string.IsNullOrEmpty(warehouseId) ? ctx.Scope : ctx.Scope with { WarehouseId = warehouseId };
        // The document id is derived from the command id rather than newly generated, which ties
        // the document to this command. The Duplicate flag in the result comes from the document
        // state.
        var documentId = Ulid.Derive("CMD", ctx.Command.CommandId);

        // Birim maliyeti verilen satırların alış fiyatı aynı transaction içinde güncellenir.
        if (purchasePrices.Count > 0)
            await CatalogEndpointRouteBuilderExtensions.UpdatePurchasePricesInTransactionAsync(
                ctx.Connection, ctx.Tx, _dialect, accountScope, purchasePrices, ctx.Now, ct);

        // Filled in by ExecuteDocumentInTransactionAsync and read only to build the Applied
        // response.
        var document = new PosInventoryDocumentState();
        var failure = await PosInventoryDocumentEndpointRouteBuilderExtensions.ExecuteDocumentInTransactionAsync(
            ctx.Connection,
            ctx.Tx,
            _dialect,
            accountScope,
            "PURCHASE",
            paymentMethod == PaymentNone ? PaymentNone : LocalPaymentMethod(paymentMethod),
            supplierId,
            refundMethod: null,
            customerId: null,
            refundAmountMinor: null,
            documentId,
            note ?? "Merkezden stok girişi",
            lines,
            document,
            ctx.Now,
            ct);

        // Failures that are NotFound or whose code contains NOT_FOUND keep their code. Every other
        // code gets a VALIDATION_ prefix, so ABC is returned as VALIDATION_ABC.
        if (failure is not null)
            return failure.NotFound || failure.Code.Contains("NOT_FOUND", StringComparison.Ordinal)
                ? CommandOutcome.Failed(failure.Code, failure.Message)
                : CommandOutcome.Failed("VALIDATION_" + failure.Code, failure.Message);

        // No version is passed to Applied here, unlike the transfer handler, which returns the
        // transfer's version.
        return CommandOutcome.Applied(new
        {
            documentId,
            branchId = accountScope.WarehouseId,
            paymentMethod,
            supplierId,
            lineCount = document.LineCount,
            totalQuantity = document.TotalQuantity,
            totalCost = document.TotalCost,
            duplicate = document.Duplicate,
        });
    }

    /// <summary>BANK yerel kasada CARD olarak işlenir; diğer yöntemler aynen geçer.</summary>
    private static string LocalPaymentMethod(string wire) => wire == "BANK" ? "CARD" : wire;
}

public sealed class CreateStockTransferHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;

    public CreateStockTransferHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CreateStockTransfer";

    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // The transfer id comes from the envelope, then payload transferId, then id. It must be a
        // ULID before any other payload field is read.
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var transferId, out var error, "transferId", "id"))
            return error!;

        var payload = ctx.Payload;
        // Fields are passed on as raw strings, without trimming or checks. A line with no quantity
        // is sent as 0, and checking is left to CreateTransferCoreAsync.
        var request = new CreateStockTransferRequest(
            CommandPayload.Str(payload, "fromWarehouseId"),
            CommandPayload.Str(payload, "toWarehouseId"),
            CommandPayload.Str(payload, "toBranchId"),
            CommandPayload.Str(payload, "note"),
            CommandPayload.Objects(payload, "lines")
                .Select(l => new CreateStockTransferLineRequest(
                    CommandPayload.Str(l, "productId"),
                    CommandPayload.Str(l, "variantId"),
                    CommandPayload.Long(l, "quantity") ?? 0))
                .ToList());

        // Core failures go through InventoryCommandMapping.Fail. On success the response carries
        // the transfer's id, number, kind, status and duplicate flag, and the outcome carries its
        // version.
        return InventoryCommandMapping.Map(
            await StockTransferEndpointRouteBuilderExtensions.CreateTransferCoreAsync(
                ctx.Connection, ctx.Tx, _dialect, ctx.Scope, transferId, ctx.Command.CommandId,
                request, ctx.Now, ct),
            v => new { v.Id, v.DocumentNo, v.Kind, v.Status, v.Duplicate },
            v => v.Version);
    }
}
