/*
 * Holds command handlers that turn cloud-sync payloads into calls on local restaurant services.
 * The QR self-order and service-call handlers rebuild request records from JSON and call
 * RestaurantQrEndpoints, which return an HTTP IResult. ToOutcome then converts that IResult into a
 * CommandOutcome by status code and response body. The recipe publish, recipe deactivate and
 * modifier-group upsert handlers call core services instead. They translate the resulting
 * InventoryCoreResult through RecipeCommandMapping, so all three report failures with the same
 * code rules.
 */
using System.Text.Json;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Warehouses;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Places a customer QR order from a cloud command by replaying the payload through the same
/// self-order path used for token requests.
/// </summary>
public sealed class QrSelfOrderCommandHandler : ICommandHandler
{
    /// <summary>Masa zorunluluğu hatası masasız gelen bir siparişte dönerse ekranda
    /// teknik mesaj yerine bu düzgün metin gösterilir.</summary>
    public const string CloudOutdatedCode = "CLOUD_OUTDATED";
    public const string CloudOutdatedMessage = "Mağaza sistemi güncelleniyor; siparişiniz alınamadı. Lütfen siparişinizi personele iletin.";

    /// <summary>
    /// These dependencies are passed unchanged to SelfOrderByTokenAsync. The handler uses the
    /// factory there rather than context.Connection.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IPrinterResolver _resolver;
    private readonly PrintJobQueueSignal _signal;
    private readonly TimeProvider _clock;

    public QrSelfOrderCommandHandler(IDbConnectionFactory factory, SqlDialect dialect,
        IPrinterResolver resolver, PrintJobQueueSignal signal, TimeProvider clock)
    {
        _factory = factory; _dialect = dialect; _resolver = resolver; _signal = signal; _clock = clock;
    }

