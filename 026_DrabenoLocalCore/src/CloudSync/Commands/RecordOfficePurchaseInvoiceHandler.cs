/*
 * Applies a purchase invoice command sent from the office to the branch. It validates the payload
 * and its lines. It settles voided or already recorded documents without posting anything.
 * Otherwise it resolves or creates the supplier account and passes everything to the shared
 * purchase-invoice core. All queries and writes use the context's connection and transaction, so a
 * newly created supplier, the invoice and the document trail row are written in that one
 * transaction. The document id is also used as the invoice id, which is what lets the replay check
 * find an earlier run.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Purchasing;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Merkezden gelen satın alma faturasını (<c>RecordOfficePurchaseInvoice</c>) şubede işler. Fatura
/// kalemleri mevcut mal alımı akışının işlem satırı olarak <c>alis_faturasi_cekirdek.cekirdek</c>'e
/// verilir; böylece stok, belge no, idempotensi ve paylaşılan KDV tarihçesi fişten geçen alışla aynı
/// yerden üretilir.
/// </summary>
/// <remarks>
/// Stok etkisi yalnız <c>stockEffect</c> açıkken stok hareketine döner.
/// </remarks>
public sealed class RecordOfficePurchaseInvoiceHandler : ICommandHandler
{
    /// <summary>
    /// SQL dialect used to build the boolean column fragment in the supplier lookup and passed on
    /// to the invoice and account creation cores.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Failure code returned when the only supplier matching the identifier is inactive; internal,
    /// so other code in the assembly can compare against it.
    /// </summary>
    internal const string SupplierInactive = "SUPPLIER_INACTIVE";

    public RecordOfficePurchaseInvoiceHandler(SqlDialect dialect)
    {
        _dialect = dialect;
    }

    public string CommandType => "RecordOfficePurchaseInvoice";
    public IReadOnlyList<string> RequiredModules { get; } = new[] { "cari", "muhasebe_ebelge" };
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var payload = ctx.Payload;
        var documentId = ctx.AggregateId("documentId");
        // Every validation failure is non-retryable, because resending the same payload would fail
        // the same way.
        if (documentId == null || !Ulid.IsValid(documentId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        // The exact format is required: a single-digit month or day, or a trailing time part, is
        // rejected.
        if (!DateOnly.TryParseExact(
                CommandPayload.Str(payload, "docDate"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var docDate))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "docDate yyyy-MM-dd olmalı.", retryable: false);
        var docNo = CommandPayload.Str(payload, "docNo");
        // Trimmed here; values longer than 100 characters are cut to 100 when the core input is
        // built.
        var invoiceNo = CommandPayload.Str(payload, "invoiceNo")?.Trim();
        var warehouseOverride = CommandPayload.Str(payload, "warehouseId")?.Trim();
        // An empty or missing warehouse keeps the warehouse from the context scope.
        if (!string.IsNullOrEmpty(warehouseOverride) && !Ulid.IsValid(warehouseOverride))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Depo kimliği geçersiz.", retryable: false);
        // A missing stockEffect flag counts as true.
        var stockEffect = CommandPayload.Bool(payload, "stockEffect") ?? true;

        var lines = new List<AlisFaturasiCoreLine>();
        foreach (var l in CommandPayload.Objects(payload, "lines"))
        {
            var productId = CommandPayload.Str(l, "productId")?.Trim();
            var quantity = CommandPayload.Long(l, "quantity");
            var unitCost = CommandPayload.Long(l, "unitCostMinor");
            var vatBp = CommandPayload.Long(l, "vatBp");
            var net = CommandPayload.Long(l, "netMinor");
            var vat = CommandPayload.Long(l, "vatMinor");
            // vatBp must lie between 0 and 10000 inclusive, so -1 or 10001 fails the whole command
            // rather than only that line. The net and VAT amounts are taken as sent.
            if (productId == null || quantity == null || unitCost == null
                || vatBp is null or < 0 or > 10000 || net == null || vat == null)
                return CommandOutcome.Failed(
                    "INVALID_PAYLOAD",
                    "Her satırda ürün, miktar, birim maliyet, KDV oranı, matrah ve KDV zorunlu.",
                    retryable: false);
            lines.Add(new AlisFaturasiCoreLine(
                productId,
                CommandPayload.Str(l, "variantId")?.Trim(),
                quantity.Value, unitCost.Value, (int)vatBp.Value, net.Value, vat.Value, null));
        }
        // A payload whose lines yield no objects is rejected, so the core never receives an empty
        // invoice.
        if (lines.Count == 0)
            return CommandOutcome.Failed(
                "INVALID_PAYLOAD", "Fatura en az bir satır içermeli.", retryable: false);

        // A voided document returns Applied with duplicate=true, so the command is settled instead
        // of failed and no invoice is created.
        if (await OfficeDocuments.StateAsync(
                ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, ct) == "VOIDED")
            return CommandOutcome.Applied(new
            {
                documentId,
                duplicate = true,
                operationKind = "VOIDED"
            });

        // Aynı faturanın mali işlemi daha önce açıldıysa (idempotensi), cari aramaya girmeden başa sar:
        // hesap artık pasif olsa bile aynı komut hiçbir zaman "dosyada yok" sayılmamalı.
        if ((await ctx.Connection.ExecuteScalarAsync<long>(new CommandDefinition("""
            SELECT COUNT(*) FROM alis_faturasi WHERE id=@Id AND tenant_id=@TenantId
            """, new { Id = documentId, ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct))) > 0)
        {
            // The trail row is written on the replay path with the same arguments as after a fresh
            // creation.
            await OfficeDocuments.InsertAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId,
                documentId, docNo, "APPLIED", null, ctx.Now, ct);
            return CommandOutcome.Applied(new
            {
                documentId,
                duplicate = true,
            });
        }

        // Any supplier failure is returned as-is, before the warehouse or dates are touched.
        var supplier = await ResolveSupplierAsync(ctx, documentId, ct);
        if (supplier.Failure is { } failed) return failed;
        // The copied scope changes only the warehouse, so tenant and branch still come from the
        // context.
        var movementScope = string.IsNullOrEmpty(warehouseOverride)
            ? ctx.Scope
            : ctx.Scope with { WarehouseId = warehouseOverride };

        var docDateText = docDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The document time is pinned to 09:00 UTC on the document date, whatever the clock time.
        var documentTime = $"{docDateText}T09:00:00Z";
        var businessDay = await BusinessDay.ForBranchAsync(
            ctx.Connection, ctx.Tx, ctx.Scope.BranchId, ctx.Now, ct);
        // Ordinal comparison of yyyy-MM-dd text follows date order. issuedAt is set only when the
        // document date falls before the branch's business day, and is null for the same day or
        // later.
        DateTimeOffset? issuedAt = string.CompareOrdinal(docDateText, businessDay) < 0
            ? new DateTimeOffset(docDate.ToDateTime(new TimeOnly(9, 0, 0)), TimeSpan.Zero)
            : null;
        var description = RecordCariMovementHandler.Describe(docNo, CommandPayload.Str(payload, "description"));

        // The invoice is created on credit ("kredi") against the resolved supplier, using the
        // warehouse-adjusted scope and the document id as the invoice id.
        var result = await AlisFaturasiEndpointRouteBuilderExtensions.CreateCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, movementScope, documentId,
            new AlisFaturasiCoreInput(
                supplier.CariId!,
                documentTime,
                "kredi",
                lines,
                invoiceNo is { Length: > 100 } ? invoiceNo[..100] : invoiceNo,
                0,
                description,
                issuedAt,
                stockEffect,
                null),
            ctx.Now, ct);
        // The core's code and message are passed through unchanged.
        if (!result.Success)
            return CommandOutcome.Failed(result.Code, result.Message, retryable: false);

        // Belge iz kaydı idempotent olarak tamamlanır.
        await OfficeDocuments.InsertAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId,
            documentId, docNo, "APPLIED", null, ctx.Now, ct);

        // faturaId repeats documentId. The duplicate flag here comes from the core result, not
        // from the earlier replay check.
        return CommandOutcome.Applied(new
        {
            documentId,
            faturaId = documentId,
            cariId = supplier.CariId,
            createdSupplier = supplier.Created,
            warehouseId = movementScope.WarehouseId,
            matrahMinor = result.MatrahKurus,
            kdvMinor = result.KdvKurus,
            toplamMinor = result.ToplamKurus,
            duplicate = result.Duplicate,
            stockEffect,
        });
    }

    /// <summary>
    /// Cari referansı varsa yalnız ULID biçimi doğrulanır. Referans yoksa VKN/TCKN zorunludur; aynı
    /// tedarikçi varsa kullanılır (pasifse hata döner), yoksa faturadan yeni bir tedarikçi
    /// kurulur — tekrar gönderim yine aynı sonucu döndürür.
    /// </summary>
    private async Task<SupplierResolution> ResolveSupplierAsync(
        CommandContext ctx, string documentId, CancellationToken ct)
    {
        // A missing supplier, or one that is not a JSON object, fails before any lookup.
        if (!CommandPayload.TryProp(ctx.Payload, "supplier", out var supplier)
            || supplier.ValueKind != JsonValueKind.Object)
            return new(null, false, CommandOutcome.Failed(
                "INVALID_PAYLOAD", "supplier zorunlu.", retryable: false));

        // An explicit account id is only checked for ULID format here; the supplier lookup and
        // creation below are skipped.
        var cariId = CommandPayload.Str(supplier, "cariId")?.Trim();
        if (!string.IsNullOrEmpty(cariId))
            return Ulid.IsValid(cariId)
                ? new(cariId, false, null)
                : new(null, false, CommandOutcome.Failed(
                    "INVALID_PAYLOAD", "Tedarikçi kimliği geçersiz.", retryable: false));

        var identifier = CommandPayload.Str(supplier, "identifier")?.Trim();
        var title = CommandPayload.Str(supplier, "title")?.Trim();
        // The identifier must be 10 or 11 ASCII digits. A 10-digit value is matched on vergi_no
        // and an 11-digit value on tckn.
        if (identifier is null or { Length: not (10 or 11) } || !identifier.All(char.IsAsciiDigit))
            return new(null, false, CommandOutcome.Failed(
                "INVALID_PAYLOAD", "Tedarikçinin VKN/TCKN'si 10 ya da 11 haneli olmalı.", retryable: false));

        var isVkn = identifier.Length == 10;
        // The ordering puts active accounts first, then the oldest, then the lowest id. An
        // inactive match is therefore picked only when no active one exists.
        var existing = await ctx.Connection.QueryFirstOrDefaultAsync<(string Id, long IsActive)?>(
            new CommandDefinition($"""
            SELECT id AS Id, {_dialect.BoolAsInt("is_active")} AS IsActive FROM cari_hesap
            WHERE tenant_id=@TenantId AND tip IN ('tedarikci','her_ikisi')
              AND {(isVkn ? "vergi_no" : "tckn")} = @Identifier
            ORDER BY is_active DESC, created_at, id
            LIMIT 1
            """, new { ctx.Scope.TenantId, Identifier = identifier }, ctx.Tx, cancellationToken: ct));
        if (existing is { } found)
            return found.IsActive == 1
                ? new(found.Id, false, null)
                : new(null, false, CommandOutcome.Failed(
                    SupplierInactive,
                    "Faturadaki VKN/TCKN'ye ait tedarikçi kasada pasif; cariyi etkinleştirip yeniden gönderin ya da ofiste tedarikçi seçin.",
                    retryable: false));

        if (string.IsNullOrWhiteSpace(title))
            return new(null, false, CommandOutcome.Failed(
                "INVALID_PAYLOAD", "Yeni tedarikçi için unvan zorunlu.", retryable: false));
        // Titles longer than 200 characters are cut to 200 rather than rejected.
        if (title.Length > 200) title = title[..200];

        // The new account id comes from the document id. A replay that reaches this point asks the
        // core to create the same id again.
        var newId = Ulid.Derive("ALFCARI", documentId);
        var create = new CreateCariRequest(
            "", title, "tedarikci", isVkn ? identifier : null, isVkn ? null : identifier, null, null, null, 0, null);
        // A validation problem becomes a code prefixed with VALIDATION_ plus the message from the
        // tuple.
        var validation = CariEndpointRouteBuilderExtensions.ValidateCariForCommand(
            create.Unvan, create.Tip, create.VergiNo, create.Tckn, null, null, null, 0, null);
        if (validation is { } problem)
            return new(null, false, CommandOutcome.Failed(
                $"VALIDATION_{problem.Item1}", problem.Item2, retryable: false));
        var made = await CariEndpointRouteBuilderExtensions.CreateCariCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, newId, create, ctx.Now, ct);
        // Created is true only when the core reports a fresh insert, not a duplicate.
        return made.Success
            ? new(newId, !made.Duplicate, null)
            : new(null, false, CommandOutcome.Failed(made.Code, made.Message, retryable: false));
    }

    /// <summary>
    /// In every return above, exactly one of CariId and Failure is set.
    /// </summary>
    private sealed record SupplierResolution(string? CariId, bool Created, CommandOutcome? Failure);
}
