/*
 * Stores and reads a single tenant-wide fiscal device integration intent through two HTTP
 * endpoints. GET reads the saved value and reports whether the tenant has an enabled, non-deleted,
 * non-mock device profile. PUT validates the value, upserts it, and writes a compliance event only
 * when the value changes, then answers with the same response shape as GET. Both handlers open
 * their own connection from the factory and take the tenant from the authenticated user's claims.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Drabeno.LocalCore.Fiscal.Compliance;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Fiscal;

// Yerel mali cihaz entegrasyon niyeti: tenant-geneli, cihaz-bağımsız.
public static class FiscalIntegrationIntentEndpointRouteBuilderExtensions
{
    public const string IntegratedPending = "integrated_pending";
    public const string Standalone = "standalone";
    public const string None = "none";

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so a value such as "Standalone" is
    /// rejected by PUT and reported as null by GET.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(
        [IntegratedPending, Standalone, None],
        StringComparer.Ordinal);

    public static IEndpointRouteBuilder MapFiscalIntegrationIntentEndpoints(
        this IEndpointRouteBuilder app)
    {
        // Reading needs only the sale.create policy, while writing needs fiscal_device.manage.
        app.MapGet("/fiscal-devices/integration-intent", GetAsync)
            .RequireAuthorization("sale.create");
        app.MapPut("/fiscal-devices/integration-intent", SaveAsync)
            .RequireAuthorization("fiscal_device.manage");
        return app;
    }

    private static async Task<IResult> GetAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // When the tenant has no settings row, the scalar query yields null.
        var intent = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT integration_intent FROM fiscal_integration_settings " +
            "WHERE tenant_id=@TenantId",
            new { scope.TenantId }, cancellationToken: ct));

        var hasProfile = await HasRealFiscalProfileAsync(conn, scope.TenantId, ct);
        // A stored value outside the allowed set is reported as null instead of being passed
        // through to the caller.
        return TypedResults.Ok(new FiscalIntegrationIntentResponse(
            intent is not null && Allowed.Contains(intent) ? intent : null,
            hasProfile));
    }

    // Mevcut bir device profile var mı? mock-fiscal profiller sayılmaz.
    internal static async Task<bool> HasRealFiscalProfileAsync(
        IDbConnection conn, string tenantId, CancellationToken ct)
    {
        // Disabled profiles, soft-deleted profiles and profiles using the mock-fiscal provider are
        // left out of the count, so only a real enabled device makes this true.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM fiscal_device_profiles\r\n" +
            " WHERE tenant_id=@TenantId AND deleted_at IS NULL AND enabled=1 AND provider <> 'mock-fiscal'",
            new { TenantId = tenantId }, cancellationToken: ct));
        return count > 0;
    }

    private static async Task<IResult> SaveAsync(
        FiscalIntegrationIntentRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        FiscalComplianceEventWriter compliance,
        CancellationToken ct)
    {
        // Surrounding whitespace is trimmed before validation, so " none " is accepted and saved
        // as "none".
        var intent = request.Intent?.Trim();
        if (intent is null || !Allowed.Contains(intent))
        {
            return Results.Json(
                new { code = "FISCAL_INTENT_INVALID", message = "Geçersiz mali cihaz seçimi. Beklenen: integrated_pending, standalone, none." },
                statusCode: StatusCodes.Status400BadRequest);
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        // The previous value is read before the upsert so that the change check below compares
        // against the old state. It is null when no row existed yet.
        var previous = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT integration_intent FROM fiscal_integration_settings " +
            "WHERE tenant_id=@TenantId",
            new { scope.TenantId }, cancellationToken: ct));

        // On a tenant_id conflict, only the intent and the update fields are overwritten, so the
        // Id generated here is stored only by the first insert.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO fiscal_integration_settings (id, tenant_id, integration_intent, updated_at, updated_by_user_id)\r\n" +
            "VALUES (@Id, @TenantId, @Intent, @Now, @UserId)\r\n" +
            "ON CONFLICT (tenant_id)\r\n" +
            "DO UPDATE SET integration_intent=EXCLUDED.integration_intent,\r\n" +
            "              updated_at=EXCLUDED.updated_at,\r\n" +
            "              updated_by_user_id=EXCLUDED.updated_by_user_id",
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                Intent = intent,
                Now = now,
                scope.UserId
            }, cancellationToken: ct));

        // Aynı değeri tekrar gönderme (sihirbazın her "İleri"sinde olabilir) sahte
        // bir denetim satırı üretmez — yalnız değer gerçekten değiştiğinde not düşer.
        if (!string.Equals(previous, intent, StringComparison.Ordinal))
        {
            // The payload keeps both values. Because previous is null on a tenant's first save,
            // that first save of any value always produces an event.
            await compliance.TryAppendAsync(new ComplianceEventDraft(
                TenantId: scope.TenantId,
                BranchId: scope.BranchId,
                TerminalId: scope.TerminalId,
                EventType: "IntegrationIntentChanged",
                UserId: scope.UserId,
                Payload: new { previous, intent }), ct);
        }

        // Profile presence is checked again on the same connection after the write, so the wizard
        // gets current data without another GET.
        return TypedResults.Ok(new FiscalIntegrationIntentResponse(
            intent, await HasRealFiscalProfileAsync(conn, scope.TenantId, ct)));
    }

    // GET ve PUT aynı alanı döner; PUT sonrası sihirbaz taze GET'e
    // gerek kalmadan yönlendirme kararını verebilsin.
    public sealed record FiscalIntegrationIntentResponse(string? Intent, bool HasRealFiscalProfile);
    /// <summary>
    /// A missing or null Intent reaches SaveAsync and is answered there with the 400
    /// FISCAL_INTENT_INVALID response.
    /// </summary>
    public sealed record FiscalIntegrationIntentRequest(string? Intent);
}