    public string CommandType => "QrSelfOrder";
    public bool RequiresExpectedVersion => false;
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext context, CancellationToken ct)
    {
        var p = context.Payload;
        var qrToken = CommandPayload.Str(p, "qrToken");
        // A missing or whitespace token fails before the lines are parsed.
        if (string.IsNullOrWhiteSpace(qrToken)) return CommandOutcome.Failed("INVALID_PAYLOAD", "qrToken eksik.");

        var lines = new List<SelfOrderLineInput>();
        // If `lines` is absent or not an array, the list stays empty and is passed on as is.
        if (p.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
            foreach (var l in linesEl.EnumerateArray())
            {
                // A missing quantity becomes 0 here and is not rejected at this point.
                var pid = CommandPayload.Str(l, "productId"); var qty = CommandPayload.Long(l, "quantity") ?? 0L;
                // Lines without a productId are dropped without an error.
                if (string.IsNullOrWhiteSpace(pid)) continue;
                List<string>? mods = null;
                if (l.TryGetProperty("modifierOptionIds", out var mEl) && mEl.ValueKind == JsonValueKind.Array)
                {
                    // Non-string entries are skipped. `mods` stays null when the property is
                    // absent, but becomes an empty list when an empty array is sent.
                    mods = mEl.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.String).Select(o => o.GetString()!).ToList();
                }
                lines.Add(new SelfOrderLineInput(pid, qty, CommandPayload.Str(l, "note"), mods));
            }
        var rawSessionRef = CommandPayload.Str(p, "sessionRef");
        // A non-empty cloudOrderId is prefixed, so "abc" becomes "cloud:abc". A missing or empty
        // value becomes null.
        var request = new SelfOrderRequest(CommandPayload.Str(p, "customerName"), CommandPayload.Str(p, "note"), lines,
            CommandPayload.Str(p, "customerPhone"), CommandPayload.Int(p, "guestCount"),
            CommandPayload.Str(p, "cloudOrderId") is { Length: > 0 } ref0 ? $"cloud:{ref0}" : null,
            CommandPayload.Str(p, "tableId"));
        // A blank session ref, or one longer than 64 characters, is dropped to null. Otherwise
        // "s1" becomes "cloud:s1".
        var oturum = new RestaurantQrEndpoints.SessionRequirement(false, null,
            string.IsNullOrWhiteSpace(rawSessionRef) || rawSessionRef.Length > 64 ? null : $"cloud:{rawSessionRef}");
        var result = await RestaurantQrEndpoints.SelfOrderByTokenAsync(qrToken, request, _factory, _dialect, _resolver, _signal, _clock, ct, oturum).ConfigureAwait(false);
        // The TABLE_REQUIRED error is rewritten only when the request carried no tableId. With a
        // tableId, the original error is returned unchanged.
        var outcome = ToOutcome(result);
        // Masasız gelen siparişte masa zorunluluğu hatası: ham hata yerine düzgün bir metin.
        if (outcome.ErrorCode == "TABLE_REQUIRED" && string.IsNullOrWhiteSpace(request.TableId))
            return outcome with { ErrorCode = CloudOutdatedCode, ErrorMessage = CloudOutdatedMessage };
        return outcome;
    }

    /// <summary>
    /// Web defaults write camelCase property names in the response JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The status comes from IStatusCodeHttpResult. When no status code is available, a
    /// ContentHttpResult counts as 200 and anything else as 500. The body is the serialized Value
    /// if there is one, otherwise the non-empty content string, otherwise null.
    /// </summary>
    internal static CommandOutcome ToOutcome(IResult result)
    {
        var status = (result as IStatusCodeHttpResult)?.StatusCode ?? (result is ContentHttpResult ? StatusCodes.Status200OK : StatusCodes.Status500InternalServerError);
        var value = (result as IValueHttpResult)?.Value;
        var responseJson = value is null
            ? (result as ContentHttpResult)?.ResponseContent is { Length: > 0 } content ? content : null
            : JsonSerializer.Serialize(value, JsonOptions);
        // Any 2xx status maps to APPLIED, with the response body kept as the outcome's JSON.
        if (status is >= 200 and < 300) return new CommandOutcome("APPLIED", false, null, responseJson, null, null);

        string? code = null, message = null;
        if (responseJson is not null)
        {
            try
            {
                // The code and message are read only if the body parses as JSON. For a non-JSON
                // body both stay null and the raw body is still returned.
                using var doc = System.Text.Json.JsonDocument.Parse(responseJson);
                code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
                message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            }
            catch (JsonException) { /* ham gövde sonuçta kalır */ }
        }
        // The second outcome flag is false for 4xx statuses and true for everything else that is
        // not 2xx. For example, 404 gives false and 503 gives true, with fallback code "HTTP_503"
        // when the body has no code.
        var clientError = status is >= StatusCodes.Status400BadRequest and < StatusCodes.Status500InternalServerError;
        return new CommandOutcome("FAILED", !clientError, null, responseJson,
            code ?? $"HTTP_{status}", message ?? "Sipariş uygulanamadı.");
    }
}

/// <summary>
/// Garson çağırma: QR masa kodu üzerinden servis çağrısı.
/// </summary>
public sealed class QrServiceCallCommandHandler : ICommandHandler
{
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public QrServiceCallCommandHandler(IDbConnectionFactory factory, TimeProvider clock) { _factory = factory; _clock = clock; }

    public string CommandType => "QrServiceCall";
    public bool RequiresExpectedVersion => false;
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext context, CancellationToken ct)
    {
        var payload = context.Payload;
        var qrToken = CommandPayload.Str(payload, "qrToken");
        if (string.IsNullOrWhiteSpace(qrToken))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "qrToken eksik.");

        // A missing kind becomes an empty string rather than null. Its validity is left to
        // ServiceCallByTokenAsync.
        var request = new ServiceCallRequest(CommandPayload.Str(payload, "kind") ?? string.Empty,
            CommandPayload.Str(payload, "note"), CommandPayload.Str(payload, "tableId"));
        var result = await RestaurantQrEndpoints.ServiceCallByTokenAsync(qrToken, request, _factory, _clock, ct, null).ConfigureAwait(false);
        // This reuses the self-order conversion, so status and body handling are identical for
        // both QR commands.
        return QrSelfOrderCommandHandler.ToOutcome(result);
    }
}

