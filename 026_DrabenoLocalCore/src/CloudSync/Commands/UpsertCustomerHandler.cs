/*
 * Creates or updates a customer account from a cloud command. It uses the shared validation and
 * core methods of the local customer endpoints. The id is taken from one of three payload keys, or
 * else derived with Ulid.Derive from "CMD-CARI" and the command id, and it must be a valid ULID.
 * Each field is read from a Turkish key or an English alternative. The current row is looked up by
 * id and tenant inside the command's transaction, and its presence decides between update and
 * create. Updating an existing row needs the command's expected version. The core's result code is
 * then mapped to an applied, conflict or failed outcome.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>UpsertCustomer</c> komutu: cari oluşturur ya da günceller. İş kuralları
/// yerel çekirdek metodlarıyla (<see cref="CariEndpointRouteBuilderExtensions"/>)
/// paylaşılır. Mevcut cari güncellemesinde <c>expectedVersion</c> zorunludur.
/// </summary>
public sealed class UpsertCustomerHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;

    public UpsertCustomerHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "UpsertCustomer";

    /// <summary>
    /// The handler enforces ExpectedVersion itself, and only when the customer already exists.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        // The keys are tried in order: id, customerId, cariId. Whatever id results, whether given
        // or derived, is checked for ULID validity.
        string cariId = ctx.AggregateId(["id", "customerId", "cariId"]) ?? Ulid.Derive("CMD-CARI", ctx.Command.CommandId);
        if (!Ulid.IsValid(cariId))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Cari kimliği geçerli bir ULID olmalı.", retryable: false);

        // When no title key is present, an empty title is handed on for the shared validation to
        // judge.
        string unvan = CommandPayload.Str(p, "unvan") ?? CommandPayload.Str(p, "title") ?? CommandPayload.Str(p, "name")
            ?? string.Empty;
        // The account type defaults to "musteri" when neither tip nor type is given.
        string tip = CommandPayload.Str(p, "tip") ?? CommandPayload.Str(p, "type") ?? "musteri";
        string? vergiNo = CommandPayload.Str(p, "vergiNo") ?? CommandPayload.Str(p, "taxNumber");
        string? tckn = CommandPayload.Str(p, "tckn");
        string? telefon = CommandPayload.Str(p, "telefon") ?? CommandPayload.Str(p, "phone");
        string? eposta = CommandPayload.Str(p, "eposta") ?? CommandPayload.Str(p, "email");
        string? adres = CommandPayload.Str(p, "adres") ?? CommandPayload.Str(p, "address");
        // The opening balance defaults to 0 and is only used when the account is being created.
        long acilis = CommandPayload.Long(p, "acilisBakiyeKurus") ?? 0;
        long? creditLimit = CommandPayload.Long(p, "creditLimitKurus");
        string? kod = CommandPayload.Str(p, "kod") ?? CommandPayload.Str(p, "code");

        // is_active is read through BoolAsInt so that it maps onto the long IsActive field.
        string sql = $"""
SELECT kod AS "Kod", row_version AS "RowVersion", {_dialect.BoolAsInt("is_active")} AS "IsActive"
  FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId
""";
        var q = new { Id = cariId, TenantId = ctx.Scope.TenantId };
        // The result is null when this tenant has no customer with that id, and the rest of the
        // handler then creates one.
        var current = await ctx.Connection.QuerySingleOrDefaultAsync<CurrentRow>(new CommandDefinition(sql, q, ctx.Tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // An existing account is validated with an opening balance of 0. For example,
        // acilisBakiyeKurus=5000 on an update is neither validated nor applied.
        if (CariEndpointRouteBuilderExtensions.ValidateCariForCommand(unvan, tip, vergiNo, tckn, telefon, eposta, adres,
                current is null ? acilis : 0, creditLimit) is { } hata)
            return CommandOutcome.Failed(hata.Item1, hata.Item2, retryable: false);

        CariEndpointRouteBuilderExtensions.CariCoreOutcome outcome;
        if (current is not null)
        {
            if (ctx.ExpectedVersion is null)
                return CommandOutcome.Failed("MISSING_EXPECTED_VERSION", "Mevcut cari güncellemesinde expectedVersion zorunlu.", retryable: false);
            bool? isActive = CommandPayload.Bool(p, "isActive");
            // An omitted code keeps current.Kod. An omitted isActive keeps the stored flag, which
            // is read as true when IsActive is non-zero.
            var req = new UpdateCariRequest(kod ?? current.Kod, unvan, tip, vergiNo, tckn, telefon, eposta, adres,
                isActive ?? current.IsActive != 0, ctx.ExpectedVersion.Value, creditLimit);
            outcome = await ctx.Connection.UpdateCariCoreAsync(ctx.Tx, _dialect, ctx.Scope, cariId, req, ctx.Now, ct);
        }
        else
        {
            // A new account without a code is created with an empty code string.
            outcome = await ctx.Connection.CreateCariCoreAsync(ctx.Tx, _dialect, ctx.Scope, cariId,
                new CreateCariRequest(kod ?? string.Empty, unvan, tip, vergiNo, tckn, telefon, eposta, adres, acilis, creditLimit), ctx.Now, ct);
        }

        // created is true only when no row existed and the core did not report a duplicate. A
        // version conflict becomes a Conflict outcome carrying the core's version, and any other
        // code is a non-retryable failure.
        return outcome.Code switch
        {
            "OK" => CommandOutcome.Applied(
                new { customerId = cariId, created = current is null && !outcome.Duplicate, duplicate = outcome.Duplicate },
                outcome.Version),
            "ROW_VERSION_CONFLICT" => CommandOutcome.Conflict("ROW_VERSION_CONFLICT", outcome.Message!, outcome.Version),
            _ => CommandOutcome.Failed(outcome.Code, outcome.Message!, retryable: false)
        };
    }

    /// <summary>
    /// Holds only the stored fields that an update may keep: code, active flag and row version.
    /// </summary>
    private sealed class CurrentRow
    {
        public long RowVersion { get; set; }
        public long IsActive { get; set; }
        public string Kod { get; set; } = string.Empty;
    }
}