/// <summary>Reçete komutlarının paylaşımlı haritalaması — tek noktada, hepsi aynı çevirim.</summary>
internal static class RecipeCommandMapping
{
    /// <summary>
    /// The unit-conversion rename happens before the switch, so UNSUPPORTED is treated as a
    /// configuration failure. Arm order matters: VersionConflict wins first, then configuration
    /// codes return unprefixed even for Invalid failures. Only the remaining Invalid failures get a
    /// prefix, e.g. "QTY" becomes "VALIDATION_QTY".
    /// </summary>
    public static CommandOutcome Fail(InventoryCoreFailure failure)
    {
        // Desteklenmeyen birim dönüşümü, eksik dönüşüm koduyla raporlanır.
        var code = failure.Code == "UNIT_CONVERSION_UNSUPPORTED" ? "UNIT_CONVERSION_MISSING" : failure.Code;
        return failure.Kind switch
        {
            InventoryCoreFailureKind.VersionConflict =>
                CommandOutcome.Conflict("ROW_VERSION_CONFLICT", failure.Message, failure.CurrentVersion),
            // Yapılandırma hataları kendi kodlarıyla döner.
            _ when IsConfigurationFailure(code) => CommandOutcome.Failed(code, failure.Message),
            InventoryCoreFailureKind.Invalid => CommandOutcome.Failed("VALIDATION_" + code, failure.Message),
            _ => CommandOutcome.Failed(code, failure.Message),
        };
    }

    /// <summary>
    /// The suffix test already covers every listed name ending in _NOT_FOUND. So in effect the
    /// configuration set is RECIPE_CYCLE, UNIT_CONVERSION_MISSING and any code ending in
    /// "_NOT_FOUND" (ordinal, case-sensitive).
    /// </summary>
    private static bool IsConfigurationFailure(string code) =>
        code is "RECIPE_CYCLE" or "COMPONENT_NOT_FOUND" or "UNIT_CONVERSION_MISSING"
            or "PRODUCT_NOT_FOUND" or "RECIPE_NOT_FOUND" || code.EndsWith("_NOT_FOUND", StringComparison.Ordinal);

    /// <summary>
    /// A failure takes priority. Otherwise both the response projection and the row version are
    /// read from result.Value.
    /// </summary>
    public static CommandOutcome Map<T>(InventoryCoreResult<T> result, Func<T, object> applied, Func<T, long> version) where T : class =>
        result.Failure is { } failure ? Fail(failure) : CommandOutcome.Applied(applied(result.Value), version(result.Value));
}

/// <summary>Ürün için yeni reçete sürümü yayınlar.</summary>
public sealed class PublishRecipeVersionHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public PublishRecipeVersionHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "PublishRecipeVersion";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // A missing id becomes an empty string so that the ULID check below rejects it.
        var productId = ctx.AggregateId("productId", "id") ?? string.Empty;
        if (!Ulid.IsValid(productId)) return CommandOutcome.Failed("INVALID_PAYLOAD", "Hedef ürün kimliği geçerli bir ULID olmalı.");

        var p = ctx.Payload;
        var items = new List<RecipeItemInput>();
        // Items are checked in order, and the first invalid one fails the whole command before the
        // core is called.
        foreach (var i in CommandPayload.Objects(p, "items"))
        {
            var componentId = CommandPayload.Str(i, "componentProductId")?.Trim();
            if (!Ulid.IsValid(componentId)) return CommandOutcome.Failed("INVALID_PAYLOAD", "Satırda geçerli bir malzeme kimliği zorunludur.");
            var qty = CommandPayload.Long(i, "quantity");
            if (qty is null or <= 0) return CommandOutcome.Failed("VALIDATION_RECIPE_ITEM_QTY_INVALID", "Malzeme miktarı pozitif olmalıdır (x1000).");
            var unit = CommandPayload.Str(i, "unit")?.Trim();
            if (string.IsNullOrWhiteSpace(unit)) return CommandOutcome.Failed("INVALID_PAYLOAD", "Satır birimi zorunludur.");
            // A missing wasteBp defaults to 0.
            items.Add(new RecipeItemInput(componentId, qty.Value, unit, CommandPayload.Int(i, "wasteBp") ?? 0));
        }

        // The envelope's EffectiveAt takes precedence over the payload's effectiveAt.
        var request = new PublishRecipeVersionRequest(
            CommandPayload.Str(p, "name"),
            CommandPayload.Long(p, "yieldQty"),
            CommandPayload.Str(p, "yieldUnit"),
            CommandPayload.Int(p, "portionCount"),
            CommandPayload.Int(p, "prepLossBp"),
            CommandPayload.Int(p, "cookLossBp"),
            CommandPayload.Str(p, "notes"),
            items,
            ctx.Command.EffectiveAt ?? CommandPayload.Time(p, "effectiveAt"));

        // The expected version is required by this handler, and the command id is passed to the
        // core along with it.
        var result = await RecipeVersionCore.PublishAsync(ctx.Connection, ctx.Tx, _dialect, ctx.Scope,
            productId, request, ctx.ExpectedVersion, ctx.Command.CommandId, ctx.Now, ct).ConfigureAwait(false);
        return RecipeCommandMapping.Map(result, v => new { recipeId = v.RecipeId, productId = v.ProductId, versionId = v.VersionId,
                version = v.Version, costSnapshotMinor = v.CostSnapshotMinor, itemCount = v.ItemCount,
                scheduled = v.Scheduled, effectiveFrom = v.EffectiveFrom }, v => v.RowVersion);
    }
}

/// <summary>
/// Deactivates a product's recipe under optimistic versioning. An already inactive recipe is
/// reported through alreadyInactive rather than as a failure.
/// </summary>
public sealed class DeactivateRecipeHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public DeactivateRecipeHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "DeactivateRecipe";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var productId = ctx.AggregateId("productId", "id") ?? string.Empty;
        if (!Ulid.IsValid(productId)) return CommandOutcome.Failed("INVALID_PAYLOAD", "Hedef ürün kimliği geçerli bir ULID olmalı.");

        var result = await RecipeVersionCore.DeactivateAsync(ctx.Connection, ctx.Tx, _dialect, ctx.Scope,
            productId, ctx.ExpectedVersion, ctx.Now, ct).ConfigureAwait(false);
        return RecipeCommandMapping.Map(result, v => new { recipeId = v.RecipeId, productId = v.ProductId, alreadyInactive = v.AlreadyInactive }, v => v.RowVersion);
    }
}

/// <summary>Opsiyon grubu başlık kaydı: yeni grup oluşturur ya da mevcut grubu günceller.</summary>
public sealed class UpsertModifierGroupHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public UpsertModifierGroupHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "UpsertModifierGroup";
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        // Without a groupId the core creates a group. With one, the id must be a valid ULID and an
        // expected version is checked here, because RequiresExpectedVersion is false for the
        // command as a whole.
        var groupId = ctx.AggregateId("groupId", "id");
        if (groupId is { Length: > 0 } && !Ulid.IsValid(groupId)) return CommandOutcome.Failed("INVALID_PAYLOAD", "Grup kimliği geçerli bir ULID olmalı.");
        if (groupId is { Length: > 0 } && ctx.ExpectedVersion is null) return CommandOutcome.Failed("MISSING_EXPECTED_VERSION", "expectedVersion zorunlu (05 §5 #4).");

        // minSelect and maxSelect fall back to the minSelection and maxSelection keys when the
        // short names are absent.
        var input = new ModifierGroupUpsertInput(
            CommandPayload.Str(p, "name"),
            CommandPayload.Str(p, "selectionType"),
            CommandPayload.Int(p, "minSelect") ?? CommandPayload.Int(p, "minSelection"),
            CommandPayload.Int(p, "maxSelect") ?? CommandPayload.Int(p, "maxSelection"),
            CommandPayload.Bool(p, "isRequired"),
            CommandPayload.Int(p, "sortOrder"),
            CommandPayload.Bool(p, "isActive"),
            CommandPayload.Int(p, "tier"),
            CommandPayload.Bool(p, "isGlobal"));
        var result = await ModifierCommandCore.UpsertGroupAsync(ctx.Connection, ctx.Tx, _dialect, ctx.Scope,
            groupId, input, ctx.ExpectedVersion, ctx.Now, ct).ConfigureAwait(false);
        // Group results share the recipe failure mapping, so version conflicts and not-found codes
        // are reported the same way.
        return RecipeCommandMapping.Map(result, v => new { id = v.Id, created = v.Created }, v => v.RowVersion);
    }
}
